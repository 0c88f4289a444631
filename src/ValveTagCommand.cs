/*
 * Numbers pipe valves on one level. It gathers every model family instance by category, and a
 * dialog picks the category, families, level, sizes, scope and tag pattern. It then keeps the
 * instances that pass the scope, family, level and size filters, groups them by size and orders
 * each group by position or id. Each tag joins the size's rank among the chosen sizes with the
 * valve's place in its group. The tags are written in one transaction inside a transaction group,
 * so they show on screen before the final dialog assimilates or rolls back the group. A text
 * report collects every line and is written both before and after that choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    // Tags the pipe valves of the chosen sizes on ONE level with a level code and running
    // numbers per size, written into a chosen text parameter. The size code is the rank of the
    // size among the ticked sizes of the whole model. The user decides at the end whether the
    // numbers are kept or undone. Its static helpers also serve the dampers reorder.
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ValveTagCommand : IExternalCommand
    {
        private const string Title = "Valve Tagging";
        /// <summary>
        /// Lines gathered by Say during the run; WriteReport writes them out, and later calls write
        /// the whole list again with the newer lines added.
        /// </summary>
        private readonly List<string> report = new List<string>();
        private void Say(string s) { report.Add(s); }

        /// <summary>
        /// The positions in these arrays match the indexes stored in the settings (Scope,
        /// SizeOrder, Order, SizeSource), and the report reads labels straight from them.
        /// Reordering an array changes what a saved index means.
        /// </summary>
        internal static readonly string[] Scopes = { "Selection", "Active view", "Whole model" };
        internal static readonly string[] SizeOrders = { "Smallest first", "Largest first" };
        internal static readonly string[] Orders = { "Left to right, then bottom to top", "Bottom to top, then left to right", "Element id" };
        internal static readonly string[] SizeSources = { "Connector", "Size parameter", "Type name" };
        /// <summary>
        /// Tried in this order on the instance first, then on its type; the first one that gives a
        /// size wins.
        /// </summary>
        private static readonly string[] SizeNames = { "Nominal Diameter", "Diameter", "Size", "DN" };

        /// <summary>
        /// Old keeps the parameter's value before tagging, so the report can show it as "was: ...";
        /// How is the size and type text shown beside each line.
        /// </summary>
        internal class Row { public FamilyInstance El; public int Size; public string Tag; public string Old; public string How; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // Sheets, schedules and templates are refused, because the view's visible instances
            // feed the "Active view" scope.
            if (view == null || view is ViewSheet || view is ViewSchedule || view.IsTemplate)
            {
                TaskDialog.Show(Title, "Open a plan, section or 3D view first.\nActive view: " + (view != null ? view.Name : "-"));
                return Result.Cancelled;
            }
            // Levels are sorted by elevation before they go to the dialog.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0) { TaskDialog.Show(Title, "This project has no levels."); return Result.Cancelled; }

            // every model family instance, grouped by its category
            var byCat = new Dictionary<long, List<FamilyInstance>>();
            var catName = new Dictionary<long, string>();
            foreach (FamilyInstance f in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>())
            {
                Category c = null;
                // An instance whose Category getter throws is left out instead of stopping the
                // scan.
                try { c = f.Category; } catch { continue; }
                if (c == null || c.CategoryType != CategoryType.Model) continue;
                long cid = HidePipesCommand.Id(c.Id);
                // The category name is recorded only once, from the first instance seen in that
                // category.
                if (!byCat.TryGetValue(cid, out List<FamilyInstance> list)) { byCat[cid] = list = new List<FamilyInstance>(); catName[cid] = c.Name; }
                list.Add(f);
            }
            if (byCat.Count == 0) { TaskDialog.Show(Title, "No family instances in this model."); return Result.Cancelled; }

            var inView = new HashSet<long>();
            // If collecting fails, the set stays empty and the "Active view" scope then matches
            // nothing.
            try { foreach (ElementId id in new FilteredElementCollector(doc, view.Id).OfClass(typeof(FamilyInstance)).ToElementIds()) inView.Add(HidePipesCommand.Id(id)); } catch { }
            var sel = new HashSet<long>();
            try { foreach (ElementId id in uidoc.Selection.GetElementIds()) sel.Add(HidePipesCommand.Id(id)); } catch { }

            ValveTagSettings know = ValveTagSettings.Load();
            ValveTagChoice chosen;
            using (ValveTagForm form = new ValveTagForm(know, view, levels, byCat, catName, inView, sel))
            {
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                chosen = form.Output;
            }
            // The dialog's settings are saved as soon as it returns OK, before any tagging, so
            // they are kept even if the user later cancels.
            know = chosen.S;
            know.Save();

            var families = new HashSet<string>(know.Families, StringComparer.OrdinalIgnoreCase);
            long levelId = HidePipesCommand.Id(chosen.LevelId);
            var groups = new Dictionary<int, List<FamilyInstance>>();
            var skipped = new List<KeyValuePair<FamilyInstance, string>>();
            int otherLevel = 0, sizeOther = 0;
            // The filters run in this order: scope, family, level, size found, size ticked. So
            // otherLevel counts only the ticked families that are in scope, and sizeOther counts
            // only the valves whose size was read.
            foreach (FamilyInstance fam in byCat[chosen.CatId])
            {
                long iid = HidePipesCommand.Id(fam.Id);
                if (know.Scope == 0 && !sel.Contains(iid)) continue;
                if (know.Scope == 1 && !inView.Contains(iid)) continue;
                if (!families.Contains(FamName(fam))) continue;
                // LevelOf gives -1 when it finds no level, so such valves are counted as being on
                // another level.
                if (LevelOf(fam) != levelId) { otherLevel++; continue; }
                int? size = SizeOf(fam, know.SizeSource);
                if (size == null) { skipped.Add(new KeyValuePair<FamilyInstance, string>(fam, "size not found")); continue; }
                if (!chosen.Sizes.Contains(size.Value)) { sizeOther++; continue; }
                if (!groups.TryGetValue(size.Value, out List<FamilyInstance> g)) groups[size.Value] = g = new List<FamilyInstance>();
                g.Add(fam);
            }

            Say("VelreRel - Valve Tagging   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("Project : " + doc.Title);
            Say("View    : " + view.Name);
            Say("Scope   : " + Scopes[know.Scope] + (know.Scope == 0 ? " (" + sel.Count + ")" : ""));
            Say("Category: " + catName[chosen.CatId]);
            Say("Families: " + string.Join(", ", know.Families));
            Say("Level   : " + chosen.LevelName + "  ->  " + chosen.LevelCode);
            // The size code is the rank among all ticked sizes of the model, kept even where a
            // size has no valve on this level.
            Say("Sizes   : " + string.Join(", ", chosen.Sizes.Select((z, i) => Pad(i + 1, chosen.Sizes.Count) + "=DN" + z)) +
                "   (size from " + SizeSources[know.SizeSource] + ", " + SizeOrders[know.SizeOrder].ToLowerInvariant() + ")");
            Say("Pattern : " + know.Pattern + "   ABB = " + know.Abb + "   parameter = " + know.Param);
            Say("Order   : " + Orders[know.Order]);
            Say("");

            var rows = new List<Row>();
            // The loop walks chosen.Sizes in its own order, and s + 1 is the rank in that list. A
            // size with no valve on this level is skipped but still uses up its rank, so the ranks
            // of the other sizes do not shift.
            for (int s = 0; s < chosen.Sizes.Count; s++)
            {
                if (!groups.TryGetValue(chosen.Sizes[s], out List<FamilyInstance> g)) continue;
                List<FamilyInstance> list = Order(g, know.Order);
                for (int n = 0; n < list.Count; n++)
                {
                    Parameter p = list[n].LookupParameter(know.Param);
                    // Only a writable text parameter can take the tag. Valves without one join the
                    // skipped list with a reason, and the numbering goes on without them.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                    { skipped.Add(new KeyValuePair<FamilyInstance, string>(list[n], "parameter '" + know.Param + "' missing / read-only")); continue; }
                    // For example, with pattern "{ABB}-{LVL}-{SIZE}-{NO}", ABB "V", level code
                    // "L1", the 2nd of 3 sizes and the 5th of 12 valves, the tag is "V-L1-02-05".
                    // The running number pads to the digits of this size's own group count, not
                    // the count of all valves.
                    string tag = MakeTag(know.Pattern, know.Abb, chosen.LevelCode, s + 1, chosen.Sizes.Count, n + 1, list.Count);
                    rows.Add(new Row { El = list[n], Size = chosen.Sizes[s], Tag = tag, Old = p.AsString() ?? "", How = "DN " + chosen.Sizes[s] + "   ←  " + TypeName(list[n]) });
                }
            }

            // Nothing can be written here, so the command returns before any transaction is
            // opened. Only the first skip reason is shown in the message.
            if (rows.Count == 0)
            {
                string text = "No " + string.Join(" / ", know.Families.Take(3)) + " of the ticked sizes on " + chosen.LevelName + " in " + Scopes[know.Scope].ToLowerInvariant() + ".";
                if (otherLevel > 0) text += "\n" + otherLevel + " of them are on another level.";
                if (skipped.Count > 0) text += "\n" + skipped.Count + " skipped: " + skipped[0].Value;
                TaskDialog.Show(Title, text);
                return Result.Cancelled;
            }

            // The group wraps a committed transaction, so the tags show while the user decides.
            using (TransactionGroup group = new TransactionGroup(doc, "OBNEVAN - Valve Tagging"))
            {
                group.Start();
                int tagged = 0, failed = 0;
                bool stoppedByShift = false;
                using (Transaction tx = new Transaction(doc, "OBNEVAN - Valve Tagging"))
                {
                    try
                    {
                        tx.Start();
                        foreach (Row r in rows)
                        {
                            // Checked before each valve. When it reports true, the loop stops, and
                            // the tags already set stay in the transaction, are committed and can
                            // still be kept.
                            if (DamperReorderCommand.Shift()) { stoppedByShift = true; break; }
                            try
                            {
                                // A Set that throws is counted as failed and logged, and the loop
                                // goes on. Only an exception outside this inner try rolls back the
                                // whole run.
                                r.El.LookupParameter(know.Param).Set(r.Tag);
                                tagged++;
                                Say(HidePipesCommand.Id(r.El.Id) + "   " + r.Tag + "   " + FamName(r.El) + " : " + TypeName(r.El) + "   " + r.How + (r.Old.Length > 0 ? "   was: " + r.Old : ""));
                            }
                            catch (Exception ex) { failed++; Say(HidePipesCommand.Id(r.El.Id) + "   FAILED   " + FamName(r.El) + " : " + ex.Message); }
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The inner transaction has to be ended before the group can be rolled
                        // back.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        group.RollBack();
                        Say("STOPPED: " + ex.Message);
                        string r2 = WriteReport();
                        TaskDialog.Show(Title, "Stopped: " + ex.Message + (r2.Length > 0 ? "\n\nReport: " + r2 : ""));
                        return Result.Failed;
                    }
                }
                // Skipped valves are listed after all the tagged lines, whether they were skipped
                // while filtering or for a missing parameter.
                foreach (var s in skipped)
                    Say(HidePipesCommand.Id(s.Key.Id) + "   SKIPPED   " + FamName(s.Key) + " : " + TypeName(s.Key) + "   " + s.Value);
                Say("");
                Say("Tagged " + tagged + " of " + rows.Count + (stoppedByShift ? "   (STOPPED with Shift)" : "") + "   skipped " + skipped.Count + "   failed " + failed + "   on other levels " + otherLevel + "   unticked sizes " + sizeOther);
                // The refresh lets the committed tags show in the view while the keep-or-undo
                // dialog is open.
                try { uidoc.RefreshActiveView(); } catch { }

                // The report is written once so the dialog can point to it. The same path is
                // passed again at the end, so the final result line goes into that same file.
                string reportPath = WriteReport();
                bool keep = AskSave(rows, skipped, chosen, know, tagged, stoppedByShift, otherLevel, view, reportPath);
                // Assimilate merges the committed transaction into a single undo step named after
                // the group. RollBack undoes the tags that were already committed.
                if (keep) group.Assimilate(); else group.RollBack();
                Say("");
                Say(keep ? "RESULT: SAVED - " + tagged + " valve(s) tagged" : "RESULT: CANCELLED - nothing was changed");
                WriteReport(reportPath);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }

        private bool AskSave(List<Row> rows, List<KeyValuePair<FamilyInstance, string>> skipped, ValveTagChoice chosen, ValveTagSettings know,
            int tagged, bool stoppedByShift, int otherLevel, View view, string reportPath)
        {
            var body = new StringBuilder();
            body.AppendLine("Level " + chosen.LevelName + "   ·   written to '" + know.Param + "'");
            body.AppendLine("Valves tagged: " + tagged + (stoppedByShift ? "   (stopped with Shift)" : "") + (skipped.Count > 0 ? "   skipped: " + skipped.Count : ""));
            foreach (int z in chosen.Sizes)
            {
                // The per-size summary shows each size's count and its first tag, in the order of
                // chosen.Sizes. Sizes without rows are left out.
                List<Row> g = rows.Where(x => x.Size == z).ToList();
                if (g.Count > 0) body.AppendLine("   DN " + z + " : " + g.Count + "   (" + g[0].Tag + " ...)");
            }
            if (otherLevel > 0) body.AppendLine("On other levels (not touched): " + otherLevel);
            // The table and report choices return to this dialog; only "Save" keeps the numbers.
            return DamperReorderCommand.AskKeep(Title, "Valves numbered - keep the numbers?", body.ToString(), know.Param, reportPath,
                () => { using (var tab = new ValveTagTableForm(rows, skipped, know, view)) { tab.ShowDialog(); } });
        }

        /// <summary>
        /// With no path given, null is passed through. The caller keeps the returned path and
        /// treats an empty string as "no report".
        /// </summary>
        private string WriteReport(string path = null) { return DamperReorderCommand.WriteReport(report, "ValveTag", path); }

        // ---------------------------------------------------------------- shared helpers

        internal static string FamName(Element e)
        {
            // Uses the instance's symbol first, then the element's type, so elements that are not
            // family instances also get a family name. Any failure gives "".
            try { return (e as FamilyInstance)?.Symbol?.FamilyName ?? (e.Document.GetElement(e.GetTypeId()) as ElementType)?.FamilyName ?? ""; }
            catch { return ""; }
        }

        internal static string TypeName(Element e)
        {
            try { return e.Document.GetElement(e.GetTypeId())?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>The instance's level id; the reference level parameter where it has none; -1 when neither.</summary>
        internal static long LevelOf(FamilyInstance fi)
        {
            try
            {
                // Used when LevelId gives no positive id. MEP-hosted valves often carry their
                // level in the start level parameter instead.
                long id = HidePipesCommand.Id(fi.LevelId);
                if (id > 0) return id;
                Parameter p = fi.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                if (p != null) return HidePipesCommand.Id(p.AsElementId());
            }
            catch { }
            return -1;
        }

        /// <summary>A short {LVL} code: "Level 1" gives L1, "B2" stays B2, "Ground Floor" gives GF.</summary>
        internal static string LevelCode(string level)
        {
            string t = (level ?? "").Trim();
            Match m = Regex.Match(t, @"-?\d+");
            // words is used only to test for an empty name and to build the initials. With digits
            // present, the code comes from the first letter and the number, e.g. "Level -1" gives
            // L-1. A name that starts with a digit or sign has no lead, so "-1 Basement" gives -1.
            // A name of only punctuation gives "".
            string[] words = Regex.Split(t, @"[^A-Za-z0-9]+").Where(w => w.Length > 0).ToList().ToArray();
            if (words.Length == 0) return "";
            if (m.Success)
            {
                // The first letter of the name, then its first number: "Level 02" gives L02.
                string lead = char.IsLetter(t[0]) ? char.ToUpperInvariant(t[0]).ToString() : "";
                return lead + m.Value;
            }
            return string.Concat(words.Select(w => char.ToUpperInvariant(w[0])));
        }

        /// <summary>Zero-padded to the digits of count, at least two: Pad(3, 12) = 03, Pad(7, 120) = 007.</summary>
        internal static string Pad(int n, int count)
        {
            // The number is never cut down: Pad(100, 5) gives "100". The width comes only from
            // count, with a floor of two digits.
            return n.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(2, count.ToString(CultureInfo.InvariantCulture).Length), '0');
        }

        /// <summary>Fills {ABB}, {LVL}, {SIZE} (the size's rank) and {NO} (the running number) in the pattern.</summary>
        internal static string MakeTag(string pattern, string abb, string lvl, int size, int sizeCount, int no, int noCount)
        {
            // Placeholders are replaced everywhere they occur and are case-sensitive. A pattern
            // without, say, {NO} simply leaves it out, so tags can repeat. A null pattern gives an
            // empty tag.
            return (pattern ?? "").Replace("{ABB}", abb ?? "").Replace("{LVL}", lvl ?? "")
                .Replace("{SIZE}", Pad(size, sizeCount)).Replace("{NO}", Pad(no, noCount));
        }

        /// <summary>The numbering order: by plan position (X then Y, or Y then X, to the millimetre), or by element id.</summary>
        internal static List<FamilyInstance> Order(List<FamilyInstance> list, int order)
        {
            // Falls back from the location point to the bounding box minimum, then to the origin.
            // Valves without a usable position all sort at the origin and are then ordered by id.
            Func<FamilyInstance, XYZ> at = f => { try { return (f.Location as LocationPoint)?.Point ?? f.get_BoundingBox(null)?.Min ?? XYZ.Zero; } catch { return XYZ.Zero; } };
            // Rounding feet to whole millimetres makes near-equal coordinates tie. For example,
            // 1.0 ft and 1.0000001 ft both give 305, so the next key, Y or id, decides between
            // them.
            Func<double, long> mm = v => (long)Math.Round(v * 304.8);
            // Out-of-range values are clamped: a negative order acts as 0, and anything above 2
            // sorts by element id.
            switch (Math.Max(0, Math.Min(2, order)))
            {
                case 0: return list.OrderBy(f => mm(at(f).X)).ThenBy(f => mm(at(f).Y)).ThenBy(f => HidePipesCommand.Id(f.Id)).ToList();
                case 1: return list.OrderBy(f => mm(at(f).Y)).ThenBy(f => mm(at(f).X)).ThenBy(f => HidePipesCommand.Id(f.Id)).ToList();
                default: return list.OrderBy(f => HidePipesCommand.Id(f.Id)).ToList();
            }
        }

        /// <summary>Ascending; 1 = largest first.</summary>
        internal static List<int> InOrder(IEnumerable<int> sizes, int sizeOrder)
        {
            // Duplicates are dropped, and any sizeOrder other than 1 gives ascending order.
            List<int> l = sizes.Distinct().OrderBy(x => x).ToList();
            if (sizeOrder == 1) l.Reverse();
            return l;
        }

        /// <summary>
        /// The cache is static, so it lives across calls until ClearCache is run. A size of null is
        /// cached too, so a valve is not searched again after a miss.
        /// </summary>
        private static readonly Dictionary<long, int?> Cache = new Dictionary<long, int?>();
        internal static void ClearCache() { Cache.Clear(); }

        /// <summary>
        /// A valve's size as a whole-mm DN: the chosen source first, then the others in index
        /// order (connector, size parameter, type name); null when none gives one. Cached per run.
        /// </summary>
        internal static int? SizeOf(FamilyInstance fi, int source)
        {
            // Sources run from 0 to 2, so multiplying the id by 4 keeps each (element, source)
            // pair distinct. For example, id 1234 with source 1 gives key 4937.
            long key = HidePipesCommand.Id(fi.Id) * 4 + source;
            if (Cache.TryGetValue(key, out int? hit)) return hit;
            Func<FamilyInstance, int?>[] how = { FromConnector, FromParam, f => ParseSize(TypeName(f)) };
            int? size = null;
            // The chosen source comes first, then the rest in index order. For example, source 1
            // tries 1, 0, 2, and source 2 tries 2, 0, 1.
            foreach (int a in new[] { source }.Concat(Enumerable.Range(0, 3).Where(i => i != source)))
            {
                // A reader that throws counts as no result, and the next source is tried.
                try { size = how[a](fi); } catch { size = null; }
                if (size != null) break;
            }
            return Cache[key] = size;
        }

        /// <summary>
        /// Converts feet to millimetres, rounded. A value of 0 or less gives null so the caller
        /// moves on. For example, 0.164 ft gives 50.
        /// </summary>
        private static int? Dn(double feet) { int mm = (int)Math.Round(feet * 304.8); return mm > 0 ? mm : (int?)null; }

        private static int? FromConnector(FamilyInstance fi)
        {
            if (fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) return null;
            double best = 0;
            foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                try { if (c.Shape == ConnectorProfileType.Round) best = Math.Max(best, c.Radius * 2); } catch { }
            return best > 0 ? Dn(best) : null;
        }

        private static int? FromParam(FamilyInstance fi)
        {
            // The instance is read before its type, and each host tries the names in SizeNames
            // order. A double parameter is taken as a length in feet, a text parameter is parsed,
            // and other storage types are passed over.
            foreach (Element host in new Element[] { fi, fi.Symbol })
                foreach (string n in SizeNames)
                {
                    Parameter p = host?.LookupParameter(n);
                    if (p == null || !p.HasValue) continue;
                    if (p.StorageType == StorageType.Double && p.AsDouble() > 0) return Dn(p.AsDouble());
                    if (p.StorageType == StorageType.String) { int? v = ParseSize(p.AsString()); if (v != null) return v; }
                }
            return null;
        }

        // Nominal pipe sizes in inches and their DN.
        private static readonly double[] Inch = { 0.5, 0.75, 1, 1.25, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10, 12, 14, 16 };
        private static readonly int[] DnOf = { 15, 20, 25, 32, 40, 50, 65, 80, 100, 125, 150, 200, 250, 300, 350, 400 };

        /// <summary>
        /// A size text: DN50, 50mm, Ø50, or inches 2", 2'', 1-1/2", 1 1/2", ½" (to the DN of
        /// that nominal size); a bare number is millimetres. Null when no number is found.
        /// </summary>
        internal static int? ParseSize(string txt)
        {
            if (string.IsNullOrWhiteSpace(txt)) return null;
            // Typographic inch marks and doubled apostrophes become '"', and fraction glyphs
            // become " 1/2" and the like, so both forms match one pattern. For example, "1½""
            // becomes "1 1/2"".
            string t = txt.Replace("''", "\"").Replace("”", "\"").Replace("″", "\"").Replace("½", " 1/2").Replace("¼", " 1/4").Replace("¾", " 3/4");
            // Group 1 is an optional whole part, groups 2 and 3 are a fraction, and group 4 is a
            // decimal. An inch mark is required, so "2" alone falls through to the millimetre
            // rule.
            Match m = Regex.Match(t, @"(?:(\d+)[\s-]+)?(\d+)/(\d+)\s*""|(\d+(?:\.\d+)?)\s*""");
            if (m.Success)
            {
                double inch = m.Groups[4].Success
                    ? double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)
                    : (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0) + double.Parse(m.Groups[2].Value) / double.Parse(m.Groups[3].Value);
                int i = Array.FindIndex(Inch, x => Math.Abs(x - inch) < 1e-6);
                // For example, "1-1/2"" gives 1.5 in, which is in the table, so the result is 40.
                // "18"" is not in the table, so it is converted directly: 18 × 25.4 gives 457.
                return i >= 0 ? DnOf[i] : (int)Math.Round(inch * 25.4);
            }
            // With no DN or Ø prefix, the first number anywhere in the text is used, so a text
            // such as "Type 3 - 80mm" gives 3 and not 80.
            m = Regex.Match(t, @"(?i)(?:DN|Ø|ø)\s*(\d+)|(\d+(?:\.\d+)?)\s*(?:mm)?");
            if (!m.Success) return null;
            double v = double.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, CultureInfo.InvariantCulture);
            // A parsed 0 gives null, and decimals round to whole millimetres: "DN 50" gives 50,
            // and "40.6mm" gives 41.
            return v > 0 ? (int)Math.Round(v) : (int?)null;
        }
    }
}
