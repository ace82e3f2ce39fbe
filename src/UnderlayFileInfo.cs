using System;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;
using System.IO;

namespace Autodesk.AutoCAD.Underlay
{
    /// <summary>
    /// Class information associated with a dwf or dgn file listed by the DwgUnderlayDialog
    /// </summary>
    class UnderlayFileInfo
    {
        /// <summary>
        /// Constructor for an object used to return underlay file information
        /// </summary>
        /// 
        /// <param name="path">the full path of the file</param>
        /// <param name="key">the key associated with the file</param>
        public UnderlayFileInfo(string path, string key)
        {
            // The path is fixed at construction; only Key and IncomingPath can change later.
            m_fullPath = path;
            m_key = key;
        }

        /// <summary>
        /// The underlay file Key -- an optional identifier associated with the file.
        /// For the DWF (or multi-sheet DGN) formatted underlay, the key should contain the <filehandle>/<sheetkey>.
        /// </summary>
        public string Key
        {
            get { return m_key; }
            set { m_key = value; }
        }
        
        /// <summary>
        /// The underlay file path -- the full path of the selected file
        /// </summary>
        public string FullPath
        {
            get { return m_fullPath; }
        }

        /// <summary>
        /// The underlay file name -- the file name without path
        /// </summary>
        public string NoPath
        {
            get {
                return System.IO.Path.GetFileName(m_fullPath);
            }
        }
        /// <summary>
        /// The incoming underlay file path -- the path used to set the relative path
        /// </summary>
        public string IncomingPath
        {
            get { return m_incomingPath; }
            set { m_incomingPath = value; }
        }
        
        /// <summary>
        /// The underlay relative path -- the relative path of the underlay from the active DWG file. Null if they
        // don't share a root folder.
        /// </summary>
        public string RelPath
        {
            // Worked out again on every read from the active drawing's file name, so it follows
            // whichever document is current.
            get
            {
                Database db = Application.DocumentManager.MdiActiveDocument.Database;
                string fname = db.Filename;

                if (fname == null)
                    return null;

                string[] dbFileDirs = fname.Split(System.IO.Path.DirectorySeparatorChar);
                string[] refFileDirs = FullPath.Split(System.IO.Path.DirectorySeparatorChar);

                // The first split element is the drive or root; without a shared root no relative
                // path exists.
                if (dbFileDirs[0] != refFileDirs[0])
                {
                    // If the drives are different, can't have a relative path
                    return null;
                }
                else
                {
                    // Either find the place where the 2 directories have the same value for idx > 0 or run out of
                    // directories.
                    int idx;
                    // Starts after the shared root and compares folders only, never a file name.
                    for (idx = 1; idx < dbFileDirs.Length - 1 && idx < refFileDirs.Length - 1 && dbFileDirs[idx] == refFileDirs[idx]; ++idx)
                    {
                    }

                    // Now prepend each difference in the dbFileDirs with "..".  Leave out the last directory
                    // in each list when doing this.
                    string result = "";

                    // One ".." for each directory of the drawing's path below the shared part; the
                    // last element is the drawing's file name and is left out.
                    for( int idx2 = idx; idx2 < dbFileDirs.Length-1; ++idx2 )
                    {
                        result += ".." + System.IO.Path.DirectorySeparatorChar;
                    }

                    // For example drawing C:\a\d.dwg and reference C:\a\b\r.dwf give ".\b\r.dwf";
                    // with drawing C:\a\x\d.dwg the result is "..\b\r.dwf".
                    if (result == "")  // Special case, don't have ..\ go by itself, need .\ 
                    {
                        result = "." + System.IO.Path.DirectorySeparatorChar;
                    }

                    // Now append the rest of the refFileDirs
                    int idx3;
                    // Adds the reference's own remaining folders, each followed by a separator,
                    // leaving the file name for last.
                    for (idx3 = idx; idx3 < refFileDirs.Length-1; ++idx3)
                    {
                        result += refFileDirs[idx3] + System.IO.Path.DirectorySeparatorChar;
                    }
                    // and finish it off with the last one w/o the directory separator
                    result += refFileDirs[idx3];
                    
                    return result;
                }
            } 
        }

        /// <summary>
        /// Helps output the value of the class when debugging.  Normally not invoked.
        /// </summary>
        /// <returns>returns a string of the full path and key</returns>
        public override string ToString()
        {
            return "(" + m_fullPath + ", " + m_key + ")";
        }

        /// <summary>
        /// Used to sort 2 underlay Files to see if they are referencing the same entity.  Currently this will
        /// really only work for multisheet DWF files.
        /// </summary>
        /// <param name="obj">The object against which to compare</param>
        /// <returns>Equal in all cases except where the two sheets exist in 
        ///          different files.</returns>
        public override bool Equals(object obj)
        {
            // The text before the sheet key separator is compared; a different object type throws
            // on the cast.
            UnderlayFileInfo ufi = (UnderlayFileInfo) obj;

            // Only get the left string for comparing.
            int i1 = Key.IndexOf(LocalResources.GetString("IDS_SHEETKEYSEPARATOR"));
            string s1 = Key.Substring(0, i1 < 0 ? Key.Length : i1).Trim();
            
            int i2 = ufi.Key.IndexOf(LocalResources.GetString("IDS_SHEETKEYSEPARATOR"));
            string s2 = ufi.Key.Substring(0, i2 < 0 ? ufi.Key.Length : i2).Trim();
            
            // Reports equal only when that part matches and the full paths differ, so two entries
            // with the same path never compare equal.
            return (s1 == s2 && ufi.FullPath != FullPath);
        }

        /// <summary>
        /// Uses the object's identity hash, which does not follow Equals, so hashed collections do
        /// not group entries Equals treats as equal.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode ();
        }
    
        // Private Class member data used.
        private string m_fullPath;
        private string m_incomingPath;
        private string m_key;
    }
}
