// Stand-in for the CAD host: the drawing store, its objects and its transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DistanceUnitFormat { Decimal = 2 }

    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4,
        Centimeters = 5, Meters = 6, Kilometers = 7, Yards = 10
    }

    public static class UnitsConverter
    {
        /// <summary>How many 'to' units one 'from' unit is; undefined units count as the other unit.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to)
        {
            if (from == UnitsValue.Undefined || to == UnitsValue.Undefined)
                return 1.0;
            return Meters(from) / Meters(to);
        }

        private static double Meters(UnitsValue units)
        {
            switch (units)
            {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Miles: return 1609.344;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Kilometers: return 1000.0;
                case UnitsValue.Yards: return 0.9144;
                default: return 1.0;
            }
        }
    }

    public static class SymbolUtilityServices
    {
        private const string NotInNames = "<>/\\\":;?*=`,|";

        /// <summary>Replaces each character that a symbol name may not hold with '_'.</summary>
        public static string RepairSymbolName(string name, bool allowVerticalBar)
        {
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if ((NotInNames.IndexOf(chars[i]) >= 0 || char.IsControl(chars[i])) && !(allowVerticalBar && chars[i] == '|'))
                    chars[i] = '_';
            }
            return new string(chars);
        }
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>
        /// A fixed string here, whereas AutoCAD reports the name of the running product.
        /// </summary>
        public string Product { get { return "CAD host stand-in"; } }
    }

    public struct ObjectId
    {
        public static readonly ObjectId Null = new ObjectId();

        internal ObjectId(Database database, long handle) { Database = database; Handle = handle; }

        internal Database Database { get; }
        internal long Handle { get; }
    }

    public class Database
    {
        private readonly Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        private long m_nextHandle = 1;

        /// <summary>An empty drawing; a file name makes it a named (titled) one.</summary>
        internal Database(string filename)
        {
            Filename = filename;
            SystemVariables["DWGTITLED"] = (short)(filename == null ? 0 : 1);
            TransactionManager = new TransactionManager();
            NamedObjectsDictionaryId = Add(new DBDictionary());
            CurrentSpaceId = Add(new BlockTableRecord());
        }

        internal Dictionary<string, object> SystemVariables { get; } = new Dictionary<string, object>
        {
            { "FILEDIA", (short)1 }, { "LUPREC", (short)4 }, { "AUPREC", (short)0 }
        };

        public string Filename { get; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        /// <summary>
        /// Both axes are fixed to world X and Y here; in AutoCAD Ucsxdir and Ucsydir follow the
        /// drawing's current UCS.
        /// </summary>
        public Vector3d Ucsxdir { get { return new Vector3d(1, 0, 0); } }
        public Vector3d Ucsydir { get { return new Vector3d(0, 1, 0); } }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager { get; }

        internal ObjectId Add(DBObject obj)
        {
            obj.m_database = this;
            obj.m_handle = m_nextHandle++;
            m_objects[obj.m_handle] = obj;
            return obj.ObjectId;
        }

        internal void Remove(DBObject obj) { m_objects.Remove(obj.m_handle); }

        internal DBObject Find(long handle)
        {
            DBObject obj;
            return m_objects.TryGetValue(handle, out obj) ? obj : null;
        }

        internal DBObject Lookup(long handle)
        {
            DBObject obj = Find(handle);
            if (obj == null)
                throw new Exception(ErrorStatus.KeyNotFound);
            return obj;
        }
    }

    public abstract class DBObject : IDisposable
    {
        internal Database m_database;
        internal long m_handle;
        internal DBDictionary m_owner;
        internal bool m_writeEnabled;

        public Database Database { get { return m_database; } }
        public ObjectId ObjectId { get { return m_database == null ? ObjectId.Null : new ObjectId(m_database, m_handle); } }
        public bool IsWriteEnabled { get { return m_writeEnabled; } }

        public void UpgradeOpen() { m_database.TransactionManager.TopTransaction.OpenForWrite(this); }

        public void DowngradeOpen() { m_writeEnabled = false; }

        /// <summary>Closing an object leaves it in the drawing.</summary>
        public void Dispose() { }

        /// <summary>A copy of the state that Abort puts back; collections are copied by the types that hold them.</summary>
        internal virtual DBObject Snapshot() { return (DBObject)MemberwiseClone(); }

        internal void Restore(DBObject saved)
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(saved));
            }
        }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>Draws the entity as one line of text on the command line.</summary>
        public void Draw() { Console.WriteLine("\n[" + m_handle.ToString("X") + "] " + Describe()); }

        /// <summary>
        /// Highlight and Unhighlight do nothing here; in AutoCAD they show and clear the entity's
        /// highlighting on screen.
        /// </summary>
        public void Highlight() { }

        public void Unhighlight() { }

        internal virtual string Describe() { return GetType().Name; }
    }

    public class BlockTableRecord : DBObject
    {
        /// <summary>
        /// No open-for-write check here; AutoCAD throws eNotOpenForWrite when appending to a record
        /// opened only for read.
        /// </summary>
        public ObjectId AppendEntity(Entity entity) { return m_database.Add(entity); }
    }

    public struct DBDictionaryEntry
    {
        private readonly DictionaryEntry m_entry;

        internal DBDictionaryEntry(string key, ObjectId value) { m_entry = new DictionaryEntry(key, value); }

        public static explicit operator DictionaryEntry(DBDictionaryEntry entry) { return entry.m_entry; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        private SortedDictionary<string, ObjectId> m_entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key) { return key != null && m_entries.ContainsKey(key); }

        public ObjectId GetAt(string key)
        {
            if (!Contains(key))
                throw new Exception(ErrorStatus.KeyNotFound);
            return m_entries[key];
        }

        /// <summary>Adds the object to the drawing when it is new there.</summary>
        public ObjectId SetAt(string key, DBObject value)
        {
            // The dictionary need not be open for write here, whereas AutoCAD requires it for
            // SetAt, Remove and SetName.
            ObjectId id = value.m_database == null ? m_database.Add(value) : value.ObjectId;
            value.m_owner = this;
            m_entries[key] = id;
            return id;
        }

        /// <summary>A key that is not there throws, as in GetAt.</summary>
        public void Remove(string key)
        {
            // Remove returns nothing here; AutoCAD's Remove(string) returns the ObjectId of the
            // entry it took out.
            GetAt(key);
            m_entries.Remove(key);
        }

        public void SetName(string oldKey, string newKey)
        {
            ObjectId id = GetAt(oldKey);
            m_entries.Remove(oldKey);
            m_entries[newKey] = id;
        }

        public IEnumerator GetEnumerator()
        {
            return m_entries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        }

        internal string NameOf(DBObject obj)
        {
            return m_entries.Where(e => e.Value.Handle == obj.m_handle).Select(e => e.Key).FirstOrDefault();
        }

        internal override DBObject Snapshot()
        {
            DBDictionary copy = (DBDictionary)base.Snapshot();
            copy.m_entries = new SortedDictionary<string, ObjectId>(m_entries, StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    public class TransactionManager
    {
        public Transaction TopTransaction { get; internal set; }

        public Transaction StartTransaction() { return TopTransaction = new Transaction(this, TopTransaction); }
    }

    /// <summary>
    /// Abort, or Dispose without Commit, puts back each object it opened for write and takes the
    /// objects it added out of the drawing; Commit draws each entity it added or changed.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager m_manager;
        private readonly Transaction m_parent;
        private readonly Dictionary<DBObject, DBObject> m_saved = new Dictionary<DBObject, DBObject>();
        private readonly List<DBObject> m_added = new List<DBObject>();
        private bool m_ended;

        internal Transaction(TransactionManager manager, Transaction parent)
        {
            m_manager = manager;
            m_parent = parent;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            DBObject obj = id.Database.Lookup(id.Handle);
            if (mode == OpenMode.ForWrite)
                OpenForWrite(obj);
            return obj;
        }

        internal void OpenForWrite(DBObject obj)
        {
            if (!m_saved.ContainsKey(obj) && !m_added.Contains(obj))
                m_saved[obj] = obj.Snapshot();
            obj.m_writeEnabled = true;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add)
                m_added.Add(obj);
        }

        public void Commit()
        {
            End();
            if (m_parent != null)
            {
                // The parent takes the changes over, so that its own Abort still undoes them.
                foreach (KeyValuePair<DBObject, DBObject> saved in m_saved)
                {
                    if (!m_parent.m_saved.ContainsKey(saved.Key) && !m_parent.m_added.Contains(saved.Key))
                        m_parent.m_saved[saved.Key] = saved.Value;
                }
                m_parent.m_added.AddRange(m_added);
            }
            foreach (Entity entity in m_added.Concat(m_saved.Keys).OfType<Entity>().Distinct().OrderBy(e => e.m_handle))
                entity.Draw();
        }

        public void Abort()
        {
            foreach (KeyValuePair<DBObject, DBObject> saved in m_saved)
                saved.Key.Restore(saved.Value);
            foreach (DBObject obj in m_added)
                obj.m_database.Remove(obj);
            End();
        }

        public void Dispose()
        {
            if (!m_ended)
                Abort();
        }

        private void End()
        {
            m_ended = true;
            m_manager.TopTransaction = m_parent;
            foreach (DBObject obj in m_saved.Keys.Concat(m_added))
                obj.m_writeEnabled = false;
        }
    }
}
