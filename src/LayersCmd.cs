/*
 * Opens the layer dialog for a DWF or DGN underlay. The dialog is shown modally only when its
 * Initialize call accepts the underlay, and it is disposed afterwards.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Underlay
{
	internal class LayersCmd
	{
		Editor m_ed;
		string m_underlayExtension;
		ObjectId m_underlayId;
		
		public LayersCmd()
		{
			m_ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
		}
		
		public void Execute( ObjectId id, string underlayExtension)
		{
			m_underlayExtension = underlayExtension;
			m_underlayId = id;

			// The comparison is exact and case-sensitive; any other extension returns silently.
			if (m_underlayExtension != "DWF" && m_underlayExtension != "DGN")
				return;

			using(UnderlayLayersDialog dlg = new UnderlayLayersDialog(m_underlayExtension))
			{
				// make sure its valid and if it is then show the dialog
				if(dlg.Initialize(m_underlayId, underlayExtension))
					Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
			}
		}
	}
}
