/*
 * Checks single rules in isolation: key numbering, relative paths, clamping of clip points, state
 * sorting of layers, and the scale taken from units. The private methods GetUniqueKey and
 * ClipJig.GetPoint are reached by reflection. The other rules are observed through dialogs and
 * typed prompts. Host.Run also makes active the drawing that RelPath and the scale depend on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Underlay;
using Xunit;

namespace Underlay.Tests
{
    /// <summary>The rules that the commands rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void KeysAreNumberedPastTenAndAHundred()
        {
            Host.Run(null, "QUIT");
            MethodInfo uniqueKey = typeof(AttachUnderlayDialog).GetMethod("GetUniqueKey", BindingFlags.Instance | BindingFlags.NonPublic);
            // With plan and plan_1 to plan_9 taken, the next key is plan_10. With plan_1 to
            // plan_99 taken, it is plan_100. So the numbering must not stop at one or two digits.
            foreach (int free in new[] { 10, 100 })
            {
                ArrayList taken = new ArrayList { new UnderlayFileInfo("/a/plan.dwf", "plan") };
                for (int n = 1; n < free; n++)
                    taken.Add(new UnderlayFileInfo("/a/plan.dwf", "plan_" + n));
                string offered = null;
                // GetUniqueKey opens the key dialog with the offered key, and cancelling it makes
                // the method return null.
                using (AttachUnderlayDialog dlg = new AttachUnderlayDialog(UnderlayDefinition.GetHost(typeof(DwfDefinition)), null, Host.Dwf))
                using (new Dialogs(form => { offered = Host.Find<TextBox>(form, "textBoxKey").Text; Host.Click(form, "btn_cancel"); }))
                    Assert.Null(uniqueKey.Invoke(dlg, new object[] { "/b/plan.dwf", taken }));
                Assert.Equal("plan_" + free, offered);
            }
        }

        [Fact]
        public void RelativePathsGoFromTheDrawingsFolder()
        {
            // RelPath starts from the active drawing's folder, here /work/site/drawings.
            Host.Run("/work/site/drawings/site.dwg", "QUIT");
            Assert.Equal("./plan.dwf", new UnderlayFileInfo("/work/site/drawings/plan.dwf", "plan").RelPath);
            Assert.Equal("./dwf/plan.dwf", new UnderlayFileInfo("/work/site/drawings/dwf/plan.dwf", "plan").RelPath);
            // The path goes up two levels, from drawings to site to work, then down into other.
            Assert.Equal("../../other/plan.dwf", new UnderlayFileInfo("/work/other/plan.dwf", "plan").RelPath);
            Host.Run(null, "QUIT");
            // An unnamed drawing has no folder to start from, so there is no relative path.
            Assert.Null(new UnderlayFileInfo("/work/other/plan.dwf", "plan").RelPath);
        }

        [Fact]
        public void ClipPointsAreKeptInsideTheSheet()
        {
            // The sheet spans 0,0 to 10,5 on the XY plane.
            ClipJig jig = new ClipJig(new Plane(Point3d.Origin, new Vector3d(0, 0, 1)), new DwfReference().Transform,
                new Point2d(0, 0), new Point2d(10, 5));
            MethodInfo getPoint = typeof(ClipJig).GetMethod("GetPoint", BindingFlags.Instance | BindingFlags.NonPublic);
            // Z is dropped and each coordinate is clamped to the sheet on its own. For example,
            // -1,9 becomes 0,5: x rises to 0 and y falls to 5.
            Func<double, double, Point2d> clamp = (x, y) => (Point2d)getPoint.Invoke(jig, new object[] { new Point3d(x, y, 3) });
            Assert.Equal(new Point2d(3, 4), clamp(3, 4));
            Assert.Equal(new Point2d(0, 5), clamp(-1, 9));
            Assert.Equal(new Point2d(10, 5), clamp(12, 7));
            Assert.Equal(new Point2d(0, 0), clamp(-1, -1));
            Assert.Equal(new Point2d(10, 0), clamp(11, -2));
            Assert.Equal(new Point2d(0, 2), clamp(-3, 2));
            Assert.Equal(new Point2d(4, 5), clamp(4, 8));
            Assert.Equal(new Point2d(10, 1), clamp(15, 1));
            Assert.Equal(new Point2d(6, 0), clamp(6, -4));
        }

        [Fact]
        public void StateColumnSortsOffLayersFirstAndASecondClickReversesIt()
        {
            List<string[]> orders = new List<string[]>();
            using (new Dialogs(Host.OffScreenOk, form =>
            {
                ListView list = Host.Find<ListView>(form, "layerListView");
                orders.Add(list.Items.Cast<ListViewItem>().Select(i => i.Name).ToArray());
                for (int click = 0; click < 2; click++)
                {
                    // The first click on the State column puts off layers first; the second click
                    // reverses the order.
                    Host.Raise(list, "OnColumnClick", new ColumnClickEventArgs(0));
                    orders.Add(list.Items.Cast<ListViewItem>().Select(i => i.Name).ToArray());
                }
                Host.Click(form, "buttonCancel");
            }))
                Host.Run(null, "DWFATTACH", Host.Sample("plan.dwf"), "DWFLAYERS", "5", "QUIT");
            Assert.Equal(new[] { "Dimensions", "Doors", "Furniture", "Walls" }, orders[0]);
            // Furniture is the sample's only off layer, so it leads after one click and trails
            // after two.
            Assert.Equal("Furniture", orders[1].First());
            Assert.Equal("Furniture", orders[2].Last());
        }

        [Fact]
        public void ScaleIsTheSheetUnitInDrawingUnitsAndOneWhereEitherIsUndefined()
        {
            string plan = Host.Sample("plan.dwf");
            // This sheet has undefined units, so its scale is 1 whatever the drawing's units.
            string unitless = Host.TempFile("sketch.dwf", "Sketch | Undefined | 0,0,1,1 | full |");
            List<string> scales = new List<string>();
            Action<Form> read = form =>
            {
                ListBox list = Host.Find<ListBox>(form, "ListBox");
                for (int i = 0; i < list.Items.Count; i++)
                {
                    list.SelectedIndex = i;
                    scales.Add(Host.Find<TextBox>(form, "textBoxScale").Text);
                }
            };
            Action<Form> readAndOk = form => { read(form); Host.Click(form, "btn_ok"); };
            // Four attach dialogs each read the scale for every sheet. After the first, the units
            // keyword at the scale prompt sets the drawing to inches. The third sets the drawing's
            // units to undefined with u, and the fourth is cancelled.
            using (new Dialogs(readAndOk, readAndOk, readAndOk, form => { read(form); Host.Click(form, "btn_cancel"); }))
                Host.Run(null, "DWFATTACH", plan, "", "units", "inch", "",
                    "DWFATTACH", plan, "", "",
                    "DWFATTACH", unitless, "", "UNITS", "u", "",
                    "DWFATTACH", plan, "QUIT");
            // In the new drawing the plan sheets give 1 and 1000. In inches each is divided by
            // 25.4: 1/25.4 = 0.0394 and 1000/25.4 = 39.3701. The unitless sketch gives 1, and with
            // undefined drawing units both plan sheets give 1.
            Assert.Equal(new[] { "1.0000", "1000.0000", "0.0394", "39.3701", "1.0000", "1.0000", "1.0000" }, scales);
        }
    }
}
