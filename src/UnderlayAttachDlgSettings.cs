/*
 * Records three checkbox states and a path-type index for the attach dialog. The values are fixed
 * at construction and exposed read-only.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Underlay
{
	internal class UnderlayAttachDlgSettings
	{

		private bool m_scaleChecked;
		private bool m_insertionChecked;
		private bool m_rotationChecked;
		private int m_pathTypeIndex;

		public UnderlayAttachDlgSettings(bool scaleCheck, bool insertCheck, bool rotatCheck, int pathTypeIndex)
		{
			m_scaleChecked = scaleCheck;
			m_insertionChecked = insertCheck;
			m_rotationChecked = rotatCheck;
			m_pathTypeIndex = pathTypeIndex;
		}

		public bool ScaleCheck
		{
			get {return m_scaleChecked;}
		}

		public bool InsertionCheck
		{
			get {return m_insertionChecked;}
		}

		public bool RotationCheck
		{
			get {return m_rotationChecked;}
		}

		/// <summary>
		/// Returned as given; nothing here limits it to a range.
		/// </summary>
		public int PathTypeIndex
		{
			get {return m_pathTypeIndex;}
		}
	}
}
