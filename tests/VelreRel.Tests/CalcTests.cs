/*
 * Runs each flow calculation command on a small JSON model of two ducts and two pipes, reads back
 * the parameters the command writes, and then checks CalcCore's formulas directly against
 * hand-worked numbers. Run opens the model through TestHost, executes a command, requires
 * Succeeded and returns the document. P reads one parameter, converting velocities to m/s. Every
 * target parameter starts at 0, or at 9 on duct 202, so a value still at its starting figure marks
 * an element the command skipped.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class CalcTests
    {
        /// <summary>
        /// Output parameters that each calculated element carries, all set to zero, so an element
        /// still at 0 after a run is one the command did not write.
        /// </summary>
        const string Out = "'Velocity': { 'v': 0, 'unit': 'm/s' }, 'p/loss': 0, 'WS velocity': { 'v': 0, 'unit': 'm/s' }, 'WS p/loss': 0";

        // Ducts: round 250 and 400x200 with 100 L/s, one without FLOW DU; pipes: CHW 50 with 1 L/s, WS 25 with 10 F.U.
        static readonly string Model = @"{ 'units': { 'length': 'millimeters', 'airFlow': 'litersPerSecond', 'flow': 'litersPerSecond' }, 'elements': [
  { 'id': 30, 'class': 'PipeType', 'name': 'Steel' },
  { 'id': 31, 'class': 'DuctType', 'name': 'Galvanised' },
  { 'id': 40, 'class': 'MechanicalSystemType', 'name': 'SUPPLY AIR', 'classification': 'SupplyAir' },
  { 'id': 41, 'class': 'PipingSystemType', 'name': 'CHWS', 'classification': 'SupplyHydronic' },
  { 'id': 200, 'class': 'Duct', 'type': 31, 'system': 40, 'line': [[0,0,3000],[5000,0,3000]], 'diameter': 250, 'params': { 'FLOW DU': { 'v': 100, 'unit': 'airL/s' }, " + Out + @" } },
  { 'id': 201, 'class': 'Duct', 'type': 31, 'line': [[0,1000,3000],[5000,1000,3000]], 'width': 400, 'height': 200, 'params': { 'FLOW DU': { 'v': 100, 'unit': 'airL/s' }, " + Out + @" } },
  { 'id': 202, 'class': 'Duct', 'type': 31, 'line': [[0,2000,3000],[5000,2000,3000]], 'diameter': 250, 'params': { 'Velocity': { 'v': 9, 'unit': 'm/s' }, 'p/loss': 9 } },
  { 'id': 300, 'class': 'Pipe', 'type': 30, 'system': 41, 'line': [[0,3000,3000],[5000,3000,3000]], 'diameter': 50, 'params': { 'ADDITIONAL FLOW': { 'v': 1, 'unit': 'L/s' }, " + Out + @" } },
  { 'id': 301, 'class': 'Pipe', 'type': 30, 'line': [[0,4000,3000],[5000,4000,3000]], 'diameter': 25, 'params': { 'F.U': 10, " + Out + @" } }
] }";

        /// <summary>
        /// The message string and the element set are passed empty only to fill ExecuteLicensed's
        /// parameters; the test fails at once unless the result is Succeeded.
        /// </summary>
        static Document Run(CalcCommandBase cmd)
        {
            var ui = TestHost.Open(Model);
            string msg = "";
            Assert.Equal(Result.Succeeded, cmd.ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            return ui.ActiveUIDocument.Document;
        }

        static double P(Document d, long id, string name)
        {
            var p = TestHost.El<Element>(d, id).LookupParameter(name);
            // Matching on "elocity" catches both "Velocity" and "WS velocity". At 0.3048 m per
            // foot, 6.683 ft/s reads as 2.037 m/s; p/loss is returned without conversion.
            return name.Contains("elocity") ? p.AsDouble() * 0.3048 : p.AsDouble();   // ft/s -> m/s
        }

        [Fact]
        public void DuctCalcWritesRoundAndRectangularDuctsAndSkipsOneWithoutFlow()
        {
            var d = Run(new DuctCalcCommand());
            // Duct 200: 0.1 m³/s over a 250 mm bore gives 2.037 m/s, the same figure
            // CalcCore.DuctRound gives below.
            Assert.Equal(2.037, P(d, 200, "Velocity"), 3);
            Assert.Equal(0.2443, P(d, 200, "p/loss"), 4);
            // Duct 201: 0.1 m³/s over 0.4 × 0.2 = 0.08 m² is exactly 1.25 m/s.
            Assert.Equal(1.25, P(d, 201, "Velocity"), 6);
            Assert.Equal(0.0934, P(d, 201, "p/loss"), 4);
            // Duct 202 has no FLOW DU, so its preset 9 m/s must come through the run unchanged.
            Assert.Equal(9, P(d, 202, "Velocity"), 6);
            string dlg = StandIn.Dialogs.Last();
            Assert.Contains("Written (Velocity + p/loss): 2", dlg);
            Assert.Contains("Skipped - no flow or no size (left as they were): 1", dlg);
            Assert.Contains("Highest velocity: 2.04 m/s  at 200 (SUPPLY AIR 1)", dlg);
        }

        [Fact]
        public void ChwCalcWritesThePipeWithAdditionalFlow()
        {
            var d = Run(new ChwCalcCommand());
            // 0.001 m³/s through a 50 mm bore: 0.001 / (π·0.025²) = 0.5093 m/s.
            Assert.Equal(0.5093, P(d, 300, "Velocity"), 4);
            Assert.Equal(72.77, P(d, 300, "p/loss"), 2);
            // Pipe 301 has fixture units and no ADDITIONAL FLOW, so the CHW command leaves it at
            // 0.
            Assert.Equal(0, P(d, 301, "Velocity"), 6);
            Assert.Contains("Written (Velocity + p/loss): 1", StandIn.Dialogs.Last());
        }

        [Fact]
        public void WsCalcWritesThePipeWithFixtureUnits()
        {
            var d = Run(new WsCalcCommand());
            // 10 F.U. is 0.92112 L/s; over the 26.6 mm bore this gives 0.00092112 / (π·0.0133²) =
            // 1.6575 m/s.
            Assert.Equal(1.6575, P(d, 301, "WS velocity"), 4);
            Assert.Equal(1741.7, P(d, 301, "WS p/loss"), 1);
            Assert.Equal(0, P(d, 300, "WS velocity"), 6);
            Assert.Contains("Written (WS velocity + WS p/loss): 1", StandIn.Dialogs.Last());
        }

        [Fact]
        public void WsUpCalcUsesTheNextSizeAndNotesIt()
        {
            var d = Run(new WsUpCalcCommand());
            // The same flow over the 35.1 mm bore of the next size gives 0.00092112 / (π·0.01755²)
            // = 0.9519 m/s.
            Assert.Equal(0.9519, P(d, 301, "WS velocity"), 4);
            Assert.Equal(415.57, P(d, 301, "WS p/loss"), 2);   // Pa/m, as WsCalc writes it
            // Picks the newest WsUpCalc_ report by write time, so reports left by earlier runs in
            // the same folder are not the ones read.
            string rpt = File.ReadAllText(Directory.GetFiles(Path.Combine(TestHost.AppData, "Calc"), "WsUpCalc_*.txt").OrderBy(File.GetLastWriteTimeUtc).Last());
            Assert.Contains("D 25 -> 32 mm (ID 35.10)", rpt);
            Assert.Contains("calculated as 32 mm", rpt);
        }

        [Fact]
        public void CalcCoreAgainstHandWorkedValues()
        {
            double v, loss, lps, id, used;
            // 250 mm, 100 L/s: V = 0.1 / (pi 0.125^2) = 2.0372; Re = 33953, f = 0.02453 -> 0.02453 / 0.25 * 1.2 * 2.0372^2 / 2.
            CalcCore.DuctRound(250, 100, out v, out loss);
            Assert.Equal(2.0372, v, 4);
            Assert.Equal(0.24432, loss, 5);
            // 400 x 200: V on the area 0.08 m2, f on Dh 266.7 mm (Re 22222, f = 0.02656).
            CalcCore.DuctRect(400, 200, 100, out v, out loss);
            Assert.Equal(1.25, v, 9);
            // The loss is 0.02656 / 0.2667 × 1.2 × 1.25² / 2 = 0.09337, the same Darcy form as the
            // round duct with Dh in place of D.
            Assert.Equal(0.09337, loss, 5);
            // Laminar: 0.01 L/s in 50 mm, Re 194, is Hagen-Poiseuille 32 mu V / D^2.
            CalcCore.Chw(50, 0.01, out v, out loss);
            // V here is 0.00001 / (π·0.025²) = 0.00509 m/s, which gives the Re of 194 and so the
            // laminar branch.
            Assert.Equal(0.08537, loss, 5);
            // 10 F.U = 14.6 gpm = 0.9211 L/s; 25 mm nominal has a 26.6 mm bore; +1 size is 32 mm (35.1 bore).
            CalcCore.WsSame(25, 10, out v, out loss, out lps, out id);
            Assert.Equal(0.92112, lps, 5);
            Assert.Equal(26.6, id, 9);
            CalcCore.WsUp(25, 10, out v, out loss, out lps, out id, out used);
            Assert.Equal(32, used);
            Assert.Equal(0.041557, loss, 6);   // 415.57 Pa/m / 10000
            // Half a fixture unit is half the first point of the curve; the largest size stays itself; a size off the table is its own bore.
            CalcCore.WsUp(300, 0.5, out v, out loss, out lps, out id, out used);
            Assert.Equal(300, used);
            // This puts the curve's first point at 0.18927 L/s.
            Assert.Equal(0.094635, lps, 6);
            CalcCore.WsSame(63, 1, out v, out loss, out lps, out id);
            Assert.Equal(63, id);
            // No flow or no size: 0, which the commands report as skipped.
            CalcCore.DuctRect(0, 200, 100, out v, out loss);
            // A zero width counts as no size: both outputs come back 0 and no exception is raised.
            Assert.Equal(0, v);
            CalcCore.Chw(50, 0, out v, out loss);
            Assert.Equal(0, v + loss);
            CalcCore.WsUp(0, 10, out v, out loss, out lps, out id, out used);
            Assert.Equal(0, v + used);
        }
    }
}
