/*
 * Numbers the dampers of the ticked sizes on one level by writing a tag into a chosen text
 * parameter. Model family instances are gathered by category, then a form returns the category,
 * families, level, sizes and scope. The instances are filtered, grouped by size, ordered inside
 * each group and turned into rows. The rows are written in one transaction inside a transaction
 * group, which is kept or rolled back by the user's final answer. Sizes come from SizeOf's static
 * per-run cache, and report lines gather in `report` and are written to a text file before and
 * after that answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    // Tags the dampers of the chosen sizes on ONE level with a level code and
    // running numbers per size, written into a chosen text parameter. The user
    // decides at the end whether the numbers are kept or undone.
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DamperReorderCommand : IExternalCommand
    {
        /// <summary>
        /// Caption for every dialog here, and the title passed to AskKeep.
        /// </summary>
        private const string Title = "Dampers Reorder";
        private const string NumRx = @"(\d+(?:\.\d+)?)";
        /// <summary>
        /// Compared with the saved Scope, which also indexes ValveTagCommand.Scopes; with any other
        /// value neither scope filter below applies, so every instance of the chosen category is
        /// considered.
        /// </summary>
        private const int SelectionScope = 0;
        private const int ActiveViewScope = 1;
        /// <summary>
        /// Report lines for this run, appended by Say in the order they are written to the file.
        /// </summary>
        private readonly List<string> report = new List<string>();
        private void Say(string s) { report.Add(s); }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // An unlicensed run ends as Cancelled before any model access.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;

            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // Sheets, schedules and templates are refused because the active view later supplies
            // the ActiveView scope and is refreshed after writing.
            if (view == null || view is ViewSheet || view is ViewSchedule || view.IsTemplate)
            {
                TaskDialog.Show(Title, "Open a plan, section or 3D view first.\nActive view: " + (view != null ? view.Name : "-"));
                return Result.Cancelled;
            }

            // Levels are sorted by elevation before they go to the form.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0) { TaskDialog.Show(Title, "This project has no levels."); return Result.Cancelled; }

            // every family instance in the model, grouped by its category
            Dictionary<long, List<FamilyInstance>> byCat = new Dictionary<long, List<FamilyInstance>>();
            // Each category's display name is taken from the first instance met in it.
            Dictionary<long, string> catName = new Dictionary<long, string>();
            foreach (FamilyInstance f in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType().Cast<FamilyInstance>())
            {
                Category c = null;
                // Instances whose Category getter throws are left out, as are those with no
                // category or a non-model one.
                try { c = f.Category; } catch { continue; }
                if (c == null || c.CategoryType != CategoryType.Model) continue;
                // Categories and elements are keyed by the long from HidePipesCommand.Id
                // throughout, so these sets and dictionaries compare ids without ElementId
                // objects.
                long cid = HidePipesCommand.Id(c.Id);
                List<FamilyInstance> list;
                if (!byCat.TryGetValue(cid, out list)) { list = new List<FamilyInstance>(); byCat[cid] = list; catName[cid] = c.Name; }
                list.Add(f);
            }
            if (byCat.Count == 0) { TaskDialog.Show(Title, "No family instances in this model."); return Result.Cancelled; }

            // If collecting from the view throws, the set stays empty and the ActiveView scope
            // then matches nothing.
            HashSet<long> onActiveViewIds = new HashSet<long>();
            try
            {
                foreach (ElementId id in new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(FamilyInstance)).ToElementIds()) onActiveViewIds.Add(HidePipesCommand.Id(id));
            }
            catch { }

            // Same for the current selection: on failure the Selection scope matches nothing.
            HashSet<long> preselectedIds = new HashSet<long>();
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds()) preselectedIds.Add(HidePipesCommand.Id(id));
            }
            catch { }

            // The size cache is static, so it is emptied here to keep sizes from an earlier run of
            // the command from being reused.
            ClearCache();

            DamperReorderSettings know = DamperReorderSettings.Load();
            DamperReorderChoice chosen;
            using (DamperReorderForm form = new DamperReorderForm(know, view, levels, byCat, catName, onActiveViewIds, preselectedIds))
            {
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                chosen = form.Output;
            }
            // The choices are saved as soon as the form returns OK, even when nothing ends up
            // tagged.
            know = chosen.S;
            know.Save();

            // Family names are matched without regard to case.
            HashSet<string> families = new HashSet<string>(know.Families, StringComparer.OrdinalIgnoreCase);
            long levelId = HidePipesCommand.Id(chosen.LevelId);
            // Size matching relies on DuctSize equality, applied after Merged so that a merged
            // size is compared.
            HashSet<DuctSize> want = new HashSet<DuctSize>(chosen.Sizes);

            Dictionary<DuctSize, List<FamilyInstance>> groups = new Dictionary<DuctSize, List<FamilyInstance>>();
            Dictionary<long, string> how = new Dictionary<long, string>();
            List<KeyValuePair<FamilyInstance, string>> skipped = new List<KeyValuePair<FamilyInstance, string>>();
            int otherLevel = 0;
            int sizeOther = 0;
            foreach (FamilyInstance fam in byCat[chosen.CatId])
            {
                long iid = HidePipesCommand.Id(fam.Id);
                // Filters run in a fixed order: scope, family name, level, size. Only the level
                // and size filters are counted, for the report.
                if (know.Scope == SelectionScope && !preselectedIds.Contains(iid)) continue;
                if (know.Scope == ActiveViewScope && !onActiveViewIds.Contains(iid)) continue;
                if (!families.Contains(ValveTagCommand.FamName(fam))) continue;
                if (ValveTagCommand.LevelOf(fam) != levelId) { otherLevel++; continue; }
                int srcUsed;
                DuctSize raw = SizeOf(fam, know.SizeSource, out srcUsed);
                // A damper with no size from any source is listed as skipped, not counted as
                // another size.
                if (raw == null) { skipped.Add(new KeyValuePair<FamilyInstance, string>(fam, "size not found")); continue; }
                DuctSize size = raw.Merged(know.Merge);
                if (!want.Contains(size)) { sizeOther++; continue; }
                List<FamilyInstance> g;
                if (!groups.TryGetValue(size, out g)) { g = new List<FamilyInstance>(); groups[size] = g; }
                g.Add(fam);
                // The size explanation is kept per element id for the report line written after
                // the parameter is set.
                how[iid] = HowSize(fam, size, raw, srcUsed);
            }

            // keep the order the user picked in the sizes list
            List<DuctSize> sizes = chosen.Sizes.Where(z => groups.ContainsKey(z)).ToList();

            // Header of the report; the settings block below records what was asked for before any
            // line per damper.
            Say("VelreRel - Dampers Reorder   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("Project : " + doc.Title);
            Say("View    : " + view.Name);
            Say("Scope   : " + ValveTagCommand.Scopes[know.Scope] + (know.Scope == SelectionScope ? " (" + preselectedIds.Count + ")" : ""));
            Say("Category: " + catName[chosen.CatId]);
            Say("Families: " + string.Join(", ", know.Families));
            Say("Level   : " + chosen.LevelName + "  ->  " + chosen.LevelCode);
            // Each size gets its 1-based place in the user's order, the same number that goes into
            // the tags.
            Say("Sizes   : " + string.Join(", ", sizes.Select((z, i) => ValveTagCommand.Pad(i + 1, sizes.Count) + "=" + z.Label)) +
                "   (size from " + SizeSources[know.SizeSource] + ", " + ValveTagCommand.SizeOrders[know.SizeOrder].ToLowerInvariant() + (know.Merge ? ", W x H = H x W" : "") + ")");
            Say("Pattern : " + know.Pattern + "   ABB = " + know.Abb + "   parameter = " + know.Param);
            Say("Order   : " + ValveTagCommand.Orders[know.Order]);
            Say("");

            List<Row> rows = new List<Row>();
            for (int s = 0; s < sizes.Count; s++)
            {
                // Each size group is sorted by the chosen order; the position in that sorted list
                // gives the running number.
                List<FamilyInstance> list = ValveTagCommand.Order(groups[sizes[s]], know.Order);
                for (int n = 0; n < list.Count; n++)
                {
                    Parameter p = list[n].LookupParameter(know.Param);
                    // The target parameter must exist, be writable and hold a string. A damper
                    // failing this is skipped, but n still advances, so its number is not reused
                    // and the group shows a gap.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                    { skipped.Add(new KeyValuePair<FamilyInstance, string>(list[n], "parameter '" + know.Param + "' missing / read-only")); continue; }
                    string tag = ValveTagCommand.MakeTag(know.Pattern, know.Abb, chosen.LevelCode, s + 1, sizes.Count, n + 1, list.Count);
                    // The old value is kept so the report can show what was overwritten.
                    rows.Add(new Row { El = list[n], Size = sizes[s], Tag = tag, Old = p.AsString() ?? "", How = how[HidePipesCommand.Id(list[n].Id)] });
                }
            }

            // Nothing to write: the dialog explains why with the level and skip counts, and no
            // transaction is opened.
            if (rows.Count == 0)
            {
                // At most the first three family names are listed in the message.
                string text = "No " + string.Join(" / ", know.Families.Take(3)) + " of the ticked sizes on " + chosen.LevelName + " in " + ValveTagCommand.Scopes[know.Scope].ToLowerInvariant() + ".";
                if (otherLevel > 0) text += "\n" + otherLevel + " of them are on another level.";
                if (skipped.Count > 0) text += "\n" + skipped.Count + " skipped: " + skipped[0].Value;
                TaskDialog.Show(Title, text);
                return Result.Cancelled;
            }

            // The group lets the committed write be undone if the user answers Cancel, or merged
            // into one undo step by Assimilate if kept.
            using (TransactionGroup group = new TransactionGroup(doc, "OBNEVAN - Dampers Reorder"))
            {
                group.Start();
                int tagged = 0, failed = 0;
                bool stoppedByShift = false;
                using (Transaction tx = new Transaction(doc, "OBNEVAN - Dampers Reorder"))
                {
                    try
                    {
                        tx.Start();
                        foreach (Row r in rows)
                        {
                            // Holding Shift alone stops the loop; rows already set stay and the
                            // transaction still commits.
                            if (Shift()) { stoppedByShift = true; break; }
                            try
                            {
                                // A failure on one damper is counted and reported without stopping
                                // the others.
                                r.El.LookupParameter(know.Param).Set(r.Tag);
                                tagged++;
                                Say(HidePipesCommand.Id(r.El.Id) + "   " + r.Tag + "   " + ValveTagCommand.FamName(r.El) + " : " + ValveTagCommand.TypeName(r.El) + "   " + r.How + (r.Old.Length > 0 ? "   was: " + r.Old : ""));
                            }
                            catch (Exception ex) { failed++; Say(HidePipesCommand.Id(r.El.Id) + "   FAILED   " + ValveTagCommand.FamName(r.El) + " : " + ex.Message); }
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // On any error outside a single row, the inner transaction and the whole
                        // group are rolled back, so the model is left unchanged, and the report is
                        // still written.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        group.RollBack();
                        Say("STOPPED: " + ex.Message);
                        string r2 = WriteReport();
                        TaskDialog.Show(Title, "Stopped: " + ex.Message + (r2.Length > 0 ? "\n\nReport: " + r2 : ""));
                        return Result.Failed;
                    }
                }

                // Skipped dampers are listed after the tagged ones, with their reason.
                foreach (KeyValuePair<FamilyInstance, string> s in skipped)
                    Say(HidePipesCommand.Id(s.Key.Id) + "   SKIPPED   " + ValveTagCommand.FamName(s.Key) + " : " + ValveTagCommand.TypeName(s.Key) + "   " + s.Value);
                Say("");
                Say("Tagged " + tagged + " of " + rows.Count + (stoppedByShift ? "   (STOPPED with Shift)" : "") + "   skipped " + skipped.Count + "   failed " + failed + "   on other levels " + otherLevel + "   unticked sizes " + sizeOther);
                for (int s = 0; s < sizes.Count; s++)
                    Say("   " + ValveTagCommand.Pad(s + 1, sizes.Count) + "   " + sizes[s].Label.PadLeft(11) + " : " + rows.Count(x => x.Size.Equals(sizes[s])) + " damper(s)");

                // The view is refreshed so the new values are visible while the keep-or-undo
                // dialog is open.
                try { uidoc.RefreshActiveView(); } catch { }

                // The report is written before asking so that the dialog can offer to open it; the
                // same path is rewritten below with the result line. If this write fails, the path
                // is empty and the later call makes a new timestamped file.
                string reportPath = WriteReport();
                bool keep = AskSave(rows, skipped, sizes, know, chosen, tagged, failed, stoppedByShift, otherLevel, view, reportPath);
                if (keep) group.Assimilate(); else group.RollBack();

                Say("");
                Say(keep ? "RESULT: SAVED - " + tagged + " damper(s) tagged" : "RESULT: CANCELLED - nothing was changed");
                WriteReport(reportPath);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }

        /// <summary>
        /// Builds the summary for the keep-or-undo dialog: level, parameter, counts, and per size
        /// the count with its first tag as an example, such as "600 x 300 : 12   (first tag ...)".
        /// </summary>
        private bool AskSave(List<Row> rows, List<KeyValuePair<FamilyInstance, string>> skipped, List<DuctSize> sizes,
            DamperReorderSettings know, DamperReorderChoice chosen, int tagged, int failed, bool stoppedByShift, int otherLevel, View view, string reportPath)
        {
            StringBuilder body = new StringBuilder();
            body.AppendLine("Level " + chosen.LevelName + "   ·   written to '" + know.Param + "'");
            body.AppendLine("Dampers tagged: " + tagged + (stoppedByShift ? "   (stopped with Shift)" : "") + (skipped.Count > 0 ? "   skipped: " + skipped.Count : "") + (failed > 0 ? "   failed: " + failed : ""));
            foreach (DuctSize z in sizes)
            {
                List<Row> g = rows.Where(x => x.Size.Equals(z)).ToList();
                if (g.Count > 0) body.AppendLine("   " + z.Label + " : " + g.Count + "   (" + g[0].Tag + " ...)");
            }
            if (otherLevel > 0) body.AppendLine("On other levels (not touched): " + otherLevel);
            // The table form is opened from the dialog as often as the user asks, through this
            // callback.
            return AskKeep(Title, "Dampers numbered - keep the numbers?", body.ToString(), know.Param, reportPath,
                () => { using (DamperReorderTableForm tab = new DamperReorderTableForm(rows, skipped, know, view)) { tab.ShowDialog(); } });
        }

        /// <summary>The keep-or-undo question, shared with the valve tagging: true only for "Save".</summary>
        internal static bool AskKeep(string title, string instruction, string body, string param, string reportPath, Action showTable)
        {
            // Table and report links re-show the dialog after they close; only Save ends with
            // true, while Cancel or closing the dialog gives false.
            while (true)
            {
                TaskDialog td = new TaskDialog(title);
                td.MainInstruction = instruction;
                td.MainContent = body;
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the numbers in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Show the table", "Family  |  Size  |  " + param);
                // The report link is offered only when a report file was written.
                if (reportPath.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;
                TaskDialogResult r = td.Show();

                if (r == TaskDialogResult.CommandLink3)
                { showTable(); continue; }
                if (r == TaskDialogResult.CommandLink4)
                { try { Process.Start("notepad.exe", "\"" + reportPath + "\""); } catch { } continue; }
                return r == TaskDialogResult.CommandLink1;
            }
        }

        // ---------------------------------------------------------------- helpers

        private string WriteReport(string path = null) { return WriteReport(report, "DampersReorder", path); }

        /// <summary>
        /// Writes the report to path or, with none, to a new file in %AppData%\VelreRel\{name};
        /// the path written, or "" on failure. The valve tagging shares it.
        /// </summary>
        internal static string WriteReport(List<string> report, string name, string path)
        {
            // Without a path, a folder per name is created and the file is stamped to the second.
            // The text is UTF-8 with a byte-order mark. Any error gives "".
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", name);
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Index 0, 1 and 2 here are the size sources SizeOf tries, matching the saved SizeSource
        /// and HowText.
        /// </summary>
        internal static readonly string[] SizeSources = { "Connector", "Width / Height parameters", "Type name" };
        private static readonly string[] HowText = { "connector", "parameters", "type" };
        /// <summary>
        /// Parameter names are tried in this order, on the instance first and then on its type.
        /// </summary>
        private static readonly string[] WNames = { "Width", "Duct Width", "Damper Width", "W" };
        private static readonly string[] HNames = { "Height", "Duct Height", "Damper Height", "H" };
        private static readonly string[] DNames = { "Diameter", "Duct Diameter", "Damper Diameter", "Nominal Diameter", "D" };

        /// <summary>
        /// One planned write: the element, its merged size, new tag, previous value and how its
        /// size was found.
        /// </summary>
        internal class Row { public FamilyInstance El; public DuctSize Size; public string Tag; public string Old; public string How; }
        /// <summary>
        /// Static cache keyed by element id times 4 plus the source asked for; the value is the
        /// size found (or null) and the source index that gave it (or -1).
        /// </summary>
        private static readonly Dictionary<long, KeyValuePair<DuctSize, int>> Cache = new Dictionary<long, KeyValuePair<DuctSize, int>>();

        /// <summary>
        /// True only while Shift is held with no other modifier; Ctrl+Shift gives false.
        /// </summary>
        internal static bool Shift()
        {
            try { return System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift; }
            catch { return false; }
        }

        /// <summary>
        /// Revit internal lengths are feet; for example 1.9685 ft × 304.8 = 600 mm after rounding.
        /// </summary>
        private static int Mm(double feet) { return (int)Math.Round(feet * 304.8); }

        /// <summary>
        /// Takes the connector with the largest area. A round connector is sized by diameter, so a
        /// radius of 0.5 ft gives 1 ft, that is 304.8, rounded to 305 mm.
        /// </summary>
        internal static DuctSize FromConnector(FamilyInstance fi)
        {
            DuctSize best = null;
            try
            {
                if (fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) return null;
                foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                {
                    try
                    {
                        DuctSize s = c.Shape == ConnectorProfileType.Round
                            ? new DuctSize(Mm(c.Radius * 2))
                            : new DuctSize(Mm(c.Width), Mm(c.Height));
                        // Connectors with a zero or negative width, or a rectangular one without
                        // height, are passed over.
                        if (s.W <= 0 || (!s.Round && s.H <= 0)) continue;
                        if (best == null || s.Area > best.Area) best = s;
                    }
                    catch { }
                }
            }
            catch { }
            return best;
        }

        /// <summary>
        /// Returns the first positive length found in mm, trying each name on the instance and then
        /// on its type; 0 when none is found.
        /// </summary>
        private static int LenParam(FamilyInstance fi, string[] names)
        {
            Element ty = null;
            try { ty = fi.Symbol; } catch { }
            foreach (Element host in new[] { (Element)fi, ty })
            {
                if (host == null) continue;
                foreach (string n in names)
                {
                    try
                    {
                        Parameter p = host.LookupParameter(n);
                        if (p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 0) return Mm(p.AsDouble());
                    }
                    catch { }
                }
            }
            return 0;
        }

        internal static DuctSize FromParams(FamilyInstance fi)
        {
            // Width and height must both be found for a rectangular size; otherwise a diameter is
            // tried, and null is returned if that is missing too.
            int w = LenParam(fi, WNames), h = LenParam(fi, HNames);
            if (w > 0 && h > 0) return new DuctSize(w, h);
            int d = LenParam(fi, DNames);
            return d > 0 ? new DuctSize(d) : null;
        }

        // a size in the damper type name such as "600 x 300": mm or inches
        // ("in" or inch mark = inches; both sides up to 60 without "mm" = inches).
        private static int Num(string v, bool inch) { return (int)Math.Round((inch ? double.Parse(v, System.Globalization.CultureInfo.InvariantCulture) * 25.4
            : double.Parse(v, System.Globalization.CultureInfo.InvariantCulture))); }
        /// <summary>
        /// Tries three text forms in turn: W x H, a diameter with its mark, then a bare mm value.
        /// Null is returned for empty text, no match, or a number that fails to parse.
        /// </summary>
        internal static DuctSize ParseSizeText(string txt)
        {
            if (string.IsNullOrWhiteSpace(txt)) return null;
            // Multiplication signs, asterisks, curly or double primes, two apostrophes and the
            // diameter sign are normalised so one set of patterns covers them.
            string t = txt.ToLowerInvariant().Replace("×", "x").Replace("*", "x")
                .Replace("”", "\"").Replace("″", "\"").Replace("''", "\"").Replace("⌀", "ø");
            try
            {
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    t, @"(\d+(?:\.\d+)?)\s*(mm|""|in)?\s*x\s*(\d+(?:\.\d+)?)\s*(mm|""|in)?");
                if (m.Success)
                {
                    double a = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    double b = double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                    string u = m.Groups[2].Value + m.Groups[4].Value;
                    // For example "24 x 12" has no unit and both sides are ≤ 60, so it is inches:
                    // 610 x 305 mm; "600 x 300" stays 600 x 300 mm. Any "mm" in the match keeps
                    // mm.
                    bool inch = u.Contains("\"") || u.Contains("in") || (a <= 60 && b <= 60 && !m.Value.Contains("mm"));
                    return new DuctSize(Num(m.Groups[1].Value, inch), Num(m.Groups[3].Value, inch));
                }
                // Ø1100mm, ø24", 24"ø, dia 24, diam. 300mm
                m = System.Text.RegularExpressions.Regex.Match(t, @"(?:ø|dia\.?|diam\.?)\s*(\d+(?:\.\d+)?)\s*(""|in)?");
                // Falls back to the number written before the ø or "dia" mark.
                if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(t, @"(\d+(?:\.\d+)?)\s*(""|in)?\s*(?:ø|dia)");
                if (m.Success)
                {
                    double d = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // A diameter with an inch mark, or any value up to 24, is taken as inches:
                    // "ø12" gives 305 mm, "ø300" gives 300 mm.
                    bool inch = (m.Groups[2].Success && m.Groups[2].Value.Length > 0) || d <= 24;
                    return new DuctSize(Num(m.Groups[1].Value, inch));
                }
                // a bare "1100mm" is taken as a round size
                m = System.Text.RegularExpressions.Regex.Match(t, @"(\d+(?:\.\d+)?)\s*mm");
                // A bare mm value is read as a round size with that diameter.
                if (m.Success) return new DuctSize(Num(m.Groups[1].Value, false));
            }
            catch { }
            return null;
        }

        internal static void ClearCache() { Cache.Clear(); }

        // one damper's size, with the source that gave it; -1 = none found
        internal static DuctSize SizeOf(FamilyInstance fi, int source, out int src)
        {
            // The source is 0 to 2, so multiplying the id by 4 keeps each element-and-source pair
            // apart.
            long key = HidePipesCommand.Id(fi.Id) * 4 + source;
            KeyValuePair<DuctSize, int> hit;
            if (!Cache.TryGetValue(key, out hit))
            {
                // Starts with the chosen source, then tries the others in ascending order; source
                // 2 gives 2, 0, 1.
                Func<FamilyInstance, DuctSize>[] how = { FromConnector, FromParams, f => ParseSizeText(ValveTagCommand.TypeName(f)) };
                List<int> order = new List<int> { source };
                for (int i = 0; i < 3; i++) if (i != source) order.Add(i);
                // A miss is cached as null with -1, so a damper without a size is not searched
                // again in this run.
                hit = new KeyValuePair<DuctSize, int>(null, -1);
                foreach (int a in order)
                {
                    DuctSize s = how[a](fi);
                    if (s != null) { hit = new KeyValuePair<DuctSize, int>(s, a); break; }
                }
                Cache[key] = hit;
            }
            src = hit.Value;
            return hit.Key;
        }

        internal static string HowSize(FamilyInstance fi, DuctSize sz, DuctSize raw, int src)
        {
            // A size taken from the type name shows that name beside the label it became.
            if (src == 2) return ValveTagCommand.TypeName(fi) + "   →  " + sz.Label;
            // When merging changed the raw size, the raw label is added after the word for its
            // source.
            string turned = raw != null && !raw.Equals(sz) ? "   (turned " + raw.Label + ")" : "";
            return sz.Label + "   (" + (src >= 0 ? HowText[src] : "?") + ")" + turned;
        }
    }
}
