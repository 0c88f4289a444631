/*
 * Exercises the sheet export command. Each run writes the remembered settings with a fresh output
 * folder, opens the model, registers answers for the settings form and the closing task dialog,
 * runs ExecuteLicensed and parses the newest CSV log. The tests check which sheets a set yields,
 * the PDF and DWG files and their names, skipping with overwrite=0, and refusal of an empty
 * folder. MoveAside and FinishAside are also called directly to check the set-aside-then-restore
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using WinForms = System.Windows.Forms;

namespace VelreRel.Tests
{
    public class ExportTests
    {
        // Sheets A101 "Plan", A102 "Plan", A110 "Sections", placeholder A900; SetA = {A101, A110}
        // plus a plan view and the placeholder, which the export leaves out.
        const string Model = @"{ 'title': 'Job', 'elements': [
  { 'id': 1, 'class': 'Level', 'name': 'L1', 'elevation': 0 },
  { 'id': 10, 'class': 'ViewPlan', 'name': 'Plan L1', 'level': 1 },
  { 'id': 20, 'class': 'ProjectInfo', 'name': 'Project Information', 'params': { 'Project Number': 'P-001' } },
  { 'id': 100, 'class': 'ViewSheet', 'number': 'A101', 'name': 'Plan' },
  { 'id': 101, 'class': 'ViewSheet', 'number': 'A102', 'name': 'Plan' },
  { 'id': 102, 'class': 'ViewSheet', 'number': 'A110', 'name': 'Sections' },
  { 'id': 103, 'class': 'ViewSheet', 'number': 'A900', 'name': 'Later', 'placeholder': true },
  { 'id': 104, 'class': 'ViewSheet', 'number': 'A2', 'name': 'Roof/Top.' },
  { 'id': 200, 'class': 'ViewSheetSet', 'name': 'SetA', 'views': [100, 102, 10, 103] }
] }";

        /// <summary>
        /// A new GUID-named folder under TestHost.Home for each call keeps runs from seeing each
        /// other's files, which the overwrite and naming checks depend on.
        /// </summary>
        static string NewFolder() { var d = Path.Combine(TestHost.Home, "export-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        /// <summary>Runs the export with these remembered settings and returns the log's rows (Sheet Number, PDF, DWG, Errors).</summary>
        static List<string[]> Export(string folder, params string[] settings)
        {
            // The folder line comes first and the caller's settings follow it.
            TestHost.Settings("settings.txt", new[] { "folder=" + folder }.Concat(settings).ToArray());
            var ui = TestHost.Open(Model);
            TestHost.OnForm<SettingsForm>();
            TestHost.Answer(TaskDialogResult.Close);
            string msg = "";
            Assert.Equal(Result.Succeeded, new ExportCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            // The newest log is chosen by file name order, not by time, so this depends on the log
            // names sorting in the order they were written.
            string log = Directory.GetFiles(folder, "PrintExport_Log_*.csv").OrderBy(f => f).Last();
            // The header row is skipped. Each line is split on every comma and stripped of quotes
            // before columns 2, 4, 6 and 9 are picked.
            return File.ReadAllLines(log).Skip(1).Select(l => l.Split(',').Select(c => c.Trim('"')).ToArray())
                .Select(c => new[] { c[2], c[4], c[6], c[9] }).ToList();
        }

        [Fact]
        public void ExportsTheSetsSheetsToPdfAndDwgThenSkipsThemWithOverwriteOffAndRefusesNoFolder()
        {
            string dir = NewFolder();
            // SetA lists 100, 102, plan view 10 and placeholder 103, so only A101 and A110 are
            // exported, in both formats.
            var rows = Export(dir, "set=SetA", "template={Sheet Number} - {Sheet Name}", "pdf=1", "dwg=1", "overwrite=0");
            foreach (var f in new[] { "PDF/A101 - Plan.pdf", "PDF/A110 - Sections.pdf", "DWG/A101 - Plan.dwg", "DWG/A110 - Sections.dwg" })
                Assert.True(File.Exists(Path.Combine(dir, f)), f);
            // Exactly two files per folder shows that the plan view and the placeholder produced
            // nothing.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "PDF")).Length);
            Assert.Equal(new[] { "A101 - Plan.dwg", "A110 - Sections.dwg" }, Directory.GetFiles(Path.Combine(dir, "DWG")).Select(Path.GetFileName).OrderBy(x => x));
            // The PDF's text containing "A110 - Sections" ties its content to that sheet, not just
            // its file name.
            Assert.Contains("A110 - Sections", File.ReadAllText(Path.Combine(dir, "PDF", "A110 - Sections.pdf")));
            // The trailing "|" is the empty Errors column.
            Assert.Equal(new[] { "A101|OK|OK|", "A110|OK|OK|" }, rows.Select(r => string.Join("|", r)));
            string dlg = StandIn.Dialogs.Last();
            Assert.Contains("Export finished", dlg);
            Assert.Contains("PDF  OK 2 / FAILED 0 / SKIPPED 0", dlg);

            // The same settings run against the same folder with overwrite=0. Every target now
            // exists, so both formats are SKIPPED for both sheets; Take(3) leaves out the Errors
            // column.
            rows = Export(dir, "set=SetA", "template={Sheet Number} - {Sheet Name}", "pdf=1", "dwg=1", "overwrite=0");
            Assert.Equal(new[] { "A101|SKIPPED|SKIPPED", "A110|SKIPPED|SKIPPED" }, rows.Select(r => string.Join("|", r.Take(3))));
            Assert.Contains("DWG  OK 0 / FAILED 0 / SKIPPED 2", StandIn.Dialogs.Last());

            // An empty folder field: EXPORT says so and the dialog stays open; then Cancel.
            TestHost.Settings("settings.txt", "set=SetA", "folder=", "pdf=1");
            var ui = TestHost.Open(Model);
            string said = null; bool stayed = false;
            EventHandler press = null, closeBox = null;
            // Closes the first visible form that is not the SettingsForm, which is the box raised
            // by the refused click. It unhooks itself on first success, then reads the non-public
            // msgbox_text field when that form type has one, and the form's Text otherwise.
            closeBox = (s, e) =>
            {
                var box = WinForms.Application.OpenForms.Cast<WinForms.Form>().FirstOrDefault(x => x.Visible && !(x is SettingsForm));
                if (box == null) return;
                WinForms.Application.Idle -= closeBox;
                said = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;
                box.Close();
            };
            // Hooked to Idle so it runs once the SettingsForm is up. It hooks closeBox before
            // clicking, so the handler is already in place for the box the click raises.
            press = (s, e) =>
            {
                var f = WinForms.Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                WinForms.Application.Idle -= press;
                WinForms.Application.Idle += closeBox;
                f.AcceptButton.PerformClick();
                // stayed is read after PerformClick returns: the form must still be visible, with
                // no DialogResult and a null Result.
                stayed = f.Visible && f.DialogResult == WinForms.DialogResult.None && f.Result == null;
                // Setting DialogResult on the shown form closes it, so the command returns
                // Cancelled.
                f.DialogResult = WinForms.DialogResult.Cancel;
            };
            WinForms.Application.Idle += press;
            string msg = "";
            Assert.Equal(Result.Cancelled, new ExportCommand().ExecuteLicensed(TestHost.Data(ui), ref msg, new ElementSet()));
            Assert.True(stayed);
            Assert.Contains("output folder", said);
        }

        [Fact]
        public void NamesFollowTheTemplateAreMadeUniqueAndSafe()
        {
            // All sheets in natural order; {Sheet Name} twice "Plan": the second takes its number;
            // "/" is not allowed in a file name and a trailing dot is dropped.
            string dir = NewFolder();
            // An empty set= takes every sheet, ordered A2, A101, A102, A110 with the numbers
            // compared as numbers; placeholder A900 is left out.
            var rows = Export(dir, "set=", "template={Sheet Name}", "pdf=1", "dwg=0", "overwrite=1");
            Assert.Equal(new[] { "A2", "A101", "A102", "A110" }, rows.Select(r => r[0]));
            // The second "Plan" gets "_A102". "Roof/Top." becomes "Roof_Top": "/" is replaced by
            // "_" and the trailing dot is dropped.
            Assert.Equal(new[] { "Plan.pdf", "Plan_A102.pdf", "Roof_Top.pdf", "Sections.pdf" }, Directory.GetFiles(Path.Combine(dir, "PDF")).Select(Path.GetFileName).OrderBy(x => x));
            // With dwg=0 no DWG folder is created at all.
            Assert.False(Directory.Exists(Path.Combine(dir, "DWG")));

            // A bare parameter name is that parameter; a DWG leaves no plot configuration behind.
            dir = NewFolder();
            Export(dir, "set=SetA", "template=Sheet Number", "pdf=0", "dwg=1");
            // The listing holds exactly these two files, so nothing besides the DWGs is left in
            // the folder.
            Assert.Equal(new[] { "A101.dwg", "A110.dwg" }, Directory.GetFiles(Path.Combine(dir, "DWG")).Select(Path.GetFileName).OrderBy(x => x));

            // Project information fills in; an unknown parameter is empty text and an error on the row.
            dir = NewFolder();
            rows = Export(dir, "set=SetA", "template={Project Number} {Nope}", "pdf=1", "dwg=0");
            // {Nope} gives empty text, which leaves "P-001" for both sheets. The clash is settled
            // as before, with "_A110" added to the second.
            Assert.Equal(new[] { "P-001.pdf", "P-001_A110.pdf" }, Directory.GetFiles(Path.Combine(dir, "PDF")).Select(Path.GetFileName).OrderBy(x => x));
            Assert.All(rows, r => Assert.Equal("parameter not found: Nope", r[3]));
        }

        [Fact]
        public void AnOldFileIsSetAsideThenDroppedOrPutBack()
        {
            string dir = NewFolder(), target = Path.Combine(dir, "A101.pdf");
            var errors = new List<string>();
            // With no file at the target there is nothing to move: the call succeeds and old stays
            // null.
            Assert.True(ExportCommand.MoveAside(target, out string old, errors, "PDF"));
            Assert.Null(old);

            File.WriteAllText(target, "old");
            // A leftover file already at the ".obnevan-old" name must not stop the move.
            File.WriteAllText(target + ".obnevan-old", "older");
            Assert.True(ExportCommand.MoveAside(target, out old, errors, "PDF"));
            Assert.False(File.Exists(target));
            // old is the path the previous file now lives at, and it still holds "old".
            Assert.Equal("old", File.ReadAllText(old));
            File.WriteAllText(target, "partial");
            // With success false, the partial output is replaced by the set-aside copy, the copy
            // is removed and one error is added.
            ExportCommand.FinishAside(target, old, false, errors);
            Assert.Equal("old", File.ReadAllText(target));
            Assert.False(File.Exists(old));
            // errors holds just this one entry, so the earlier successful MoveAside calls added
            // none.
            Assert.Equal(new[] { "the previous file was kept" }, errors);

            ExportCommand.MoveAside(target, out old, errors, "PDF");
            File.WriteAllText(target, "new");
            // With success true, the new file stays and the set-aside copy is deleted.
            ExportCommand.FinishAside(target, old, true, errors);
            Assert.Equal("new", File.ReadAllText(target));
            Assert.False(File.Exists(old));
        }
    }
}
