/*
 * Holds the choices collected by the attach dialog: whether to prompt for insertion, scale and
 * rotation, a master-units flag, fixed insertion point, scale and rotation values, the saved path,
 * a key, sheet units and sheet extents. Every value is set once in the constructor and exposed
 * through read-only properties, so an instance never changes after it is built.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Underlay
{
	internal class UnderlayAttachDlgParameters
	{
		// parameters
		private bool m_bInsertion;
		private bool m_bScale;
		private bool m_bRotation;
		private bool m_bMasterUnits;
		private Point3d m_insertionPt;
		private Scale3d m_scaleFactor;
		private double m_rotationFactor;
		private string m_savedPath;
		private string m_key;
		private UnitsValue m_sheetUnits;
		private Extents2d m_extents;

		/// <summary>
		/// Each argument is stored as passed, with no checks; savedfile is exposed as SavedPath and
		/// extents as SheetExtents.
		/// </summary>
		public UnderlayAttachDlgParameters(bool promptInsertion,
		                                   bool promptScale,
										   bool promptRotation,
										   bool masterUnits,
		                                   Point3d insertionPt,
		                                   Scale3d scaleFactor,
		                                   double rotationFactor,
		                                   string savedfile,
		                                   string key,
		                                   UnitsValue sheetUnits,
		                                   Extents2d extents)
		                                   				  
		{
			m_bInsertion = promptInsertion;
			m_bScale = promptScale;
			m_bRotation = promptRotation;
			m_bMasterUnits = masterUnits;
			m_insertionPt = insertionPt;
			m_scaleFactor = scaleFactor;
			m_rotationFactor = rotationFactor;
			m_savedPath = savedfile;
			m_key = key;
			m_sheetUnits = sheetUnits;
			m_extents = extents;
		}

		public Extents2d SheetExtents
		{
			get {return m_extents;}
		}

		public UnitsValue SheetUnits
		{
			get {return m_sheetUnits;}
		}
		
		public string Key
		{
			get {return m_key;}
		}

		public string SavedPath
		{
			get {return m_savedPath;}
		}
		
		public bool PromptInsertion
		{
			get {return m_bInsertion;}
		}

		public bool PromptScale
		{
			get {return m_bScale;}
		}

		public bool PromptRotation
		{
			get {return m_bRotation;}
		}
		
		public bool MasterUnits
		{
			get {return m_bMasterUnits;}
		}

		public Point3d InsertionPoint
		{
			get {return m_insertionPt;}
		}

		public Scale3d ScaleFactor
		{
			get {return m_scaleFactor;}
		}

		/// <summary>
		/// Returned exactly as passed to the constructor; nothing here converts or limits it.
		/// </summary>
		public double RotationFactor
		{
			get {return m_rotationFactor;}
		}

    }
}
