/*
 * Runs the duct flow command on one FCU with supply, return and fresh runs, plus a toilet exhaust
 * riser, and checks the flows written into FLOW DU and Flow MP. It then tests DuctFlowCore's parts
 * on plain graphs. The model is assembled from Duct, Flex, Part and Grille, which return JSON
 * element fragments that each end in a comma. Grilles carry their own FLOW DU; everything else
 * starts at 0. The core tests cover how a flat's fresh air is shared among units, how a network is
 * split into sides, and how loads are summed up a tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class DuctFlowTests
    {
        /// <summary>
        /// Both flow parameters start at 0 on every duct and flex, so a 0 afterwards marks an
        /// element the command did not write.
        /// </summary>
        const string Targets = "'FLOW DU': { 'v': 0, 'unit': 'airL/s' }, 'Flow MP': { 'v': 0, 'unit': 'airL/s' }";

        static string Duct(int id, int sys, string a, string b)
        {
            return "{ 'id': " + id + ", 'class': 'Duct', 'type': 31, 'system': " + sys + ", 'line': [[" + a + "],[" + b + "]], 'diameter': 200, 'params': { " + Targets + " } },";
        }

        static string Flex(int id, int sys, string a, string m, string b)
        {
            return "{ 'id': " + id + ", 'class': 'FlexDuct', 'system': " + sys + ", 'points': [[" + a + "],[" + m + "],[" + b + "]], 'diameter': 200, 'params': { " + Targets + " } },";
        }

        /// <summary>
        /// Every connector is a 200 mm hvac connector at the given point; a fitting joins the
        /// elements whose ends sit at its connectors.
        /// </summary>
        static string Part(int id, string cat, string at, string pars, params string[] conns)
        {
            return "{ 'id': " + id + ", 'class': 'FamilyInstance', 'cat': '" + cat + "', 'type': 60, 'point': [" + at + "], 'params': { " + pars + " }, 'connectors': ["
                + string.Join(",", conns.Select(c => "{ 'at': [" + c + "], 'd': 200, 'domain': 'hvac' }")) + "] },";
        }

        /// <summary>
        /// A grille's only connector is at its own point, the end of the duct or flex that feeds
        /// it.
        /// </summary>
        static string Grille(int id, string at, double flow, string flat = "")
        {
            return Part(id, "OST_DuctTerminal", at, "'FLOW DU': { 'v': " + flow + ", 'unit': 'airL/s' }, 'Flow MP': { 'v': 0, 'unit': 'airL/s' }" + flat, at);
        }

        // FCU at the origin: supply to +x (tee, two grilles, one on a flex duct), return to -x (one grille), fresh to +y up a riser;
        // a toilet exhaust riser elsewhere with one grille of flat 1A.
        static readonly string Model = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Air Plan', 'level': 1 },
  { 'id': 31, 'class': 'DuctType', 'name': 'Round' },
  { 'id': 40, 'class': 'MechanicalSystemType', 'name': 'SUPPLY AIR', 'classification': 'SupplyAir' },
  { 'id': 41, 'class': 'MechanicalSystemType', 'name': 'RETURN AIR', 'classification': 'ReturnAir' },
  { 'id': 42, 'class': 'MechanicalSystemType', 'name': 'FRESH AIR', 'classification': 'SupplyAir' },
  { 'id': 43, 'class': 'MechanicalSystemType', 'name': 'TOILET EXHAUST', 'classification': 'ExhaustAir' },
  { 'id': 60, 'class': 'FamilySymbol', 'family': 'Part', 'name': 'Std' },
  { 'id': 61, 'class': 'FamilySymbol', 'cat': 'OST_MechanicalEquipment', 'family': 'FCU', 'name': 'Q' },
" + Duct(101, 40, "500,0,3000", "2000,0,3000")
  + Part(102, "OST_DuctFitting", "2100,0,3000", "", "2000,0,3000", "2200,0,3000", "2100,-100,3000")
  + Duct(103, 40, "2200,0,3000", "4000,0,3000") + Grille(104, "4000,0,3000", 50)
  + Flex(105, 40, "2100,-100,3000", "2300,-1000,3000", "2100,-2000,3000") + Grille(106, "2100,-2000,3000", 70)
  + Duct(111, 41, "-500,0,3000", "-2000,0,3000") + Part(112, "OST_DuctTerminal", "-2000,0,3000", Targets, "-2000,0,3000")
  + Duct(121, 42, "0,500,3000", "0,2000,3000") + Part(122, "OST_DuctFitting", "0,2100,3000", "", "0,2000,3000", "0,2100,3100")
  + Duct(123, 42, "0,2100,3100", "0,2100,6100")
  + Duct(131, 43, "3000,3000,3100", "3000,3000,6100") + Part(132, "OST_DuctFitting", "3000,3000,3000", "", "3000,3000,3100", "3100,3000,3000")
  + Duct(133, 43, "3100,3000,3000", "5000,3000,3000") + Grille(134, "5000,3000,3000", 20, ", 'FLAT NUMBER': '1A'") + @"
  { 'id': 100, 'class': 'FamilyInstance', 'cat': 'OST_MechanicalEquipment', 'type': 61, 'point': [0,0,3000], 'params': { 'FLAT NUMBER': '1A' }, 'connectors': [
      { 'at': [500,0,3000], 'd': 200, 'domain': 'hvac' }, { 'at': [-500,0,3000], 'd': 200, 'domain': 'hvac' }, { 'at': [0,500,3000], 'd': 200, 'domain': 'hvac' } ] }
] }";

        /// <summary>
        /// Parameters are stored in Revit internal units; converting them to litres per second
        /// gives the figures the tests compare.
        /// </summary>
        static double Ls(Document d, long id, string name = "FLOW DU")
        {
            return UnitUtils.ConvertFromInternalUnits(TestHost.El<Element>(d, id).LookupParameter(name).AsDouble(), UnitTypeId.LitersPerSecond);
        }

        [Fact]
        public void WritesSupplyExhaustReturnAndFreshFlows()
        {
            var ui = TestHost.Open(Model);
            string msg = "";
            var r = new DuctFlowCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            Assert.Equal(Result.Succeeded, r);
            var doc = ui.ActiveUIDocument.Document;
            foreach (var p in new[] { "FLOW DU", "Flow MP" })
            {
                // Supply main 101 carries both supply grilles: 50 + 70 = 120.
                Assert.Equal(120, Ls(doc, 101, p), 6);
                Assert.Equal(50, Ls(doc, 103, p), 6);
                Assert.Equal(70, Ls(doc, 105, p), 6);   // the flex duct
                Assert.Equal(20, Ls(doc, 133, p), 6);
                // Flat 1A: toilet 20 + 60 = fresh 80 on the FCU; its return is 120 - 80.
                Assert.Equal(80, Ls(doc, 121, p), 6);
                Assert.Equal(40, Ls(doc, 111, p), 6);
                // Return grille 112 starts with no flow and receives the same 40 as its duct.
                Assert.Equal(40, Ls(doc, 112, p), 6);
                Assert.Equal(0, Ls(doc, 123, p), 6);   // risers untouched
                Assert.Equal(0, Ls(doc, 131, p), 6);
            }
            // Grilles keep their FLOW DU and have it copied into Flow MP.
            Assert.Equal(50, Ls(doc, 104, "Flow MP"), 6);   // grille flow copied
            Assert.Equal(20, Ls(doc, 134, "Flow MP"), 6);
            string dlg = StandIn.Dialogs.Last();
            // The five ducts are 101, 103, 111, 121 and 133; risers 123 and 131 are not among
            // them.
            Assert.Contains("Written: 5 ducts + 1 flex + 1 return grilles", dlg);
            Assert.Contains("other flow parameter(s) on 3", dlg);
            Assert.Contains("Supply to FCUs: 120.0 L/s     Fresh: 80.0 L/s in 1 flat(s)", dlg);
            // The dialog has no "! " line for this model.
            Assert.DoesNotContain("! ", dlg);
        }

        [Fact]
        public void TwoReturnRunsWithoutGrillesShareTheReturnAtTheirOpenEnds()
        {
            // Replaces the single return run with two runs that have no grilles, one towards -x
            // (111, 112) and one towards -y (113, 114). It also adds a fourth FCU connector at (0,
            // -500) where the second run starts.
            string two = Model.Replace(Duct(111, 41, "-500,0,3000", "-2000,0,3000") + Part(112, "OST_DuctTerminal", "-2000,0,3000", Targets, "-2000,0,3000"),
                    Duct(111, 41, "-500,0,3000", "-1000,0,3000") + Duct(112, 41, "-1000,0,3000", "-2000,0,3000")
                    + Duct(113, 41, "0,-500,3000", "0,-1000,3000") + Duct(114, 41, "0,-1000,3000", "0,-2000,3000"))
                .Replace("{ 'at': [0,500,3000], 'd': 200, 'domain': 'hvac' } ]", "{ 'at': [0,500,3000], 'd': 200, 'domain': 'hvac' }, { 'at': [0,-500,3000], 'd': 200, 'domain': 'hvac' } ]");
            var ui = TestHost.Open(two);
            string msg = "";
            Assert.Equal(Result.Succeeded, new DuctFlowCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            // The 40 L/s return is split evenly between the two open ends, giving 20 on every duct
            // of both runs.
            foreach (long id in new long[] { 111, 112, 113, 114 }) Assert.Equal(20, Ls(ui.ActiveUIDocument.Document, id), 6);
        }

        [Fact]
        public void FlatFreshSharesBySupplyGivesTheKitchenItsExhaustAndFlagsAnOutOfRangeDifference()
        {
            // Diff 60 is within the 70 passed in, so there are no notes; both fresh flows are
            // multiples of the step 5.
            var fr = DuctFlowCore.FlatFresh(new List<Tuple<long, double, bool>> { Tuple.Create(10L, 200.0, true), Tuple.Create(11L, 100.0, false) }, 30, 20, 50, 70, 5);
            Assert.Equal(85, fr.Fresh[10]);
            Assert.Equal(25, fr.Fresh[11]);
            Assert.Equal(60, fr.Diff, 9);
            Assert.Empty(fr.Notes);

            // Three units without supply and no exhaust: one step each already passes 10 L/s.
            var tight = DuctFlowCore.FlatFresh(new List<Tuple<long, double, bool>> { Tuple.Create(1L, 0.0, false), Tuple.Create(2L, 0.0, false), Tuple.Create(3L, 0.0, false) }, 0, 0, 0, 10, 5);
            // With no supply to share by, each unit gets one 5 L/s step: 3 × 5 = 15, which is over
            // the limit of 10.
            Assert.All(tight.Fresh.Values, v => Assert.Equal(5, v));
            Assert.Equal(15, tight.Diff, 9);
            Assert.Contains(tight.Notes, n => n.StartsWith("no supply found"));
            Assert.Contains(tight.Notes, n => n.StartsWith("difference 15.0"));
        }

        [Fact]
        public void SidesTreesAndAccumulation()
        {
            // 5 is between a supply (1) and a return (6): one vote each, R wins on priority, the 5-1 link is cut.
            var adj = new Dictionary<long, HashSet<long>>
            {
                { 1, new HashSet<long> { 2, 5 } }, { 2, new HashSet<long> { 1, 3, 4 } }, { 3, new HashSet<long> { 2, 4 } },
                { 4, new HashSet<long> { 2, 3 } }, { 5, new HashSet<long> { 1, 6 } }, { 6, new HashSet<long> { 5 } },
            };
            var order = new List<long> { 1, 2, 3, 4, 5, 6 };
            List<Tuple<long, long>> cut;
            // Seeds: 1 is supply and 6 is return; the other nodes take the label of the side that
            // reaches them.
            var lab = DuctFlowCore.SplitSides(adj, order, new Dictionary<long, string> { { 1, "S" }, { 6, "R" } }, out cut);
            Assert.Equal("R", lab[5]);
            // 4 is reached only through 2, from the supply side.
            Assert.Equal("S", lab[4]);
            Assert.Equal(Tuple.Create(1L, 5L), Assert.Single(cut));

            // 1 (vertical riser) - 2 (fitting) - 3, 4 (ducts, 3-4 a loop); loads on 3 and 4 sum at the root.
            var t = DuctFlowCore.Tree(adj, new List<long> { 1 });
            // Walking from root 1 gives 1, 2, 3, 4; nodes 5 and 6 are not part of this tree.
            Assert.Equal(new[] { 1L, 2, 3, 4 }, t.Order.ToArray());
            Assert.Equal(Tuple.Create(3L, 4L), Assert.Single(t.Loops));
            // 6 is not in the tree, so its 999 never reaches the root; 50 + 70 = 120 at both 1 and
            // 2.
            var acc = DuctFlowCore.Accumulate(t, new Dictionary<long, double> { { 3, 50 }, { 4, 70 }, { 6, 999 } });
            Assert.Equal(120, acc[1]);
            Assert.Equal(120, acc[2]);
            var chain = DuctFlowCore.RiserChain(t.Roots, t.Children, n => n != 2, n => n == 1 || n == 3);
            Assert.Equal(new[] { 1L }, chain.ToArray());   // the fitting branches, so the walk stops there
        }
    }
}
