/*
 * Opens each dialog directly, outside a command, to check its layout and first control states and
 * that Cancel closes it. Host.Run with only QUIT comes first, so an active document exists. The
 * attach dialog is shown under an open transaction, with its sheets read up front. The layers
 * dialog is shown over a definition and a reference built by hand in the drawing. ShowModalDialog
 * must return Cancel.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Underlay;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Underlay.Tests
{
    public class DialogResourceTests
    {
        [Theory]
        [InlineData("DWF", "plan.dwf")]
        [InlineData("DGN", "site.dgn")]
        public void AttachDialogOpensWithItsLayoutAndClosesByCancel(string type, string file)
        {
            UnderlayFileDescriptor desc = type == "DWF" ? Host.Dwf : Host.Dgn;
            UnderlayHost host = UnderlayDefinition.GetHost(desc.DefinitionType);
            Host.Run(null, "QUIT");
            using (Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
            using (AttachUnderlayDialog dlg = new AttachUnderlayDialog(host, AttachUnderlayDialog.GetSheets(Host.Sample(file), host, desc, true, false), desc))
            using (new Dialogs(form =>
            {
                Host.AssertLaidOut(form);
                Assert.Equal(new[] { "Full path", "Relative path", "No path" }, Host.Find<ComboBox>(form, "comboBoxPathType").Items.Cast<string>());
                Assert.False(Host.Find<TextBox>(form, "textBoxXpos").Enabled);
                Assert.True(Host.Find<TextBox>(form, "textBoxRotation").Enabled);
                // Only the DGN dialog has the units group.
                Assert.Equal(type == "DGN", form.Controls.Find("ConversionUnitsGroup", true).Any());
                Host.Find<Button>(form, "btn_cancel").PerformClick();
            }))
            {
                // The incoming file is set after construction and before the dialog is shown.
                dlg.IncomingFile = Host.Sample(file);
                Assert.Equal(DialogResult.Cancel, Application.ShowModalDialog(dlg));
            }
        }

        [Fact]
        public void LayersDialogOpensWithItsLayoutAndClosesByCancel()
        {
            Host.Run(null, "QUIT");
            Document doc = Application.DocumentManager.MdiActiveDocument;
            ObjectId id;
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                // The definition goes into its type's own dictionary, under the key the plug-in
                // uses, inside the named objects dictionary, where the dialog looks for it.
                DBDictionary nod = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                DBDictionary dict = new DBDictionary();
                nod.SetAt(UnderlayDefinition.GetDictionaryKey(typeof(DwfDefinition)), dict);
                DwfDefinition def = new DwfDefinition();
                def.SourceFileName = Host.Sample("plan.dwf");
                dict.SetAt("plan-Ground floor", def);
                // Loading reads the sample, which supplies the layer names listed below.
                def.Load(null);
                DwfReference reference = new DwfReference();
                reference.DefinitionId = def.ObjectId;
                id = ((BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(reference);
                tr.Commit();
            }
            using (UnderlayLayersDialog dlg = new UnderlayLayersDialog("DWF"))
            using (new Dialogs(form =>
            {
                Host.AssertLaidOut(form);
                ListView list = Host.Find<ListView>(form, "layerListView");
                Assert.Equal(new[] { "State", "Name" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                Assert.Equal(2, list.StateImageList.Images.Count);
                // Items come in name order.
                Assert.Equal(new[] { "Dimensions", "Doors", "Furniture", "Walls" }, list.Items.Cast<ListViewItem>().Select(i => i.Name));
                Host.Find<Button>(form, "buttonCancel").PerformClick();
            }))
            {
                // Initialize takes the reference's id and must succeed before the dialog is shown.
                Assert.True(dlg.Initialize(id, "DWF"));
                Assert.Equal(DialogResult.Cancel, Application.ShowModalDialog(dlg));
            }
        }
    }
}
