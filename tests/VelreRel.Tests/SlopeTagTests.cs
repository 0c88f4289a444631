/*
 * Tests the slope tag command on a plan with six pipes chosen so that each skip reason occurs
 * once; only the sloped sanitary pipe within the slope and length limits gets a tag. Types and
 * Pipes are shared with SlopeLinksTagTests. Run writes the settings file, queues the form, runs
 * the command and returns the document. Further tests cover tag types that show the fall
 * direction, a head moved off a text note, an existing tag that gets corrected, and lenient
 * settings parsing.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class SlopeTagTests
    {
        // A 1:50 plan; the slope tag family's four types, text above (+up) or below the head.
        internal const string Types = @"
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Drainage Plan', 'level': 1, 'scale': 50 },
  { 'id': 20, 'class': 'Family', 'name': 'Pipe Slope Tag', 'cat': 'OST_PipeTags' },
  { 'id': 21, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'Pipe Slope Tag', 'name': 'Above Right', 'labelBox': [-6, 1, 6, 4] },
  { 'id': 22, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'Pipe Slope Tag', 'name': 'Above Left', 'labelBox': [-6, 1, 6, 4] },
  { 'id': 23, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'Pipe Slope Tag', 'name': 'Below Right', 'labelBox': [-6, -4, 6, -1] },
  { 'id': 24, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'Pipe Slope Tag', 'name': 'Below Left', 'labelBox': [-6, -4, 6, -1] },";

        // P1 SP 3 m at 1 % falling to +X; P2 flat; P3 5 %; P4 0.5 m at 1 %; P5 vertical; P6 DCW 1 %.
        internal const string Pipes = @"
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 40, 'class': 'PipingSystemType', 'name': 'Sanitary', 'abbreviation': 'SP', 'classification': 'Sanitary' },
  { 'id': 41, 'class': 'PipingSystemType', 'name': 'Cold Water', 'abbreviation': 'DCW', 'classification': 'DomesticColdWater' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'diameter': 100, 'line': [[0,0,3000],[3000,0,2970]] },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'diameter': 100, 'line': [[0,1000,3000],[3000,1000,3000]] },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'diameter': 100, 'line': [[0,2000,3000],[3000,2000,2850]] },
  { 'id': 103, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'diameter': 100, 'line': [[0,3000,3000],[500,3000,2995]] },
  { 'id': 104, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'diameter': 100, 'line': [[0,4000,0],[0,4000,3000]] },
  { 'id': 105, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 41, 'diameter': 100, 'line': [[0,5000,3000],[3000,5000,2970]] }";

        /// <summary>
        /// more is appended after the last pipe, so it must start with a comma.
        /// </summary>
        static string Model(string more = "") { return "{ 'activeView': 10, 'elements': [" + Types + Pipes + more + "] }"; }

        internal static string[] SettingsLines(bool flip)
        {
            // Only SP is tagged, from 0.25 % to 2 % slope and from 750 mm long; fix=1 lets
            // existing tags be corrected, and flip swaps the arrow side.
            return new[] { "family=Pipe Slope Tag", "set=", "systems=SP", "minslope=0.25", "maxslope=2", "minlen=750", "clear=1.5", "fix=1", "flip=" + (flip ? "1" : "0") };
        }

        static Document Run(string model, bool flip, out Result r)
        {
            TestHost.Settings("slopetag_settings.txt", SettingsLines(flip));
            var ui = TestHost.Open(model);
            TestHost.OnForm<SlopeTagForm>();
            string msg = "";
            r = new SlopeTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            return ui.ActiveUIDocument.Document;
        }

        /// <summary>
        /// Returns every tag in the document, not only those in one view.
        /// </summary>
        internal static IndependentTag[] Tags(Document d) { return new FilteredElementCollector(d).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToArray(); }

        internal static string LastReport(string folder)
        {
            var dir = new DirectoryInfo(Path.Combine(TestHost.AppData, folder));
            // Takes the newest .txt report in the folder by write time, so the report this run
            // writes wins over older ones.
            return File.ReadAllText(dir.GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        }

        [Fact]
        public void TagsTheSlopedDrainPipeAtMidLengthAndCountsTheSkipped()
        {
            var doc = Run(Model(), false, out var r);
            Assert.Equal(Result.Succeeded, r);
            // Only pipe 100 qualifies. P2 is flat, P3 falls 150 over 3000 (5 %), P4 is 500 mm long
            // (under 750), P5 is vertical and P6 is DCW.
            var tag = Assert.Single(Tags(doc));
            Assert.Equal(21, tag.GetTypeId().Value);                          // Above Right
            Assert.Equal(100, tag.GetTaggedLocalElementIds().Single().Value);
            // The head is at P1's midpoint: X 1500, with Z halfway between 3000 and 2970.
            Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(1500, 0, 2985) / 304.8, 1e-6));
            Assert.False(tag.HasLeader);
            string dlg = StandIn.Dialogs.Last();
            Assert.Contains("flatter than min 1,  steeper than max 1,  risers 1,  too short 1,  other systems 1", dlg);
            // P1 falls 30 mm over 3000 mm, which reports as 1.00 %.
            Assert.Contains("100 | SP | 1.00% | placed (above, arrow R, at 50%)", LastReport("SlopeTag"));
        }

        [Fact]
        public void ArrowFollowsTheFallAndFlipAndExistingTagsAreCorrected()
        {
            // P7 falls to -X; P8 (falls to +X) carries an Above Left tag; a text note sits on P1's middle.
            string more = @",
  { 'id': 106, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'diameter': 100, 'line': [[0,7000,2970],[3000,7000,3000]] },
  { 'id': 107, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'diameter': 100, 'line': [[0,9000,3000],[3000,9000,2970]] },
  { 'id': 200, 'class': 'IndependentTag', 'type': 22, 'view': 10, 'tagged': [107], 'head': [1500,9000,2985] },
  { 'id': 201, 'class': 'TextNote', 'view': 10, 'text': 'WC', 'head': [1450,150,0] }";
            var doc = Run(Model(more), false, out var r);
            Assert.Equal(Result.Succeeded, r);
            // Keys the tags by their single tagged pipe; two tags on one pipe would make
            // ToDictionary throw.
            var byPipe = Tags(doc).ToDictionary(t => t.GetTaggedLocalElementIds().Single().Value);
            Assert.Equal(21, byPipe[100].GetTypeId().Value);                   // falls to +X: arrow right
            Assert.Equal(22, byPipe[106].GetTypeId().Value);                   // falls to -X: arrow left
            Assert.Equal(21, byPipe[107].GetTypeId().Value);                   // existing Above Left corrected
            // Tag 200 keeps its id, so the existing tag was changed, not replaced.
            Assert.Equal(200, byPipe[107].Id.Value);
            // The note over P1's middle pushes its tag to the nearest clear spot along the pipe.
            Assert.True(byPipe[100].TagHeadPosition.IsAlmostEqualTo(new XYZ(1050, 0, 2989.5) / 304.8, 1e-6));
            Assert.Contains("100 | SP | 1.00% | placed (above, arrow R, at 35%)", LastReport("SlopeTag"));

            // The same model with flip on swaps every arrow type, 21 for 22 and back.
            doc = Run(Model(more), true, out r);
            byPipe = Tags(doc).ToDictionary(t => t.GetTaggedLocalElementIds().Single().Value);
            Assert.Equal(22, byPipe[100].GetTypeId().Value);                   // Flip: Above Left
            Assert.Equal(21, byPipe[106].GetTypeId().Value);
            Assert.Equal(22, byPipe[107].GetTypeId().Value);
        }

        [Fact]
        public void SettingsFileParsesLeniently()
        {
            // family= is empty, systems mixes case with a blank item and spaces, maxslope is not a
            // number, fix is not 1, and junk has no '='.
            TestHost.Settings("slopetag_settings.txt", "family=", "systems=sp| |Cdp ", "minslope=0.5", "maxslope=x", "fix=yes", "flip=1", "junk");
            var s = SlopeTagSettings.Load();
            Assert.Equal("Pipe Slope Tag", s.TagFamily);                      // empty family keeps the default
            // Items are split on '|', trimmed and uppercased, and blank items are dropped.
            Assert.Equal(new[] { "SP", "CDP" }, s.Systems);
            Assert.Equal(0.5, s.MinSlope);
            Assert.Equal(2.0, s.MaxSlope);                                    // unreadable: default
            Assert.False(s.FixExisting);                                      // only "1" is true
            Assert.True(s.Flip);
            // Save followed by Load must give back the same systems and minimum slope.
            s.Save();
            var back = SlopeTagSettings.Load();
            Assert.Equal(s.Systems, back.Systems);
            Assert.Equal(s.MinSlope, back.MinSlope);
        }
    }
}
