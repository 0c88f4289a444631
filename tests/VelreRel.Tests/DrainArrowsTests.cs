/*
 * Tests for the drain and water arrow commands, each opening a small piping model from JSON text,
 * writing a settings file, letting TestHost press OK on the command's window, then checking the
 * tag type placed on each pipe and the lines of the newest report. Drain is one text with the
 * tokens H1 and EXTRA, which each drain test swaps with Replace before opening. Water arrows use
 * WaterArrowsCommand and their own settings file, and the last test checks that the two settings
 * files stay separate.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class DrainArrowsTests
    {
        // 1:100 plan; PDP-ARROW TOP (20) / BOTTOM (21); SP drain. V (100) a down pipe DN100 whose
        // top is joined by an elbow (101) to H1 (102), flat; H2 (103) at 1 % falling toward +X.
        const string Types = @"
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 100 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'PDP-ARROW', 'name': 'TOP', 'labelBox': [-3,-1,3,1] },
  { 'id': 21, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'PDP-ARROW', 'name': 'BOTTOM', 'labelBox': [-3,-1,3,1] },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },";
        /// <summary>
        /// The tee and elbow are joined to pipes only where a connector's 'at' point meets a pipe
        /// end: the elbow meets V at z -100 and H1 at x 100.
        /// </summary>
        const string Drain = "{ 'activeView': 10, 'elements': [" + Types + @"
  { 'id': 40, 'class': 'PipingSystemType', 'name': 'Sanitary', 'abbreviation': 'SP', 'classification': 'Sanitary' },
  { 'id': 41, 'class': 'PipingSystemType', 'name': 'Vent', 'abbreviation': 'VP', 'classification': 'Vent' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,0,-100],[0,0,-3000]], 'diameter': 100, 'system': 40 },
  { 'id': 101, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [0,0,0], 'partType': 'Elbow',
    'connectors': [ { 'at': [0,0,-100], 'dir': [0,0,-1], 'd': 100 }, { 'at': [100,0,0], 'dir': [1,0,0], 'd': 100 } ] },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': H1, 'diameter': 100, 'system': 40 },
  { 'id': 103, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[10000,0,0],[15000,0,-50]], 'diameter': 100, 'system': 40 }
  EXTRA
] }";
        const string H1 = "[[100,0,0],[5000,0,0]]";

        /// <summary>
        /// The window handler must be registered before the command runs, because the command shows
        /// its form modally and the handler presses OK from the idle loop.
        /// </summary>
        static Result Run(UIApplication ui, DrainArrowsCommand cmd)
        {
            TestHost.OnForm<DrainArrowsForm>();
            string msg = "";
            return cmd.ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
        }

        static IndependentTag[] TagsOn(Document doc, long pipe)
        {
            // Collects every tag in the whole document and keeps those whose tagged local ids
            // include the pipe, compared by the id's long Value.
            return new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => t.GetTaggedLocalElementIds().Any(i => i.Value == pipe)).ToArray();
        }

        static string LastReport(string folder)
        {
            // Picks the .txt file written last, by LastWriteTimeUtc; it throws if the folder is
            // missing or holds no .txt file.
            return File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, folder)).GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        }

        /// <summary>
        /// Each call rewrites the whole drain settings file, so only the rule changes between calls
        /// and nothing from an earlier call survives.
        /// </summary>
        static void Rules(string rule)
        {
            TestHost.Settings("drainarrows_settings.txt", "family=PDP-ARROW", "drain=SP", "vent=VP", "rule=" + rule,
                "fix=1", "gap=30", "sizetol=10", "flat=0.5", "minlen=300", "ventriser=50", "useset=0");
        }

        [Fact]
        public void FlatPipeFlowsToTheDownPipeAndSlopedPipeDownhill()
        {
            // With EXTRA removed, the model has no tags, so every arrow counted in the report is
            // new.
            var ui = TestHost.Open(Drain.Replace("H1", H1).Replace("EXTRA", ""));
            Rules("reading+");
            Assert.Equal(Result.Succeeded, Run(ui, new DrainArrowsCommand()));
            var doc = ui.ActiveUIDocument.Document;
            // H1 flows toward A (-X, the down pipe): BOTTOM under reading+; H2 downhill (+X): TOP.
            var h1 = Assert.Single(TagsOn(doc, 102));
            var h2 = Assert.Single(TagsOn(doc, 103));
            Assert.Equal(21, h1.GetTypeId().Value);
            Assert.Equal(20, h2.GetTypeId().Value);
            // V is vertical, and the test expects no arrow on a vertical pipe.
            Assert.Empty(TagsOn(doc, 100));
            // at 50 %, the box centred on the pipe line
            Assert.Equal(2550 / 304.8, h1.TagHeadPosition.X, 6);
            Assert.Equal(0, h1.TagHeadPosition.Y, 6);
            string rpt = LastReport("DrainArrows");
            Assert.Contains("pipe 102 [DRAIN] network -> BOTTOM", rpt);
            // H2 drops 50 mm over 5000 mm, which is 1 %, above flat=0.5, so its direction is
            // expected to come from the slope.
            Assert.Contains("pipe 103 [DRAIN] slope -> TOP", rpt);
            Assert.Contains("RESULT: SAVED - 2 new arrow(s)", rpt);
        }

        // Cold water: riser R1 (100, DN50, bottom free) under a tee (101) that also meets the
        // riser's upper part R2 (102), hidden in the plan, so the tee is a feed too; W1 (103)
        // runs +X from the tee, W2 (104) on from W1's end toward -Y.
        const string Water = "{ 'activeView': 10, 'elements': [" + Types + @"
  { 'id': 40, 'class': 'PipingSystemType', 'name': 'Cold', 'abbreviation': 'CW', 'classification': 'DomesticColdWater' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,0,-3000],[0,0,-100]], 'diameter': 50, 'system': 40 },
  { 'id': 101, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [0,0,0], 'partType': 'Tee',
    'connectors': [ { 'at': [0,0,-100], 'dir': [0,0,-1], 'd': 50 }, { 'at': [0,0,100], 'dir': [0,0,1], 'd': 50 }, { 'at': [100,0,0], 'dir': [1,0,0], 'd': 50 } ] },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,0,100],[0,0,3000]], 'diameter': 50, 'system': 40 },
  { 'id': 103, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[100,0,0],[5000,0,0]], 'diameter': 25, 'system': 40 },
  { 'id': 104, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[5000,0,0],[5000,-4000,0]], 'diameter': 25, 'system': 40 }
] }";

        [Fact]
        public void WaterFlowsAwayFromTheRiser()
        {
            // Replace matches the text once, in view 10 from Types, adding a hidden list that
            // holds R2.
            var ui = TestHost.Open(Water.Replace("'scale': 100 }", "'scale': 100, 'hidden': [102] }"));
            TestHost.Settings("waterarrows_settings.txt", "family=PDP-ARROW", "drain=CW", "vent=HW", "rule=reading+",
                "fix=1", "ventriser=50", "flat=1500", "minlen=300", "useset=0");
            // Before the mend, the tee as a second start stopped the run with a null reference.
            Assert.Equal(Result.Succeeded, Run(ui, new WaterArrowsCommand()));
            var doc = ui.ActiveUIDocument.Document;
            // W1 runs from (100,0) to (5000,0), i.e. +X.
            Assert.Equal(20, Assert.Single(TagsOn(doc, 103)).GetTypeId().Value);   // +X: TOP
            // W2 runs from (5000,0) to (5000,-4000), i.e. -Y.
            Assert.Equal(21, Assert.Single(TagsOn(doc, 104)).GetTypeId().Value);   // -Y: BOTTOM
            string rpt = LastReport("WaterArrows");
            Assert.StartsWith("OBNEVAN WS ARROW", rpt);
            Assert.Contains("pipe 103 [COLD] from riser -> TOP", rpt);
        }

        [Fact]
        public void PipeRuleCorrectsAnExistingArrowAndLearningNeedsFiveArrows()
        {
            // H1 drawn from B to A: the flow (-X) follows the drawing, so pipe+ wants TOP; the
            // BOTTOM arrow already on it (200) agrees with reading+ only.
            string tag = ", { 'id': 200, 'class': 'IndependentTag', 'cat': 'OST_PipeTags', 'type': 21, 'view': 10, 'head': [2550,0,0], 'tagged': [102] }";
            // The only extra element is tag 200, a BOTTOM arrow at H1's midpoint.
            var ui = TestHost.Open(Drain.Replace("H1", "[[5000,0,0],[100,0,0]]").Replace("EXTRA", tag));
            var doc = ui.ActiveUIDocument.Document;

            Rules("auto");
            // Under rule auto, a model with one arrow is expected to fail, and still have only tag
            // 200 afterwards.
            Assert.Equal(Result.Failed, Run(ui, new DrainArrowsCommand()));
            Assert.Contains("needs at least 5 arrows", StandIn.Dialogs.Last());
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)));

            Rules("pipe+");
            // The rule check asks, as none of the existing arrows agrees: keep mine, then Save.
            TestHost.Answer(TaskDialogResult.CommandLink2, TaskDialogResult.CommandLink1);
            Assert.Equal(Result.Succeeded, Run(ui, new DrainArrowsCommand()));
            Assert.Contains("agrees with only 0 of the 1", StandIn.Dialogs.First(d => d.Contains("rule looks wrong")));
            // Tag 200 keeps its id but changes to TOP, and H1 still has just that one tag.
            Assert.Equal(20, TestHost.El<IndependentTag>(doc, 200).GetTypeId().Value);
            Assert.Single(TagsOn(doc, 102));
            Assert.Equal(20, Assert.Single(TagsOn(doc, 103)).GetTypeId().Value);
            Assert.Contains("FIXED tag 200 | PDP-ARROW BOTTOM -> TOP | pipe 102", LastReport("DrainArrows"));
        }

        [Fact]
        public void SettingsKeepDrainAndWaterApartAndIgnoreAnUnknownRule()
        {
            // The drain list is written in lower case with a bar and a space; Load is expected to
            // split, trim and upper-case it.
            TestHost.Settings("waterarrows_settings.txt", "drain=cw| dcw", "rule=sideways", "flat=2000");
            var w = DrainArrowsSettings.Load(true);
            Assert.Equal(new[] { "CW", "DCW" }, w.Drain);
            // sideways is not a known rule, so Rule is expected to fall back to reading+.
            Assert.Equal("reading+", w.Rule);
            Assert.Equal(2000, w.FlatPct);
            w.Rule = "pipe-";
            w.Save();
            // Deleting the drain file makes Load(false) use its defaults, so a value from the
            // water file showing up there would fail the asserts below.
            File.Delete(Path.Combine(TestHost.AppData, "drainarrows_settings.txt"));
            var d = DrainArrowsSettings.Load(false);
            Assert.False(d.Water);
            Assert.Equal(0.5, d.FlatPct);
            Assert.Equal("reading+", d.Rule);
            // The pipe- saved from the water settings is read back only from the water file.
            Assert.Equal("pipe-", DrainArrowsSettings.Load(true).Rule);
        }
    }
}
