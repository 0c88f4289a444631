/*
 * Tests valve and damper numbering. The commands write a Mark made of an abbreviation, a level
 * code, a size rank and a running number, for instances of the chosen families; with scope=2 only
 * those on the plan's level change. Valve sizes are ranked over the whole model, so a size found
 * only on another level still takes a rank. The static helpers for size text, ranking, tag format
 * and level codes are also tested alone. Answers queued with TestHost.Answer choose the dialog
 * buttons.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class ValveDamperTests
    {
        /// <summary>
        /// Reads Mark as text from any element, by id.
        /// </summary>
        static string Mark(Document d, long id) { return TestHost.El<Element>(d, id).LookupParameter("Mark").AsString(); }

        const string Valves = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 2, 'class': 'Level', 'name': 'L2', 'elevation': 4000 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan L1', 'level': 1 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Ball Valve', 'name': 'DN50' },
  { 'id': 21, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Ball Valve', 'name': '2\""' },
  { 'id': 22, 'class': 'FamilySymbol', 'cat': 'OST_PipeAccessory', 'family': 'Ball Valve', 'name': 'DN25' },
  { 'id': 100, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 20, 'level': 1, 'point': [0,0,3000], 'params': { 'Mark': 'old' } },
  { 'id': 101, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 21, 'level': 1, 'point': [1000,0,3000], 'params': { 'Mark': '' } },
  { 'id': 102, 'class': 'FamilyInstance', 'cat': 'OST_PipeAccessory', 'type': 22, 'level': 2, 'point': [0,0,7000], 'params': { 'Mark': 'keep' } }
] }";

        [Fact]
        public void ValvesOfTheLevelGetMarksRankedModelWideAndCancelRestoresThem()
        {
            var ui = TestHost.Open(Valves);
            var doc = ui.ActiveUIDocument.Document;
            // Indexes out of range in the settings file are clamped (the form sets them unchecked).
            TestHost.Settings("valvetag_settings.txt", "families=Ball Valve", "abb=V", "scope=2", "sizefrom=9", "order=7");
            TestHost.OnForm<ValveTagForm>();
            string msg = "";
            Assert.Equal(Result.Succeeded, new ValveTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            // 2" reads as DN50; DN25 (only on L2) still ranks 01, so DN50 is 02.
            Assert.Equal("V-L1-02-01", Mark(doc, 100));
            Assert.Equal("V-L1-02-02", Mark(doc, 101));
            // Valve 102 on L2 keeps its Mark.
            Assert.Equal("keep", Mark(doc, 102));

            TestHost.Settings("valvetag_settings.txt", "families=Ball Valve", "abb=X", "scope=2");
            TestHost.OnForm<ValveTagForm>();
            // The second command link ends the run as Cancelled, and the marks from the first run
            // are still in place.
            TestHost.Answer(TaskDialogResult.CommandLink2);
            Assert.Equal(Result.Cancelled, new ValveTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            Assert.Equal("V-L1-02-01", Mark(doc, 100));
        }

        [Fact]
        public void SizeTextsTagsAndRanks()
        {
            Assert.Equal(50, ValveTagCommand.ParseSize("2\""));
            Assert.Equal(50, ValveTagCommand.ParseSize("Ball valve 2''"));
            Assert.Equal(40, ValveTagCommand.ParseSize("1-1/2\""));
            // Fractions, written as 1-1/2 or with the ½ character, map to DN sizes, here 40 and
            // 15.
            Assert.Equal(15, ValveTagCommand.ParseSize("½\""));
            Assert.Equal(25, ValveTagCommand.ParseSize("DN25"));
            Assert.Equal(65, ValveTagCommand.ParseSize("65mm"));
            Assert.Null(ValveTagCommand.ParseSize("Gate valve"));
            // Distinct sizes come out largest first for order 1; the duplicate 50 appears once.
            Assert.Equal(new List<int> { 100, 50, 25 }, ValveTagCommand.InOrder(new[] { 50, 25, 100, 50 }, 1));
            // In the pattern, size rank 3 is written as 03 and number 7 as 007.
            Assert.Equal("V-L1-03-007", ValveTagCommand.MakeTag("{ABB}-{LVL}-{SIZE}-{NO}", "V", "L1", 3, 4, 7, 120));
            Assert.Equal("L1", ValveTagCommand.LevelCode("Level 1"));
            // A level name without a number gives its initials.
            Assert.Equal("GF", ValveTagCommand.LevelCode("Ground Floor"));
        }

        const string Dampers = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 2, 'class': 'Level', 'name': 'L2', 'elevation': 4000 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan L1', 'level': 1 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_DuctAccessory', 'family': 'Volume Damper', 'name': 'Standard' },
  DAMPERS
] }";

        /// <summary>
        /// Builds one damper with a single hvac connector at its point; conn supplies either w and
        /// h or d, and Mark starts as m plus the id.
        /// </summary>
        static string Damper(int id, int lvl, double x, string conn)
        {
            return "{ 'id': " + id + ", 'class': 'FamilyInstance', 'cat': 'OST_DuctAccessory', 'type': 20, 'level': " + lvl + ", 'point': [" + x + ",0,3000], "
                + "'connectors': [ { 'at': [" + x + ",0,3000], 'dir': [1,0,0], 'domain': 'hvac', " + conn + " } ], 'params': { 'Mark': 'm" + id + "' } }";
        }

        [Fact]
        public void DampersAreRankedByAreaAndNumberedOnTheLevel()
        {
            var ds = new List<string>();
            // Three 400 x 300 and two 300 x 400 dampers, which merge=1 treats as one size; the
            // rest are 200 x 200, round 200, and one damper on L2.
            for (int i = 0; i < 3; i++) ds.Add(Damper(100 + i, 1, i * 1000, "'w': 400, 'h': 300"));
            for (int i = 0; i < 2; i++) ds.Add(Damper(103 + i, 1, 3000 + i * 1000, "'w': 300, 'h': 400"));
            ds.Add(Damper(105, 1, 6000, "'w': 200, 'h': 200"));
            ds.Add(Damper(106, 1, 7000, "'d': 200"));
            ds.Add(Damper(107, 2, 0, "'w': 400, 'h': 300"));
            var ui = TestHost.Open(Dampers.Replace("DAMPERS", string.Join(",", ds)));
            var doc = ui.ActiveUIDocument.Document;
            TestHost.Settings("dampersreorder_settings.txt", "families=Volume Damper", "merge=1", "abb=VD", "scope=2");
            TestHost.OnForm<DamperReorderForm>();
            // Show the table first (closed by its BACK button), then Save.
            TestHost.Answer(TaskDialogResult.CommandLink3, TaskDialogResult.CommandLink1);
            TestHost.OnForm<DamperReorderTableForm>();
            string msg = "";
            Assert.Equal(Result.Succeeded, new DamperReorderCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            // The smallest area ranks first: round 200 is about 31416 mm², 200 x 200 is 40000, and
            // 400 x 300 is 120000.
            Assert.Equal("VD-L1-01-01", Mark(doc, 106));
            Assert.Equal("VD-L1-02-01", Mark(doc, 105));
            // The five merged 400 x 300 dampers take numbers 01 to 05; sorting the marks keeps the
            // check independent of the numbering order.
            Assert.Equal(new[] { "VD-L1-03-01", "VD-L1-03-02", "VD-L1-03-03", "VD-L1-03-04", "VD-L1-03-05" },
                Enumerable.Range(100, 5).Select(i => Mark(doc, i)).OrderBy(m => m).ToArray());
            Assert.Equal("m107", Mark(doc, 107));
            // Damper 107 on L2 is left alone but counted in the dialog.
            Assert.Contains("On other levels (not touched): 1", StandIn.Dialogs.Last());
        }

        [Fact]
        public void DuctSizeTextsAndRanking()
        {
            Assert.Equal("600 x 300", DamperReorderCommand.ParseSizeText("600 x 300").Label);
            // 24 and 12 inches are 609.6 and 304.8 mm, rounded to 610 x 305.
            Assert.Equal("610 x 305", DamperReorderCommand.ParseSizeText("24\"x12\"").Label);
            Assert.Equal("Ø300", DamperReorderCommand.ParseSizeText("ø300").Label);
            // A single size in mm reads as a round duct.
            Assert.Equal("Ø1100", DamperReorderCommand.ParseSizeText("Damper 1100mm").Label);
            Assert.Null(DamperReorderCommand.ParseSizeText("Standard"));
            // With 0 the sizes come out smallest area first; 400 x 400 and 200 x 800 both have
            // 160000 mm², and 400 x 400 stays ahead.
            var ranked = DuctSize.InOrder(new[] { new DuctSize(400, 300), new DuctSize(200, 200), new DuctSize(200), new DuctSize(200, 800), new DuctSize(400, 400) }, 0);
            Assert.Equal(new[] { "Ø200", "200 x 200", "400 x 300", "400 x 400", "200 x 800" }, ranked.Select(z => z.Label).ToArray());
            // Merged(true) puts the larger side first in the key, so 300 x 400 and 400 x 300 share
            // the key 400x300.
            Assert.Equal("400x300", new DuctSize(300, 400).Merged(true).Key);
        }
    }
}
