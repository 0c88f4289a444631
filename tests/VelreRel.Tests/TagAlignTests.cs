/*
 * Tests tag alignment through the command on a four-pipe plan, and also through
 * TagAlignCore.Layout directly. The command takes its stack corner from points queued in
 * StandIn.Picks, so each run enqueues picks first. The settings give a 90 degree leg, 1.5 paper mm
 * between rows, and the stack's upper left corner on the pick. The Layout tests give AlignItem
 * boxes around a head and leader ends as U, V in model millimetres. They read back heads, elbows
 * and the score counts of crossings, hits and clamped elbows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class TagAlignTests
    {
        // A 1:50 plan; four pipes 600 mm apart running up the view, each with a tag (10 x 3 paper
        // mm = 500 x 150 mm here) on a leader, scattered below the pipes.
        const string Model = @"{ 'activeView': 10, 'selection': [200, 201, 202, 203], 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 50 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'Pipe Tag', 'name': 'Size', 'labelBox': [-5, -1.5, 5, 1.5] },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'diameter': 50, 'line': [[0,-1000,3000],[0,1000,3000]] },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'diameter': 50, 'line': [[600,-1000,3000],[600,1000,3000]] },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'diameter': 50, 'line': [[1200,-1000,3000],[1200,1000,3000]] },
  { 'id': 103, 'class': 'Pipe', 'type': 30, 'level': 1, 'diameter': 50, 'line': [[1800,-1000,3000],[1800,1000,3000]] },
  { 'id': 200, 'class': 'IndependentTag', 'type': 20, 'view': 10, 'tagged': [100], 'leader': true, 'head': [300,-1500,0] },
  { 'id': 201, 'class': 'IndependentTag', 'type': 20, 'view': 10, 'tagged': [101], 'leader': true, 'head': [500,-1900,0] },
  { 'id': 202, 'class': 'IndependentTag', 'type': 20, 'view': 10, 'tagged': [102], 'leader': true, 'head': [1500,-1300,0] },
  { 'id': 203, 'class': 'IndependentTag', 'type': 20, 'view': 10, 'tagged': [103], 'leader': true, 'head': [2100,-1700,0] }
] }";

        /// <summary>
        /// Converts model millimetres to the feet that XYZ holds.
        /// </summary>
        static XYZ Mm(double x, double y, double z) { return new XYZ(x, y, z) / 304.8; }

        static UIApplication Run(bool attached, params XYZ[] picks)
        {
            // vspace=1.5 paper mm at 1:50 gives 75 mm of model space between rows.
            TestHost.Settings("tagalign_settings.txt", "corner=UL", "angle=90", "vspace=1.5", "landing=10", "constlanding=0",
                "intermittent=0", "switch=0", "just=auto", "keepsel=1", "nosnap=1", "attached=" + (attached ? "1" : "0"));
            var ui = TestHost.Open(Model);
            TestHost.OnForm<TagAlignForm>();
            // Picks are queued in the order given, before the command asks for them.
            foreach (var p in picks) StandIn.Picks.Enqueue(p);
            string msg = "";
            Assert.Equal(Result.Succeeded, new TagAlignCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            return ui;
        }

        [Fact]
        public void StacksTheTagsFromThePickWithTheEndsKept()
        {
            var ui = Run(false, Mm(-1500, 1500, 0));
            var doc = ui.ActiveUIDocument.Document;
            string saved = Path.Combine(TestHost.Home, "aligned.json");
            // The checks below read the reopened file, so they cover what was saved.
            doc.SaveAs(saved);
            doc = new Application().OpenDocumentFile(saved);
            // The stack's upper left corner on the pick, rows 150 + 75 mm apart; the tag of the
            // farthest pipe on top so the square leaders nest.
            long[] top2bottom = { 203, 202, 201, 200 };
            for (int i = 0; i < 4; i++)
            {
                var t = TestHost.El<IndependentTag>(doc, top2bottom[i]);
                var r = t.GetTaggedReferences()[0];
                // pipeX steps 600 back from 1800. headV starts at 1425, half the 150 mm box below
                // the pick's 1500, and drops 150 + 75 = 225 per row. Head X is -1500 + 250, half
                // the 500 mm box right of the pick.
                double pipeX = 1800 - 600 * i, headV = 1425 - 225 * i;
                Assert.True(t.TagHeadPosition.IsAlmostEqualTo(Mm(-1250, headV, 0), 1e-6), "head of " + top2bottom[i]);
                // The end stays on the pipe at its original point, Y 0 at Z 3000.
                Assert.True(t.GetLeaderEnd(r).IsAlmostEqualTo(Mm(pipeX, 0, 3000), 1e-6), "end of " + top2bottom[i]);
                // With a 90 degree angle the elbow sits straight above the end at the head's
                // height, so the leg is vertical.
                Assert.True(t.GetLeaderElbow(r).IsAlmostEqualTo(Mm(pipeX, headV, 0), 1e-6), "elbow of " + top2bottom[i]);
            }
            Assert.Empty(StandIn.Dialogs);                                   // no notes: nothing to report
            // keepsel=1 leaves all four tags selected.
            Assert.Equal(4, ui.ActiveUIDocument.Selection.GetElementIds().Count);
        }

        [Fact]
        public void WithAttachedEndsASecondPickStillMovesTheElbows()
        {
            // Two picks are given, and the heads end up at the second, (-3500, 2500).
            var ui = Run(true, Mm(-1500, 1500, 0), Mm(-3500, 2500, 0));
            var doc = ui.ActiveUIDocument.Document;
            var t = TestHost.El<IndependentTag>(doc, 203);
            var r = t.GetTaggedReferences()[0];
            Assert.Equal(LeaderEndCondition.Attached, t.LeaderEndCondition);
            // -3500 + 250 and 2500 - 75, the same offsets as the first pick in the stacking test.
            Assert.True(t.TagHeadPosition.IsAlmostEqualTo(Mm(-3250, 2425, 0), 1e-6));
            // The elbow stays over pipe 103 at X 1800, at the new head height.
            Assert.True(t.GetLeaderElbow(r).IsAlmostEqualTo(Mm(1800, 2425, 0), 1e-6));
            Assert.Empty(StandIn.Dialogs);                                   // no failure notes
        }

        static AlignItem Item(double endU, double endV, double w = 500, double h = 150)
        {
            // The box is centred on the head, so HeadU + BoxL is its left edge; the 500 x 150
            // default matches the model's tags.
            return new AlignItem { EndU = endU, EndV = endV, BoxL = -w / 2, BoxB = -h / 2, BoxR = w / 2, BoxT = h / 2 };
        }

        /// <summary>
        /// VSpace 75 and Landing 500 are in the items' units; HSpace and MinLanding show up in the
        /// Intermittent and clamp cases below.
        /// </summary>
        static AlignOptions Opt(string corner) { return new AlignOptions { Corner = corner, AngleDeg = 90, VSpace = 75, HSpace = 200, Landing = 500, MinLanding = 75 }; }

        [Fact]
        public void TheChosenCornerSitsOnThePickAndRowsAreOneBoxPlusSpaceApart()
        {
            foreach (string c in new[] { "UL", "UR", "LL", "LR" })
            {
                // side is 1 for left corners, putting the ends to the right; up is -1 for upper
                // corners, putting the ends below the stack.
                int side = c[1] == 'L' ? 1 : -1, up = c[0] == 'U' ? -1 : 1;
                var items = new List<AlignItem> { Item(side * 5000, up * 5000, 400, 100), Item(side * 6000, up * 5000, 700, 200), Item(side * 7000, up * 5000) };
                // The stack corner is at (100, 200), and the boxes have different sizes.
                var sc = TagAlignCore.Layout(items, 100, 200, Opt(c));
                Assert.Equal(0, sc.Crossings + sc.Hits + sc.Clamped);
                double l = items.Min(x => x.HeadU + x.BoxL), r = items.Max(x => x.HeadU + x.BoxR);
                double b = items.Min(x => x.HeadV + x.BoxB), t = items.Max(x => x.HeadV + x.BoxT);
                // The chosen corner's edges sit on the pick: the left edge for L corners, the top
                // edge for U corners.
                Assert.Equal(100, side > 0 ? l : r, 6);
                Assert.Equal(200, up < 0 ? t : b, 6);
                // the leader side lines up
                Assert.Single(items.Select(x => System.Math.Round(x.HeadU + (side > 0 ? x.BoxR : x.BoxL), 6)).Distinct());
                // Sorted top to bottom, each row's bottom edge is 75 above the next row's top,
                // whatever the box heights.
                var rows = items.OrderByDescending(x => x.HeadV).ToList();
                for (int i = 0; i + 1 < rows.Count; i++)
                    Assert.Equal(75, (rows[i].HeadV + rows[i].BoxB) - (rows[i + 1].HeadV + rows[i + 1].BoxT), 6);
            }

            // Switch lines the texts up on the pick's side; Intermittent steps the middle row out.
            var sw = new List<AlignItem> { Item(5000, -5000, 400), Item(6000, -5000, 700) };
            var o = Opt("UL"); o.Switch = true;
            TagAlignCore.Layout(sw, 100, 200, o);
            // With Switch, the left edges line up at 100 instead of the right edges.
            Assert.All(sw, x => Assert.Equal(100, x.HeadU + x.BoxL, 6));
            var im = new List<AlignItem> { Item(5000, -5000), Item(6000, -5000), Item(7000, -5000) };
            o = Opt("UL"); o.Intermittent = true;
            TagAlignCore.Layout(im, 100, 200, o);
            var edges = im.OrderByDescending(x => x.HeadV).Select(x => x.HeadU + x.BoxR).ToList();
            // 500-wide boxes from 100 end at 600; the middle row is stepped out by the 200 HSpace,
            // to 800.
            Assert.Equal(new[] { 600.0, 800, 600 }, edges.Select(e => System.Math.Round(e, 6)));
        }

        [Fact]
        public void TheLegKeepsTheAngleElseTheElbowIsClampedAndCounted()
        {
            var it = Item(3000, -2000);
            var o = Opt("UL"); o.AngleDeg = 45;
            // From pick (0, 0) the box spans V from -150 to 0 and U from 0 to 500.
            var sc = TagAlignCore.Layout(new List<AlignItem> { it }, 0, 0, o);
            // The end at (3000, -2000) allows a 45 degree leg: dropping 1925 from -75 puts ElbowU
            // at 3000 - 1925 = 1075, right of the 500 edge.
            Assert.Equal(0, sc.Clamped);
            Assert.Equal(-75, it.ElbowV, 6);                                  // the text's mid-height
            Assert.Equal(it.EndU - it.ElbowU, it.ElbowV - it.EndV, 6);       // 45 degrees, out and down

            it = Item(300, -2000);                                            // the element under the text
            // The end at U 300 lies under text spanning 0 to 500, so no leg can keep the angle and
            // the elbow is clamped.
            sc = TagAlignCore.Layout(new List<AlignItem> { it }, 0, 0, Opt("UL"));
            Assert.Equal(1, sc.Clamped);
            Assert.Equal(500 + 75, it.ElbowU, 6);                             // text edge + the least landing

            it = Item(3000, -2000);
            o = Opt("UR"); o.ConstantLanding = true;
            // UR puts the box from -500 to 0. With ConstantLanding the elbow sits one Landing past
            // the left edge, while the end at 3000 lies on the far side of the text.
            sc = TagAlignCore.Layout(new List<AlignItem> { it }, 0, 0, o);
            Assert.Equal(1, sc.Clamped);                                      // the end lies behind the text
            Assert.Equal(-500 - 500, it.ElbowU, 6);                           // left edge - Landing
        }

        [Fact]
        public void RowsAreOrderedSoLeadersDoNotCrossAndCrossingsAreCounted()
        {
            // An end above goes on top; of the ends below, the farthest comes first.
            var e1 = Item(1000, -3000); var e2 = Item(2000, 3000); var e3 = Item(3000, -3000);
            // e2's end is 3000 above the pick, so its tag goes on top; e3 at U 3000 is farther out
            // than e1 at 1000, so it comes next.
            var sc = TagAlignCore.Layout(new List<AlignItem> { e1, e2, e3 }, 0, 0, Opt("UL"));
            Assert.Equal(0, sc.Crossings + sc.Hits + sc.Clamped);
            Assert.True(e2.HeadV > e3.HeadV && e3.HeadV > e1.HeadV);

            // Both ends under the texts: the leaders turn back from the same elbow line, so the
            // upper one crosses the lower one's in either order.
            var a = Item(400, -5000); var b = Item(100, -5000);
            sc = TagAlignCore.Layout(new List<AlignItem> { a, b }, 0, 0, Opt("UL"));
            // Both elbows are clamped to the same line past the text edge, which gives one
            // crossing; no leader hits a box.
            Assert.Equal(1, sc.Crossings);
            Assert.Equal(2, sc.Clamped);
            Assert.Equal(0, sc.Hits);
        }
    }
}
