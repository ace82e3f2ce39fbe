// Stand-in for the CAD host: its internal helpers, help provider, list view and task dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Internal
{
    public static class DebugUtil
    {
        public static void Assert(bool condition, string message) { System.Diagnostics.Debug.Assert(condition, message); }
    }

    /// <summary>The host's own string table is not here: a string shows its resource id.</summary>
    public static class UnmanagedResource
    {
        public static IntPtr AcadResourceHandle { get { return IntPtr.Zero; } }

        public static string LoadString(IntPtr module, int id) { return "[host string " + id + "]"; }
    }

    public static class AcadTaskDialogs
    {
        public const string DGNNoDesignModelsFound = "DGNNoDesignModelsFound";
        public const string DGNInvalidDGNFile = "DGNInvalidDGNFile";

        public static string Source() { return typeof(AcadTaskDialogs).Assembly.Location; }
    }
}

namespace Autodesk.AutoCAD.Internal.Forms
{
    /// <summary>Records the controls' help ids; help is shown as its topic on the command line.</summary>
    public class HelpProvider
    {
        private readonly Dictionary<Control, string> m_helpIds = new Dictionary<Control, string>();

        public string HelpTopic { get; set; }
        public string HelpPrefix { get; set; }

        public void Add(Control control, string helpId) { m_helpIds[control] = helpId; }

        /// <summary>Shows the topic, with the help id of the control that has the focus.</summary>
        public void InvokeHelp()
        {
            string id = m_helpIds.Where(c => c.Key.Focused).Select(c => " (" + c.Value + ")").FirstOrDefault();
            Console.Write("\nHelp: " + HelpTopic + id);
        }
    }

    public class ExListView : ListView
    {
        public bool DoubleClickActivation { get; set; }
        public ContextMenuStrip HeaderContextMenu { get; set; }
        public int LastRightClickedColumn { get; set; }
        public int SortColumn { get; set; }
        public bool SortOnColumnClick { get; set; }

        /// <summary>Passes F1 help that the list leaves unhandled on to its parent, as Windows does and Mono does not.</summary>
        protected override void OnHelpRequested(HelpEventArgs hevent)
        {
            base.OnHelpRequested(hevent);
            if (!hevent.Handled && Parent != null)
                typeof(Control).GetMethod("OnHelpRequested", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Parent, new object[] { hevent });
        }
    }

    public class ExColumnHeader : ColumnHeader
    {
        public bool AllowCellEdit { get; set; }
    }
}

namespace Autodesk.Windows
{
    /// <summary>A message box naming the task dialog with its values.</summary>
    public class TaskDialog
    {
        private readonly string m_text;

        private TaskDialog(string text) { m_text = text; }

        public static TaskDialog CreateFromFile(string source, string id, Dictionary<string, string> values)
        {
            return new TaskDialog(id + (values == null ? "" : string.Concat(values.Select(v => "\n" + v.Key + ": " + v.Value))));
        }

        public void Show(IntPtr owner) { MessageBox.Show(m_text, "Task dialog"); }
    }
}
