/*
 * Checks the pipe support command end to end, and also calls its planner directly. A full run
 * copies the selected hanger under a chilled-water supply and return pair. A second run adds an
 * existing hanger and turns gap fill on, and the new supports must split the gaps around it. The
 * planner tests pass hand-built SupPipe lists to PipeSupportsPlanner.Plan and read the placements
 * and the SupStats counters it fills. Positions come back from the model in feet and are
 * multiplied by 304.8 to compare in millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class PipeSupportsTests
    {
        // Chilled-water supply and return side by side, a cold-water pipe (not ticked), and the selected hanger as template.
        const string Model = @"{ 'activeView': 10, 'selection': [400], 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan L1', 'level': 1, 'scale': 50, 'cropActive': false, 'range': { 'cut': 1200, 'top': 4000, 'depth': 0 } },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard', 'sizes': [[50, 54.5, 60.3]] },
  { 'id': 40, 'class': 'PipingSystemType', 'name': 'Chilled Water Supply', 'classification': 'SupplyHydronic' },
  { 'id': 41, 'class': 'PipingSystemType', 'name': 'Chilled Water Return', 'classification': 'ReturnHydronic' },
  { 'id': 42, 'class': 'PipingSystemType', 'name': 'Domestic Cold Water', 'classification': 'DomesticColdWater' },
  { 'id': 100, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 40, 'line': [[0,0,3000],[6000,0,3000]], 'diameter': 50 },
  { 'id': 101, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 41, 'line': [[6000,200,3000],[0,200,3000]], 'diameter': 50 },
  { 'id': 102, 'class': 'Pipe', 'type': 30, 'level': 1, 'system': 42, 'line': [[0,2000,3000],[6000,2000,3000]], 'diameter': 50 },
  { 'id': 60, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Pipe Hanger', 'name': 'Standard', 'box': [[-50,-50,-50],[50,50,50]],
    'instanceParams': { 'Width': { 'v': 100, 'unit': 'mm' }, 'Height': { 'v': 100, 'unit': 'mm' } } },
  { 'id': 400, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 60, 'level': 1, 'point': [0,3000,3000], 'box': [[-50,-50,-50],[50,50,50]],
    'params': { 'Width': { 'v': 100, 'unit': 'mm' }, 'Height': { 'v': 100, 'unit': 'mm' } } }
] }";

        [Fact]
        public void PlacesOneHangerUnderBothChilledWaterPipesEvery1500()
        {
            var ui = TestHost.Open(Model);
            // The settings file is written before the form and command run; pairdist=300 is wider
            // than the 200 mm between the two chilled-water pipes, so they can share one support.
            TestHost.Settings("pipesupports_settings.txt", "pair=1", "useselected=1", "spacing=1500", "pairdist=300", "minlen=500", "fillgaps=0");
            TestHost.OnForm<PipeSupportsForm>();
            string msg = "";
            Assert.Equal(Result.Succeeded, new PipeSupportsCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            var doc = ui.ActiveUIDocument.Document;
            // Every family instance except the template 400 is a new hanger; sorting by X lines
            // them up with the expected stations.
            var made = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(f => f.Id.Value != 400)
                .OrderBy(f => ((LocationPoint)f.Location).Point.X).ToList();
            // The 6000 mm route at 1500 spacing starts half a spacing in: 750, then 750 + 1500k up
            // to 5250, which gives four supports.
            Assert.Equal(new double[] { 750, 2250, 3750, 5250 }, made.Select(f => Math.Round(((LocationPoint)f.Location).Point.X * 304.8, 3)));
            Assert.All(made, f =>
            {
                var p = ((LocationPoint)f.Location).Point * 304.8;
                // Y 100 is midway between the pipes at Y 0 and Y 200, and Z 3000 is their height;
                // the 90 degree rotation turns the hanger across pipes that run along X.
                Assert.Equal(100, p.Y, 3); Assert.Equal(3000, p.Z, 3);
                Assert.Equal(90, ((LocationPoint)f.Location).Rotation * 180 / Math.PI, 6);
                // Width 260 is the 200 mm between pipe centres plus 60 mm, and Height becomes 60;
                // both replace the template's 100 x 100.
                Assert.Equal(260, f.LookupParameter("Width").AsDouble() * 304.8, 3);
                Assert.Equal(60, f.LookupParameter("Height").AsDouble() * 304.8, 3);
                // Each copy keeps the template's type 60 and level 1.
                Assert.Equal(60, f.GetTypeId().Value); Assert.Equal(1, f.LevelId.Value);
            });
            Assert.Contains("Under two pipes together: 4", StandIn.Dialogs.Last());
            // Two routes without supports, the same Empty count the planner test gets for this
            // pair.
            Assert.Contains("Routes without supports: 2", StandIn.Dialogs.Last());
            // The report names a shared support by both pipe ids.
            Assert.Contains("pipe(s) 100+101", AutoDimTests.LastReport("PipeSupports"));

            // A hanger already on route A, gap fill on: it stays, and the new ones split the gaps beside it.
            ui = TestHost.Open(Model.Substring(0, Model.LastIndexOf(']')) + ", { 'id': 401, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 60, 'level': 1, 'point': [2250,0,3000] } ] }");
            // The second model puts hanger 401 at X 2250 on the supply pipe; it is appended by
            // cutting the element list at its last ']' and closing the list again.
            TestHost.Settings("pipesupports_settings.txt", "pair=1", "useselected=1", "spacing=1500", "pairdist=300", "minlen=500", "fillgaps=1");
            TestHost.OnForm<PipeSupportsForm>();
            Assert.Equal(Result.Succeeded, new PipeSupportsCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            doc = ui.ActiveUIDocument.Document;
            // The existing hanger is not moved.
            Assert.Equal(2250, ((LocationPoint)TestHost.El<FamilyInstance>(doc, 401).Location).Point.X * 304.8, 3);
            // Ids above 401 pick out only the hangers this run added.
            var xs = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Where(f => f.Id.Value > 401)
                .Select(f => Math.Round(((LocationPoint)f.Location).Point.X * 304.8)).OrderBy(x => x).ToList();
            // Gap fill splits each gap evenly: 0 to 2250 into two 1125 mm pieces (1125), and 2250
            // to 6000 into three 1250 mm pieces (3500, 4750).
            Assert.Equal(new double[] { 1125, 3500, 4750 }, xs);
        }

        /// <summary>
        /// Builds a SupPipe from plan end points; Ux and Uy are the unit direction from A to B, so
        /// (0,0) to (6000,0) gives (1, 0). Z defaults to 3000 and H to 60.
        /// </summary>
        static SupPipe P(long id, string sys, double ax, double ay, double bx, double by, double z = 3000, double h = 60)
        {
            double l = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            return new SupPipe { Id = id, Sys = sys, Ax = ax, Ay = ay, Bx = bx, By = by, Z = z, Ux = (bx - ax) / l, Uy = (by - ay) / l, H = h };
        }
        /// <summary>
        /// Supply and return, each 6000 mm long and 200 mm apart, the same layout as the model
        /// pair.
        /// </summary>
        static List<SupPipe> Two() { return new List<SupPipe> { P(1, "CHW S", 0, 0, 6000, 0), P(2, "CHW R", 0, 200, 6000, 200) }; }

        [Fact]
        public void PlannerSpacesPairsAndKeepsClearOfExistingSupports()
        {
            // Two empty routes, together: one support under both every 1500 mm, from 750.
            var st = new SupStats();
            // The values match the job test's settings: spacing 1500, pairs on, pair distance 300,
            // minimum length 500 and gap fill off.
            var plan = PipeSupportsPlanner.Plan(Two(), new List<double[]>(), 1500, true, 300, 500, false, st);
            Assert.Equal(new double[] { 750, 2250, 3750, 5250 }, plan.Select(i => i.X));
            // Each shared support lists both pipe ids in Pipes.
            Assert.All(plan, i => { Assert.Equal(100, i.Y, 6); Assert.Equal(260, i.W); Assert.Equal(60, i.H); Assert.Equal(90, i.Th * 180 / Math.PI, 6); Assert.Equal(new long[] { 1, 2 }, i.Pipes); });
            Assert.Equal(2, st.Routes); Assert.Equal(2, st.Empty);

            // Separate: four on each pipe, as wide as the pipe.
            plan = PipeSupportsPlanner.Plan(Two(), new List<double[]>(), 1500, false, 300, 500, false, new SupStats());
            // Unpaired, each 6000 mm pipe gets its own four stations, eight in all.
            Assert.Equal(8, plan.Count);
            Assert.All(plan, i => { Assert.Single(i.Pipes); Assert.Equal(60, i.W); });

            // An existing support on route A reaches B too (200 mm off): without gap fill nothing is added
            // (with it, the job test above).
            st = new SupStats();
            // The existing point is 200 mm from route B, within the 300 mm pair distance, so both
            // routes count as supported and the plan stays empty.
            Assert.Empty(PipeSupportsPlanner.Plan(Two(), new List<double[]> { new double[] { 2250, 0, 3000 } }, 1500, true, 300, 500, false, st));
            Assert.Equal(2, st.Supported);

            // Collinear pieces join one route across a gap up to 700 mm, not beyond; short routes get none.
            st = new SupStats();
            // Pieces 1 and 2 are 700 mm apart and join. Piece 3 starts 801 mm past piece 2, so it
            // forms its own 400 mm route and, being under the 500 minimum, counts as Short.
            PipeSupportsPlanner.Plan(new List<SupPipe> { P(1, "S", 0, 0, 2800, 0), P(2, "S", 3500, 0, 6000, 0), P(3, "S", 6801, 0, 7201, 0) },
                new List<double[]>(), 1500, true, 300, 500, false, st);
            Assert.Equal(2, st.Routes); Assert.Equal(1, st.Short);
        }
    }
}
