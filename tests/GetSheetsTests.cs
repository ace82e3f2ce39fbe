/*
 * Calls AttachUnderlayDialog.GetSheets directly on the samples and on files that fail to read. The
 * fourth argument chooses how a failure is reported. With false, a message is printed and null is
 * returned. With true, an AutoCAD runtime exception is thrown whose ErrorStatus names the failure.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Underlay;
using Xunit;

namespace Underlay.Tests
{
    public class GetSheetsTests
    {
        [Fact]
        public void ReadsTheSamplesItemsInOrder()
        {
            Host.Run(null, "QUIT");
            // Sheets come back in file order, not sorted by name.
            Assert.Equal(new[] { "Ground floor", "First floor plan north wing revision C services" },
                AttachUnderlayDialog.GetSheets(Host.Sample("plan.dwf"), UnderlayDefinition.GetHost(typeof(DwfDefinition)), Host.Dwf, true, false).Select(s => s.Name));
            Assert.Equal(new[] { "Default", "Details" },
                AttachUnderlayDialog.GetSheets(Host.Sample("site.dgn"), UnderlayDefinition.GetHost(typeof(DgnDefinition)), Host.Dgn, true, false).Select(s => s.Name));
        }

        [Fact]
        public void EachReadingErrorHasItsOwnMessageAndStatus()
        {
            Host.Run(null, "QUIT");
            string empty = Host.TempFile("empty.dwf");
            string malformed = Host.TempFile("bad.dwf", "Sheet | Millimeters | 0,0,10 | full |");
            // A missing path, a folder, an empty file and a malformed one each map to their own
            // status and message.
            var cases = new[]
            {
                new { Path = empty + ".missing", Status = ErrorStatus.FileNotFound, Message = "File not found: " + empty + ".missing" },
                new { Path = System.IO.Path.GetDirectoryName(empty), Status = ErrorStatus.FileAccessErr, Message = "The file could not be read." },
                new { Path = empty, Status = ErrorStatus.InvalidInput, Message = empty + " holds no sheets that can be attached." },
                new { Path = malformed, Status = ErrorStatus.InvalidFileFormat, Message = "The DWF file could not be opened" },
            };
            UnderlayHost host = UnderlayDefinition.GetHost(typeof(DwfDefinition));
            foreach (var c in cases)
            {
                // The message is printed to the console, so Capture collects it.
                string output = Host.Capture(() => Assert.Null(AttachUnderlayDialog.GetSheets(c.Path, host, Host.Dwf, false, false)));
                Assert.Contains(c.Message, output);
                Exception e = Assert.Throws<Exception>(() => AttachUnderlayDialog.GetSheets(c.Path, host, Host.Dwf, true, false));
                Assert.Equal(c.Status, e.ErrorStatus);
            }
        }
    }
}
