/*
 * Drives the DWF and DGN attach, clip, layer and help commands end to end. Each test types a
 * script of command-line input through Host.Run and answers each modal window in turn with a
 * Dialogs step. It then checks the printed reference lines, the recorded message box texts or the
 * definition keys left in the drawing. Printed reference lines begin with the entity handle in
 * brackets, and Clips pulls the clip state out of those lines. The steps given to Dialogs must
 * match the number and order of the windows the script opens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Underlay.Tests
{
    /// <summary>What the plug-in does, run through its commands at the host stand-in's command line.</summary>
    public class CommandTests
    {
        /// <summary>
        /// Both paths resolve through the nearest samples folder above the test binaries, so every
        /// test reads the same sample files wherever the tests are built.
        /// </summary>
        private static readonly string Plan = Host.Sample("plan.dwf");
        private static readonly string Site = Host.Sample("site.dgn");

        /// <summary>The clip state and boundary of each line that drew the reference with the given handle.</summary>
        private static string[] Clips(string output, string handle)
        {
            // The handle goes into the pattern unescaped, so it must be plain digits. Group 1
            // keeps the state word with its optional boundary, e.g. "on boundary=(0,0)(100,50)",
            // while a reference without a boundary yields just "off".
            return Regex.Matches(output, @"\[" + handle + @"\] .* clip=(\w+( boundary=\S+)?)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void DwfAttachStoresTheSheetsDefinitionAndInsertsAReference()
        {
            string output;
            using (new Dialogs(form =>
            {
                // Index 1 is the sample's second sheet, the one whose long name appears in the
                // expected line below.
                Host.Find<ListBox>(form, "ListBox").SelectedIndex = 1;
                Host.Find<TextBox>(form, "textBoxXpos").Text = "10";
                Host.Find<TextBox>(form, "textBoxYpos").Text = "20";
                Host.Find<TextBox>(form, "textBoxRotation").Text = "90";
                // With on-screen insertion and scale unchecked, the typed position and rotation
                // are used and no prompt follows, so the script needs only the file name before
                // QUIT.
                Host.OffScreenOk(form);
            }))
                output = Host.Run(null, "DWFATTACH", Plan, "QUIT");
            // Scale 1000 is what the dialog derived from that sheet, as the scale box test below
            // also shows; the layer states come from the sheet itself.
            Assert.Contains("[5] DwfReference plan-First floor plan north wing revision C services saved=" + Plan + " found=" + Plan
                + " position=(10,20,0) scale=1000 rotation=90 clip=off layers=Walls:on,Windows:off", output);
        }

        [Fact]
        public void DgnUnitsChoiceChangesTheScaleAndAnExistingDefinitionLocksIt()
        {
            string output;
            using (new Dialogs(form =>
            {
                // The dialog opens with master units chosen, giving 1000; switching to sub units
                // must recompute the box to 1.
                Assert.Equal("1000.0000", Host.Find<TextBox>(form, "textBoxScale").Text);
                Host.Find<RadioButton>(form, "SubUnitsBtn").Checked = true;
                Assert.Equal("1.0000", Host.Find<TextBox>(form, "textBoxScale").Text);
                Host.OffScreenOk(form);
            }, form =>
            {
                // The second dialog opens on a file whose definition already exists, so the units
                // choice is locked to the first one and its group is disabled.
                Assert.False(Host.Find<GroupBox>(form, "ConversionUnitsGroup").Enabled);
                Assert.True(Host.Find<RadioButton>(form, "SubUnitsBtn").Checked);
                // Cancelling the second attach leaves only the reference from the first, at scale
                // 1 from the sub units choice.
                Host.Click(form, "btn_cancel");
            }))
                output = Host.Run(null, "DGNATTACH", Site, "DGNATTACH", Site, "QUIT");
            Assert.Contains("[5] DgnReference site-Default saved=" + Site + " found=" + Site + " position=(0,0,0) scale=1 ", output);
        }

        [Fact]
        public void OnScreenValuesAreTypedAtThePromptsAndCancelAttachesNothing()
        {
            string output;
            // Insertion point and scale stay on-screen by default, and rotation is switched
            // on-screen too, so the command prompts for all three. The point is 5,6; at the scale
            // prompt the units keyword sets meters, and an empty reply leaves scale 1; the
            // rotation is 45. In the second attach, Esc at the first prompt after OK cancels it.
            using (new Dialogs(form =>
            {
                Host.Find<CheckBox>(form, "checkBoxSpecifyRotation").Checked = true;
                Host.Click(form, "btn_ok");
            }, form => Host.Click(form, "btn_ok")))
                output = Host.Run(null, "DWFATTACH", Plan, "5,6", "units", "m", "", "45", "DWFATTACH", Plan, "Esc", "QUIT");
            Assert.Contains("[5] DwfReference plan-Ground floor saved=" + Plan + " found=" + Plan + " position=(5,6,0) scale=1 rotation=45 ", output);
            // Choosing units at the scale prompt changes the drawing's own INSUNITS, not only the
            // reference.
            Assert.Equal(UnitsValue.Meters, Application.DocumentManager.MdiActiveDocument.Database.Insunits);
            // Esc after the dialog's OK must undo the whole second attach: no second reference and
            // no extra definition.
            Assert.Single(Regex.Matches(output, "DwfReference"));
            Assert.Equal(new[] { "plan-Ground floor" }, Host.Keys(typeof(DwfDefinition)));
        }

        [Fact]
        public void BrowseReportsAnUnreadableFileAndTakesAnother()
        {
            string other = Host.TempFile("other.dwf", "Cover | Inches | 0,0,11,8.5 | full | Title=on");
            List<string> messages = new List<string>();
            string output;
            using (new Dialogs(form =>
            {
                // Browse reads paths from the same typed input. The folder path is rejected with a
                // message box, which the second step notes, and the next path, other.dwf, is
                // taken.
                Host.Click(form, "buttonBrowse");
                // The name box follows the browsed file, so the attach uses other.dwf, not the
                // file typed at the command line.
                Assert.Equal("other", Host.Find<ComboBox>(form, "comboBoxName").Text);
                Host.OffScreenOk(form);
            }, Host.Note(messages), form =>
            {
                Host.Click(form, "buttonBrowse");
                // In the second attach, Esc ends the browse after its error. Index 1 of the name
                // list then shows the other file, whose sheet list reads Cover.
                Host.Find<ComboBox>(form, "comboBoxName").SelectedIndex = 1;
                Assert.Equal("Cover", Host.Find<ListBox>(form, "ListBox").Text);
                Host.Click(form, "btn_cancel");
            }, Host.Note(messages)))
                output = Host.Run(null, "DWFATTACH", Plan, Path.GetDirectoryName(other), other, "DWFATTACH", Plan, Path.GetDirectoryName(other), "Esc", "QUIT");
            Assert.Equal(new[] { "The file could not be read.", "The file could not be read." }, messages);
            // Only the first attach makes a reference, and its Inches sheet gives scale 25.4.
            Assert.Contains("[6] DwfReference other-Cover saved=" + other + " found=" + other + " position=(0,0,0) scale=25.4 ", output);
            // The plan file was never attached, because the first dialog switched files before OK,
            // so only the other file's key exists.
            Assert.Equal(new[] { "other-Cover" }, Host.Keys(typeof(DwfDefinition)));
        }

        [Fact]
        public void PathTypeSavesARelativePathOnlyForANamedDrawing()
        {
            List<string> messages = new List<string>();
            string named, unnamed;
            using (new Dialogs(form =>
            {
                // In a drawing opened from the samples folder, the relative path starts at that
                // folder, giving ./plan.dwf, while the found path stays absolute.
                Host.Find<ComboBox>(form, "comboBoxPathType").SelectedIndex = 1;
                Assert.Equal("./plan.dwf", Host.Find<Label>(form, "labelSavedPathText").Text);
                Assert.Equal(Plan, Host.Find<Label>(form, "labelFoundInText").Text);
                Host.OffScreenOk(form);
            }))
                named = Host.Run(Host.Sample("drawing.dwg"), "DWFATTACH", Plan, "QUIT");
            using (new Dialogs(form =>
            {
                // An unnamed drawing has no folder for a relative path. Choosing Relative path
                // shows a message box and moves the choice to No path, index 2, which saves the
                // bare file name.
                Host.Find<ComboBox>(form, "comboBoxPathType").SelectedIndex = 1;
                Assert.Equal(2, Host.Find<ComboBox>(form, "comboBoxPathType").SelectedIndex);
                Assert.Equal("plan.dwf", Host.Find<Label>(form, "labelSavedPathText").Text);
                Host.OffScreenOk(form);
            }, Host.Note(messages)))
                unnamed = Host.Run(null, "DWFATTACH", Plan, "QUIT");
            Assert.Contains("saved=./plan.dwf found=" + Plan + " ", named);
            Assert.Contains("saved=plan.dwf found=" + Plan + " ", unnamed);
            // The message appears only in the unnamed run; the named run has no message step.
            Assert.Equal(new[] { "The drawing has not been saved, so the DWF file cannot take a relative path: no path is used." }, messages);
        }

        [Fact]
        public void TypedValuesAreCheckedOnLeavingTheirBox()
        {
            List<string> messages = new List<string>();
            string output;
            using (new Dialogs(form =>
            {
                // Unchecking on-screen insertion and scale enables their boxes; the rotation box
                // is enabled from the start.
                Host.Find<CheckBox>(form, "checkBoxSpecifyInsertionPt").Checked = false;
                Host.Find<CheckBox>(form, "checkBoxSpecifyScale").Checked = false;
                TextBox[] boxes = { Host.Find<TextBox>(form, "textBoxXpos"), Host.Find<TextBox>(form, "textBoxScale"), Host.Find<TextBox>(form, "textBoxRotation") };
                string[] defaults = { "0", "1", "0" };
                for (int i = 0; i < boxes.Length; i++)
                {
                    // When focus leaves, each invalid text is replaced by that box's default and a
                    // modal message box opens. The matching Note step records and closes it before
                    // the loop goes on.
                    boxes[i].Text = "abc";
                    Host.Raise(boxes[i], "OnLeave", EventArgs.Empty);
                    Assert.Equal(defaults[i], boxes[i].Text);
                }
                // A valid number is kept, but it is rewritten with four decimals.
                boxes[0].Text = "12.5";
                Host.Raise(boxes[0], "OnLeave", EventArgs.Empty);
                Assert.Equal("12.5000", boxes[0].Text);
                Host.Click(form, "btn_ok");
            }, Host.Note(messages), Host.Note(messages), Host.Note(messages)))
                output = Host.Run(null, "DWFATTACH", Plan, "QUIT");
            // One message per box, in the order of the boxes. The accepted X of 12.5 and the
            // defaults for scale and rotation reach the reference.
            Assert.Equal(new[] { "Invalid insertion point.", "Invalid scale factor.", "Invalid rotation angle." }, messages);
            Assert.Contains("position=(12.5,0,0) scale=1 rotation=0 ", output);
        }

        [Fact]
        public void AnotherFileOfTheSameNameTakesANumberedKeyThatTheUserMayChange()
        {
            string other = Host.Sample(Path.Combine("other", "plan.dwf"));
            string output;
            using (new Dialogs(Host.OffScreenOk, form =>
            {
                // A second file named plan.dwf from another folder cannot reuse the key plan, so
                // the key dialog offers plan_1; the user's planB replaces it.
                Assert.Contains(other + " will be attached as \"plan_1\"", Host.Find<Label>(form, "labelMessage").Text);
                Assert.Equal("plan_1", Host.Find<TextBox>(form, "textBoxKey").Text);
                Host.Find<TextBox>(form, "textBoxKey").Text = "planB";
                Host.Click(form, "btn_ok");
            }, form => Host.Click(form, "btn_ok"), form => Host.Click(form, "btn_cancel"), form => Host.Click(form, "btn_cancel"),
               form => Host.Click(form, "btn_cancel"), form =>
            {
                // The last attach dialog lists both sheets of the sample, and its OK adds the
                // third reference.
                Assert.Equal(2, Host.Find<ListBox>(form, "ListBox").Items.Count);
                Host.OffScreenOk(form);
            }))
                output = Host.Run(null, "DWFATTACH", Plan, "DWFATTACH", other, "DWFATTACH", other, "DWFATTACH", other, "QUIT");
            Assert.Contains("DwfReference planB-Ground floor saved=" + other, output);
            Assert.Contains("[8] DwfReference plan-Ground floor saved=" + Plan, output);
            // The cancelled dialogs add no reference and no definition, so only the keys plan and
            // planB remain.
            Assert.Equal(3, Regex.Matches(output, "DwfReference").Count);
            Assert.Equal(new[] { "plan-Ground floor", "planB-Ground floor" }, Host.Keys(typeof(DwfDefinition)));
        }

        [Fact]
        public void ScaleBoxShowsSheetUnitsAgainstDrawingUnitsAndTheMixedContentMessage()
        {
            using (new Dialogs(form =>
            {
                // Each selection recomputes the scale and the content note from the chosen sheet.
                ListBox list = Host.Find<ListBox>(form, "ListBox");
                list.SelectedIndex = 1;
                Assert.Equal("1000.0000", Host.Find<TextBox>(form, "textBoxScale").Text);
                // The second sheet can show only part of its content and says so; selecting the
                // first sheet clears the note again.
                Assert.Equal("Only part of this sheet's content can be shown.", Host.Find<Label>(form, "contentMessage").Text);
                list.SelectedIndex = 0;
                Assert.Equal("1.0000", Host.Find<TextBox>(form, "textBoxScale").Text);
                Assert.Equal("", Host.Find<Label>(form, "contentMessage").Text);
                Host.Click(form, "btn_cancel");
            }))
                Host.Run(null, "DWFATTACH", Plan, "QUIT");
        }

        [Fact]
        public void EachUnreadableFileHasItsOwnMessageAndTheFileIsAskedAgain()
        {
            // Each file fails in its own way: an empty DWF and an empty DGN, plus one of each with
            // a line its reader rejects. For DWF, a missing path and a folder are tried first.
            string empty = Host.TempFile("empty.dwf");
            string bad = Host.TempFile("bad.dwf", "Sheet | Meters/Millimeters | 0,0,1,1 | full |");
            string emptyDgn = Host.TempFile("empty.dgn");
            string badDgn = Host.TempFile("bad.dgn", "Model | Meters | 0,0,1,1 | full |");
            List<string> messages = new List<string>();
            // Six message boxes are expected, one per failed path. After each one, the file prompt
            // asks again, and Esc ends each command.
            using (new Dialogs(Enumerable.Repeat(Host.Note(messages), 6).ToArray()))
                Host.Run(null, "DWFATTACH", empty + ".missing", Path.GetDirectoryName(empty), empty, bad, "Esc",
                    "DGNATTACH", emptyDgn, badDgn, "Esc", "QUIT");
            // DWF errors read as sentences, while DGN errors come out as a key followed by named
            // fields, one per line.
            Assert.Equal(new[]
            {
                "File not found: " + empty + ".missing",
                "The file could not be read.",
                empty + " holds no sheets that can be attached.",
                "The DWF file could not be opened: it is not a valid DWF file.",
                "DGNNoDesignModelsFound\nFullPathToFile: " + emptyDgn + "\nImportOrAttach: attach",
                "DGNInvalidDGNFile"
            }, messages);
        }

        [Fact]
        public void CheckBoxesAndPathTypeAreKeptForTheNextAttach()
        {
            using (new Dialogs(form =>
            {
                // These choices are the state the second dialog must start with. The point comes
                // from the dialog, so the two empty replies answer the scale and rotation prompts.
                Host.Find<CheckBox>(form, "checkBoxSpecifyInsertionPt").Checked = false;
                Host.Find<CheckBox>(form, "checkBoxSpecifyRotation").Checked = true;
                Host.Find<ComboBox>(form, "comboBoxPathType").SelectedIndex = 2;
                Host.Click(form, "btn_ok");
            }, form =>
            {
                // Scale was left on-screen and is still checked, and the No path choice still
                // shows the bare file name.
                Assert.False(Host.Find<CheckBox>(form, "checkBoxSpecifyInsertionPt").Checked);
                Assert.True(Host.Find<CheckBox>(form, "checkBoxSpecifyScale").Checked);
                Assert.True(Host.Find<CheckBox>(form, "checkBoxSpecifyRotation").Checked);
                Assert.Equal(2, Host.Find<ComboBox>(form, "comboBoxPathType").SelectedIndex);
                Assert.Equal("plan.dwf", Host.Find<Label>(form, "labelSavedPathText").Text);
                Host.Click(form, "btn_cancel");
            }))
                Host.Run(null, "DWFATTACH", Plan, "", "", "DWFATTACH", Plan, "QUIT");
        }

        [Fact]
        public void ClipTurnsOnAndOffDeletesAndDrawsNewBoundaries()
        {
            string output;
            // A single dialog step serves the one attach, since DWFCLIP works only through
            // prompts. The first clip takes two empty replies, then corners -5,-5 and 100,50, and
            // the outside corner is clamped to 0,0. NEW answered no keeps the rectangle, and UNDO
            // drops 100,0 from the polygon. The last rectangular clip gets an empty second corner,
            // which is rejected and leaves the polygon.
            using (new Dialogs(Host.OffScreenOk))
                output = Host.Run(null, "DWFATTACH", Plan,
                    "DWFCLIP", "5", "", "", "-5,-5", "100,50",
                    "DWFCLIP", "5", "NEW", "no",
                    "DWFCLIP", "5", "new", "YES", "POLYGONAL", "0,0", "100,0", "UNDO", "200,0", "200,200", "CLOSE",
                    "DWFCLIP", "5", "OFF",
                    "DWFCLIP", "5", "ON",
                    "DWFCLIP", "5", "NEW", "YES", "RECTANGULAR", "10,10", "",
                    "DWFCLIP", "5", "DELETE", "QUIT");
            // These are the boundaries as printed, after clamping and UNDO.
            string rectangle = " boundary=(0,0)(100,50)", polygon = " boundary=(0,0)(200,0)(200,200)";
            // Each redraw of handle 5 prints one line. OFF and ON keep the boundary, and DELETE
            // removes it, ending with a bare off.
            Assert.Equal(new[]
            {
                "off", "off", "on" + rectangle, "on" + rectangle, "off" + rectangle, "on" + polygon,
                "off" + polygon, "on" + polygon, "off" + polygon, "on" + polygon, "off"
            }, Clips(output, "5"));
            Assert.Contains("Invalid clip boundary.", output);
        }

        [Fact]
        public void LayersAreSwitchedAppliedAtOnceAndUnappliedChangesDropped()
        {
            // This file's reference later reports that it has no layer data.
            string bare = Host.TempFile("bare.dwf", "Sheet | Millimeters | 0,0,10,10 | full |");
            string output;
            using (new Dialogs(Host.OffScreenOk, form =>
            {
                ListView list = Host.Find<ListView>(form, "layerListView");
                // Apply is disabled before any change is made.
                Assert.False(Host.Find<Button>(form, "buttonApply").Enabled);
                list.Items["Furniture"].Checked = true;
                // Apply writes Furniture's new state to the reference at once, before the dialog
                // closes.
                Host.Click(form, "buttonApply");
                // The second item of the list's context menu turns the selected layer off in the
                // list.
                list.Items["Doors"].Selected = true;
                ((ToolStripMenuItem)list.ContextMenuStrip.Items[1]).PerformClick();
                Assert.False(list.Items["Doors"].Checked);
                // Cancel drops the unapplied Doors change but keeps the applied Furniture one, as
                // the second dialog shows.
                Host.Click(form, "buttonCancel");
            }, form =>
            {
                ListView list = Host.Find<ListView>(form, "layerListView");
                Assert.True(list.Items["Doors"].Checked);
                list.Items["Walls"].Checked = false;
                Host.Click(form, "buttonOK");
            }, form => Host.Click(form, "btn_ok")))
                output = Host.Run(null, "DWFATTACH", Plan, "DWFLAYERS", "5", "DWFLAYERS", "5", "DWFATTACH", bare, "DWFLAYERS", "7", "QUIT");
            // After the apply, the reference is redrawn with all four layers on.
            Assert.Contains("layers=Walls:on,Doors:on,Furniture:on,Dimensions:on", output);
            // The last line for handle 5 shows the second dialog's OK: Walls off, the rest as
            // applied.
            Assert.EndsWith("layers=Walls:off,Doors:on,Furniture:on,Dimensions:on", output.Split('\n').Last(l => l.StartsWith("[5]")));
            // For the bare file's reference, handle 7, DWFLAYERS prints this message and opens no
            // dialog. The last step is the attach dialog for that file.
            Assert.Contains("This DWF underlay has no layer data.", output);
        }

        [Fact]
        public void HelpButtonsAndF1ShowTheHelpTopic()
        {
            string output;
            using (new Dialogs(form =>
            {
                // Both the help button and F1 on the form must bring up the attach command's
                // topic.
                Host.Click(form, "btn_help");
                Host.Raise(form, "OnKeyDown", new KeyEventArgs(Keys.F1));
                Host.OffScreenOk(form);
            }, form =>
            {
                Host.Click(form, "buttonHelp");
                // In the layers dialog, the help button and a help request from the list both
                // bring up the layers topic.
                Host.Raise(Host.Find<ListView>(form, "layerListView"), "OnHelpRequested", new HelpEventArgs(Point.Empty));
                Host.Click(form, "buttonCancel");
            }))
                output = Host.Run(null, "DGNATTACH", Site, "DGNLAYERS", "5", "QUIT");
            // Each help action prints one line, so each topic appears twice.
            Assert.Equal(2, Regex.Matches(output, "Help: DGNATTACH").Count);
            Assert.Equal(2, Regex.Matches(output, "Help: DGNLAYERS").Count);
        }
    }
}
