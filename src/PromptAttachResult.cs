/*
 * Holds the outcome of an underlay attachment prompt as a status and the ObjectId of the attached
 * underlay. The constructor chosen sets the status, and neither value changes afterward.
 */
namespace Autodesk.AutoCAD.Underlay
{
    /// <summary>
    /// This class is used to as a return type for the attachment command
    /// </summary>
    public class PromptAttachResult
    {
        private Autodesk.AutoCAD.EditorInput.PromptStatus m_status;
        private Autodesk.AutoCAD.DatabaseServices.ObjectId m_underlayId;

        public PromptAttachResult()
        {
            // A result built without an id counts as cancelled, and UnderlayId keeps its default
            // value, so callers should check Status before they use the id.
            this.m_status = Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel;
        }

        public PromptAttachResult(Autodesk.AutoCAD.DatabaseServices.ObjectId id )
        {
            this.m_status = Autodesk.AutoCAD.EditorInput.PromptStatus.OK;
            this.m_underlayId = id;
        }

        public Autodesk.AutoCAD.EditorInput.PromptStatus Status { get { return this.m_status; } }
        public Autodesk.AutoCAD.DatabaseServices.ObjectId UnderlayId { get { return this.m_underlayId; } }

    }
}
