/*
 * Runs HidePipesCommand against small JSON models opened through TestHost. Each test writes
 * hidepipes_settings.txt, opens a model and runs the command. It then reads which elements are
 * hidden in the active view and what the last dialog said, and in one case how the view's display
 * style changes on idle. Settings are always written before a run, and one test rewrites them
 * between two runs to change the outcome. The last test checks how HidePipesSettings parses and
 * saves the file, with no model involved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class HidePipesTests
    {
        // Plan with P1 (100, horizontal, insulated 103), riser P2 (101) joined by elbow F1 (102),
        // hanger H1 (110) under P1 and H2 (111) far away.
        const string Model = @"{ 'activeView': 10, 'selection': [100, 101, 102], 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 100, 'displayStyle': 'HLR' },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 40, 'class': 'Family', 'name': 'TB_Hanger_Round_Clevis', 'cat': 'OST_PipeAccessory' },
  { 'id': 41, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'TB_Hanger_Round_Clevis', 'name': '50' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,0,3000],[5000,0,3000]], 'diameter': 50, 'od': 60 },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[5100,0,3100],[5100,0,6000]], 'diameter': 100 },
  { 'id': 102, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [5100,0,3000], 'partType': 'Elbow',
    'connectors': [ { 'at': [5000,0,3000], 'dir': [-1,0,0], 'd': 50 }, { 'at': [5100,0,3100], 'dir': [0,0,1], 'd': 100 } ] },
  { 'id': 103, 'class': 'PipeInsulation', 'host': 100, 'thickness': 25 },
  { 'id': 110, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 41, 'point': [2500,0,2950], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 111, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 41, 'point': [2500,8000,2950], 'box': [[-100,-100,0],[100,100,400]] }
] }";

        /// <summary>
        /// Registers the handling of HidePipesForm through TestHost.OnForm, then calls
        /// ExecuteLicensed directly rather than Execute, which in LicenseTests first looks for a
        /// licence; the message string and the empty ElementSet only satisfy the signature.
        /// </summary>
        static Result Run(UIApplication ui)
        {
            TestHost.OnForm<HidePipesForm>();
            string msg = "";
            return new HidePipesCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
        }

        /// <summary>
        /// Walks every element of the document and keeps the ids of those hidden in its active
        /// view, so tests compare id sets regardless of order; on a reopened document it reads the
        /// hidden state that was saved with it.
        /// </summary>
        static HashSet<long> Hidden(Document d) { return new HashSet<long>(new FilteredElementCollector(d).Where(e => e.IsHidden(d.ActiveView)).Select(e => e.Id.Value)); }

        [Fact]
        public void HidesPipeInsulationFittingAndHangerKeepsTheRiserAndRefreshesTheView()
        {
            // tol=50 widens the hanger band a lot: P1 lies at z 3000 with outer diameter 60 and
            // insulation 25, so its undersides are 2970 and 2945 and the band becomes 2895 to
            // 3020; hanger 110 at 2950 falls inside, and 111 is left only because it sits 8000
            // away in y.
            TestHost.Settings("hidepipes_settings.txt", "families=TB_Hanger_Round_Clevis", "tol=50", "riser=100", "shared=0", "refresh=1");
            var ui = TestHost.Open(Model);
            var doc = ui.ActiveUIDocument.Document;

            // Riser 101 is vertical with DN 100, not below riser=100, so it stays visible, while
            // elbow 102 joins it to the horizontal P1 and is hidden. Insulation 103 is hidden with
            // its host although it was not selected, which gives the count 3 (100, 102, 103). The
            // family count 2 counts hanger instances, 110 and 111.
            Assert.Equal(Result.Succeeded, Run(ui));
            string dlg = StandIn.Dialogs.Last();
            Assert.Contains("Hidden in Plan", dlg);
            Assert.Contains("Pipes / fittings / insulation hidden: 3", dlg);
            Assert.Contains("Risers kept visible: 1 pipe(s) + 0 fitting(s)", dlg);
            Assert.Contains("Hangers hidden: 1   (hanger families found in the model: 2)", dlg);
            Assert.Empty(ui.ActiveUIDocument.Selection.GetElementIds());

            // The view refresh: Wireframe at the first idle, back at the second, then unhooked.
            Assert.Equal(DisplayStyle.HLR, doc.ActiveView.DisplayStyle);
            StandIn.Idle(ui);
            Assert.Equal(DisplayStyle.Wireframe, doc.ActiveView.DisplayStyle);
            StandIn.Idle(ui);
            StandIn.Idle(ui);
            Assert.Equal(DisplayStyle.HLR, doc.ActiveView.DisplayStyle);

            // Saving and reopening through a fresh Application shows that the hidden state of 100,
            // 102, 103 and 110 is stored in the document, and that the display style is saved as
            // HLR, so the Wireframe toggle leaves no trace in the file.
            string saved = Path.Combine(TestHost.Home, "hidepipes-out.json");
            doc.SaveAs(saved);
            var back = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(saved);
            Assert.Equal(new HashSet<long> { 100, 102, 103, 110 }, Hidden(back));
            Assert.Equal(DisplayStyle.HLR, back.ActiveView.DisplayStyle);
        }

        // Vertical pipes only; riser minimum 100 mm. Picked, as nothing is selected.
        const string Risers = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'displayStyle': 'HLR' },
  { 'id': 200, 'class': 'Pipe', 'line': [[0,0,0],[0,0,3000]], 'diameter': 100 },
  { 'id': 201, 'class': 'Pipe', 'line': [[0,0,3050],[0,0,6000]], 'diameter': 99.6 },
  { 'id': 202, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [0,0,3025],
    'connectors': [ { 'at': [0,0,3000], 'dir': [0,0,-1], 'd': 100 }, { 'at': [0,0,3050], 'dir': [0,0,1], 'd': 100 } ] },
  { 'id': 203, 'class': 'PipeInsulation', 'host': 200, 'thickness': 25 },
  { 'id': 210, 'class': 'Pipe', 'line': [[1000,0,0],[1000,0,3000]], 'diameter': 99 },
  { 'id': 211, 'class': 'Pipe', 'line': [[2000,0,0],[2160,0,3000]], 'diameter': 150 },
  { 'id': 212, 'class': 'Pipe', 'line': [[3000,0,0],[3140,0,3000]], 'diameter': 150 },
  { 'id': 214, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [9000,9000,0],
    'connectors': [ { 'at': [9000,9000,0], 'dir': [1,0,0], 'd': 100 } ] },
  { 'id': 220, 'class': 'Wall', 'line': [[0,5000,0],[3000,5000,0]] }
] }";

        [Fact]
        public void RisersAndFittingsBetweenRisersStayEverythingElsePickedIsHidden()
        {
            TestHost.Settings("hidepipes_settings.txt", "families=TB_Hanger_Round_Clevis", "tol=50", "riser=100", "refresh=0");
            // Nothing selected and the pick cancelled (Esc): nothing happens.
            var ui = TestHost.Open(Risers);
            string msg = "";
            // No pick is queued here, so the pick ends cancelled and the command returns Cancelled
            // before it changes anything.
            Assert.Equal(Result.Cancelled, new HidePipesCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            Assert.Empty(Hidden(ui.ActiveUIDocument.Document));

            // The model is opened again so the second run starts from an untouched document, and
            // the pick is queued before Run so the command takes these nine ids, the wall
            // included, as the user's choice.
            ui = TestHost.Open(Risers);
            StandIn.Picks.Enqueue(new[] { 200, 201, 202, 203, 210, 211, 212, 214, 220 }.Select(i => new ElementId(i)).ToList());
            Assert.Equal(Result.Succeeded, Run(ui));
            // Kept: 200 (exactly 100 mm), 201 (99.6 mm, within the 0.5 mm slack), 212 (drift 140 mm
            // of a 3000 mm rise, under 5 %), fitting 202 (joins only risers), insulation 203 of a riser.
            // Hidden: 210 (99 mm), 211 (drift 160 mm, over 5 %), fitting 214 (joins no pipe). The wall
            // is not of a pipe category: the pick filter leaves it out.
            Assert.Equal(new HashSet<long> { 210, 211, 214 }, Hidden(ui.ActiveUIDocument.Document));
            // The 3 pipes are 200, 201 and 212 and the one fitting is 202; insulation 203 stays
            // visible with its riser but is counted in neither number.
            Assert.Contains("Risers kept visible: 3 pipe(s) + 1 fitting(s)", StandIn.Dialogs.Last());
            // No "ignored" note appears because the pick filter already dropped the wall, unlike
            // the Hangers run, where a selected level is reported as ignored.
            Assert.DoesNotContain("ignored", StandIn.Dialogs.Last());
        }

        // Selected P1 (300) at z 3000, outer Ø60, insulation 25: a hanger's bottom must lie from
        // 2945 (insulated underside) to 2970 (bare underside), widened by the tolerance of 10 mm.
        const string Hangers = @"{ 'activeView': 10, 'selection': [300, 1], 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'displayStyle': 'HLR' },
  { 'id': 40, 'class': 'Family', 'name': 'TB_Hanger_Round_Clevis', 'cat': 'OST_PipeAccessory' },
  { 'id': 41, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'TB_Hanger_Round_Clevis', 'name': 'A' },
  { 'id': 42, 'class': 'Family', 'name': 'Pipe_Clamp', 'cat': 'OST_PipeAccessory' },
  { 'id': 43, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Pipe_Clamp', 'name': 'B' },
  { 'id': 44, 'class': 'Family', 'name': 'Rod', 'cat': 'OST_PipeAccessory' },
  { 'id': 45, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Rod', 'name': 'C' },
  { 'id': 300, 'class': 'Pipe', 'line': [[0,0,3000],[5000,0,3000]], 'diameter': 50, 'od': 60 },
  { 'id': 301, 'class': 'PipeInsulation', 'host': 300, 'thickness': 25 },
  { 'id': 302, 'class': 'Pipe', 'line': [[0,150,3000],[5000,150,3000]], 'diameter': 50, 'od': 60 },
  { 'id': 310, 'class': 'FamilyInstance', 'type': 41, 'point': [500,0,2938], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 311, 'class': 'FamilyInstance', 'type': 41, 'point': [1000,0,2978], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 312, 'class': 'FamilyInstance', 'type': 41, 'point': [1500,0,2932], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 313, 'class': 'FamilyInstance', 'type': 41, 'point': [1500,0,2985], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 314, 'class': 'FamilyInstance', 'type': 41, 'point': [5115,0,2950], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 315, 'class': 'FamilyInstance', 'type': 41, 'point': [2500,75,2962], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 316, 'class': 'FamilyInstance', 'type': 43, 'point': [3000,0,2950], 'box': [[-100,-100,0],[100,100,400]] },
  { 'id': 317, 'class': 'FamilyInstance', 'type': 45, 'point': [3500,0,2950], 'box': [[-100,-100,0],[100,100,400]] }
] }";

        [Fact]
        public void HangersHideOnlyWithinTheUndersideBandAndSharedOnesOnlyWhenAsked()
        {
            // tol=10 gives the band 2935 to 2980: 310 at 2938 and 311 at 2978 lie inside, 312 at
            // 2932 and 313 at 2985 lie outside. The trailing "; " after clamp is accepted and
            // yields the same hangers as the plain "clamp" of the second run.
            TestHost.Settings("hidepipes_settings.txt", "families=TB_Hanger_Round_Clevis", "extra=clamp; ", "tol=10", "riser=100", "shared=0", "refresh=0");
            var ui = TestHost.Open(Hangers);
            Assert.Equal(Result.Succeeded, Run(ui));
            // 310/311 at the band's widened edges, 316 by the word "clamp"; 312/313 just outside it,
            // 314 past the pipe's end, 315 also carries the unselected 302, 317 is no hanger.
            Assert.Equal(new HashSet<long> { 300, 301, 310, 311, 316 }, Hidden(ui.ActiveUIDocument.Document));
            string dlg = StandIn.Dialogs.Last();
            // The 7 are the six TB_Hanger_Round_Clevis instances 310 to 315 plus 316, whose family
            // Pipe_Clamp matches "clamp" regardless of case; Rod instance 317 is not counted. Only
            // 310, 311 and 316 pass every test, hence 3 hidden.
            Assert.Contains("Hangers hidden: 3   (hanger families found in the model: 7)", dlg);
            // 315 sits at y 75 with a box of ±100, so it reaches both the selected 300 at y 0 and
            // the unselected 302 at y 150, and with shared=0 it stays visible.
            Assert.Contains("Shared supports kept (they also carry other pipes): 1", dlg);
            // The selection also holds Level 1, which is of no pipe category; the command counts
            // it as ignored and still succeeds.
            Assert.Contains("(other categories ignored: 1)", dlg);

            // The second run differs in shared=1 and leaves riser unset, so the shared support 315
            // is hidden too.
            TestHost.Settings("hidepipes_settings.txt", "families=TB_Hanger_Round_Clevis", "extra=clamp", "tol=10", "shared=1", "refresh=0");
            ui = TestHost.Open(Hangers);
            Assert.Equal(Result.Succeeded, Run(ui));
            Assert.Equal(new HashSet<long> { 300, 301, 310, 311, 315, 316 }, Hidden(ui.ActiveUIDocument.Document));
        }

        [Fact]
        public void SettingsFileParsesAndRoundTrips()
        {
            // With no settings file, Load falls back to defaults, whose family list is the single
            // clevis hanger family.
            File.Delete(Path.Combine(TestHost.AppData, "hidepipes_settings.txt"));
            Assert.Equal(new[] { "TB_Hanger_Round_Clevis" }, HidePipesSettings.Load().Families);

            // The lines probe the parser: blanks and empty entries between | are dropped from
            // families, extra keeps everything after the first =, an unreadable riser falls back
            // to 100, "yes" does not turn shared on, and lines without = or without a key are
            // skipped without error.
            TestHost.Settings("hidepipes_settings.txt", "families= A | |B", "extra=x=y", "tol=12.5", "riser=abc", "shared=yes", "refresh=1", "junk", "=1");
            var s = HidePipesSettings.Load();
            Assert.Equal(new[] { "A", "B" }, s.Families);
            Assert.Equal("x=y", s.Extra);
            Assert.Equal(12.5, s.TolMm);
            Assert.Equal(100, s.RiserMinMm);
            Assert.False(s.HideShared);
            Assert.True(s.Refresh);
            Assert.Equal(new[] { "x=y" }, s.ExtraWords());

            // Clearing the families before Save shows that an empty list survives the round trip
            // rather than being reset to the default, while HideShared and the 12.5 tolerance come
            // back as saved.
            s.Families.Clear(); s.HideShared = true; s.Save();
            var t = HidePipesSettings.Load();
            Assert.Empty(t.Families);
            Assert.True(t.HideShared);
            Assert.Equal(12.5, t.TolMm);
        }
    }
}
