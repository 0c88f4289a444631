/*
 * Exports the chosen Revit sheets to one PDF and/or one DWG per sheet, names each file from a
 * template of parameter names, then writes a CSV log and shows a summary dialog. Execute checks
 * ObnevanLicense and hands over to ExecuteLicensed. ExecuteLicensed gathers print set and setup
 * names, shows SettingsForm, saves the returned settings and loops over the ticked sheets. For
 * each sheet, ExportPdf and ExportDwg fill a Row with status, path and errors, and MoveAside and
 * FinishAside bracket each export so that an existing file comes back if the new one fails.
 * WriteLog and ShowSummary then consume the rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // When EnsureLicensed reports false the command returns Cancelled before the document
            // is read.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;

            return ExecuteLicensed(data, ref message, elements);
        }

        /// <summary>
        /// Returns Cancelled when the dialog is dismissed or no sheet is ticked, and Failed when no
        /// folder is set. Otherwise it returns Succeeded, even if every individual export failed;
        /// failures show only in the rows, the log and the summary.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;
            // Collects option-level warnings, such as a missing DWG setup or an unmatched paper
            // size; these are shown once in the summary rather than per sheet.
            List<string> notes = new List<string>();

            // Print Set names
            List<string> names = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .Select(v => v.Name).OrderBy(n => n).ToList();

            // Revit's own print and export setups
            List<string> plot = new List<string>();
            // Any exception leaves the list empty, so the dialog still opens when setup names
            // cannot be read.
            try { plot = BaseExportOptions.GetPredefinedSetupNames(doc).OrderBy(n => n).ToList(); }
            catch { }

            // Handed to the dialog so it can list the sheets of a set. An unknown set or any other
            // error gives an empty list instead of an exception, and the notes list passed in is
            // thrown away.
            Func<string, List<ViewSheet>> collect = setName =>
            {
                try { return CollectSheets(doc, setName, new List<string>()); }
                catch { return new List<ViewSheet>(); }
            };

            Settings sets = Settings.Load();
            List<ViewSheet> selected;
            using (SettingsForm dlg = new SettingsForm(sets, names, plot, collect))
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                sets = dlg.Result;
                selected = dlg.SelectedSheets;
            }
            // Settings are stored only after OK, so a cancelled dialog keeps the previous values.
            // They are stored before the folder check, so an empty folder is still persisted.
            sets.Save();

            // message is the text Revit reports with the Failed result.
            if (string.IsNullOrWhiteSpace(sets.Folder)) { message = "No output folder was chosen."; return Result.Failed; }
            if (selected == null || selected.Count == 0)
            {
                TaskDialog.Show("VelreRel", "No sheet was ticked, nothing to export.");
                return Result.Cancelled;
            }

            string pdfDir = Path.Combine(sets.Folder, "PDF");
            string dwgDir = Path.Combine(sets.Folder, "DWG");

            // Each options object is built once and reused for every sheet. It stays null when its
            // format is off, which is harmless because the matching export call is guarded by the
            // same flag.
            PDFExportOptions po = sets.Pdf ? BuildPdfOptions(sets.Paper, notes) : null;
            DWGExportOptions dOpt = sets.Dwg ? BuildDwgOptions(doc, sets.DwgSetup, notes) : null;

            // CreateDirectory does nothing when the folder already exists.
            if (sets.Pdf) Directory.CreateDirectory(pdfDir);
            if (sets.Dwg) Directory.CreateDirectory(dwgDir);

            List<Row> rows = new List<Row>();
            // Names are stored lower-cased, so names that differ only in case count as clashes,
            // matching the case-insensitive Windows file system.
            HashSet<string> used = new HashSet<string>();
            DateTime started = DateTime.Now;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            foreach (ViewSheet sheet in selected)
            {
                Row r = new Row { Number = sheet.SheetNumber, Name = sheet.Name };
                DateTime t0 = DateTime.Now;
                try
                {
                    string baseName = BuildName(doc, sheet, sets.Template, r.Errors);
                    if (!used.Add(baseName.ToLowerInvariant()))   // never write two files with the same name
                    {
                        // Two sheets named "Plan" with numbers A1 and A2 give "Plan" and then
                        // "Plan_A2". Sanitize runs again because a sheet number may hold
                        // characters that are invalid in file names.
                        baseName = Sanitize(baseName + "_" + sheet.SheetNumber);
                        used.Add(baseName.ToLowerInvariant());
                    }
                    if (sets.Pdf) ExportPdf(doc, sheet, pdfDir, baseName, po, sets.Overwrite, r);
                    if (sets.Dwg) ExportDwg(doc, sheet, dwgDir, baseName, dOpt, sets.Overwrite, r);
                }
                catch (Exception ex) { r.Errors.Add(ex.Message); }
                // The time covers name building and both exports, rounded to one decimal place.
                r.Seconds = Math.Round((DateTime.Now - t0).TotalSeconds, 1);
                rows.Add(r);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            // WriteLog returns an empty string when writing fails, which hides the log link in the
            // summary.
            string log = WriteLog(doc, sets.Folder, rows);
            ShowSummary(sets, rows, notes, log, dwgDir, started);
            return Result.Succeeded;
        }

        // ---------- sheets ----------

        private static List<ViewSheet> CollectSheets(Document doc, string setName, List<string> notes)
        {
            // Returns the sheets of the named set, or every sheet when the name is blank.
            // Placeholder sheets and repeated ids are skipped, and the result is sorted naturally
            // by sheet number.
            List<ViewSheet> found = new List<ViewSheet>();
            HashSet<long> seen = new HashSet<long>();
            Action<ViewSheet> add = sh =>
            {
                if (sh == null || sh.IsPlaceholder) return;
                // Ids are compared as 64-bit values so the same sheet reached twice through a set
                // is added once.
                long id = ElementIdValue(sh.Id);
                if (seen.Add(id)) found.Add(sh);
            };

            if (string.IsNullOrWhiteSpace(setName))
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
                    add(e as ViewSheet);
            }
            else
            {
                ViewSheetSet set = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                    .Cast<ViewSheetSet>().FirstOrDefault(v => v.Name == setName);
                // The collect lambda in ExecuteLicensed turns this into an empty list.
                if (set == null) throw new Exception("Print set not found: " + setName);
                // A set can hold views that are not sheets; only drawing sheets are kept, and each
                // is re-read through GetElement to get its ViewSheet.
                foreach (View v in set.Views)
                    if (v.ViewType == ViewType.DrawingSheet) add(doc.GetElement(v.Id) as ViewSheet);
            }
            found.Sort((a, b) => NaturalCompare(a.SheetNumber, b.SheetNumber));
            return found;
        }

        private static long ElementIdValue(ElementId id)
        {
            // Reflection lets the same code run whether ElementId exposes the 64-bit Value
            // property or only IntegerValue.
            System.Reflection.PropertyInfo v = typeof(ElementId).GetProperty("Value");
            if (v != null) return Convert.ToInt64(v.GetValue(id));
            return Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }

        // A2, A10 compared as text sorts wrongly.
        private static int NaturalCompare(string a, string b)
        {
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"(\d+)");
            // Splitting on a capturing group keeps the digit runs as parts, so "A10" gives
            // ["A","10",""] and "A2" gives ["A","2",""]. The parts match until 10 is compared with
            // 2, so A2 sorts first. Null is treated as empty.
            string[] pa = rx.Split(a ?? ""); string[] pb = rx.Split(b ?? "");
            for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
            {
                int na, nb;
                bool ia = int.TryParse(pa[i], out na), ib = int.TryParse(pb[i], out nb);
                // Parts compare numerically only when both parse as int. A digit run too long for
                // int falls back to case-insensitive text.
                int c = (ia && ib) ? na.CompareTo(nb) : string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
            }
            // When every shared part is equal, the string with fewer parts sorts first.
            return pa.Length.CompareTo(pb.Length);
        }

        // ---------- file names ----------

        // Parameter lookup is case-insensitive and falls back to Project Information.
        // A missing parameter comes back as null.
        private static readonly Dictionary<string, BuiltInParameter> Aliases
            = new Dictionary<string, BuiltInParameter>(StringComparer.OrdinalIgnoreCase)
        {
            { "Sheet Number", BuiltInParameter.SHEET_NUMBER },
            { "Sheet Name",   BuiltInParameter.SHEET_NAME },
            { "Revision",     BuiltInParameter.SHEET_CURRENT_REVISION },
            { "Current Revision", BuiltInParameter.SHEET_CURRENT_REVISION },
            { "Sheet Issue Date", BuiltInParameter.SHEET_ISSUE_DATE }
        };

        /// <summary>
        /// Looks in order at the built-in parameter for a known alias on the sheet, then a sheet
        /// parameter by name, then Project Information. It returns null when nothing is found or
        /// the parameter has no value. String parameters use AsString, others the unit-formatted
        /// AsValueString.
        /// </summary>
        private static string ParamText(Document doc, Element el, string key)
        {
            Parameter p = null;
            BuiltInParameter bip;
            if (Aliases.TryGetValue(key, out bip)) p = el.get_Parameter(bip);
            if (p == null) p = el.LookupParameter(key);
            if (p == null) p = doc.ProjectInformation.LookupParameter(key);   // fallback
            if (p == null || !p.HasValue) return null;
            return p.StorageType == StorageType.String ? (p.AsString() ?? "") : (p.AsValueString() ?? "");
        }

        private static string BuildName(Document doc, ViewSheet sheet, string template, List<string> errors)
        {
            // A template of "Sheet Name" becomes "{Sheet Name}" when that parameter has a value. A
            // template of "Issue" that names no parameter, or a blank template, falls back to
            // "{Sheet Number} - {Sheet Name}".
            template = (template ?? "").Trim();

            // A bare parameter name is read as {that parameter}. Only when the whole box IS the
            // name - a template may always hold fixed text around the braces.
            if (!template.Contains("{"))
                template = (template.Length > 0 && ParamText(doc, sheet, template) != null)
                           ? "{" + template + "}" : "{Sheet Number} - {Sheet Name}";

            // Each {name} is replaced by the parameter text; "{}" and nested braces are not
            // matched and stay literal. For sheet A101 "Ground Floor", "{Sheet Number} - {Sheet
            // Name}" gives "A101 - Ground Floor". A missing parameter becomes empty text and adds
            // an error to the row.
            string name = System.Text.RegularExpressions.Regex.Replace(template, @"\{([^{}]+)\}", m =>
            {
                string v = ParamText(doc, sheet, m.Groups[1].Value);
                if (v == null) { if (errors != null) errors.Add("parameter not found: " + m.Groups[1].Value); v = ""; }
                return v;
            });
            return Sanitize(name);   // sanitize the WHOLE file name
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', trims spaces and dots at both ends
        /// and cuts the result to 180 characters, so "A/101." becomes "A_101". Empty input, or
        /// input that trims to nothing, becomes "unnamed".
        /// </summary>
        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "unnamed";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim(' ', '.');
            if (name.Length > 180) name = name.Substring(0, 180);
            return name.Length == 0 ? "unnamed" : name;
        }

        // ---------- export setups ----------

        private static T EnumByName<T>(string wanted, T fallback) where T : struct
        {
            // An exact case-insensitive name match wins. Otherwise the first name, in
            // Enum.GetNames order, that contains the wanted text is used, and the fallback applies
            // when nothing matches.
            if (string.IsNullOrWhiteSpace(wanted)) return fallback;
            foreach (string n in Enum.GetNames(typeof(T)))
                if (string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)) return (T)Enum.Parse(typeof(T), n);
            // allow a loose match, e.g. "A0" inside "ISO_A0"
            foreach (string n in Enum.GetNames(typeof(T)))
                if (n.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) return (T)Enum.Parse(typeof(T), n);
            return fallback;
        }

        private static PDFExportOptions BuildPdfOptions(string paper, List<string> notes)
        {
            PDFExportOptions o = new PDFExportOptions();

            // Each export call passes a single sheet, so combining yields exactly one PDF named by
            // FileName.
            o.Combine = true;
            o.StopOnError = false;

            o.PaperPlacement = PaperPlacementType.Center;      // sheets printed from the centre
            o.OriginOffsetX = 0;
            o.OriginOffsetY = 0;
            o.ZoomType = ZoomType.Zoom;                        // Zoom with 100 %
            o.ZoomPercentage = 100;
            o.ColorDepth = ColorDepthType.Color;
            o.RasterQuality = RasterQualityType.High;          // 300 DPI
            o.AlwaysUseRaster = false;
            o.ViewLinksInBlue = true;
            o.HideReferencePlane = true;
            o.HideUnreferencedViewTags = true;
            o.HideScopeBoxes = true;
            o.HideCropBoundaries = true;
            o.ReplaceHalftoneWithThinLines = false;
            o.MaskCoincidentLines = false;
            o.ExportQuality = EnumByName("DPI300", PDFExportQualityType.DPI300);
            // A blank paper setting or "Default" keeps each sheet's own size; any other text is
            // resolved through EnumByName and falls back to Default.
            bool useSheet = string.IsNullOrWhiteSpace(paper) || paper.Equals("Default", StringComparison.OrdinalIgnoreCase);
            o.PaperFormat = useSheet ? EnumByName("Default", ExportPaperFormat.Default) : EnumByName(paper, ExportPaperFormat.Default);
            // "A0" may not be in every Revit build - if nothing matched, the sheet's own size is used
            if (!useSheet && o.PaperFormat.ToString().IndexOf("A0", StringComparison.OrdinalIgnoreCase) < 0)
                notes.Add("paper '" + paper + "' not offered by this Revit, sheet size used instead");
            o.PaperOrientation = EnumByName("Auto", PageOrientationType.Auto);
            return o;
        }

        private static DWGExportOptions BuildDwgOptions(Document doc, string setup, List<string> notes)
        {
            // A named setup is looked up with exceptions swallowed. If it is not found, a note is
            // added and a fresh DWGExportOptions with Revit defaults is used.
            DWGExportOptions o = null;
            if (!string.IsNullOrWhiteSpace(setup))
            {
                try { o = DWGExportOptions.GetPredefinedOptions(doc, setup); } catch { }
                if (o == null) notes.Add("DWG setup '" + setup + "' not found, Revit defaults used");
            }
            if (o == null) o = new DWGExportOptions();
            // Without merging, Revit writes the views placed on a sheet as separate referenced DWG
            // files.
            o.MergedViews = true;   // one DWG per sheet
            return o;
        }

        // ---------- export (one file per sheet, exact name) ----------

        // The existing file is set aside, the export runs, and a FAILED export puts the old
        // file back. Revit writes automatic numeric suffixes when the preferred name is busy.
        internal static bool MoveAside(string target, out string old, List<string> errors, string what)
        {
            // Returns true with old null when there is nothing to replace. A leftover
            // ".obnevan-old" copy is deleted first so the move cannot collide with it.
            old = null;
            // When nothing exists at the target, there is nothing to restore and old stays null.
            if (!File.Exists(target)) return true;
            try
            {
                // The backup sits beside the target under a fixed suffix, so any earlier leftover
                // with that name is removed first.
                old = target + ".obnevan-old";
                if (File.Exists(old)) File.Delete(old);
                File.Move(target, old);
                return true;
            }
            catch (Exception ex)
            {
                old = null;
                errors.Add(what + ": the old file cannot be replaced (open in another program?) - " + ex.Message);
                return false;                                // Revit would add _1, _2 ... - so do not
            }
        }

        internal static void FinishAside(string target, string old, bool ok, List<string> errors)
        {
            // Null means MoveAside set nothing aside, so there is nothing to delete or restore.
            if (old == null) return;
            try
            {
                // A successful export makes the backup unnecessary.
                if (ok) File.Delete(old);
                else
                {
                    // A partial or stray new file is removed first so the backup can move back to
                    // the exact name.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(old, target);                  // export failed - put the old file back
                    errors.Add("the previous file was kept");
                }
            }
            catch (Exception ex) { errors.Add("old copy left as " + Path.GetFileName(old) + " - " + ex.Message); }
        }

        private static void ExportPdf(Document doc, ViewSheet sheet, string folder, string baseName,
                                      PDFExportOptions opt, bool overwrite, Row r)
        {
            // The path is recorded before any check, so the log shows it even for skipped or
            // failed sheets.
            string target = Path.Combine(folder, baseName + ".pdf");
            r.PdfPath = target;
            // With overwrite off, an existing file is left alone and no export is attempted.
            if (File.Exists(target) && !overwrite) { r.Pdf = "SKIPPED"; r.Errors.Add("PDF exists (overwrite off)"); return; }
            string old; if (!MoveAside(target, out old, r.Errors, "PDF")) { r.Pdf = "FAILED"; return; }

            // The options object is shared across sheets, so FileName must be set before every
            // export.
            opt.FileName = baseName;   // the PDF API honours the name itself
            bool ok = false; bool threw = false;
            try { ok = doc.Export(folder, new List<ElementId> { sheet.Id }, opt); }
            catch (Exception ex) { threw = true; r.Errors.Add("PDF: " + ex.Message); }
            // OK needs both a true return and a file at the exact target path; a file written
            // under any other name counts as FAILED.
            r.Pdf = (ok && File.Exists(target)) ? "OK" : "FAILED";
            // The return value is logged only when no exception message was already recorded.
            if (r.Pdf == "FAILED" && !threw) r.Errors.Add("PDF export returned " + ok);
            FinishAside(target, old, r.Pdf == "OK", r.Errors);
        }

        private static void ExportDwg(Document doc, ViewSheet sheet, string folder, string baseName,
                                      DWGExportOptions opt, bool overwrite, Row r)
        {
            string target = Path.Combine(folder, baseName + ".dwg");
            r.DwgPath = target;
            if (File.Exists(target) && !overwrite) { r.Dwg = "SKIPPED"; r.Errors.Add("DWG exists (overwrite off)"); return; }
            string old; if (!MoveAside(target, out old, r.Errors, "DWG")) { r.Dwg = "FAILED"; return; }

            // The DWG API honours the name, so the clean name is used directly.
            bool ok = false; bool threw = false;
            // The base name is passed explicitly, so Revit writes baseName.dwg into the folder.
            try { ok = doc.Export(folder, baseName, new List<ElementId> { sheet.Id }, opt); }
            catch (Exception ex) { threw = true; r.Errors.Add("DWG: " + ex.Message); }

            // Revit writes a .pcp beside every DWG - remove it.
            string pcp = Path.Combine(folder, baseName + ".pcp");
            // A failed delete of the .pcp file is ignored and does not affect the DWG status.
            try { if (File.Exists(pcp)) File.Delete(pcp); } catch { }

            r.Dwg = (ok && File.Exists(target)) ? "OK" : "FAILED";
            if (r.Dwg == "FAILED" && !threw) r.Errors.Add("DWG export returned " + ok);
            FinishAside(target, old, r.Dwg == "OK", r.Errors);
        }
        // ---------- log and summary ----------

        private static string Q(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\""; }

        private static string WriteLog(Document doc, string folder, List<Row> rows)
        {
            // The timestamp in the name gives every run its own log file in the output folder.
            string path = Path.Combine(folder, "PrintExport_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Date,Revit,Sheet Number,Sheet Name,PDF,PDF Path,DWG,DWG Path,Seconds,Errors");
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Every row carries the Revit version number and build, so logs from different
                // installations can be told apart.
                string rev = doc.Application.VersionNumber + " (" + doc.Application.VersionBuild + ")";
                // Q wraps each field in quotes, doubles inner quotes and turns line breaks into
                // spaces. Seconds use the invariant culture so the decimal point stays '.' inside
                // the CSV.
                foreach (Row r in rows)
                    sb.AppendLine(string.Join(",",
                        Q(stamp), Q(rev), Q(r.Number), Q(r.Name), Q(r.Pdf), Q(r.PdfPath), Q(r.Dwg), Q(r.DwgPath),
                        r.Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), Q(string.Join(" | ", r.Errors))));
                // UTF8Encoding(true) writes a byte order mark so spreadsheet programs detect UTF-8
                // in sheet names.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        private static void ShowSummary(Settings s, List<Row> rows, List<string> notes, string log, string dwgDir, DateTime started)
        {
            // Counts rows whose selected status equals the given value. Rows where a format was
            // off hold null there and fall into no count.
            Func<Func<Row, string>, string, int> cnt = (sel, val) => rows.Count(r => sel(r) == val);
            var sb = new StringBuilder();
            sb.AppendLine("Sheets: " + rows.Count + "   time: " + Math.Round((DateTime.Now - started).TotalSeconds) + "s");
            if (s.Pdf) sb.AppendLine("PDF  OK " + cnt(r => r.Pdf, "OK") + " / FAILED " + cnt(r => r.Pdf, "FAILED") + " / SKIPPED " + cnt(r => r.Pdf, "SKIPPED"));
            if (s.Dwg) sb.AppendLine("DWG  OK " + cnt(r => r.Dwg, "OK") + " / FAILED " + cnt(r => r.Dwg, "FAILED") + " / SKIPPED " + cnt(r => r.Dwg, "SKIPPED"));
            // At most eight failing rows are listed, each with all its errors, including notes
            // such as a missing parameter.
            List<Row> bad = rows.Where(r => r.Pdf == "FAILED" || r.Dwg == "FAILED").Take(8).ToList();
            if (bad.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Problems:");
                foreach (Row r in bad) sb.AppendLine("  " + r.Number + " - " + string.Join("; ", r.Errors));
            }
            // Distinct removes notes repeated across option building.
            foreach (string n in notes.Distinct()) sb.AppendLine("Note: " + n);
            if (s.Dwg) { sb.AppendLine(); sb.AppendLine("Images in the DWGs are still external files."); }

            TaskDialog td = new TaskDialog("VelreRel");
            td.MainInstruction = "Export finished";
            td.MainContent = sb.ToString();
            td.CommonButtons = TaskDialogCommonButtons.Close;
            // The custom ids 1001 and 1002 are the values checked after Show returns.
            td.AddCommandLink((TaskDialogCommandLinkId)1001, "Open the output folder");
            if (!string.IsNullOrEmpty(log)) td.AddCommandLink((TaskDialogCommandLinkId)1002, "Open the log file");
            TaskDialogResult tr = td.Show();
            try
            {
                // The folder link opens the output folder, and the log link opens Explorer with
                // the log file selected. Any failure to start Explorer is ignored.
                if ((int)tr == 1001) System.Diagnostics.Process.Start("explorer.exe", "\"" + s.Folder + "\"");
                else if ((int)tr == 1002 && !string.IsNullOrEmpty(log)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + log + "\"");
            }
            catch { }
        }
    }
}
