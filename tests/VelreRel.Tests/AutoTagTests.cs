/*
 * Drives the auto-tag command end to end on a 1:100 JSON plan and checks its report, its closing
 * dialog and the tags found in the saved JSON; a rerun that deletes and re-creates tags is then
 * cancelled and must leave the model unchanged. The other tests call the parts directly: Geo.Cross
 * on touching and crossing segments, AutoTagEngine placing three parallel pipe tags and counting
 * text overlaps and leader clashes, and the settings file's round trip with its fallback to
 * defaults. The tests share the settings file, the dialog log and the AutoTag report folder, so
 * each one writes its settings before it runs.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelreRel.Tests
{
    public class AutoTagTests
    {
        // A 1:100 plan: three DN50 pipes 6 m long 0.5 m apart, a "Sanitary" DN100 pipe, a 0.2 m
        // pipe, risers DN100 and DN50 0.1 m apart plus a shorter DN50 duplicate, a piece of
        // equipment and a free-standing valve.
        const string Model = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'Level 1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Level 1 - Pipes', 'level': 1, 'scale': 100 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'Pipe Tag', 'name': 'Size', 'label': '{Size}', 'labelBox': [-6, -1.5, 6, 1.5] },
  { 'id': 21, 'class': 'FamilySymbol', 'cat': -2005009, 'family': 'Equipment Tag', 'name': 'Name', 'label': 'AHU-1', 'labelBox': [-7, -1.5, 7, 1.5] },
  { 'id': 22, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessoryTags', 'family': 'Valve Tag', 'name': 'Std', 'label': 'V1', 'labelBox': [-3, -1.5, 3, 1.5] },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 40, 'class': 'PipingSystemType', 'name': 'Domestic Cold Water', 'classification': 'DomesticColdWater' },
  { 'id': 41, 'class': 'PipingSystemType', 'name': 'Sanitary', 'classification': 'Sanitary' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[0,0,2700],[6000,0,2700]], 'diameter': 50 },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[0,500,2700],[6000,500,2700]], 'diameter': 50 },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[0,1000,2700],[6000,1000,2700]], 'diameter': 50 },
  { 'id': 103, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 41, 'line': [[0,3000,2700],[6000,3000,2700]], 'diameter': 100 },
  { 'id': 104, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[8000,0,2700],[8200,0,2700]], 'diameter': 50 },
  { 'id': 110, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[3000,-3000,0],[3000,-3000,3000]], 'diameter': 100 },
  { 'id': 111, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[3100,-3000,0],[3100,-3000,3000]], 'diameter': 50 },
  { 'id': 112, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[3100,-3000,3000],[3100,-3000,4000]], 'diameter': 50 },
  { 'id': 120, 'class': 'FamilyInstance', 'cat': 'OST_MechanicalEquipment', 'name': 'AHU', 'point': [10000,1000,0], 'box': [[-600,-400,0],[600,400,1500]] },
  { 'id': 121, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'name': 'Valve', 'point': [3000,2000,2700], 'box': [[-100,-60,-60],[100,60,60]] }
] }";

        /// <summary>
        /// One setting per tag slot, each naming "family : type" from symbols 20 to 22; the pipe
        /// tag serves both the horizontal and the vertical slot.
        /// </summary>
        static readonly string[] AllFour = { "tagh=Pipe Tag : Size", "tagv=Pipe Tag : Size", "tage=Equipment Tag : Name", "taga=Valve Tag : Std" };

        /// <summary>
        /// Picks only AutoTag_*.txt files and takes the newest by write time, so it reads the
        /// report of the run just made.
        /// </summary>
        static string LastReport()
        {
            return File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, "AutoTag")).GetFiles("AutoTag_*.txt")
                .OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        }

        [Fact]
        public void TagsPipesRisersEquipmentAndValveThenSaveKeepsThemAndCancelUndoes()
        {
            var ui = TestHost.Open(Model);
            var doc = ui.ActiveUIDocument.Document;
            TestHost.Settings("autotag_settings.txt", AllFour);
            TestHost.OnForm<AutoTagForm>();
            string msg = "";
            var r = new AutoTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            Assert.Equal(Result.Succeeded, r);

            string rpt = LastReport();
            // Five pipes are horizontal, and pipe 104 runs from 8000 to 8200, only 200 mm, so 4
            // remain.
            Assert.Contains("Pipes: 4 horizontal, 1 shorter than 300 mm skipped", rpt);
            // Pipes 110, 111 and 112 are vertical. Pipe 112 sits at the same X and Y as 111 and is
            // shorter, so it is the duplicate, and the two remaining pipes, 100 mm apart, form one
            // stack with two tags.
            Assert.Contains("3 vertical -> 1 riser stack(s) -> 2 riser tag(s) (1 duplicate", rpt);
            // Pipe 103 belongs to the system type named Sanitary.
            Assert.Contains("drainage: pipe 103 - detected by name 'sanitary'", rpt);
            Assert.Contains("clashes     : text on text 0, leader over another tag's text 0", rpt);
            // The 8 tags are 4 horizontal pipes, 2 risers, the equipment and the valve.
            Assert.Contains("RESULT: SAVED - 8 tag(s)", rpt);
            string dlg = StandIn.Dialogs.Last();
            Assert.Contains("Tags placed: 8", dlg);
            foreach (string k in new[] { "H-drain 1", "H-pipe 3", "V-pipe 2", "accessory 1", "equipment 1" }) Assert.Contains(k, dlg);
            Assert.Contains("leader crossing", dlg);

            // The saved model holds the tags, one per tagged element, each with a free leader end
            // on its element and the elbow level with the text's middle.
            string saved = Path.Combine(TestHost.Home, "autotag-saved.json");
            doc.SaveAs(saved);
            // The saved JSON is parsed directly, and only its IndependentTag entries are kept.
            var tags = ((JArray)JObject.Parse(File.ReadAllText(saved))["elements"]).Where(e => (string)e["class"] == "IndependentTag").ToList();
            Assert.Equal(8, tags.Count);
            // Pipes 104 and 112 are missing from the list, which matches the skipped short pipe
            // and the duplicate riser.
            Assert.Equal(new long[] { 100, 101, 102, 103, 110, 111, 120, 121 }, tags.Select(t => (long)t["tagged"][0]).OrderBy(x => x));
            foreach (var t in tags)
            {
                Assert.True((bool)t["leader"]);
                Assert.Equal("Free", (string)t["endCondition"]);
                var head = t["head"]; var elbow = ((JObject)t["elbows"]).Properties().Single().Value;
                // The last argument compares the two Y values to 3 decimal places.
                Assert.Equal((double)head[1], (double)elbow[1], 3);
            }
            var onH1 = tags.Single(t => (long)t["tagged"][0] == 100);
            var end = ((JObject)onH1["ends"]).Properties().Single().Value;
            // Pipe 100 lies at Y 0 from X 0 to X 6000, so a leader end on it must have Y 0 and an
            // X inside that span.
            Assert.Equal(0, (double)end[1], 3);
            Assert.InRange((double)end[0], 0, 6000);
            // The label {Size} shows the pipe's 50 diameter as "50 mm".
            Assert.Equal("50 mm", (string)onH1["text"]);

            // Run again, delete and re-create, Cancel: the model is as it was.
            int before = new FilteredElementCollector(doc).GetElementCount();
            TestHost.Settings("autotag_settings.txt", AllFour.Concat(new[] { "existing=delete" }).ToArray());
            TestHost.OnForm<AutoTagForm>();
            // The queued answer meets the command's task dialog; with it the run returns
            // Cancelled, and although 8 old tags were deleted, the element count and tag count
            // come back unchanged.
            TestHost.Answer(TaskDialogResult.CommandLink2);
            r = new AutoTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            Assert.Equal(Result.Cancelled, r);
            Assert.Equal(before, new FilteredElementCollector(doc).GetElementCount());
            Assert.Equal(8, new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).GetElementCount());
            Assert.Contains("8 old deleted", StandIn.Dialogs.Last());
        }

        /// <summary>
        /// Builds a horizontal pipe job from A to B with its anchor at the midpoint, and uses the
        /// same symmetric box for both sides so the Rel edges match it. pmm is model feet per paper
        /// millimetre.
        /// </summary>
        static TagJob Job(double ax, double ay, double bx, double by, double pmm)
        {
            // A 12 x 3 paper mm tag box around the head, widened by 1 mm (half the 2 mm gap).
            double w = 7 * pmm, h = 2.5 * pmm;
            var box = new[] { -w, -h, w, h };
            return new TagJob { Kind = "H-pipe", A = new V2(ax, ay), B = new V2(bx, by), Anchor = new V2((ax + bx) / 2, (ay + by) / 2),
                BoxRight = box, BoxLeft = box, RelL = -w, RelB = -h, RelR = w, RelT = h };
        }

        [Fact]
        public void GeoCrossCountsOnlyTrueCrossings()
        {
            V2 P(double x, double y) => new V2(x, y);
            // The two diagonals of a square cross at its centre.
            Assert.True(Geo.Cross(P(0, 0), P(2, 2), P(0, 2), P(2, 0)));
            // Two parallel segments that never touch do not cross.
            Assert.False(Geo.Cross(P(0, 0), P(1, 1), P(0, 2), P(2, 2)));
            // The two legs of one L leader meet at the elbow: right then up, left then down.
            Assert.False(Geo.Cross(P(0, 0), P(1, 0), P(1, 0), P(1, 1)));
            Assert.False(Geo.Cross(P(0, 0), P(-1, 0), P(-1, 0), P(-1, -1)));
            // An end resting on another leader, and two leaders in line, are no crossing.
            Assert.False(Geo.Cross(P(0, 0), P(2, 0), P(1, 0), P(1, 1)));
            Assert.False(Geo.Cross(P(0, 0), P(1, 0), P(2, 0), P(3, 0)));
        }

        [Fact]
        public void EngineStacksParallelPipesInOneClearColumnAndCountsOverlaps()
        {
            // At 1:100 one paper millimetre is 100 model millimetres, and dividing by 304.8 mm per
            // foot gives feet; mm converts a model millimetre the same way.
            double pmm = 100 / 304.8, mm = 1 / 304.8;
            var jobs = new[] { 0.0, 500, 1000 }.Select(y => Job(0, y * mm, 6000 * mm, y * mm, pmm)).ToList();
            // Each pipe's own segment becomes a model obstacle, so the heads must keep clear of
            // all three pipes.
            var model = jobs.Select(j => new Obs(Geo.SegRect(j.A, j.B, pmm))).ToList();
            var eng = new AutoTagEngine(new AutoTagOptions { PaperMm = pmm, TagAlignPass = true, ModelPenalty = 4 }, model);
            eng.Run(jobs);

            Assert.All(jobs, j => Assert.True(j.Done));
            // All three tags fit in a single column, because the pipes are 500 mm apart and share
            // the same X span.
            Assert.Equal(1, eng.Columns);
            Assert.Equal(3, eng.InColumn);
            // One column: the heads share X and sit one row apart, clear of the pipes; every
            // leader ends on its own pipe.
            Assert.Single(jobs.Select(j => Math.Round(j.Head.X, 6)).Distinct());
            // None of the head rectangles tests positive with Geo.Sat against any pipe obstacle.
            Assert.All(jobs, j => Assert.DoesNotContain(model, m => Geo.Sat(j.Rect, m.P)));
            Assert.All(jobs, j => { Assert.Equal(j.A.Y, j.End.Y, 6); Assert.InRange(j.End.X, j.A.X, j.B.X); });
            Assert.Equal(0, eng.TextOverlaps(jobs));
            Assert.Equal(0, eng.LeaderTextClashes(jobs));
            Assert.Equal(0, eng.Crossings());

            // Text on text and a leader through another tag's text are counted.
            jobs[1].Rect = jobs[0].Rect;
            Assert.Equal(1, eng.TextOverlaps(jobs));
            // Job 2's new leader runs 20 paper mm either side of job 0's head centre, so it passes
            // through job 0's text and through job 1's text, which now has the same rectangle, for
            // 2 clashes.
            jobs[2].Segs = new[] { new Seg(new V2(jobs[0].Head.X - 20 * pmm, jobs[0].Head.Y), new V2(jobs[0].Head.X + 20 * pmm, jobs[0].Head.Y)) };
            Assert.Equal(2, eng.LeaderTextClashes(jobs));
        }

        [Fact]
        public void SettingsFileRoundTripsAndKeepsDefaultsForUnreadableValues()
        {
            // The value with '=' in it checks that the split happens only at the first '='.
            new AutoTagSettings { TagH = "Pipe Tag : A=B", GapMm = 2.75, RowsPerCol = 7, FreeEnd = false, Layout = "local" }.Save();
            var s = AutoTagSettings.Load();
            Assert.Equal("Pipe Tag : A=B", s.TagH);
            Assert.Equal(2.75, s.GapMm);
            Assert.Equal(7, s.RowsPerCol);
            Assert.False(s.FreeEnd);
            Assert.Equal("local", s.Layout);

            // Unreadable values: gap=two keeps 2, rows=12.9 reads back as 12, alignpass=yes reads
            // as false, an empty lead keeps 10, and a line with no '=' is ignored.
            TestHost.Settings("autotag_settings.txt", "gap=two", "rows=12.9", "alignpass=yes", "lead=", "no line");
            s = AutoTagSettings.Load();
            Assert.Equal(2, s.GapMm);
            Assert.Equal(12, s.RowsPerCol);
            Assert.False(s.AlignPass);
            Assert.Equal(10, s.LeadMm);
        }
    }
}
