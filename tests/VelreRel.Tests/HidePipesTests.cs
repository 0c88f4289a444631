using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class HidePipesTests
    {
        const string Model = @"{ 'activeView': 10, 'selection': [100, 101, 102], 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 100, 'displayStyle': 'HLR' },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,0,3000],[5000,0,3000]], 'diameter': 50 },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[5100,0,3100],[5100,0,6000]], 'diameter': 100 },
  { 'id': 102, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [5100,0,3000], 'partType': 'Elbow',
    'connectors': [ { 'at': [5000,0,3000], 'dir': [-1,0,0], 'd': 50 }, { 'at': [5100,0,3100], 'dir': [0,0,1], 'd': 100 } ] },
  { 'id': 103, 'class': 'PipeInsulation', 'host': 100, 'thickness': 25 }
] }";

        [Fact]
        public void HidesTheSelectedPipeAndFittingAndKeepsTheRiser()
        {
            var ui = TestHost.Open(Model);
            TestHost.OnForm<HidePipesForm>();
            string msg = "";
            var r = new HidePipesCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            var doc = ui.ActiveUIDocument.Document;
            Assert.Equal(Result.Succeeded, r);
            var v = doc.ActiveView;
            Assert.True(TestHost.El<Element>(doc, 100).IsHidden(v));
            Assert.False(TestHost.El<Element>(doc, 101).IsHidden(v));
        }
    }
}
