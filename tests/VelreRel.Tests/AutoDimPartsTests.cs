using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class AutoDimPartsTests
    {
        // A bundle of three pipes along X and a 300 mm piece beside it; below them a short structural
        // wall (face y 800) and, beside the bundle's end, a structural column (face y 600); a wall above (face y 2000).
        const string Model = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Part plan', 'level': 1, 'scale': 50, 'cropActive': false, 'range': { 'cut': 1200, 'top': 3500, 'depth': 0 } },
  { 'id': 21, 'class': 'DimensionType', 'name': '2.5' },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,1000,2700],[5000,1000,2700]], 'diameter': 50 },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,1200,2700],[5000,1200,2700]], 'diameter': 50 },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,1400,2700],[5000,1400,2700]], 'diameter': 50 },
  { 'id': 103, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[2000,1600,2700],[2300,1600,2700]], 'diameter': 50 },
  { 'id': 200, 'class': 'Wall', 'line': [[-1000,750,0],[1000,750,0]], 'thickness': 100, 'height': 3000, 'structural': true },
  { 'id': 201, 'class': 'Wall', 'line': [[-1000,2100,0],[6000,2100,0]], 'thickness': 200, 'height': 3000 },
  { 'id': 300, 'class': 'FamilyInstance', 'cat': 'OST_StructuralColumns', 'point': [5400,450,0], 'box': [[-200,-150,0],[200,150,3000]] }
] }";

        [Fact]
        public void OneChainAcrossTheBundleFromTheColumnWithoutTheShortPieceThenReplacedOnARerun()
        {
            var ui = TestHost.Open(Model);
            TestHost.Settings("autodimparts_settings.txt", "minlen=500", "dimtype=2.5");
            TestHost.OnForm<AutoDimPartsForm>();
            string msg = "";
            Assert.Equal(Result.Succeeded, new AutoDimPartsCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            string rep = AutoDimTests.LastReport("AutoDimParts");
            Assert.Contains("pipes along the view 3 in 1 group(s)", rep);
            Assert.DoesNotContain("Group 1 X", rep);
            Assert.Matches(@"Group 1 Y: 3 pipe\(s\), faces STR / ARCH .* values 400 200 200 600", rep);
            Assert.Contains("face: STR Structural Columns 300", rep);
            // The line crosses the bundle near the column, not beyond the pipes' ends.
            var dim = new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Dimension)).Cast<Dimension>().Single();
            double x = ((Line)dim.Curve).Origin.X * 304.8;
            Assert.InRange(x, 3500, 5000);

            // Rerun, the shortest piece now 0: the 300 mm piece joins the chain and the old chain goes.
            TestHost.Settings("autodimparts_settings.txt", "minlen=0", "dimtype=2.5");
            TestHost.OnForm<AutoDimPartsForm>();
            Assert.Equal(Result.Succeeded, new AutoDimPartsCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            rep = AutoDimTests.LastReport("AutoDimParts");
            Assert.Matches(@"Group 1 Y: 4 pipe\(s\), faces STR / ARCH .* values 400 200 200 200 400", rep);
            Assert.Contains("old ones replaced 1", rep);
            Assert.Single(new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Dimension)));
        }
    }
}
