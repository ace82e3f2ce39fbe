// Stand-in for the CAD host: the application, its one document and its system variables.
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentManager DocumentManager { get; } = new DocumentManager();

        /// <summary>The host has no main window of its own: dialogs have no owner.</summary>
        public static Window MainWindow { get; } = new Window();

        public static object GetSystemVariable(string name)
        {
            return DocumentManager.MdiActiveDocument.Database.SystemVariables[name.ToUpperInvariant()];
        }

        public static void SetSystemVariable(string name, object value)
        {
            DocumentManager.MdiActiveDocument.Database.SystemVariables[name.ToUpperInvariant()] = value;
        }

        public static DialogResult ShowModalDialog(Form form) { return form.ShowDialog(); }

        public static DialogResult ShowModalDialog(IWin32Window owner, Form form) { return form.ShowDialog(owner); }

        /// <summary>The display is the text that Commit and Draw print, so there is nothing left to update.</summary>
        public static void UpdateScreen() { }
    }

    public class Window
    {
        public IntPtr Handle { get { return IntPtr.Zero; } }
    }

    public class DocumentManager
    {
        public Document MdiActiveDocument { get; internal set; }
    }

    public class Document
    {
        internal Document(Database database) { Database = database; }

        public Database Database { get; }
        public Editor Editor { get; } = new Editor();
        public TransactionManager TransactionManager { get { return Database.TransactionManager; } }
    }
}
