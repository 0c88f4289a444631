/*
 * Checks that MPPipeArrowsCommand gives each flat pipe the TOP or BOTTOM arrow type by flow
 * direction, and how it reads chilled water and supply or return from a pipe's system. Model
 * builds the JSON from string templates. Head holds the view, tag types and system types, Net is
 * one network filled in twice, and the FCU and an optional drain network close the list. Run
 * writes mppipearrows_settings.txt before each run. TypeOn and LastReport read back the tags and
 * the newest report.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class MPPipeArrowsTests
    {
        const string Head = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 100 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'PDP-ARROW', 'name': 'TOP', 'labelBox': [-3,-1,3,1] },
  { 'id': 21, 'class': 'FamilySymbol', 'cat': 'OST_PipeTags', 'family': 'PDP-ARROW', 'name': 'BOTTOM', 'labelBox': [-3,-1,3,1] },
  { 'id': 30, 'class': 'PipeType', 'name': 'Standard' },
  { 'id': 40, 'class': 'PipingSystemType', 'name': 'CHWS', 'abbreviation': 'CHWS', 'classification': 'SupplyHydronic' },
  { 'id': 41, 'class': 'PipingSystemType', 'name': 'CHWR', 'abbreviation': 'CHWR', 'classification': 'ReturnHydronic' },
  { 'id': 42, 'class': 'PipingSystemType', 'name': 'Sanitary', 'abbreviation': 'SP', 'classification': 'Sanitary' },";

        // One chilled water network at y = @Y of system @S: riser (I0) of DN RDN with a free
        // bottom, elbow (I1), S1 (I2) drawn away from the riser, tee (I3), S2 (I4) on to the FCU.
        const string Net = @"
  { 'id': I0, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,@Y,-3000],[0,@Y,-150]], 'diameter': RDN, 'system': @S },
  { 'id': I1, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [0,@Y,0], 'partType': 'Elbow',
    'connectors': [ { 'at': [0,@Y,-150], 'dir': [0,0,-1], 'd': RDN }, { 'at': [150,@Y,0], 'dir': [1,0,0], 'd': 80 } ] },
  { 'id': I2, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[150,@Y,0],[5950,@Y,0]], 'diameter': 80, 'system': @S },
  { 'id': I3, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [6000,@Y,0], 'partType': 'Tee',
    'connectors': [ { 'at': [5950,@Y,0], 'dir': [-1,0,0], 'd': 80 }, { 'at': [6050,@Y,0], 'dir': [1,0,0], 'd': 80 }, { 'at': [6000,@Y,50], 'dir': [0,0,1], 'd': 50 } ] },
  { 'id': I4, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[6050,@Y,0],[9000,@Y,0]], 'diameter': 80, 'system': @S },";

        /// <summary>
        /// Its two connectors sit at (9000, 0, 0) and (9000, -1000, 0), the far ends of pipe I4 in
        /// the network at y 0 and the one at y -1000, so both networks end at this FCU.
        /// </summary>
        const string Fcu = @"
  { 'id': 300, 'class': 'FamilyInstance', 'cat': 'OST_MechanicalEquipment', 'point': [9000,-500,0],
    'connectors': [ { 'at': [9000,0,0], 'dir': [1,0,0], 'd': 80 }, { 'at': [9000,-1000,0], 'dir': [1,0,0], 'd': 80 } ] }";

        // A down pipe (400) whose top is joined by an elbow (401) to a flat drain (402).
        const string DrainNet = @",
  { 'id': 400, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[0,5000,-100],[0,5000,-3000]], 'diameter': 100, 'system': 42 },
  { 'id': 401, 'class': 'FamilyInstance', 'cat': 'OST_PipeFitting', 'point': [0,5000,0], 'partType': 'Elbow',
    'connectors': [ { 'at': [0,5000,-100], 'dir': [0,0,-1], 'd': 100 }, { 'at': [100,5000,0], 'dir': [1,0,0], 'd': 100 } ] },
  { 'id': 402, 'class': 'Pipe', 'type': 30, 'level': 1, 'line': [[100,5000,0],[5000,5000,0]], 'diameter': 100, 'system': 42 }";

        /// <summary>
        /// Fills Net twice: ids 100 to 104 at y 0 on system 40 (CHWS, supply) and ids 200 to 204 at
        /// y -1000 on system 41 (CHWR, return). RDN is replaced over both copies, so both risers
        /// get riserDn. extra must start with a comma, as DrainNet does, since it follows the FCU
        /// entry.
        /// </summary>
        static string Model(int riserDn, string extra)
        {
            string s = Net.Replace("I0", "100").Replace("I1", "101").Replace("I2", "102").Replace("I3", "103").Replace("I4", "104").Replace("@Y", "0").Replace("@S", "40")
                     + Net.Replace("I0", "200").Replace("I1", "201").Replace("I2", "202").Replace("I3", "203").Replace("I4", "204").Replace("@Y", "-1000").Replace("@S", "41");
            return Head + s.Replace("RDN", riserDn.ToString()) + Fcu + extra + "\n] }";
        }

        /// <summary>
        /// Every test uses the same settings except drain, the abbreviations read as drain systems:
        /// "SP" selects sanitary system 42. riser=100 is the size a riser must exceed, as the DN
        /// 100 test shows.
        /// </summary>
        static Result Run(UIApplication ui, string drain)
        {
            TestHost.Settings("mppipearrows_settings.txt", "dochw=1", "chwfamily=PDP-ARROW", "drainfamily=PDP-ARROW", "drain=" + drain, "vent=",
                "riser=100", "ventriser=50", "gap=30", "sizetol=15", "minlen=300", "flat=0.5", "rule=reading+", "fix=1", "useset=0");
            TestHost.OnForm<MPPipeArrowsForm>();
            string msg = "";
            return new MPPipeArrowsCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
        }

        /// <summary>
        /// Single throws unless exactly one IndependentTag tags the pipe, so each lookup also
        /// checks that the pipe got one arrow.
        /// </summary>
        static long TypeOn(Document doc, long pipe)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Single(t => t.GetTaggedLocalElementIds().Any(i => i.Value == pipe)).GetTypeId().Value;
        }

        /// <summary>
        /// Takes the newest .txt file in the MPPipeArrows folder under AppData by last write time,
        /// so reports from earlier runs are passed over.
        /// </summary>
        static string LastReport()
        {
            return File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, "MPPipeArrows")).GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        }

        [Fact]
        public void SupplyAwayFromTheRiserReturnTowardItDrainTowardTheDownPipe()
        {
            // DN 150 exceeds riser=100, so both risers are used and set the direction: supply runs
            // +X from riser 100, return runs -X back toward riser 200.
            var ui = TestHost.Open(Model(150, DrainNet));
            Assert.Equal(Result.Succeeded, Run(ui, "SP"));
            var doc = ui.ActiveUIDocument.Document;
            // supply +X (away from the riser): TOP; return -X (toward it): BOTTOM
            Assert.Equal(20, TypeOn(doc, 102));
            Assert.Equal(20, TypeOn(doc, 104));
            Assert.Equal(21, TypeOn(doc, 202));
            Assert.Equal(21, TypeOn(doc, 204));
            // the drain flows toward the down pipe (-X): BOTTOM. Before the mend the drain had no
            // group, as its abbreviation was read from the system type's own parameter.
            Assert.Equal(21, TypeOn(doc, 402));
            string rpt = LastReport();
            // Each used riser is listed as its id and DN, here 100/150 and 200/150.
            Assert.Contains("CHW risers used: 2 -> 100/150, 200/150", rpt);
            Assert.Contains("NEW    pipe 102 [CHWS] from riser -> TOP", rpt);
            Assert.Contains("NEW    pipe 402 [DRAIN] to riser -> BOTTOM", rpt);
        }

        [Fact]
        public void WithoutARiserBiggerThanTheRiserSizeTheFcusGiveTheDirection()
        {
            // DN100 is not bigger than RiserMm 100, and nothing leaves the view.
            var ui = TestHost.Open(Model(100, ""));
            // With no riser used, the FCU at x 9000 decides: supply 102 flows toward it and is
            // TOP, return 202 flows from it and is BOTTOM. The types match the riser test because
            // both rules agree on this layout.
            Assert.Equal(Result.Succeeded, Run(ui, ""));
            var doc = ui.ActiveUIDocument.Document;
            Assert.Equal(20, TypeOn(doc, 102));
            Assert.Equal(21, TypeOn(doc, 202));
            string rpt = LastReport();
            Assert.Contains("NEW    pipe 102 [CHWS] to the FCUs -> TOP", rpt);
            Assert.Contains("NEW    pipe 202 [CHWR] from the FCUs -> BOTTOM", rpt);
            Assert.Contains("CHW risers used: 0", rpt);
        }

        [Fact]
        public void ChilledWaterAndSideFromTheSystemText()
        {
            // Each pair is a system type name and classification; the i-th type gets id 40+i and
            // one flat pipe with id 100+i at y i*1000, so pipe 100 uses "chws" and pipe 103
            // "CHWRR".
            string[] types = { "chws|SupplyHydronic", "Chilled Water|ReturnHydronic", "CHW|OtherPipe", "CHWRR|ReturnHydronic",
                               "CHW Condensate|OtherPipe", "DCW|DomesticColdWater" };
            string els = string.Join(",", types.Select((t, i) =>
                "{ 'id': " + (40 + i) + ", 'class': 'PipingSystemType', 'name': '" + t.Split('|')[0] + "', 'classification': '" + t.Split('|')[1] + "' }, " +
                "{ 'id': " + (100 + i) + ", 'class': 'Pipe', 'line': [[0," + i * 1000 + ",0],[3000," + i * 1000 + ",0]], 'diameter': 50, 'system': " + (40 + i) + " }"));
            var doc = TestHost.Open("{ 'elements': [" + els + "] }").ActiveUIDocument.Document;
            var cmd = new MPPipeArrowsCommand();
            System.Func<long, bool> chw = id => MPPipeArrowsCommand.IsChw(TestHost.El<Element>(doc, id));
            System.Func<long, char> side = id => cmd.Side(TestHost.El<Element>(doc, id));
            // SysText joins upper-case texts of the pipe's system with " | ", so the lower-case
            // "chws" name still reads as CHWS.
            Assert.Equal("CHWS | CHWS 1 | HYDRONIC SUPPLY", MPPipeArrowsCommand.SysText(TestHost.El<Element>(doc, 100)));
            // IsChw accepts CHWS in any case, the phrase Chilled Water and a bare CHW even under
            // OtherPipe, where Side can only answer '?'. It rejects CHWRR, a CHW condensate line
            // and DCW. Side gives 'S' for supply and 'R' for return.
            Assert.True(chw(100)); Assert.Equal('S', side(100));
            Assert.True(chw(101)); Assert.Equal('R', side(101));
            Assert.True(chw(102)); Assert.Equal('?', side(102));
            Assert.False(chw(103));
            Assert.False(chw(104));
            Assert.False(chw(105));
        }
    }
}
