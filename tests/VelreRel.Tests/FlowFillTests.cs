/*
 * Tests the flow fill command and the FlowCore pieces it relies on. The model is assembled as JSON
 * text from small builders into two mirrored networks, one supply and one return, each feeding two
 * FCUs. The first test runs FlowFillCommand and checks the values written into "Flow MP" and
 * "ADDITIONAL FLOW" and the summary dialog. The other tests call MatchTag, GapLinks, SplitSides
 * and Solve directly with hand-built inputs.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class FlowFillTests
    {
        /// <summary>
        /// Both flow parameters start at 0 L/s on every pipe and flex pipe, so any non-zero value
        /// afterwards was written by the command.
        /// </summary>
        const string Flow = "'params': { 'Flow MP': { 'v': 0, 'unit': 'L/s' }, 'ADDITIONAL FLOW': { 'v': 0, 'unit': 'L/s' } }";

        /// <summary>
        /// Each builder returns one element ending in a comma, so the pieces concatenate straight
        /// into the elements array ahead of the later entries.
        /// </summary>
        static string Pipe(int id, int sys, string a, string b, int d)
        {
            return "{ 'id': " + id + ", 'class': 'Pipe', 'type': 30, 'system': " + sys + ", 'line': [[" + a + "],[" + b + "]], 'diameter': " + d + ", " + Flow + " },";
        }

        static string Flex(int id, int sys, string a, string m, string b, int d)
        {
            return "{ 'id': " + id + ", 'class': 'FlexPipe', 'system': " + sys + ", 'points': [[" + a + "],[" + m + "],[" + b + "]], 'diameter': " + d + ", " + Flow + " },";
        }

        static string Fitting(int id, string at, params string[] conns)
        {
            return "{ 'id': " + id + ", 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [" + at + "], 'connectors': ["
                + string.Join(",", conns.Select(c => "{ 'at': [" + c + "], 'd': 50 }")) + "] },";
        }

        // One network: riser, elbow, main, tee, a branch to each FCU (a flex pipe to FCU-C); the return one is the same 300 mm further in y.
        static string Net(int b, int sys, int y)
        {
            string Y(int dy) { return (y + dy).ToString(); }
            // The end points meet the fitting connectors. The riser top (0,y,2900) meets elbow
            // b+1, whose other end (100,y,3000) starts main b+2. Tee b+3 joins the main's end at
            // 3000, pipe b+4 at 3200 and flex b+5 at y-100.
            return Pipe(b, sys, "0," + Y(0) + ",0", "0," + Y(0) + ",2900", 150)
                + Fitting(b + 1, "0," + Y(0) + ",3000", "0," + Y(0) + ",2900", "100," + Y(0) + ",3000")
                + Pipe(b + 2, sys, "100," + Y(0) + ",3000", "3000," + Y(0) + ",3000", 50)
                + Fitting(b + 3, "3100," + Y(0) + ",3000", "3000," + Y(0) + ",3000", "3200," + Y(0) + ",3000", "3100," + Y(-100) + ",3000")
                + Pipe(b + 4, sys, "3200," + Y(0) + ",3000", "5000," + Y(0) + ",3000", 25)
                + Flex(b + 5, sys, "3100," + Y(-100) + ",3000", "3300," + Y(-1000) + ",3000", "3100," + Y(-2000) + ",3000", 25);
        }

        /// <summary>
        /// FCU 300's connectors at (5000,0) and (5000,300) meet the ends of pipes 104 and 204. Its
        /// tag comes from type 50's IFC TAG, while 301 has "FCU-C" on the instance and its type 51
        /// has none.
        /// </summary>
        static readonly string Model = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'CHW Plan', 'level': 1 },
  { 'id': 30, 'class': 'PipeType', 'name': 'Steel' },
  { 'id': 40, 'class': 'PipingSystemType', 'name': 'CHWS', 'classification': 'SupplyHydronic' },
  { 'id': 41, 'class': 'PipingSystemType', 'name': 'CHWR', 'classification': 'ReturnHydronic' },
  { 'id': 50, 'class': 'FamilySymbol', 'cat': 'OST_MechanicalEquipment', 'family': 'FCU', 'name': 'A', 'params': { 'IFC TAG': 'FCU-A (CON.A)' } },
  { 'id': 51, 'class': 'FamilySymbol', 'cat': 'OST_MechanicalEquipment', 'family': 'FCU', 'name': 'C' },
" + Net(100, 40, 0) + Net(200, 41, 300) + @"
  { 'id': 300, 'class': 'FamilyInstance', 'cat': 'OST_MechanicalEquipment', 'type': 50, 'point': [5150,150,3000], 'connectors': [
      { 'at': [5000,0,3000], 'd': 25, 'pipeSystem': 'SupplyHydronic' }, { 'at': [5000,300,3000], 'd': 25, 'pipeSystem': 'ReturnHydronic' } ] },
  { 'id': 301, 'class': 'FamilyInstance', 'cat': 'OST_MechanicalEquipment', 'type': 51, 'point': [3300,-1900,3000], 'params': { 'IFC TAG': 'FCU-C' }, 'connectors': [
      { 'at': [3100,-2000,3000], 'd': 25, 'pipeSystem': 'SupplyHydronic' }, { 'at': [3100,-1700,3000], 'd': 25, 'pipeSystem': 'ReturnHydronic' } ] }
] }";

        static double Ls(Document d, long id, string name)
        {
            // The parameter is read in internal units and converted to litres per second before
            // comparing.
            return UnitUtils.ConvertFromInternalUnits(TestHost.El<Element>(d, id).LookupParameter(name).AsDouble(), UnitTypeId.LitersPerSecond);
        }

        [Fact]
        public void WritesBranchAndMainFlowsOnSupplyAndReturn()
        {
            var ui = TestHost.Open(Model);
            string msg = "";
            var r = new FlowFillCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            Assert.Equal(Result.Succeeded, r);
            var doc = ui.ActiveUIDocument.Document;
            foreach (int b in new[] { 100, 200 })
            {
                foreach (var p in new[] { "Flow MP", "ADDITIONAL FLOW" })
                {
                    Assert.Equal(0.18, Ls(doc, b + 4, p), 6);   // FCU1, tag on its type with an annotation
                    Assert.Equal(0.24, Ls(doc, b + 5, p), 6);   // FCU-C, on the flex pipe
                    // The main b+2 carries both FCUs: 0.18 + 0.24 = 0.42, the same figure on
                    // supply and return.
                    Assert.Equal(0.42, Ls(doc, b + 2, p), 6);
                    Assert.Equal(0, Ls(doc, b, p), 6);          // the riser is left alone
                }
            }
            string dlg = StandIn.Dialogs.Last();
            Assert.Contains("FCUs used: 2     networks: 2", dlg);
            Assert.Contains("Supply total: 0.42 L/s     Return total: 0.42 L/s", dlg);
            // The pipes are 102, 104, 202 and 204, and the flex pipes are 105 and 205. Risers and
            // fittings are not counted, which gives 6 "Flow MP" writes.
            Assert.Contains("Written: 4 pipes + 2 flexible pipes", dlg);
            Assert.Contains("'Flow MP' written: 6", dlg);
            Assert.DoesNotContain("! ", dlg);
        }

        [Fact]
        public void MatchTagReadsAnnotatedTagsAndKeepsLetterBoundaries()
        {
            // BuildTable supplies the known FCU codes that MatchTag checks against.
            var t = FlowCore.BuildTable();
            Assert.Equal("FCUA", FlowCore.MatchTag("FCU-A (CON.A)", t));
            // FCU-AA resolves to FCUAA rather than the shorter FCUA.
            Assert.Equal("FCUAA", FlowCore.MatchTag("FCU-AA (CON.A)", t));
            Assert.Equal("FCUB", FlowCore.MatchTag("FCU-B/CON", t));
            // A digit, "/", space or bracket after the code ends the match, and lower case with a
            // space still matches. A further letter right after the code blocks it.
            Assert.Equal("FCUA", FlowCore.MatchTag("FCU-A1", t));
            Assert.Equal("FCUAC", FlowCore.MatchTag("fcu ac", t));
            Assert.Null(FlowCore.MatchTag("FCU-AV (CON.A)", t));   // no FCU-AV in the table; the V touches FCU-A
            Assert.Null(FlowCore.MatchTag("FCU-L", t));
        }

        [Fact]
        public void GapLinksBridgeOpenEndsWithinToleranceButNotAcrossSides()
        {
            var pts = new List<CPoint>
            {
                new CPoint { Owner = 1, P = new P3(0, 0, 0), Open = true, Side = "S" },
                new CPoint { Owner = 2, P = new P3(0.05, 0, 0), Open = true, Side = "S" },   // 15 mm away: bridged
                new CPoint { Owner = 3, P = new P3(10, 0, 0), Open = true, Side = "R" },
                new CPoint { Owner = 4, P = new P3(10.05, 0, 0), Open = true, Side = "S" },  // other side: never joined
                new CPoint { Owner = -9, Fcu = true, P = new P3(20, 0.05, 0), Open = true },  // FCU next to a pipe body
            };
            var segs = new Dictionary<long, CSeg> { { 5, new CSeg { A = new P3(19, 0, 0), B = new P3(21, 0, 0), Side = "R" } } };
            List<int> loose;
            // With tolerance 0.1, owners 1 and 2 are 0.05 apart on the same side and link by
            // connector. Owners 3 and 4 are as close but on sides R and S, so no link. The FCU at
            // (20,0.05) lies 0.05 off segment 5, which runs from x 19 to 21 on y 0, so it links to
            // the body.
            var links = FlowCore.GapLinks(pts, segs, 0.1, null, out loose);
            Assert.Equal(2, links.Count);
            Assert.Contains(links, l => l.A == 1 && l.B == 2 && l.How == "conn");
            Assert.Contains(links, l => l.A == -9 && l.B == 5 && l.How == "body");
            // loose holds list positions, not owners: 2 and 3 are the entries for owners 3 and 4,
            // the open ends left unjoined.
            Assert.Equal(new[] { 2, 3 }, loose.ToArray());
        }

        [Fact]
        public void SidesSpreadAndCutThenSolveSumsSubtreesAndFindsLoops()
        {
            // 1(S) - 2 - 3(R): 2 takes S from the lower seed, the 2-3 link is cut.
            var adj = new Dictionary<long, HashSet<long>> { { 1, new HashSet<long> { 2 } }, { 2, new HashSet<long> { 1, 3 } }, { 3, new HashSet<long> { 2 } } };
            List<System.Tuple<long, long>> cut;
            // SplitSides edits adj in place, removing each cut link from the sets passed in.
            var lab = FlowCore.SplitSides(adj, new Dictionary<long, string> { { 1, "S" }, { 2, "" }, { 3, "R" } }, out cut);
            Assert.Equal("S", lab[2]);
            Assert.Single(cut);
            Assert.DoesNotContain(3L, adj[2]);

            // root 1 - 2, 2 - 3 and 2 - 4, 3 - 4 closes a loop.
            var g = new Dictionary<long, HashSet<long>>
            {
                { 1, new HashSet<long> { 2 } }, { 2, new HashSet<long> { 1, 3, 4 } }, { 3, new HashSet<long> { 2, 4 } }, { 4, new HashSet<long> { 2, 3 } },
            };
            // Node 1 is the root, and nodes 3 and 4 carry loads of 0.18 and 0.24.
            var res = FlowCore.Solve(g, new Dictionary<long, double> { { 3, 0.18 }, { 4, 0.24 } }, new List<long> { 1 });
            Assert.Equal(0.42, res.Sub[1], 9);
            // Sub[3] stays 0.18, so the 3-4 link carries no flow; it comes back as the only loop,
            // the pair (3, 4).
            Assert.Equal(0.18, res.Sub[3], 9);
            Assert.Equal(System.Tuple.Create(3L, 4L), Assert.Single(res.Loops));
        }
    }
}
