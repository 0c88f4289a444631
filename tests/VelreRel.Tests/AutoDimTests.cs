/*
 * Runs the automatic dimensioning command on a small JSON plan and checks the text report it
 * writes, then saves and reopens the model to confirm the dimensions survive with their marker and
 * that a second run replaces them instead of adding more. The second test writes the settings file
 * and reads it back, first cleanly and then with malformed lines. Each run's outcome is read from
 * the newest report in the tool's folder, so the command must have run before a report is read.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class AutoDimTests
    {
        // Three pipes along X, a structural wall below them (faces y 400/600), a wall above (2000/2200), a riser OD 110.
        const string Model = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 100, 'cropActive': false, 'range': { 'cut': 1200, 'top': 3500, 'depth': 0 } },
  { 'id': 20, 'class': 'DimensionType', 'name': '1.8' },
  { 'id': 21, 'class': 'DimensionType', 'name': '2.5' },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,1000,2700],[5000,1000,2700]], 'diameter': 50 },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,1200,2700],[5000,1200,2700]], 'diameter': 50 },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,1400,2700],[5000,1400,2700]], 'diameter': 50 },
  { 'id': 110, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[2500,1800,0],[2500,1800,3000]], 'diameter': 110 },
  { 'id': 200, 'class': 'Wall', 'line': [[-1000,500,0],[6000,500,0]], 'thickness': 200, 'height': 3000, 'structural': true },
  { 'id': 201, 'class': 'Wall', 'line': [[-1000,2100,0],[6000,2100,0]], 'thickness': 200, 'height': 3000 }
] }";

        /// <summary>
        /// Orders every .txt report in the folder by last write time and takes the newest, so after
        /// several runs it returns the latest one; with no report present, Last throws instead of
        /// returning empty text.
        /// </summary>
        internal static string LastReport(string folder)
        {
            return File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, folder)).GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        }

        [Fact]
        public void ChainsThePipesWallToWallAndTheRiserAndARerunReplacesThem()
        {
            var ui = TestHost.Open(Model);
            // An empty dimtype leaves the choice of dimension type to the form, and risers=110
            // matches the outside diameter of pipe 110, the only vertical pipe.
            TestHost.Settings("autodim_settings.txt", "useset=0", "dimtype=", "gap=300", "maxdist=3000", "margin=500", "angtol=1", "skewtol=10", "risers=110");
            TestHost.OnForm<AutoDimForm>();
            string msg = "";
            Assert.Equal(Result.Succeeded, new AutoDimCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            string rep = LastReport("AutoDim");
            // No wall in the model crosses the pipes' X direction, so the X group finds no
            // reference and is skipped.
            Assert.Contains("Group 1 X: skipped (only 0 reference)", rep);
            // The values trace along Y: the structural wall face at 600 to the pipe at 1000 is
            // 400, the pipes are 200 apart, and the pipe at 1400 to the architectural wall face at
            // 2000 is 600.
            Assert.Matches(@"Group 1 Y: 3 pipe\(s\), faces STR / ARCH .* values 400 200 200 600", rep);
            // The riser at Y 1800 is measured only from the structural face at 600, giving 1800 -
            // 600 = 1200.
            Assert.Matches(@"Risers 1 Y \(1\): 1 pipe\(s\), faces STR / - .* values 1200", rep);
            Assert.Contains("dimension type: 2.5", rep);   // the form falls back to the type named 2.5
            // The two dimensions counted here are the pipe chain and the riser chain.
            Assert.Contains("RESULT: SAVED - 2 dimension(s)", rep);

            // Saved and opened again: the dimensions are there, marked as the tool's.
            var doc = ui.ActiveUIDocument.Document;
            string file = Path.Combine(TestHost.Home, "autodim-saved.json");
            // Saving to JSON and opening that file as a new document makes the checks read what
            // was written to disk, not what stayed in memory.
            doc.SaveAs(file);
            var ui2 = TestHost.Open(File.ReadAllText(file));
            var dims = new FilteredElementCollector(ui2.ActiveUIDocument.Document).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
            Assert.Equal(2, dims.Count);
            // The marker schema is found by its GUID, and every dimension must carry an entity
            // from it whose Tool field is DimViews.
            var mark = Schema.Lookup(new Guid("8b7f1d3e-2c4a-4f6b-9a1e-5d3c7b9e0a21"));
            Assert.All(dims, d => Assert.Equal("DimViews", d.GetEntity(mark).Get<string>("Tool")));
            // Element 21 is the DimensionType named 2.5, which proves that the type chosen by the
            // fallback was written into the file.
            Assert.Equal(21, dims[0].DimensionType.Id.Value);

            TestHost.OnForm<AutoDimForm>();
            // The rerun works on the reopened document, so the old dimensions it finds come from
            // the file, not from the first run's memory.
            Assert.Equal(Result.Succeeded, new AutoDimCommand().ExecuteLicensed(TestHost.Data(ui2), ref msg, new ElementSet()));
            Assert.Contains("old ones replaced 2", LastReport("AutoDim"));
            Assert.Contains("(2 old AUTO DIM ones replaced)", StandIn.Dialogs.Last());
            // The total stays at 2, which shows that the old dimensions were removed before the
            // new ones were added.
            Assert.Equal(2, new FilteredElementCollector(ui2.ActiveUIDocument.Document).OfClass(typeof(Dimension)).GetElementCount());
        }

        [Fact]
        public void SettingsReadBackWhatWasSavedAndSkipJunk()
        {
            // The set name contains '=' to check that only the first '=' on a line separates key
            // from value.
            new AutoDimSettings { UseSet = true, SetName = "Set = A", DimType = "2.5", GapMm = 450.5, SkewTol = 12, Risers = { "110", "160" } }.Save();
            var s = AutoDimSettings.Load();
            Assert.True(s.UseSet);
            Assert.Equal("Set = A", s.SetName);   // split at the first '='
            Assert.Equal(450.5, s.GapMm);
            Assert.Equal(new[] { "110", "160" }, s.Risers);
            // Junk lines: gap=abc cannot be parsed and keeps the default 300, the risers list
            // drops its blank entry and trims " 75 " to "75", and lines with no '=' or with an
            // unknown key are ignored.
            TestHost.Settings("autodim_settings.txt", "gap=abc", "risers=110| |75 ", "no equals sign", "other=1");
            s = AutoDimSettings.Load();
            Assert.Equal(300, s.GapMm);
            Assert.Equal(new[] { "110", "75" }, s.Risers);
        }
    }
}
