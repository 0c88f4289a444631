/*
 * Tests the clash manager end to end on a model where two pipes cross a duct and a wall from a
 * linked model passes through it, using a clash report built here as HTML. Pair, Obj, Clash and
 * Test assemble that HTML: name/value span pairs, one viewpoint div per clash and one animation
 * div per test. The UI test clicks the form's buttons by caption while a Hand answers the file
 * dialog and message boxes. After each step it checks the status label and the tracking JSON, and
 * it closes the form at the end. The other tests check ClashData's parsing and round merging, and
 * the ClashState and MiniJson file format, directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using WinForms = System.Windows.Forms;

namespace VelreRel.Tests
{
    public class ClashManagerTests
    {
        // A duct crossing pipe1, pipe2 30 mm above the duct, a linked structural wall through the duct.
        const string Model = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'Level 1', 'elevation': 0 },
  { 'id': 10, 'class': 'View3D', 'name': 'Coord' },
  { 'id': 100, 'class': 'Duct', 'level': 1, 'line': [[0,0,3000],[4000,0,3000]], 'width': 400, 'height': 300, 'params': { 'Mark': '' } },
  { 'id': 101, 'class': 'Pipe', 'level': 1, 'line': [[1000,-1000,3000],[1000,1000,3000]], 'diameter': 100 },
  { 'id': 102, 'class': 'Pipe', 'level': 1, 'line': [[2000,-1000,3226],[2000,1000,3226]], 'diameter': 100 },
  { 'id': 300, 'class': 'RevitLinkInstance', 'name': 'PRJ-MDL-ST-001.rvt : 1 : location <Not Shared>', 'file': 'PRJ-MDL-ST-001.json' }
] }";
        /// <summary>
        /// The linked wall at x = 3000 runs across the duct's line and rises 4000 mm, so it passes
        /// through the duct at 3000 mm.
        /// </summary>
        const string Link = @"{ 'title': 'PRJ-MDL-ST-001', 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'Level 1', 'elevation': 0 },
  { 'id': 500, 'class': 'Wall', 'level': 1, 'line': [[3000,-1000,0],[3000,1000,0]], 'thickness': 200, 'height': 4000 }
] }";
        /// <summary>
        /// Path of the duct item; the segment after the level gives its category, which the parser
        /// reads as Ducts.
        /// </summary>
        const string Duct = "PRJ-MDL-ME-001.nwc -> Level 1 -> Ducts -> Rectangular Duct";

        /// <summary>
        /// A name/value span pair is the unit for every field the parser reads.
        /// </summary>
        static string Pair(string k, string v) { return "<span class=\"name\">" + k + "</span><span class=\"value\">" + v + "</span>\n"; }
        static string Obj(object id, string name, string path) { return "<h4 class=\"clashobject\">Item</h4>\n" + Pair("Element ID", id.ToString()) + Pair("Item Name", name) + Pair("Path", path); }
        /// <summary>
        /// Every clash gets the same -0.050m distance, which the parser reads as -50 mm.
        /// </summary>
        static string Clash(string name, string pt, string a, string b)
        {
            return "<div class=\"viewpoint\"><img src=\"img/" + name + ".jpg\"/>\n" + Pair("Name", name) + Pair("Distance", "-0.050m")
                + Pair("Grid Location", "A-1 : Level 1") + Pair("Clash Point", pt) + Pair("Date Created", "2026/01/10 10:00") + a + b + "</div>\n";
        }
        static string Test(string name, string tol, string type, int total, string clashes)
        {
            return "<div class=\"animation\"><h3>" + name + "</h3>\n" + Pair("Tolerance", tol) + Pair("Type", type) + Pair("Total", total.ToString()) + clashes;
        }
        /// <summary>
        /// The Hard test holds the duct-pipe 101 clash and the duct-wall clash; the Clearance test
        /// holds duct-pipe 102. The wall's path runs through the .rvt link, which gives it a
        /// file:id key.
        /// </summary>
        static readonly string Report = "<html><body>\n"
            + Test("Hard", "0.000m", "Hard", 2,
                Clash("Clash1", "1.000m, 0.000m, 3.000m", Obj(100, "Rectangular Duct", Duct), Obj(101, "Steel", "PRJ-MDL-ME-001.nwc -> Level 1 -> Pipes -> Steel"))
                + Clash("Clash2", "3.000m, 0.000m, 3.000m", Obj(100, "Rectangular Duct", Duct), Obj(500, "Basic Wall", "PRJ-MDL-ME-001.nwc -> PRJ-MDL-ST-001.rvt -> Level 1 -> Walls -> Basic Wall")))
            + Test("Clear", "0.050m", "Clearance", 1,
                Clash("Clash1", "2.000m, 0.000m, 3.180m", Obj(100, "Rectangular Duct", Duct), Obj(102, "Steel", "PRJ-MDL-ME-001.nwc -> Level 1 -> Pipes -> Steel")))
            + "</body></html>";

        /// <summary>
        /// Depth-first list of every control under c, nested ones included, so buttons inside
        /// panels are found.
        /// </summary>
        static IEnumerable<WinForms.Control> All(WinForms.Control c) { return c.Controls.Cast<WinForms.Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
        /// <summary>
        /// Single throws when no button, or more than one, has that caption.
        /// </summary>
        static void Click(WinForms.Form f, string text) { All(f).OfType<WinForms.Button>().Single(b => b.Text == text).PerformClick(); }
        static string Status(WinForms.Form f) { return ((WinForms.Label)typeof(ClashManagerForm).GetField("_stat", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).Text; }

        /// <summary>The user's hand on the other windows: picks the file in a file dialog, reads and closes message boxes.</summary>
        sealed class Hand : IDisposable
        {
            public readonly List<string> Boxes = new List<string>();
            readonly EventHandler h;
            public Hand(string file)
            {
                h = (s, e) =>
                {
                    // ToList copies the forms first, because closing one changes OpenForms while
                    // it is being enumerated. The manager form itself is skipped.
                    foreach (var f in WinForms.Application.OpenForms.Cast<WinForms.Form>().Where(x => x.Visible && !(x is ClashManagerForm)).ToList())
                    {
                        // Open-file dialog: types the path into its editable combo box and presses
                        // Open, with & removed because it marks the access key.
                        if (f.GetType().Name == "DialogForm")
                        {
                            All(f).OfType<WinForms.ComboBox>().First(c => c.DropDownStyle == WinForms.ComboBoxStyle.DropDown).Text = file;
                            All(f).OfType<WinForms.Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
                        }
                        else if (f.GetType().Name == "MessageBoxForm")
                        {
                            // The box draws its message itself: read it from the box's own string fields.
                            Boxes.Add(string.Join(" ", f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f))));
                            // Closing the box ends its modal loop, so the button click that raised
                            // it can return.
                            f.Close();
                        }
                    }
                };
                WinForms.Application.Idle += h;
            }
            /// <summary>
            /// The handler must be unhooked; left on Idle it would go on answering windows after
            /// this test.
            /// </summary>
            public void Dispose() { WinForms.Application.Idle -= h; }
        }

        [Fact]
        public void LoadsGoesRechecksAfterAMoveAndScansANewPipe()
        {
            // Writes the linked model under the name the link instance's 'file' gives, with single
            // quotes turned into double quotes.
            File.WriteAllText(Path.Combine(TestHost.Home, "PRJ-MDL-ST-001.json"), Link.Replace('\'', '"'));
            // A new folder for each run, so the tracking folder made beside the report starts
            // empty.
            string dir = Path.Combine(TestHost.Home, "clash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string html = Path.Combine(dir, "report.html");
            File.WriteAllText(html, Report);
            var ui = TestHost.Open(Model);
            var doc = ui.ActiveUIDocument.Document;
            string msg = "";
            Assert.Equal(Result.Succeeded, new ClashManagerCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            // The command returns while its form stays open, reachable through the static
            // ClashManagerCommand.Open.
            var form = ClashManagerCommand.Open;
            Assert.True(form.Visible);
            using (var hand = new Hand(html))
            {
                // LOAD: both tests come in new, with a tracking file beside the report.
                Click(form, "LOAD REPORT...");
                StandIn.Idle(ui);
                string loaded = hand.Boxes.Single();
                // A tolerance of 0.000m reads as 0 mm and 0.050m as 50 mm. Every clash is new
                // because no tracking file exists yet.
                Assert.Contains("Hard  (round 1, Hard, tolerance 0 mm): 2 clashes | new 2, still 0", loaded);
                Assert.Contains("Clear  (round 1, Clearance, tolerance 50 mm): 1 clashes | new 1, still 0", loaded);
                Assert.Contains("Coordinates: internal", loaded);
                // Tracking is kept as a single JSON file in an OBNEVAN_Clash folder next to the
                // report.
                string tracking = Directory.GetFiles(Path.Combine(dir, "OBNEVAN_Clash"), "*.json").Single();
                var st = ClashState.Read(tracking);
                Assert.Equal(3, st.Records.Count);
                // Keys are test|item|item, with H:id for host elements and file.rvt:id for linked
                // ones.
                Assert.True(st.Records["Hard|H:100|PRJ-MDL-ST-001.rvt:500"].BaseVol > 0);

                // GO TO CLASH: a copy of the 3D view, its section box +-1.5 m around the clash, the pair selected.
                var lv = All(form).OfType<WinForms.ListView>().Single();
                // Row tags are the record keys, so a row is found by its pair.
                var row = lv.Items.Cast<WinForms.ListViewItem>().Single(i => (string)i.Tag == "Hard|H:100|H:101");
                row.Selected = true; row.Focused = true;
                Click(form, "GO TO CLASH");
                StandIn.Idle(ui);
                var v = (View3D)ui.ActiveUIDocument.ActiveView;
                Assert.Equal("OBNEVAN Clash - Coord - " + doc.Application.Username, v.Name);
                // The section box spans ±1500 mm about the clash point (1000, 0, 3000): min X =
                // 1000 - 1500 = -500 and max Z = 3000 + 1500 = 4500.
                Assert.Equal(-500, v.GetSectionBox().Min.X * 304.8, 3);
                Assert.Equal(4500, v.GetSectionBox().Max.Z * 304.8, 3);
                Assert.Equal(new long[] { 100, 101 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value).OrderBy(x => x));

                // pipe1 moved clear: Recheck changed resolves it.
                using (var t = new Transaction(doc, "move"))
                {
                    t.Start();
                    // Lifts pipe 101 by 1000 mm (1000 / 304.8 ft), which puts its bottom at 3950,
                    // above the duct's top at 3150.
                    ElementTransformUtils.MoveElement(doc, new ElementId(101L), new XYZ(0, 0, 1000 / 304.8));
                    t.Commit();
                }
                Click(form, "Recheck changed");
                StandIn.Idle(ui);
                // Only pipe 101 changed, so only its clash is retested and the other two records
                // count as not touched.
                Assert.Equal("Recheck (changed elements): 1 resolved, 0 still clashing, 2 not touched, 0 can't test", Status(form));
                Assert.Equal("Resolved", ClashState.Read(tracking).Records["Hard|H:100|H:101"].Status);
                Click(form, "Recheck all open");
                StandIn.Idle(ui);
                // Recheck all tests the two open records, and both still clash; the resolved 101
                // record is not among them.
                Assert.Equal("Recheck (all): 0 resolved, 2 still clashing, 0 not touched, 0 can't test", Status(form));
                // The clearance pair's note names the 50 mm clearance it breaks.
                Assert.Contains("inside the 50 mm clearance", ClashState.Read(tracking).Records["Clear|H:100|H:102"].Note);

                // A new pipe through the duct, and the duct edited: the scan finds the new pair only.
                long added;
                using (var t = new Transaction(doc, "draw"))
                {
                    t.Start();
                    added = StandIn.Draw(doc, "{ 'class': 'Pipe', 'level': 1, 'line': [[1500,-1000,3000],[1500,1000,3000]], 'diameter': 80 }").Id.Value;
                    // Setting Mark on the duct also makes the duct a changed element for the scan.
                    doc.GetElement(new ElementId(100L)).LookupParameter("Mark").Set("D1");
                    t.Commit();
                }
                Click(form, "SCAN NEW CLASHES");
                StandIn.Idle(ui);
                // The three elements are the moved pipe 101, the edited duct and the new pipe.
                // Only the duct-new pipe pair is not yet tracked, so one new clash is found.
                Assert.Equal("Scan: 3 changed/new elements tested, 1 NEW clashes found (incl. links)", Status(form));
                // Scan results are filed under the OBNEVAN Scan test name with status New (local).
                Assert.Equal("New (local)", ClashState.Read(tracking).Records["OBNEVAN Scan|H:100|H:" + added].Status);
                // Still only the load box: recheck and scan report through the status label.
                Assert.Single(hand.Boxes);
            }
            form.Close();
            StandIn.Idle(ui);
            // Closing the form clears the static Open reference.
            Assert.Null(ClashManagerCommand.Open);
        }

        [Fact]
        public void ReportParsingAndRoundMerges()
        {
            string html = Path.Combine(TestHost.Home, "parse-" + Guid.NewGuid().ToString("N") + ".html");
            // Total says 2, but the second clash's element id n/a cannot be read, so one clash is
            // parsed and one is counted as skipped.
            File.WriteAllText(html, Test("T", "5 mm", "Clearance", 2,
                Clash("C1", "1000 mm, 0 mm, 3000 mm", Obj(100, "Duct", Duct), Obj(500, "Wall", "PRJ-MDL-ME-001.nwc -> PRJ-MDL-ST-001.rvt -> Level 1 -> Walls -> Wall"))
                + Clash("C2", "0, 0, 0", Obj(100, "Duct", Duct), Obj("n/a", "Duct", Duct))));
            var t = ClashData.Parse(html).Single();
            var c = t.Clashes.Single();
            Assert.Equal(1, t.Skipped);
            Assert.Equal(5, ClashData.TolMm(t));
            // 1000 mm is converted to internal feet: 1000 / 304.8.
            Assert.Equal(1000 / 304.8, c.Pt[0], 9);
            // The Grid Location "A-1 : Level 1" is split at the colon into grid and level.
            Assert.Equal("A-1", c.Grid); Assert.Equal("Level 1", c.Level);
            Assert.Equal(-50, c.Dist);
            Assert.Equal("H:100", c.Items[0].K);
            Assert.Equal("Ducts", c.Items[0].Cat);
            Assert.Equal("PRJ-MDL-ST-001.rvt:500", c.Items[1].K);
            Assert.Equal("Walls", c.Items[1].Cat);
            // Disc is ME for the linked wall too, whose path also starts at the ME .nwc.
            Assert.Equal("ME", c.Items[1].Disc);
            var st = new ClashState();
            // Check turns the gap against Total and the skipped clash into two messages.
            Assert.Equal(new[] { "report says 2 clashes, 1 were read", "1 clashes could not be read" }, ClashData.Check(st, t));

            // rec(a, b) builds a clash on host elements a and b, named after b.
            Func<long, long, ClashRec> rec = (a, b) => new ClashRec { Name = "C" + b, Items = { new ClashItem { Id = a, K = "H:" + a }, new ClashItem { Id = b, K = "H:" + b } } };
            Func<ClashRec[], ClashTest> report = cs => { var x = new ClashTest { Test = "T", Type = "Hard", Tolerance = "0" }; x.Clashes.AddRange(cs); return x; };
            var cnt = new Dictionary<string, int>(); int round;
            // A scan record on the same pair is taken over by the report's clash.
            st.Records["OBNEVAN Scan|H:1|H:2"] = new ClashRec { Key = "OBNEVAN Scan|H:1|H:2", Test = ClashData.ScanTest, Status = "New (local)", Items = rec(2, 1).Items, Hist = { "scan note" } };
            // Round r1: both clashes are new. The scan record is dropped and its history moves to
            // the report's record.
            ClashData.Merge(st, report(new[] { rec(1, 2), rec(1, 3) }), "r1", false, out round, cnt);
            Assert.Equal(2, cnt["new"]);
            Assert.False(st.Records.ContainsKey("OBNEVAN Scan|H:1|H:2"));
            Assert.Equal("scan note", st.Records["T|H:1|H:2"].Hist[0]);
            // Missing from a report that is not a full run: kept open, flagged; from a full run: closed.
            ClashData.Merge(st, report(new[] { rec(1, 2) }), "r2", false, out round, cnt);
            // The second merge is round 2; pair H:1|H:3 is missing from it and is counted as
            // absent.
            Assert.Equal(2, round); Assert.Equal(1, cnt["absent"]);
            Assert.Equal("Open", st.Records["T|H:1|H:3"].Status); Assert.Equal(2, st.Records["T|H:1|H:3"].Absent);
            // With full set to true, the still-missing record is closed as Resolved (NW).
            ClashData.Merge(st, report(new[] { rec(1, 2) }), "r3", true, out round, cnt);
            Assert.Equal("Resolved (NW)", st.Records["T|H:1|H:3"].Status);
            // Back in a later report: reopened, no longer missing.
            ClashData.Merge(st, report(new[] { rec(3, 1), rec(1, 3) }), "r4", false, out round, cnt);
            // 3,1 and 1,3 are the same pair, so the second counts as a duplicate. The pair had
            // been resolved, so it reopens.
            Assert.Equal(1, cnt["reopened"]); Assert.Equal(1, cnt["dup"]);
            Assert.Equal("Reopened", st.Records["T|H:1|H:3"].Status); Assert.Null(st.Records["T|H:1|H:3"].Absent);
        }

        [Fact]
        public void TrackingFileRoundTripKeepsABackupAndMiniJsonEscapes()
        {
            // Holds NaN, a string with a quote, a backslash, a newline, a control character and a
            // non-ASCII letter, and a list with a null in it.
            var o = new Dictionary<string, object> { { "a", 3.0 }, { "b", double.NaN }, { "s", "q\"\\\n\u0001é" }, { "l", new List<object> { true, null, 0.1 } } };
            string json = MiniJson.Write(o);
            Assert.Equal("{\"a\":3,\n\"b\":null,\n\"s\":\"q\\\"\\\\\\n\\u0001é\",\n\"l\":[true,null,0.1]}", json);
            // Text after the first complete value is ignored.
            var back = (Dictionary<string, object>)MiniJson.Parse(json + " trailing");
            Assert.Equal("q\"\\\n\u0001é", back["s"]);
            // N gives null for a JSON null.
            Assert.Null(MiniJson.N(back, "b"));
            Assert.Equal(new object[] { true, null, 0.1 }, (List<object>)back["l"]);
            Assert.Equal("é", MiniJson.Parse("\"\\u00e9\""));

            string path = Path.Combine(TestHost.Home, "state-" + Guid.NewGuid().ToString("N"), "s.json");
            var st = new ClashState { Doc = "M", DocId = "c:\\m.rvt", Coord = "shared" };
            st.Rounds.Add(new ClashRound { N = 1, Test = "T", TolMm = 50 });
            st.Records["T|H:1|H:2"] = new ClashRec { Key = "T|H:1|H:2", Test = "T", Status = "Modified", Pt = new[] { 1.5, 2, 3 }, BaseVol = 0.25, Absent = 3,
                Items = { new ClashItem { Id = 1, K = "H:1", Name = "a \"b\"" }, new ClashItem { Id = 2, K = "H:2" } }, Sig = { { "H:1", "1,2,3" } } };
            // A record with one empty item and no key; it is not read back.
            st.Records["bad"] = new ClashRec { Items = { new ClashItem() } };
            st.Changed.Add(12345678901L);
            // Written twice, so the second write has an earlier good file to keep as the backup.
            st.Write(path);
            st.Coord = "internal";
            st.Write(path);
            var r = ClashState.Read(path);
            Assert.Equal("internal", r.Coord);
            Assert.Equal(new[] { "T|H:1|H:2" }, r.Records.Keys);
            var x = r.Records["T|H:1|H:2"];
            Assert.Equal("Modified", x.Status); Assert.Equal(new[] { 1.5, 2, 3 }, x.Pt); Assert.Equal(0.25, x.BaseVol); Assert.Equal(3, x.Absent);
            Assert.Equal("a \"b\"", x.Items[0].Name); Assert.Equal("1,2,3", x.Sig["H:1"]);
            Assert.Equal(50, r.Rounds.Single().TolMm);
            // An id beyond the int range survives as a long.
            Assert.Equal(12345678901L, r.Changed.Single());
            // A broken main file falls back to the last good copy.
            File.WriteAllText(path, "{ broken");
            // The fallback copy has Coord "shared", the first write's value, so each Write keeps
            // the previous file as the backup.
            Assert.Equal("shared", ClashState.Read(path).Coord);
        }
    }
}
