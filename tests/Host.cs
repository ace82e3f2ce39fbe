using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Underlay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Underlay.Tests
{
    /// <summary>Runs the host stand-in with typed input, as a user at its command line would.</summary>
    internal static class Host
    {
        public static readonly UnderlayFileDescriptor Dwf = new UnderlayFileDescriptor(typeof(DwfDefinition), typeof(DwfReference), "DWF", new[] { "dwf" });
        public static readonly UnderlayFileDescriptor Dgn = new UnderlayFileDescriptor(typeof(DgnDefinition), typeof(DgnReference), "DGN", new[] { "dgn" });

        /// <summary>The keys of the active drawing's definitions of the given type.</summary>
        public static string[] Keys(Type definitionType)
        {
            Database db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dict = (DBDictionary)tr.GetObject(nod.GetAt(UnderlayDefinition.GetDictionaryKey(definitionType)), OpenMode.ForRead);
                return dict.Cast<DBDictionaryEntry>().Select(e => (string)((System.Collections.DictionaryEntry)e).Key).ToArray();
            }
        }

        public static string Sample(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "samples")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "samples", name);
        }

        /// <summary>A file of the given lines in a new temporary folder.</summary>
        public static string TempFile(string name, params string[] lines)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, name), lines);
            return Path.Combine(dir, name);
        }

        /// <summary>Starts the host on the drawing (null: an unnamed one), types the lines and returns what it printed.</summary>
        public static string Run(string drawing, params string[] lines)
        {
            return Capture(() => CadHost.Program.Main(drawing == null
                ? new[] { typeof(LocalResources).Assembly.Location }
                : new[] { typeof(LocalResources).Assembly.Location, drawing }), lines);
        }

        public static string Capture(Action action, params string[] lines)
        {
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        /// <summary>Raises a control's event through its protected On... method, as a user's action would.</summary>
        public static void Raise(Control control, string method, EventArgs e)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        public static void Click(Form form, string button) { Find<Button>(form, button).PerformClick(); }

        /// <summary>Attaches the selected sheet with the dialog's values, nothing on screen.</summary>
        public static void OffScreenOk(Form form)
        {
            Find<CheckBox>(form, "checkBoxSpecifyInsertionPt").Checked = false;
            Find<CheckBox>(form, "checkBoxSpecifyScale").Checked = false;
            Click(form, "btn_ok");
        }

        /// <summary>Notes a message box's message and closes it.</summary>
        public static Action<Form> Note(List<string> messages)
        {
            return form => { messages.Add(Text(form)); form.Close(); };
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>A message box's message, else the window's title.</summary>
        public static string Text(Form form)
        {
            FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return message == null ? form.Text : (string)message.GetValue(form);
        }

        /// <summary>Each control lies inside its parent, apart from its siblings, and a label's text fits its height.</summary>
        public static void AssertLaidOut(Control parent)
        {
            List<Control> shown = parent.Controls.Cast<Control>().Where(c => c.Visible).ToList();
            foreach (Control c in shown)
            {
                Assert.True(parent.ClientRectangle.Contains(c.Bounds), c.Name + " lies outside " + parent.Name);
                Assert.True(!(c is Label) || c.Height >= TextRenderer.MeasureText("X", c.Font).Height, c.Name + " is too low for its text");
                Assert.DoesNotContain(shown, o => o != c && o.Bounds.IntersectsWith(c.Bounds));
                AssertLaidOut(c);
            }
        }
    }

    /// <summary>
    /// Runs each step, in order, on the next modal window that opens (a dialog or a message box);
    /// a window that no step is left for is closed and fails the test.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly Queue<Action<Form>> m_steps;
        private readonly HashSet<Form> m_seen = new HashSet<Form>();
        private readonly List<string> m_unexpected = new List<string>();
        private readonly Timer m_timer = new Timer { Interval = 50 };
        private Exception m_failure;

        public Dialogs(params Action<Form>[] steps)
        {
            m_steps = new Queue<Action<Form>>(steps);
            m_timer.Tick += delegate
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (top == null || !m_seen.Add(top))
                    return;
                if (m_steps.Count > 0)
                {
                    // Posted, not run here: Mono's timer does not tick again inside its own Tick,
                    // and a step may open another window.
                    Action<Form> step = m_steps.Dequeue();
                    top.BeginInvoke((Action)delegate
                    {
                        try
                        {
                            step(top);
                        }
                        catch (Exception e)
                        {
                            m_failure = m_failure ?? e;
                            top.Close();
                        }
                    });
                }
                else
                {
                    m_unexpected.Add(Host.Text(top));
                    top.Close();
                }
            };
            m_timer.Start();
        }

        public void Dispose()
        {
            m_timer.Dispose();
            if (m_failure != null)
                ExceptionDispatchInfo.Capture(m_failure).Throw();
            Assert.Empty(m_unexpected);
            Assert.Empty(m_steps);
        }
    }
}
