// Stand-in for the CAD host: the command line's prompts, jigs and entity picking.
//
// Each prompt prints its message, keywords and default and reads one line: a point x,y[,z]; a
// distance or angle as a number, or as a point measured from the base point (angles in
// degrees); a keyword by its capital letters or in full, in any case. An empty line is Enter:
// the default keyword, or None where a null response is accepted. Esc, or the end of input,
// cancels.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, None, Keyword, Error }

    public enum SamplerStatus { OK, NoChange }

    /// <summary>
    /// RubberBand, and the Cursor option that sets it, has no effect here; AutoCAD draws a
    /// rubber-band line from the base point while the value is dragged.
    /// </summary>
    public enum CursorType { RubberBand }

    /// <summary>
    /// Only NullResponseAccepted, NoZeroResponseAccepted and NoNegativeResponseAccepted are read by
    /// the prompts here. AutoCAD also applies the others, such as ortho mode and blank handling.
    /// </summary>
    [Flags]
    public enum UserInputControls
    {
        NullResponseAccepted = 1,
        NoZeroResponseAccepted = 2,
        NoNegativeResponseAccepted = 4,
        Accept3dCoordinates = 8,
        AnyBlankTerminatesInput = 16,
        GovernedByOrthoMode = 32
    }

    public class KeywordCollection
    {
        private readonly string[] m_keywords;

        internal KeywordCollection(string keywords)
        {
            m_keywords = (keywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string Default { get; set; }

        internal string Display { get { return m_keywords.Length == 0 ? "" : " [" + string.Join("/", m_keywords) + "]"; } }

        /// <summary>The keyword whose capital letters start the input and that the input starts.</summary>
        internal string Match(string input)
        {
            string upper = input.ToUpperInvariant();
            return m_keywords.FirstOrDefault(k => upper.StartsWith(new string(k.Where(char.IsUpper).ToArray()))
                && k.ToUpperInvariant().StartsWith(upper));
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message, string keywords)
        {
            Message = message;
            Keywords = new KeywordCollection(keywords);
        }

        internal string Message { get; set; }
        public KeywordCollection Keywords { get; }
        public UserInputControls UserInputControls { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        /// <summary>
        /// Keywords come only from the space-separated second argument, and the message is printed
        /// as plain text. AutoCAD also takes the bracketed keyword list written inside the message.
        /// </summary>
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
    }

    public class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string message) : base(message, null) { }

        public string DialogName { get; set; }
        public string DialogCaption { get; set; }
        public string Filter { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private string m_rejectMessage;
        private Type m_allowedClass;
        private bool m_exactMatch;

        public PromptEntityOptions(string message) : base(message, null) { }

        public void SetRejectMessage(string message) { m_rejectMessage = message; }

        /// <summary>
        /// Here a second call replaces the allowed class, and no reject message need be set first.
        /// AutoCAD keeps a list of allowed classes and throws when SetRejectMessage was not called
        /// before AddAllowedClass.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            m_allowedClass = type;
            m_exactMatch = exactMatch;
        }

        internal string Reject(DBObject obj)
        {
            Type t = obj.GetType();
            bool allowed = m_allowedClass == null || (m_exactMatch ? t == m_allowedClass : m_allowedClass.IsAssignableFrom(t));
            return allowed ? null : m_rejectMessage;
        }
    }

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message, null) { }

        public JigPromptPointOptions(string message, string keywords) : base(message, keywords) { }
    }

    public abstract class JigPromptValueOptions : PromptOptions
    {
        protected JigPromptValueOptions(string message, string keywords) : base(message, keywords) { }

        public CursorType Cursor { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public double DefaultValue { get; set; }
    }

    public class JigPromptDistanceOptions : JigPromptValueOptions
    {
        public JigPromptDistanceOptions(string message, string keywords) : base(message, keywords) { }
    }

    public class JigPromptAngleOptions : JigPromptValueOptions
    {
        public JigPromptAngleOptions(string message) : base(message, null) { }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptResult input, Point3d value) : base(input.Status, input.StringResult) { Value = value; }

        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptResult input, double value) : base(input.Status, input.StringResult) { Value = value; }

        public double Value { get; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string stringResult) : base(status, stringResult) { }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) : base(status, null) { ObjectId = id; }

        public ObjectId ObjectId { get; }
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }

        protected Entity Entity { get; }

        protected internal abstract bool Update();
    }

    public abstract class DrawJig : Jig
    {
        protected internal abstract bool WorldDraw(WorldDraw draw);
    }

    /// <summary>Each Acquire call reads one typed input; the last one is the result of the drag.</summary>
    public class JigPrompts
    {
        internal PromptResult Result { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            Point3d point = Point3d.Origin;
            PromptResult input = Editor.ReadValue(options, null, text => Editor.TryPoint(text, out point) ? null : Editor.Invalid);
            PromptPointResult result = new PromptPointResult(input, point);
            Result = result;
            return result;
        }

        public PromptDoubleResult AcquireDistance(JigPromptDistanceOptions options)
        {
            return Acquire(options, Converter.DistanceToString(options.DefaultValue), 1.0,
                (from, to) => Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Y - from.Y, 2) + Math.Pow(to.Z - from.Z, 2)));
        }

        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions options)
        {
            // Typed numbers are always taken as degrees counterclockwise from X here; AutoCAD
            // reads them in the drawing's angle units, base and direction.
            return Acquire(options, Converter.AngleToString(options.DefaultValue), Math.PI / 180.0,
                (from, to) => Math.Atan2(to.Y - from.Y, to.X - from.X));
        }

        /// <summary>A typed number is taken in the given unit; a typed point is measured from the base point.</summary>
        private PromptDoubleResult Acquire(JigPromptValueOptions options, string defaultText, double unit,
            Func<Point3d, Point3d, double> fromBasePoint)
        {
            double value = 0.0;
            PromptResult input = Editor.ReadValue(options, defaultText, text =>
            {
                Point3d point;
                if (options.UseBasePoint && Editor.TryPoint(text, out point))
                    value = fromBasePoint(options.BasePoint, point);
                else if (Editor.TryNumber(text, out value))
                    value *= unit;
                else
                    return Editor.Invalid;
                return value < 0 && (options.UserInputControls & UserInputControls.NoNegativeResponseAccepted) != 0
                    || value == 0 && (options.UserInputControls & UserInputControls.NoZeroResponseAccepted) != 0
                    ? "\nThe value must be positive and not zero." : null;
            });
            PromptDoubleResult result = new PromptDoubleResult(input, value);
            Result = result;
            return result;
        }
    }

    public class Editor
    {
        public void WriteMessage(string message) { Console.Write(message); }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            PromptResult input = ReadValue(options, null, text => "\nInvalid option keyword.");
            return input.Status == PromptStatus.Keyword ? new PromptResult(PromptStatus.OK, input.StringResult) : input;
        }

        /// <summary>The file name is typed on the command line; it comes back as a full path.</summary>
        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            // DialogName and Filter are ignored and no file dialog opens here; AutoCAD shows a
            // file dialog built from them when FILEDIA is 1.
            options.Message = "\n" + options.DialogCaption;
            PromptResult input = ReadValue(options, null, text => null);
            return new PromptFileNameResult(input.Status, input.Status == PromptStatus.OK ? Path.GetFullPath(input.StringResult.Trim('"')) : null);
        }

        /// <summary>The entity is picked by typing the handle that its drawn line shows.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            ObjectId id = ObjectId.Null;
            PromptResult input = ReadValue(options, null, text =>
            {
                long handle;
                Entity entity = long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle)
                    ? db.Find(handle) as Entity : null;
                if (entity == null)
                    return "\nNo entity has that handle.";
                string reject = options.Reject(entity);
                if (reject == null)
                    id = entity.ObjectId;
                return reject;
            });
            return new PromptEntityResult(input.Status, id);
        }

        /// <summary>One typed input is one sample; the entity is updated or the jig drawn when the sample is OK.</summary>
        public PromptResult Drag(Jig jig)
        {
            JigPrompts prompts = new JigPrompts();
            if (jig.Sampler(prompts) == SamplerStatus.OK)
            {
                if (jig is EntityJig)
                    ((EntityJig)jig).Update();
                else
                    ((DrawJig)jig).WorldDraw(new WorldDraw());
            }
            return prompts.Result ?? new PromptResult(PromptStatus.Error, null);
        }

        internal const string Invalid = "\nInvalid input.";

        /// <summary>
        /// Prints the prompt and reads lines until one is Enter, a keyword, Esc or text that the
        /// check takes (it returns null); otherwise the check's message is shown and it asks again.
        /// </summary>
        internal static PromptResult ReadValue(PromptOptions options, string defaultText, Func<string, string> check)
        {
            while (true)
            {
                string shownDefault = options.Keywords.Default ?? defaultText;
                Console.Write(options.Message + options.Keywords.Display + (shownDefault == null ? "" : " <" + shownDefault + ">") + ": ");
                string line = Console.ReadLine();
                if (line != null && Console.IsInputRedirected)
                    Console.WriteLine(line);
                line = line == null ? null : line.Trim();
                if (line == null || line.Equals("Esc", StringComparison.OrdinalIgnoreCase) || line == "\u001b")
                {
                    Console.Write("*Cancel*");
                    return new PromptResult(PromptStatus.Cancel, null);
                }
                if (line.Length == 0)
                {
                    if (options.Keywords.Default != null)
                        return new PromptResult(PromptStatus.Keyword, options.Keywords.Default);
                    if ((options.UserInputControls & UserInputControls.NullResponseAccepted) != 0)
                        return new PromptResult(PromptStatus.None, null);
                    continue;
                }
                string keyword = options.Keywords.Match(line);
                if (keyword != null)
                    return new PromptResult(PromptStatus.Keyword, keyword);
                string message = check(line);
                if (message == null)
                    return new PromptResult(PromptStatus.OK, line);
                Console.Write(message);
            }
        }

        internal static bool TryNumber(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Only absolute x,y or x,y,z input is read here, a missing z being 0. AutoCAD also accepts
        /// relative @ and polar distance&lt;angle input.
        /// </summary>
        internal static bool TryPoint(string text, out Point3d point)
        {
            double[] v = new double[3];
            string[] parts = text.Split(',');
            point = Point3d.Origin;
            if (parts.Length < 2 || parts.Length > 3)
                return false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!TryNumber(parts[i], out v[i]))
                    return false;
            }
            point = new Point3d(v[0], v[1], v[2]);
            return true;
        }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Jig graphics are not shown: the display is text only.</summary>
    public class WorldDraw
    {
        public Geometry Geometry { get; } = new Geometry();
    }

    public class Geometry
    {
        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarkers) { return true; }

        public bool Polygon(Point3dCollection points) { return true; }
    }
}
