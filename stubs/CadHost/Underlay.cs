// Stand-in for the CAD host: underlay files, definitions and references.
//
// An underlay file here is plain text, one line per sheet (DWF) or design model (DGN):
//   name | units | minX,minY,maxX,maxY | partial or full | layer=on, layer=off, ...
// A DGN line gives its units as master/sub, for example Meters/Millimeters, and its extents in
// master units. Blank lines are skipped; a file with no other lines has no items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum UnderlayLayerState { Off, On }

    public class UnderlayLayer
    {
        internal UnderlayLayer(string name, UnderlayLayerState state) { Name = name; State = state; }

        public string Name { get; }
        public UnderlayLayerState State { get; set; }
    }

    /// <summary>A reference's layers; the indexer writes a layer's state back to the reference.</summary>
    public class UnderlayLayerCollection : System.Collections.IEnumerable
    {
        private readonly UnderlayReference m_reference;
        private readonly UnderlayLayer[] m_layers;

        internal UnderlayLayerCollection(UnderlayReference reference, UnderlayLayer[] layers)
        {
            m_reference = reference;
            m_layers = layers;
        }

        public int Count { get { return m_layers.Length; } }

        /// <summary>
        /// The indexer has only a setter in this stub; the host's collection also reads a layer by
        /// index. Here a layer can only be read through enumeration.
        /// </summary>
        public UnderlayLayer this[int index]
        {
            set
            {
                m_layers[index] = value;
                m_reference.m_layerStates[value.Name] = value.State;
            }
        }

        /// <summary>An array's enumerator, so writing through the indexer does not end a loop over it.</summary>
        public System.Collections.IEnumerator GetEnumerator() { return m_layers.GetEnumerator(); }
    }

    public class UnderlayItem : IDisposable
    {
        private readonly UnitsValue m_units;
        private readonly Extents2d m_extents;

        internal UnderlayItem(string name, UnitsValue units, Extents2d extents, bool partial, UnderlayLayer[] layers)
        {
            Name = name;
            m_units = units;
            m_extents = extents;
            UsingPartialContent = partial;
            Layers = layers;
        }

        public string Name { get; }
        public virtual UnitsValue Units { get { return m_units; } }
        public virtual Extents2d Extents { get { return m_extents; } }
        public bool UsingPartialContent { get; }
        internal UnderlayLayer[] Layers { get; }

        /// <summary>The item holds no resources: it stays usable after Dispose.</summary>
        public void Dispose() { }
    }

    public class DgnUnderlayItem : UnderlayItem
    {
        private readonly UnitsValue m_subUnits;

        internal DgnUnderlayItem(string name, UnitsValue masterUnits, UnitsValue subUnits, Extents2d extents, bool partial, UnderlayLayer[] layers)
            : base(name, masterUnits, extents, partial, layers)
        {
            m_subUnits = subUnits;
        }

        public bool UseMasterUnits { get; set; } = true;

        public override UnitsValue Units { get { return UseMasterUnits ? base.Units : m_subUnits; } }

        public override Extents2d Extents
        {
            get
            {
                Extents2d e = base.Extents;
                double f = UseMasterUnits ? 1.0 : UnitsConverter.GetConversionFactor(base.Units, m_subUnits);
                return new Extents2d(new Point2d(e.MinPoint.X * f, e.MinPoint.Y * f), new Point2d(e.MaxPoint.X * f, e.MaxPoint.Y * f));
            }
        }
    }

    public class UnderlayFile : IDisposable
    {
        internal UnderlayFile(List<UnderlayItem> items) { Items = items; }

        public ICollection<UnderlayItem> Items { get; }

        public void Dispose() { }
    }

    /// <summary>Reads underlay files of one type.</summary>
    public class UnderlayHost
    {
        private readonly bool m_dgn;

        internal UnderlayHost(bool dgn) { m_dgn = dgn; }

        /// <summary>
        /// The password is ignored in this stub, while the host uses it to open a
        /// password-protected underlay file. Both missing files and missing folders give
        /// FileNotFound before any read is tried.
        /// </summary>
        public UnderlayFile GetFile(string path, string password)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                throw new Exception(ErrorStatus.FileNotFound);
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new Exception(ErrorStatus.FileAccessErr);
            }
            try
            {
                return new UnderlayFile(lines.Where(l => l.Trim().Length > 0).Select(ParseItem).ToList());
            }
            catch (System.Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                throw new Exception(ErrorStatus.InvalidFileFormat);
            }
        }

        private UnderlayItem ParseItem(string line)
        {
            string[] fields = line.Split('|').Select(f => f.Trim()).ToArray();
            if (fields.Length != 5 || fields[0].Length == 0)
                throw new FormatException();
            double[] e = fields[2].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (e.Length != 4 || fields[3] != "partial" && fields[3] != "full")
                throw new FormatException();
            Extents2d extents = new Extents2d(new Point2d(e[0], e[1]), new Point2d(e[2], e[3]));
            UnderlayLayer[] layers = fields[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(l =>
            {
                string[] pair = l.Split('=');
                return new UnderlayLayer(pair[0].Trim(), (UnderlayLayerState)Enum.Parse(typeof(UnderlayLayerState), pair[1].Trim(), true));
            }).ToArray();
            string[] units = fields[1].Split('/');
            if (units.Length != (m_dgn ? 2 : 1))
                throw new FormatException();
            UnitsValue master = (UnitsValue)Enum.Parse(typeof(UnitsValue), units[0]);
            return m_dgn
                ? new DgnUnderlayItem(fields[0], master, (UnitsValue)Enum.Parse(typeof(UnitsValue), units[1]), extents, fields[3] == "partial", layers)
                : new UnderlayItem(fields[0], master, extents, fields[3] == "partial", layers);
        }
    }

    public abstract class UnderlayDefinition : DBObject
    {
        private string m_itemName;

        /// <summary>The named objects dictionary keeps one dictionary of definitions per definition type.</summary>
        public static string GetDictionaryKey(Type definitionType)
        {
            // For DwfDefinition this gives DWF_DEFINITIONS and for DgnDefinition DGN_DEFINITIONS,
            // whereas the host's dictionary keys are ACAD_DWFDEFINITIONS and ACAD_DGNDEFINITIONS.
            return definitionType.Name.Replace("Definition", "").ToUpperInvariant() + "_DEFINITIONS";
        }

        public static UnderlayHost GetHost(Type definitionType) { return new UnderlayHost(definitionType == typeof(DgnDefinition)); }

        public string SourceFileName { get; set; }
        public string ActiveFileName { get; private set; }
        public UnderlayItem UnderlayItem { get; private set; }
        public bool Loaded { get { return UnderlayItem != null; } }

        /// <summary>
        /// Reads the saved file, relative to the drawing's folder when it is relative, and takes the
        /// item that the definition names, else the first.
        /// </summary>
        public void Load(string password)
        {
            string folder = Database == null || Database.Filename == null ? "" : Path.GetDirectoryName(Database.Filename);
            string path = Path.GetFullPath(Path.Combine(folder, SourceFileName));
            using (UnderlayFile file = GetHost(GetType()).GetFile(path, password))
            {
                ActiveFileName = path;
                UnderlayItem = file.Items.FirstOrDefault(i => i.Name == m_itemName) ?? file.Items.FirstOrDefault();
            }
            ItemChanged();
        }

        public void SetUnderlayItem(string sourceFileName, string activeFileName, UnderlayItem item)
        {
            SourceFileName = sourceFileName;
            ActiveFileName = activeFileName;
            UnderlayItem = item;
            m_itemName = item.Name;
            ItemChanged();
        }

        internal virtual void ItemChanged() { }
    }

    public class DwfDefinition : UnderlayDefinition
    {
    }

    public class DgnDefinition : UnderlayDefinition
    {
        private bool m_useMasterUnits = true;

        /// <summary>Switches the definition's item between master and sub units.</summary>
        public bool UseMasterUnits
        {
            get { return m_useMasterUnits; }
            set { m_useMasterUnits = value; ItemChanged(); }
        }

        internal override void ItemChanged()
        {
            DgnUnderlayItem item = UnderlayItem as DgnUnderlayItem;
            if (item != null)
                item.UseMasterUnits = m_useMasterUnits;
        }
    }

    public abstract class UnderlayReference : Entity
    {
        internal Dictionary<string, UnderlayLayerState> m_layerStates = new Dictionary<string, UnderlayLayerState>();
        private Point2d[] m_boundary = new Point2d[0];

        public ObjectId DefinitionId { get; set; }
        public Point3d Position { get; set; }
        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1.0);
        public bool IsClipped { get; set; }

        /// <summary>From underlay coordinates to the drawing: scale, rotation, the plane of the normal, position.</summary>
        public Matrix3d Transform { get { return Matrix3d.Placement(Position, Normal, Rotation, ScaleFactors); } }

        private UnderlayDefinition Definition { get { return (UnderlayDefinition)DefinitionId.Database.Lookup(DefinitionId.Handle); } }

        public Point2d[] GetClipBoundary() { return (Point2d[])m_boundary.Clone(); }

        /// <summary>Two opposite corners of a rectangle, or three or more points of a polygon; null clears it.</summary>
        public void SetClipBoundary(Point2d[] points)
        {
            if (points == null)
                points = new Point2d[0];
            else if (points.Length < 2 || points.Length == 2 && (points[0].X == points[1].X || points[0].Y == points[1].Y))
                throw new Exception(ErrorStatus.InvalidInput);
            m_boundary = (Point2d[])points.Clone();
        }

        /// <summary>The layers of the definition's item, each with this reference's own state.</summary>
        public UnderlayLayerCollection UnderlayLayerCollection
        {
            get
            {
                UnderlayItem item = Definition.UnderlayItem;
                UnderlayLayerState state;
                return new UnderlayLayerCollection(this, (item == null ? new UnderlayLayer[0] : item.Layers).Select(l =>
                    new UnderlayLayer(l.Name, m_layerStates.TryGetValue(l.Name, out state) ? state : l.State)).ToArray());
            }
        }

        internal override string Describe()
        {
            UnderlayDefinition def = Definition;
            return base.Describe() + " " + (def.m_owner == null ? "" : def.m_owner.NameOf(def))
                + " saved=" + def.SourceFileName + " found=" + def.ActiveFileName
                + " position=" + Position + " scale=" + Point2d.Format(ScaleFactors.X)
                + " rotation=" + Point2d.Format(Rotation * 180.0 / Math.PI)
                + " clip=" + (IsClipped ? "on" : "off") + (m_boundary.Length > 0 ? " boundary=" + string.Concat(m_boundary) : "")
                + " layers=" + string.Join(",", UnderlayLayerCollection.Cast<UnderlayLayer>().Select(l => l.Name + ":" + l.State.ToString().ToLowerInvariant()));
        }

        internal override DBObject Snapshot()
        {
            UnderlayReference copy = (UnderlayReference)base.Snapshot();
            copy.m_layerStates = new Dictionary<string, UnderlayLayerState>(m_layerStates);
            return copy;
        }
    }

    public class DwfReference : UnderlayReference
    {
    }

    public class DgnReference : UnderlayReference
    {
    }
}
