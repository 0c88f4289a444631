/*
 * Exercises the pipe resize command on two 50 mm pipes joined by a ball valve, then checks the
 * size rules and the settings file on their own. The command tests set the form's private controls
 * inside TestHost.OnForm, press OK through OkRefused to catch a refusal box, and then read the
 * newest file in the ChangeSize report folder. The second command test makes the swap to the DN40
 * type fail, so the command's second round has to resize the valve's connector instead of swapping
 * its type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;
using WinForms = System.Windows.Forms;

namespace VelreRel.Tests
{
    public class ChangeSizeTests
    {
        // Two 50 mm pipes joined by a ball valve of type DN50; the family also has a DN40 type.
        const string Model = @"{ 'activeView': 10, 'selection': [100, 200, 101], 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 50 },
  { 'id': 30, 'class': 'PipeType', 'name': 'Steel', 'sizes': [15, 20, 25, 32, 40, 50, 65] },
  { 'id': 40, 'class': 'Family', 'cat': 'OST_PipeAccessory', 'name': 'Ball Valve' },
  { 'id': 41, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Ball Valve', 'name': 'DN50', 'size': 50 },
  { 'id': 42, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Ball Valve', 'name': 'DN40', 'size': 40 },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,0,3000],[925,0,3000]], 'diameter': 50 },
  { 'id': 200, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 41, 'level': 1, 'point': [1000,0,3000],
    'connectors': [ { 'at': [925,0,3000], 'dir': [-1,0,0], 'd': 50 }, { 'at': [1075,0,3000], 'dir': [1,0,0], 'd': 50 } ] },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[1075,0,3000],[2000,0,3000]], 'diameter': 50 }
] }";

        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null and the
        /// call throw, so renaming a form field makes these tests fail.
        /// </summary>
        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        /// <summary>Presses the form's OK while a hand closes the message box it shows; gives the box's text.</summary>
        static string OkRefused(WinForms.Form f)
        {
            string text = null;
            EventHandler h = (s, e) =>
            {
                // Any other visible form counts as the box. The handler runs on every idle, so it
                // simply returns until the box has appeared.
                var box = WinForms.Application.OpenForms.Cast<WinForms.Form>().FirstOrDefault(x => x != f && x.Visible);
                if (box == null) return;
                // The box draws its message itself: read it from the box's own string fields.
                text = string.Join(" ", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(box)));
                // Closing the box ends its modal loop, which lets PerformClick return.
                box.Close();
            };
            // PerformClick does not return while the box is modal, but the box's own message loop
            // raises Idle, so the handler runs while the click is still in progress.
            WinForms.Application.Idle += h;
            ((WinForms.IButtonControl)f.AcceptButton).PerformClick();
            WinForms.Application.Idle -= h;
            // The result is null when pressing OK raised no box.
            return text;
        }

        [Fact]
        public void ResizesTheHookUpTo40WithATypeSwapAndReconnects()
        {
            var ui = TestHost.Open(Model);
            string refused = null; bool stayedOpen = false;
            TestHost.OnForm<ChangeSizeForm>(f =>
            {
                // A new size of 40 together with a typed old size of 40 asks for no change, so OK
                // must refuse it with a message containing "same".
                Field<WinForms.ComboBox>(f, "_new").Text = "40";
                Field<WinForms.RadioButton>(f, "_typed").Checked = true;
                Field<WinForms.ComboBox>(f, "_old").Text = "40";
                refused = OkRefused(f);
                // After a refusal the form must still be shown, with no DialogResult set.
                stayedOpen = f.Visible && f.DialogResult == WinForms.DialogResult.None;
                // Switches back to automatic old size, so the real run resizes from the detected
                // 50 mm.
                Field<WinForms.RadioButton>(f, "_auto").Checked = true;
            });
            string msg = "";
            var r = new ChangeSizeCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());

            Assert.Contains("same", refused);
            Assert.True(stayedOpen);
            Assert.Equal(Result.Succeeded, r);
            var doc = ui.ActiveUIDocument.Document;
            var p1 = TestHost.El<Pipe>(doc, 100); var p2 = TestHost.El<Pipe>(doc, 101); var v = TestHost.El<FamilyInstance>(doc, 200);
            // Diameter is in feet; multiplying by 304.8 gives mm.
            Assert.Equal(40, p1.Diameter * 304.8, 6);
            Assert.Equal(40, p2.Diameter * 304.8, 6);
            Assert.Equal("DN40", v.Symbol.Name);
            var vc = v.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
            // A radius of 20 mm is the 40 mm diameter, on both valve connectors.
            Assert.All(vc, c => Assert.Equal(20, c.Radius * 304.8, 6));
            // Valve end 0 sits at x = 925 and meets pipe 100's second end; end 1 at x = 1075 meets
            // pipe 101's first end.
            Assert.True(vc[0].IsConnectedTo(p1.ConnectorManager.Lookup(1)));
            Assert.True(vc[1].IsConnectedTo(p2.ConnectorManager.Lookup(0)));

            string report = File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, "ChangeSize")).GetFiles().OrderBy(x => x.LastWriteTimeUtc).Last().FullName);
            // The selection 100, 200, 101 is counted by kind of element.
            Assert.Contains("Selected: 2 pipes, 0 flex, 1 valves/accessories, 0 fittings", report);
            Assert.Contains("Old size: 50 mm (most common size in the selection)", report);
            Assert.Contains("Resized: 3   (2 pipes/flex, 1 type swap)", report);
            Assert.Contains("Reconnected with a connector: 2", report);
            Assert.Contains("Ready: Save or Cancel  - Revit accepts it", report);
            Assert.Contains("RESULT: SAVED", report);
        }

        [Fact]
        public void ARefusedTypeSwapIsRunAgainThroughTheConnectorSize()
        {
            // Adds an error to the DN40 symbol, so the type swap to it fails with exactly that
            // text.
            var ui = TestHost.Open(Model.Replace("'size': 40 }", "'size': 40, 'error': 'The valve cannot be placed.' }"));
            // Settings file for this run: new size 40 mm, old size automatic, 1 mm connect
            // tolerance.
            TestHost.Settings("changesize_settings.txt", "new=40", "auto=1", "tol=1");
            TestHost.OnForm<ChangeSizeForm>();
            string msg = "";
            var r = new ChangeSizeCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());

            Assert.Equal(Result.Succeeded, r);
            var v = TestHost.El<FamilyInstance>(ui.ActiveUIDocument.Document, 200);
            // The type swap was refused, so the valve keeps DN50, yet its connectors still end up
            // at 40 mm.
            Assert.Equal("DN50", v.Symbol.Name);
            Assert.All(v.MEPModel.ConnectorManager.Connectors.Cast<Connector>(), c => Assert.Equal(20, c.Radius * 304.8, 6));
            string report = File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, "ChangeSize")).GetFiles().OrderBy(x => x.LastWriteTimeUtc).Last().FullName);
            Assert.Contains("REVIT ERROR while resizing: The valve cannot be placed.", report);
            Assert.Contains("Round 2", report);
            Assert.Contains("Resized: 3   (1 connector size, 2 pipes/flex)", report);
        }

        [Fact]
        public void SizeRules()
        {
            Assert.Equal(50, ChangeSizeRules.ParseSizeText("DN50"));
            Assert.Equal(32, ChangeSizeRules.ParseSizeText("Ø 32"));
            Assert.Equal(32.5, ChangeSizeRules.ParseSizeText("32,5 mm"));
            Assert.Equal(25, ChangeSizeRules.ParseSizeText("25"));
            // Inch sizes map to nominal mm: 2" gives 50 and 1 1/2" gives 40, and words before the
            // size are ignored.
            Assert.Equal(50, ChangeSizeRules.ParseSizeText("2\""));
            Assert.Equal(40, ChangeSizeRules.ParseSizeText("Threaded 1 1/2\""));
            // Text with no number gives null, not 0.
            Assert.Null(ChangeSizeRules.ParseSizeText("Standard"));
            Assert.Null(ChangeSizeRules.ParseSizeText(""));
            Assert.Equal("PIPEDIAMETER", ChangeSizeRules.Norm("Pipe Diameter"));
            Assert.Equal("NOMINALRADIUS", ChangeSizeRules.Norm("nominal_radius"));

            // Sizes 0.5 mm apart count as the same, 0.7 mm apart do not, and a null never matches.
            Assert.True(ChangeSizeRules.Same(32, 32.5));
            Assert.False(ChangeSizeRules.Same(32, 32.7));
            Assert.False(ChangeSizeRules.Same(null, 32));
            // 50 and 50.00001 count as one size, so 50 wins two to one over 40. Nulls are ignored,
            // and a list of only nulls gives null.
            Assert.Equal(50, ChangeSizeRules.MostCommon(new double?[] { 40, 50, null, 50.00001 }));
            Assert.Null(ChangeSizeRules.MostCommon(new double?[] { null }));

            Func<double, bool, KeyValuePair<double, bool>> end = (mm, branch) => new KeyValuePair<double, bool>(mm, branch);
            // All it joins stays old: the pipe stays old; a new end, no end, or only a following branch: new.
            Assert.Equal(50, ChangeSizeRules.ChoosePipeSize(50, 40, new List<KeyValuePair<double, bool>> { end(50, false), end(50.2, false) }));
            Assert.Equal(40, ChangeSizeRules.ChoosePipeSize(50, 40, new List<KeyValuePair<double, bool>> { end(50, false), end(40, false) }));
            Assert.Equal(40, ChangeSizeRules.ChoosePipeSize(50, 40, new List<KeyValuePair<double, bool>>()));
            Assert.Equal(40, ChangeSizeRules.ChoosePipeSize(50, 40, new List<KeyValuePair<double, bool>> { end(50, true) }));
        }

        [Fact]
        public void SettingsKeepTheDialogsRanges()
        {
            // Values outside the dialog's ranges do not load as written: new=1500 comes back as 32
            // and tol=50 as 20.
            TestHost.Settings("changesize_settings.txt", "new=1500", "old=40", "auto=0", "tol=50");
            var s = ChangeSizeSettings.Load();
            Assert.Equal(32, s.NewSizeMm);
            Assert.Equal(40, s.OldSizeMm);
            Assert.False(s.OldAuto);
            Assert.Equal(20, s.ConnectTolMm);
            // Fractional values inside the ranges survive a Save and Load unchanged, and OldAuto
            // keeps the false it read from the file.
            s.NewSizeMm = 32.5; s.ConnectTolMm = 0.5;
            s.Save();
            var t = ChangeSizeSettings.Load();
            Assert.Equal(32.5, t.NewSizeMm);
            Assert.Equal(0.5, t.ConnectTolMm);
            Assert.False(t.OldAuto);
        }
    }
}
