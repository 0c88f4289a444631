/*
 * Runs the slope tag command on pipes held in a linked model. The host holds the plan and tag
 * types from SlopeTagTests plus one link instance, and the link's file gets the same six pipes.
 * The instance is moved by (10000, 5000) and turned 30 degrees, so the expected tag head is the
 * pipe midpoint put through that transform. Tags must point at the link instance and the element
 * inside it.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class SlopeLinksTagTests
    {
        // The host: the plan and the tag family, and one link to the six pipes of the slope-tag
        // test, moved 10 m / 5 m and turned 30 degrees.
        static string Host(string hidden)
        {
            // The link file is saved as real JSON, so single quotes become double quotes first;
            // the host model string keeps single quotes.
            File.WriteAllText(Path.Combine(TestHost.Home, "mep-link.json"),
                ("{ 'elements': [" + SlopeTagTests.Pipes + "] }").Replace('\'', '"'));
            // hidden is spliced into the plan's element, so a test can hide link instance 51 in
            // view 10.
            return "{ 'activeView': 10, 'elements': [" + SlopeTagTests.Types.Replace("'scale': 50", "'scale': 50, 'hidden': [" + hidden + "]") + @"
  { 'id': 50, 'class': 'RevitLinkType', 'name': 'MEP.rvt' },
  { 'id': 51, 'class': 'RevitLinkInstance', 'type': 50, 'name': 'MEP.rvt : 1', 'file': 'mep-link.json', 'origin': [10000,5000,0], 'linkRotation': 30 }
] }";
        }

        static Result Run(string model, out Document doc)
        {
            // The shared slope tag settings, plus the link to read, chosen by name.
            TestHost.Settings("slopelinkstag_settings.txt", SlopeTagTests.SettingsLines(false).Concat(new[] { "links=MEP.rvt" }).ToArray());
            var ui = TestHost.Open(model);
            TestHost.OnForm<SlopeLinksTagForm>();
            string msg = "";
            var r = new SlopeLinksTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            doc = ui.ActiveUIDocument.Document;
            return r;
        }

        [Fact]
        public void TagsTheLinkedSlopedPipeInTheHostViewAtItsMovedMidpoint()
        {
            Assert.Equal(Result.Succeeded, Run(Host(""), out var doc));
            var tag = Assert.Single(SlopeTagTests.Tags(doc));
            Assert.Equal(21, tag.GetTypeId().Value);                          // Above Right
            Assert.Equal(10, tag.OwnerViewId.Value);
            var on = tag.GetTaggedElementIds().Single();
            Assert.Equal(51, on.LinkInstanceId.Value);
            Assert.Equal(100, on.LinkedElementId.Value);
            // (1500, 0) turned 30 degrees, then moved by (10000, 5000).
            Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(10000 + 1299.0381, 5000 + 750, 2985) / 304.8, 1e-6));
            Assert.Contains("flatter than min 1,  steeper than max 1,  risers 1,  too short 1,  other systems 1", StandIn.Dialogs.Last());
            string report = SlopeTagTests.LastReport("SlopeLinksTag");
            Assert.Contains("MEP.rvt:100 | SP | 1.00% | placed (above, arrow R, at 50%)", report);
            Assert.Contains("--- Link: MEP.rvt   6 pipe(s) shown in the view", report);   // the link collector, not the estimate
        }

        [Fact]
        public void ALinkHiddenInTheViewIsSkippedAndNamed()
        {
            // With link 51 hidden in the view, the run ends Cancelled, places no tag, and names
            // the view in its dialog.
            Assert.Equal(Result.Cancelled, Run(Host("51"), out var doc));
            Assert.Empty(SlopeTagTests.Tags(doc));
            Assert.Contains("The link is hidden in: Drainage Plan", StandIn.Dialogs.Last());
        }
    }
}
