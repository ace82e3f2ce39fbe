/*
 * Declares the host commands for DWF and DGN underlays: attach, clip and layers. Each DWF/DGN pair
 * runs the same code, told apart only by a file descriptor or a reference type. Attach does
 * everything in one transaction: it asks for a file until GetSheets returns sheets, shows the
 * attach dialog seeded with the settings kept on this instance, and finds the definition id by key
 * in the underlay dictionary under the named objects dictionary. It then builds the reference,
 * drags the values the user chose to place on screen, appends the reference to the current space
 * and commits. Clip and layers pick a reference of exactly the matching type and pass its id to
 * ClipCmd or LayersCmd. Every cancel returns an empty PromptAttachResult before Commit, so
 * disposing the transaction undoes whatever was done in it.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Autodesk.AutoCAD.Underlay
{
    /// <summary>
    /// The commands that the host calls: attach, clip and layers, for DWF and DGN underlays.
    /// </summary>
    public class UnderlayCommands
    {
        /// <summary>
        /// The display name also builds the open prompt: "DWF" gives the dialog name
        /// "DWFopenDialog" and is formatted into the caption.
        /// </summary>
        private static UnderlayFileDescriptor m_dwfDescriptor = new UnderlayFileDescriptor(
            typeof(DwfDefinition), typeof(DwfReference), "DWF", new String[] { "dwf" });

        private static UnderlayFileDescriptor m_dgnDescriptor = new UnderlayFileDescriptor(
            typeof(DgnDefinition), typeof(DgnReference), "DGN", new String[] { "dgn" });

        // the attach dialog's check boxes and path type, kept from one attach to the next
        private UnderlayAttachDlgSettings m_settings = new UnderlayAttachDlgSettings(true, true, false, 0);

        [CommandMethod("DWFATTACH")]
        public void DwfAttach()
        {
            Attach(m_dwfDescriptor);
        }

        [CommandMethod("DGNATTACH")]
        public void DgnAttach()
        {
            Attach(m_dgnDescriptor);
        }

        [CommandMethod("DWFCLIP")]
        public void DwfClip()
        {
            // The allowed class is matched exactly, so DWFCLIP rejects a DGN reference. Any status
            // other than OK, such as a cancel, skips the command.
            PromptEntityResult res = PickReference(typeof(DwfReference), "DWF");
            if (res.Status == PromptStatus.OK)
                new ClipCmd().Execute(res.ObjectId, "DWF");
        }

        [CommandMethod("DGNCLIP")]
        public void DgnClip()
        {
            PromptEntityResult res = PickReference(typeof(DgnReference), "DGN");
            if (res.Status == PromptStatus.OK)
                new ClipCmd().Execute(res.ObjectId, "DGN");
        }

        [CommandMethod("DWFLAYERS")]
        public void DwfLayers()
        {
            PromptEntityResult res = PickReference(typeof(DwfReference), "DWF");
            if (res.Status == PromptStatus.OK)
                new LayersCmd().Execute(res.ObjectId, "DWF");
        }

        [CommandMethod("DGNLAYERS")]
        public void DgnLayers()
        {
            PromptEntityResult res = PickReference(typeof(DgnReference), "DGN");
            if (res.Status == PromptStatus.OK)
                new LayersCmd().Execute(res.ObjectId, "DGN");
        }

        /// <summary>
        /// Asks for a file, lets the attach dialog choose the sheet, the key and the values, and
        /// inserts a reference to it in the current space; all of it in one transaction, which a
        /// cancel in the dialog or in a prompt aborts.
        /// </summary>
        internal PromptAttachResult Attach(UnderlayFileDescriptor desc)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The same host object goes to GetSheets and to the dialog, so both work on the
            // definition type's host.
            UnderlayHost host = UnderlayDefinition.GetHost(desc.DefinitionType);

            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                PromptOpenFileOptions open = new PromptOpenFileOptions("");
                open.DialogName = desc.DisplayName + "openDialog";
                open.DialogCaption = string.Format(LocalResources.GetString("ID_OPENFILEDIA_TITLE"),
                    desc.DisplayName);
                open.Filter = desc.FileFilter;

                // Asked again until a readable file is chosen, as the dialog's Browse button does.
                PromptFileNameResult pfnr = null;
                UnderlayItem[] sheets = null;
                // GetSheets giving null sends the loop back to the file prompt. Only a prompt that
                // does not return OK leaves without a file.
                while (sheets == null)
                {
                    pfnr = doc.Editor.GetFileNameForOpen(open);
                    if (pfnr.Status != PromptStatus.OK)
                        return new PromptAttachResult();

                    sheets = AttachUnderlayDialog.GetSheets(pfnr.StringResult, host, desc, false, true);
                }

                UnderlayAttachDlgParameters result;
                using (AttachUnderlayDialog dlg = new AttachUnderlayDialog(host, sheets, desc))
                {
                    dlg.IncomingFile = pfnr.StringResult;
                    // OnLoad starts the path type at full path, so the kept one is set once loaded.
                    dlg.Load += delegate { dlg.SetInitialState(m_settings, false); };
                    // Returning here leaves m_settings untouched, so a cancelled dialog keeps the
                    // settings of the last successful attach.
                    if (Application.ShowModalDialog(dlg) != DialogResult.OK)
                        return new PromptAttachResult();

                    // Saved before the drags below, so the settings are kept even when a later
                    // prompt is cancelled.
                    m_settings = dlg.Settings;
                    result = dlg.Result;
                }

                // This needs result.Key to already be in that dictionary at this point. GetAt
                // throws on a missing key, and the throw leaves the using block without Commit.
                DBDictionary nod = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary udDict = (DBDictionary)tr.GetObject(
                    nod.GetAt(UnderlayDefinition.GetDictionaryKey(desc.DefinitionType)), OpenMode.ForRead);

                // The descriptor's reference type must have a public parameterless constructor.
                UnderlayReference reference = (UnderlayReference)Activator.CreateInstance(desc.ReferenceType);
                reference.DefinitionId = udDict.GetAt(result.Key);
                // These are the final values when no drag is asked for, and the starting values
                // when one is.
                reference.Position = result.InsertionPoint;
                reference.ScaleFactors = result.ScaleFactor;
                reference.Rotation = result.RotationFactor;

                UnderlayAttachJig jig = new UnderlayAttachJig(reference, result.ScaleFactor, result.RotationFactor);
                jig.InsertionPoint = result.InsertionPoint;
                jig.ScaleFactor = result.ScaleFactor;
                jig.RotationFactor = result.RotationFactor;
                // Drags run in the order insertion, scale, rotation, and the || chain stops at the
                // first one cancelled. The reference is then never appended, and the uncommitted
                // transaction is disposed.
                if ((result.PromptInsertion && !Drag(jig, PromptTypeOptions.InsertionPoint))
                    || (result.PromptScale && !Drag(jig, PromptTypeOptions.ScaleFactor))
                    || (result.PromptRotation && !Drag(jig, PromptTypeOptions.RotationFactor)))
                {
                    return new PromptAttachResult();
                }

                // The space is opened for write only after every prompt has passed.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                ObjectId id = space.AppendEntity(reference);
                // Registers the new reference with the transaction, so an abort or uncommitted
                // dispose covers it too.
                tr.AddNewlyCreatedDBObject(reference, true);
                tr.Commit();

                return new PromptAttachResult(id);
            }
        }

        /// <summary>
        /// Drags one value on screen; a keyword answer (UNITS) asks for it again. False when cancelled.
        /// </summary>
        private static bool Drag(UnderlayAttachJig jig, PromptTypeOptions prompt)
        {
            // PromptType chooses which of the three values this drag samples.
            jig.PromptType = prompt;

            PromptResult res;
            do
            {
                res = Application.DocumentManager.MdiActiveDocument.Editor.Drag(jig);
            } while (res.Status == PromptStatus.Keyword);

            // Only Cancel fails. None, Error and OK all let the attach go on with the jig's
            // current value.
            return res.Status != PromptStatus.Cancel;
        }

        private static PromptEntityResult PickReference(Type referenceType, string underlayExtension)
        {
            // The leading newline starts the prompt on a new command line. The extension, for
            // example "DWF", is formatted into the resource text.
            PromptEntityOptions opts = new PromptEntityOptions("\n" + string.Format(
                LocalResources.GetString("IDS_SELECTUNDERLAY"), underlayExtension));
            opts.SetRejectMessage("\n" + string.Format(LocalResources.GetString("ERR_NOTUNDERLAY"), underlayExtension));
            // Passing true admits only this exact class; subclasses of it are rejected.
            opts.AddAllowedClass(referenceType, true);

            return Application.DocumentManager.MdiActiveDocument.Editor.GetEntity(opts);
        }
    }
}
