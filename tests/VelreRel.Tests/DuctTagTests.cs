/*
 * Runs the duct tagging command end to end on small JSON models opened through TestHost, then
 * checks its text report and the tags it leaves in the document. Each test first opens a model,
 * writes the remembered tag-type settings and registers the form handler, and only then calls
 * ExecuteLicensed. Afterwards the report is taken as the newest DuctTag_*.txt under the app data
 * folder. The tags are read back either from the saved JSON or through a FilteredElementCollector.
 * The first test covers section splitting plus riser, flex, accessory, terminal and equipment
 * tags; the second covers which joints do and do not break a straight run.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelreRel.Tests
{
    public class DuctTagTests
    {
        // A 1:100 plan with a supply run: D1 600x400 straight into D2, a transition to D3 400x300,
        // a tee on to D4 with D5 300x200 branching, D6 behind an offset fitting 150 mm higher;
        // a 3 % sloped duct, a 3 m vertical Ø315, a flex duct from D5 to an air terminal, a damper
        // and an AHU.
        const string Model = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'Level 1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Level 1 - HVAC', 'level': 1, 'scale': 100 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_DuctTags', 'family': 'Duct Tag', 'name': 'Size', 'label': '{Size}', 'labelBox': [-6, -1.5, 6, 1.5] },
  { 'id': 21, 'class': 'FamilySymbol', 'cat': 'OST_DuctTerminalTags', 'family': 'Terminal Tag', 'name': 'Std', 'label': 'SD-1', 'labelBox': [-4, -1.5, 4, 1.5] },
  { 'id': 22, 'class': 'FamilySymbol', 'cat': 'OST_DuctAccessoryTags', 'family': 'Damper Tag', 'name': 'Std', 'label': 'FD', 'labelBox': [-3, -1.5, 3, 1.5] },
  { 'id': 23, 'class': 'FamilySymbol', 'cat': -2005009, 'family': 'Equipment Tag', 'name': 'Name', 'label': 'AHU-1', 'labelBox': [-7, -1.5, 7, 1.5] },
  { 'id': 30, 'class': 'DuctType', 'name': 'Rectangular' },
  { 'id': 40, 'class': 'MechanicalSystemType', 'name': 'Supply Air', 'classification': 'SupplyAir' },
  { 'id': 101, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[0,0,2700],[4000,0,2700]], 'width': 600, 'height': 400 },
  { 'id': 102, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[4000,0,2700],[7000,0,2700]], 'width': 600, 'height': 400 },
  { 'id': 103, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[7300,0,2700],[10300,0,2700]], 'width': 400, 'height': 300 },
  { 'id': 104, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[10700,0,2700],[13700,0,2700]], 'width': 400, 'height': 300 },
  { 'id': 105, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[10500,-200,2700],[10500,-3200,2700]], 'width': 300, 'height': 200 },
  { 'id': 106, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[14000,0,2850],[17000,0,2850]], 'width': 400, 'height': 300 },
  { 'id': 107, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[0,6000,2700],[4000,6000,2820]], 'width': 300, 'height': 200 },
  { 'id': 108, 'class': 'Duct', 'type': 30, 'system': 40, 'level': 1, 'line': [[2000,-4000,0],[2000,-4000,3000]], 'diameter': 315 },
  { 'id': 111, 'class': 'FamilyInstance', 'cat': 'OST_DuctFitting', 'partType': 'Transition', 'point': [7150,0,2700],
    'connectors': [ { 'at': [7000,0,2700], 'dir': [-1,0,0], 'w': 600, 'h': 400, 'domain': 'hvac' }, { 'at': [7300,0,2700], 'dir': [1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' } ] },
  { 'id': 112, 'class': 'FamilyInstance', 'cat': 'OST_DuctFitting', 'partType': 'Tee', 'point': [10500,0,2700],
    'connectors': [ { 'at': [10300,0,2700], 'dir': [-1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' }, { 'at': [10700,0,2700], 'dir': [1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' },
                    { 'at': [10500,-200,2700], 'dir': [0,-1,0], 'w': 300, 'h': 200, 'domain': 'hvac' } ] },
  { 'id': 113, 'class': 'FamilyInstance', 'cat': 'OST_DuctFitting', 'partType': 'Offset', 'point': [13850,0,2775],
    'connectors': [ { 'at': [13700,0,2700], 'dir': [-1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' }, { 'at': [14000,0,2850], 'dir': [1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' } ] },
  { 'id': 120, 'class': 'FlexDuct', 'system': 40, 'points': [[10500,-3200,2700],[10500,-3700,2700],[11000,-4000,2700]], 'diameter': 250 },
  { 'id': 121, 'class': 'FamilyInstance', 'cat': 'OST_DuctTerminal', 'name': 'Diffuser', 'point': [11000,-4000,2700], 'box': [[-300,-300,-50],[300,300,0]] },
  { 'id': 122, 'class': 'FamilyInstance', 'cat': 'OST_DuctAccessory', 'name': 'Fire Damper', 'point': [5000,3000,2700], 'box': [[-200,-150,-150],[200,150,150]] },
  { 'id': 123, 'class': 'FamilyInstance', 'cat': 'OST_MechanicalEquipment', 'name': 'AHU', 'point': [-4000,0,0], 'box': [[-1000,-600,0],[1000,600,1800]] }
] }";

        /// <summary>
        /// Each entry is a settings line of the form key=Family : Type, and the names on the right
        /// match the FamilySymbol elements 20 to 23 in Model. The same duct tag type is given under
        /// both tagh and tagv.
        /// </summary>
        static readonly string[] Types = { "tagh=Duct Tag : Size", "tagv=Duct Tag : Size", "taga=Damper Tag : Std", "tagt=Terminal Tag : Std", "tage=Equipment Tag : Name" };

        [Fact]
        public void SplitsTheSupplyRunIntoSectionsAndTagsEachOnceThenSaves()
        {
            var ui = TestHost.Open(Model);
            var doc = ui.ActiveUIDocument.Document;
            TestHost.Settings("ducttag_settings.txt", Types);
            TestHost.OnForm<DuctTagForm>();
            string msg = "";
            // The ElementSet is empty and msg is passed by ref for the command to fill; only the
            // returned Result is checked.
            var r = new DuctTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet());
            Assert.Equal(Result.Succeeded, r);

            // Several runs can leave reports in the same folder, so the newest by last write time
            // is read; Last throws when there is none, which fails the test.
            string rpt = File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, "DuctTag")).GetFiles("DuctTag_*.txt")
                .OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
            // The six horizontal segments are 101 to 106. Duct 107 rises 120 mm over 4000 mm and
            // is counted as sloped, and 108 is vertical. The six merge into four sections:
            // {101,102}, {103,104}, {105} and {106}.
            Assert.Contains("Ducts: 6 horizontal segment(s) -> 4 section(s)", rpt);
            // The size change is transition 111 (600x400 to 400x300), the elevation change is the
            // 150 mm step at offset 113, and the branches come from tee 112. No duct in this model
            // has a flow value, hence 0 flow changes.
            Assert.Contains("a new tag starts at: 1 size change(s), 0 flow change(s), 1 elevation change(s), 2 branch(es)", rpt);
            Assert.Contains("1 vertical -> 1 riser stack(s) -> 1 riser tag(s)", rpt);
            Assert.Contains("skipped: 1 SLOPED (by rule)", rpt);
            Assert.Contains("clashes     : text on text 0, leader over another tag's text 0", rpt);
            Assert.Contains("RESULT: SAVED - 9 tag(s)", rpt);
            // StandIn.Dialogs keeps dialog texts in the order shown, so Last is the final one: the
            // question about keeping the placed tags.
            Assert.Contains("Duct tags placed - keep them?", StandIn.Dialogs.Last());

            // The saved model: one tag per section ({D1+D2} on D1, {D3+D4} on one of them, {D5},
            // {D6}), the riser, the flex duct, the damper, the terminal and the AHU.
            string saved = Path.Combine(TestHost.Home, "ducttag-saved.json");
            // SaveAs writes the document as JSON, which is parsed below for each IndependentTag's
            // tagged ids, text and end point.
            doc.SaveAs(saved);
            var tags = ((JArray)JObject.Parse(File.ReadAllText(saved))["elements"]).Where(e => (string)e["class"] == "IndependentTag").ToList();
            // Only the first tagged id of each tag is taken, so a tag on several elements would be
            // judged by its first one.
            var on = tags.Select(t => (long)t["tagged"][0]).ToList();
            Assert.Equal(9, on.Count);
            // The distinct count equalling the total means no element carries two tags, which is
            // the "each once" in the test name.
            Assert.Equal(9, on.Distinct().Count());
            Assert.Contains(101L, on); Assert.DoesNotContain(102L, on);
            // The tee keeps D3 and D4 in one section, so exactly one of them holds the tag; which
            // one is left to the command.
            Assert.Single(on, x => x == 103 || x == 104);
            foreach (long id in new long[] { 105, 106, 108, 120, 121, 122, 123 }) Assert.Contains(id, on);
            // 107 is the duct skipped by the slope rule in the report, so it has no tag.
            Assert.DoesNotContain(107L, on);
            var onD1 = tags.Single(t => (long)t["tagged"][0] == 101);
            Assert.Equal("600x400", (string)onD1["text"]);
            // Single requires exactly one property under "ends"; its value is read as an array
            // indexed by axis.
            var end = ((JObject)onD1["ends"]).Properties().Single().Value;
            // y = 0 and x within 0..4000 keep that point on the line D1 runs along, from (0,0) to
            // (4000,0).
            Assert.Equal(0, (double)end[1], 3);
            Assert.InRange((double)end[0], 0, 4000);
        }

        // Straight runs that must part: a flow change on a direct joint, a direct joint at a right
        // angle, a tap; and one that must not: a 30 mm step with a 0.5 L/s flow difference.
        const string Rules = @"{ 'activeView': 10, 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'Level 1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan', 'level': 1, 'scale': 100 },
  { 'id': 20, 'class': 'FamilySymbol', 'cat': 'OST_DuctTags', 'family': 'Duct Tag', 'name': 'Size', 'label': '{Size}', 'labelBox': [-6, -1.5, 6, 1.5] },
  { 'id': 201, 'class': 'Duct', 'line': [[0,0,2700],[3000,0,2700]], 'width': 400, 'height': 300, 'flow': 500 },
  { 'id': 202, 'class': 'Duct', 'line': [[3000,0,2700],[6000,0,2700]], 'width': 400, 'height': 300, 'flow': 300 },
  { 'id': 203, 'class': 'Duct', 'line': [[6000,0,2700],[6000,3000,2700]], 'width': 400, 'height': 300, 'flow': 300 },
  { 'id': 204, 'class': 'Duct', 'line': [[0,8000,2700],[3000,8000,2700]], 'width': 400, 'height': 300, 'flow': 300 },
  { 'id': 205, 'class': 'Duct', 'line': [[3200,8000,2700],[6200,8000,2700]], 'width': 400, 'height': 300, 'flow': 300 },
  { 'id': 206, 'class': 'Duct', 'line': [[0,14000,2700],[3000,14000,2700]], 'width': 400, 'height': 300, 'flow': 300 },
  { 'id': 207, 'class': 'Duct', 'line': [[3200,14000,2730],[6200,14000,2730]], 'width': 400, 'height': 300, 'flow': 300.5 },
  { 'id': 211, 'class': 'FamilyInstance', 'cat': 'OST_DuctFitting', 'partType': 'TapPerpendicular', 'point': [3100,8000,2700],
    'connectors': [ { 'at': [3000,8000,2700], 'dir': [-1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' }, { 'at': [3200,8000,2700], 'dir': [1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' } ] },
  { 'id': 212, 'class': 'FamilyInstance', 'cat': 'OST_DuctFitting', 'partType': 'Offset', 'point': [3100,14000,2715],
    'connectors': [ { 'at': [3000,14000,2700], 'dir': [-1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' }, { 'at': [3200,14000,2730], 'dir': [1,0,0], 'w': 400, 'h': 300, 'domain': 'hvac' } ] }
] }";

        [Fact]
        public void SectionsBreakAtFlowAngleAndTapButNotWithinTolerance()
        {
            var ui = TestHost.Open(Rules);
            // Only the duct tag key is given, because this model has no accessories, terminals or
            // equipment.
            TestHost.Settings("ducttag_settings.txt", "tagh=Duct Tag : Size");
            TestHost.OnForm<DuctTagForm>();
            string msg = "";
            Assert.Equal(Result.Succeeded, new DuctTagCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            string rpt = File.ReadAllText(new DirectoryInfo(Path.Combine(TestHost.AppData, "DuctTag")).GetFiles("DuctTag_*.txt")
                .OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
            // The seven horizontal segments 201 to 207 give six sections. Only 206 and 207 join,
            // across offset 212, whose 30 mm step and 0.5 flow difference stay within tolerance.
            Assert.Contains("Ducts: 7 horizontal segment(s) -> 6 section(s)", rpt);
            // The flow change is 500 to 300 at the direct 201-202 joint. The two branches are the
            // right-angle joint 202-203 and tap 211 between 204 and 205.
            Assert.Contains("a new tag starts at: 0 size change(s), 1 flow change(s), 0 elevation change(s), 2 branch(es)", rpt);
            // Tags are read from the live document here. Each must tag exactly one local element,
            // or Single throws.
            var on = new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Select(t => t.GetTaggedLocalElementIds().Single().Value).ToList();
            Assert.Equal(6, on.Count);
            // 206 and 207 form one section, so only one of them carries a tag.
            Assert.Single(on, x => x == 206 || x == 207);
        }
    }
}
