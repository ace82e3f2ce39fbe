/*
 * Checks that a list box shows an item's text as a tooltip only when the text is wider than the
 * list. It loads the items of a sample DWF file into a list 200 pixels wide on a shown form, then
 * calls the control's non-public mouse-move handler and reads its tooltip field through
 * reflection.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Underlay;
using Xunit;

namespace Underlay.Tests
{
    public class ToolTipListBoxTests
    {
        [Fact]
        public void OnlyANameWiderThanTheListShowsAsTooltip()
        {
            using (Form form = new Form())
            using (UnderlayFile file = UnderlayDefinition.GetHost(typeof(DwfDefinition)).GetFile(Host.Sample("plan.dwf"), null))
            {
                ToolTipListBox list = new ToolTipListBox();
                list.Width = 200;
                form.Controls.Add(list);
                list.DisplayMember = "Name";
                list.DataSource = new System.Collections.Generic.List<UnderlayItem>(file.Items);
                form.Show();
                ToolTip tip = (ToolTip)typeof(ToolTipListBox).GetField("tp", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list);
                MethodInfo mouseMove = typeof(ToolTipListBox).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic);

                // A Y of one and a half item heights falls in the second row, whose long name is
                // expected as the tooltip.
                mouseMove.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.None, 0, 5, list.ItemHeight * 3 / 2, 0) });
                Assert.Equal("First floor plan north wing revision C services", tip.GetToolTip(list));
                // Half an item height hits the first row, which is expected to fit, so the tooltip
                // is cleared.
                mouseMove.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.None, 0, 5, list.ItemHeight / 2, 0) });
                Assert.Equal("", tip.GetToolTip(list));
            }
        }
    }
}
