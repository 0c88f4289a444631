/*
 * Runs NwcCommand over a model with three 3D views, a view template, a plan and a view sheet set.
 * It checks which .nwc files appear in the folder from nwc_settings.txt, what the dialog reports
 * and the rows of the CSV export log. Run writes the settings, handles the NwcForm and answers the
 * task dialog with Close, then calls ExecuteLicensed.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class NwcTests
    {
        const string Model = @"{ 'activeView': 20, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'View3D', 'name': 'View 10' },
  { 'id': 11, 'class': 'View3D', 'name': 'View 2' },
  { 'id': 12, 'class': 'View3D', 'name': '{3D}' },
  { 'id': 13, 'class': 'View3D', 'name': 'Coordination template', 'template': true },
  { 'id': 20, 'class': 'ViewPlan', 'name': 'Plan L1', 'level': 1 },
  { 'id': 30, 'class': 'ViewSheetSet', 'name': 'NW', 'views': [11, 20] }
] }";

        static Result Run(UIApplication ui, string folder, string set, bool overwrite)
        {
            TestHost.Settings("nwc_settings.txt", "folder=" + folder, "set=" + set, "overwrite=" + (overwrite ? "1" : "0"));
            TestHost.OnForm<NwcForm>();
            TestHost.Answer(TaskDialogResult.Close);
            string msg = "";
            return new NwcCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
        }

        [Fact]
        public void ExportsTheSetThenAllViewsInNaturalOrderAndSkipsExistingFiles()
        {
            var ui = TestHost.Open(Model);
            string dir = Path.Combine(TestHost.Home, "nwc");

            // Set NW holds View 2 (id 11) and plan 20; only View 2 gets a file, and the count line
            // shows one OK.
            Assert.Equal(Result.Succeeded, Run(ui, dir, "NW", false));
            Assert.Equal(new[] { "View 2.nwc" }, Directory.GetFiles(dir, "*.nwc").Select(Path.GetFileName).ToArray());
            Assert.Contains("NWC  OK 1 / FAILED 0 / SKIPPED 0", StandIn.Dialogs.Last());
            // The plan of the set is not a 3D view: listed as skipped in the dialog, not exported.
            Assert.Contains("Stand-in NWC export", File.ReadAllText(Path.Combine(dir, "View 2.nwc")));

            // An empty set exports all 3D views, and overwrite=0 keeps View 2.nwc from the first
            // run, logged as SKIPPED. Natural order compares digits as numbers, so View 2 precedes
            // View 10, which plain text order would reverse; {3D} comes last.
            Assert.Equal(Result.Succeeded, Run(ui, dir, "", false));
            // The folder holds a log per run, so the newest is read; after the header each row is
            // split at commas, with the quoted view name in column 2 and the status in column 3.
            string log = Directory.GetFiles(dir, "NWC_Export_Log_*.csv").OrderBy(f => File.GetLastWriteTime(f)).Last();
            var rows = File.ReadAllLines(log).Skip(1).Select(l => l.Split(',')).ToList();
            // Natural order: View 2 before View 10; the template is left out; View 2 exists already.
            Assert.Equal(new[] { "\"View 2\"", "\"View 10\"", "\"{3D}\"" }, rows.Select(r => r[2]).ToArray());
            Assert.Equal(new[] { "\"SKIPPED\"", "\"OK\"", "\"OK\"" }, rows.Select(r => r[3]).ToArray());
            Assert.True(File.Exists(Path.Combine(dir, "View 10.nwc")));
        }

        [Fact]
        public void NamesComeFromProjectParametersAndDuplicatesGetTheViewId()
        {
            // P1 fills the template, and the unknown {Nope} adds nothing to the name but a note in
            // the log, so all three views map to P1. View 2 (id 11) is first in natural order and
            // keeps P1.nwc, while View 10 and {3D} get their ids 10 and 12 appended.
            var ui = TestHost.Open(Model.Replace("'elements': [", "'elements': [ { 'id': 2, 'class': 'ProjectInfo', 'params': { 'Project Number': 'P1' } },"));
            string dir = Path.Combine(TestHost.Home, "nwc-names");
            TestHost.Settings("nwc_settings.txt", "folder=" + dir, "template={Project Number} {Nope}");
            TestHost.OnForm<NwcForm>();
            TestHost.Answer(TaskDialogResult.Close);
            string msg = "";
            new NwcCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            Assert.Equal(new[] { "P1.nwc", "P1_10.nwc", "P1_12.nwc" }, Directory.GetFiles(dir, "*.nwc").Select(Path.GetFileName).OrderBy(n => n).ToArray());
            string log = File.ReadAllText(Directory.GetFiles(dir, "NWC_Export_Log_*.csv").Single());
            Assert.Contains("parameter not found: Nope", log);
        }
    }
}
