/*
 * Places hanger family instances along straight horizontal pipes in the active plan view, using
 * either the selected pipes or every pipe in that view. ExecuteLicensed collects the pipes and an
 * optional selected hanger, shows PipeSupportsForm for the options, and reads the positions of
 * existing supports in millimetres. PipeSupportsPlanner.Plan then turns the pipes and those
 * positions into support points. Placement runs in one transaction inside a transaction group, so
 * after the Save / Cancel dialog the whole run is either kept as a single undo step or rolled
 * back. A text report grows line by line, is written to disk before each dialog that offers it,
 * and is rewritten with the final result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    // ============================================================
    //  PIPE SUPPORTS  -  one supportive element (hanger) every N mm
    //  along the horizontal pipes.
    // ============================================================
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PipeSupportsCommand : IExternalCommand
    {
        private const string Title = "Pipe Supports";
        /// <summary>
        /// Millimetres per foot. Revit stores lengths in feet, so values are multiplied by F to get
        /// mm and divided by F to go back, e.g. 3000 mm / 304.8 ≈ 9.84 ft.
        /// </summary>
        private const double F = 304.8;

        // family / type words that read as pipe hangers or clips
        internal static bool HangerLike(string fam, string typ)
        {
            // Family and type names are joined and lower-cased, so a word from
            // HidePipesCommand.HangerWords matches anywhere in either name regardless of case, and
            // a word can also match across the joining space.
            string lo = (fam + " " + typ).ToLowerInvariant();
            return HidePipesCommand.HangerWords.Any(w => lo.Contains(w));
        }

        /// <summary>
        /// Returns the model-category family types in the document, or only the hanger-like ones
        /// when all is false. Types sharing an AutoTagCommand.SymKey are collapsed to the first,
        /// and the list is sorted by that key, so the form sees one entry per key.
        /// </summary>
        internal static List<FamilySymbol> Symbols(Document doc, bool all)
        {
            var list = new List<FamilySymbol>();
            foreach (FamilySymbol fs in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                // A type whose category or names throw is skipped instead of stopping the scan.
                try
                {
                    if (fs.Category == null || fs.Category.CategoryType != CategoryType.Model)
                        continue;
                    if (!all && !HangerLike(fs.FamilyName, fs.Name))
                        continue;
                    list.Add(fs);
                }
                catch { }
            }
            return list.GroupBy(AutoTagCommand.SymKey).Select(g => g.First()).OrderBy(AutoTagCommand.SymKey).ToList();
        }

        private static bool HasSizeParams(FamilyInstance fi)
        {
            // True only when both Width and Height exist, are writable and are stored as doubles.
            // This decides whether paired mode is allowed and whether the planner's W / H values
            // are written.
            if (fi == null) return false;
            Parameter w = fi.LookupParameter("Width"), h = fi.LookupParameter("Height");
            return w != null && h != null && !w.IsReadOnly && !h.IsReadOnly
                && w.StorageType == StorageType.Double && h.StorageType == StorageType.Double;
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // When the check fails, the command ends as Cancelled without touching the model.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // A non-template plan view is required, because its level and its view-scoped pipe
            // collector are used below.
            if (!(view is ViewPlan) || view.IsTemplate)
            {
                TaskDialog.Show(Title, "Open the plan view that shows the pipes.");
                return Result.Cancelled;
            }

            // ---------- selection: working pipes and a copy-from support ----------
            var pipes = new List<Pipe>();
            FamilyInstance srcInst = null;
            // Selected pipes become the working pipes. Only the first selected family instance
            // that reads as a hanger becomes the copy source; later ones are ignored.
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element el = doc.GetElement(id);
                if (el is Pipe p) pipes.Add(p);
                else if (el is FamilyInstance fi && srcInst == null)
                {
                    string fam = "";
                    try { fam = fi.Symbol.FamilyName; } catch { }
                    if (HangerLike(fam, fi.Name)) srcInst = fi;
                }
            }
            // With no pipe in the selection, every pipe visible in the active view is used
            // instead.
            var all = pipes.Count > 0
                ? (IEnumerable<Pipe>)pipes
                : new FilteredElementCollector(doc, view.Id).OfClass(typeof(Pipe)).Cast<Pipe>();
            List<SupPipe> list = PipeSupportsPlanner.Collect(all);
            // An empty result from Collect means no pipe qualified, and the message names the
            // selection or the view depending on where the pipes came from.
            if (list.Count == 0)
            {
                TaskDialog.Show(Title, "No straight horizontal pipes found" + (pipes.Count > 0 ? " in the selection." : " in this view."));
                return Result.Cancelled;
            }

            // ---------- options ----------
            PipeSupportsSettings settings = PipeSupportsSettings.Load();
            // Counts pipes per system name for the form's system list, ordered case-insensitively.
            // The grouping itself uses default equality, so names differing only in case stay as
            // separate entries.
            Dictionary<string, int> counts = list.GroupBy(x => x.Sys).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count());
            // Holds the "Family : Type" text of the selected support for the form, and stays empty
            // when none was selected.
            string seedFam = "";
            if (srcInst != null)
            {
                try { seedFam = srcInst.Symbol.FamilyName + " : " + srcInst.Symbol.Name; } catch { }
            }
            List<FamilySymbol> hangerTypes = Symbols(doc, false);
            List<FamilySymbol> anyTypes = Symbols(doc, true);
            // The form receives the loaded settings. Its Result replaces them and is saved only
            // when the user confirms with OK.
            using (var f = new PipeSupportsForm(settings, view, pipes.Count, counts, seedFam, hangerTypes, anyTypes))
            {
                if (f.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                settings = f.Result;
            }
            settings.Save();

            // ---------- support type / instance ----------
            FamilySymbol sym = null;
            FamilyInstance src = null;
            // With UseSelected, the selected support supplies both the type and the parameter
            // values. Otherwise the type is found by key among all model types, and the selected
            // support still serves as parameter source when it has that same type.
            if (settings.UseSelected && srcInst != null)
            {
                sym = srcInst.Symbol;
                src = srcInst;
            }
            else
            {
                sym = anyTypes.FirstOrDefault(x => AutoTagCommand.SymKey(x) == settings.FamilyKey);
                if (sym != null && srcInst != null && srcInst.Symbol.Id == sym.Id) src = srcInst;
            }
            if (sym == null)
            {
                TaskDialog.Show(Title, "Choose the support family type (or select a support in Revit first).");
                return Result.Cancelled;
            }
            // reference support for parameter values - the selected one, else any placed one
            FamilyInstance refFi = src;
            // Without a source, the first placed instance of the chosen type is used only to test
            // for Width / Height. Its parameters are not copied, because src stays null.
            if (refFi == null)
            {
                try
                {
                    refFi = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                        .WherePasses(new FamilyInstanceFilter(doc, sym.Id)).Cast<FamilyInstance>().FirstOrDefault();
                }
                catch { }
            }
            bool hasSize = HasSizeParams(refFi);
            // One support under two pipes needs writable size parameters so it can span both.
            // Without them the run falls back to one support per pipe and a note records this.
            bool paired = settings.Pair && hasSize;
            var notes = new List<string>();
            if (settings.Pair && !hasSize) notes.Add("The family has no writable Width / Height - one support per pipe instead of one under both.");
            // System names chosen in the form are matched case-insensitively against each pipe's
            // system.
            var sysSet = new HashSet<string>(settings.Systems, StringComparer.OrdinalIgnoreCase);

            // ---------- plan ----------
            Level viewLevel = view.GenLevel;
            var working = list.Where(x => sysSet.Contains(x.Sys)).ToList();
            // Pipes are compared to the view level by numeric id. The filter is skipped when the
            // view has no GenLevel, and pipes without a level are dropped by it.
            if (settings.LevelOnly && viewLevel != null)
            {
                long vl = HidePipesCommand.Id(viewLevel.Id);
                working = working.Where(x => x.Lvl != null && HidePipesCommand.Id(x.Lvl) == vl).ToList();
            }
            if (working.Count == 0)
            {
                TaskDialog.Show(Title, "No pipe left after the system / level choice.");
                return Result.Cancelled;
            }
            // An instance counts as an existing support if it belongs to the chosen family or
            // reads as a hanger.
            string supFam = "";
            try { supFam = sym.FamilyName; } catch { }
            var existing = new List<double[]>();
            foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                try
                {
                    string fam = fi.Symbol.FamilyName;
                    if (fam != supFam && !HangerLike(fam, fi.Name)) continue;
                    XYZ pt = null;
                    // Point-based instances use their location point and others use their
                    // bounding-box centre; instances with neither are left out. Each position is
                    // stored as an [X, Y, Z] triple in mm for the planner.
                    if (fi.Location is LocationPoint lp) pt = lp.Point;
                    else
                    {
                        BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                        if (bb != null) pt = (bb.Min + bb.Max) * 0.5;
                    }
                    if (pt != null) existing.Add(new[] { pt.X * F, pt.Y * F, pt.Z * F });
                }
                catch { }
            }
            var stats = new SupStats();
            // Spacing, pair distance and minimum length are passed in mm. The planner fills the
            // stats counters used by the report and the dialogs.
            List<SupItem> plan = PipeSupportsPlanner.Plan(working, existing, settings.SpacingMm,
                paired, settings.PairDistMm, settings.MinLenMm, settings.FillGaps, stats);

            // ---------- report ----------
            var rep = new List<string>();
            rep.Add("PIPE SUPPORTS - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " - " + view.Name);
            rep.Add("Type: " + AutoTagCommand.SymKey(sym) + (src != null ? "   (copied from the selected support " + HidePipesCommand.Id(src.Id) + ")" : ""));
            rep.Add("Mode: " + (paired ? "one support under the pipes together" : "one support per pipe")
                + "   spacing " + F0(settings.SpacingMm) + " mm   pair distance " + F0(settings.PairDistMm) + " mm   gap fill " + (settings.FillGaps ? "on" : "off"));
            rep.Add("Systems: " + string.Join(", ", settings.Systems));
            rep.Add("Pipes " + working.Count + "   routes " + stats.Routes + " (too short " + stats.Short + ", without supports " + stats.Empty + ", with supports " + stats.Supported + ", gaps filled on " + stats.WithGaps + ")   existing supports read: " + existing.Count);
            foreach (string n in notes) rep.Add("NOTE: " + n);
            rep.Add("");
            // An empty plan changes nothing. The report link appears only if the file was written,
            // i.e. rp0 is not empty.
            if (plan.Count == 0)
            {
                string rp0 = WriteReport(rep);
                var td = new TaskDialog(Title);
                td.MainInstruction = "Nothing to add";
                td.MainContent = "Routes: " + stats.Routes + "   with supports: " + stats.Supported + "   too short: " + stats.Short
                    + "\nEvery route is already supported at your spacing" + (settings.FillGaps ? "." : " (gap fill is off).");
                if (rp0.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.Close;
                if (td.Show() == TaskDialogResult.CommandLink1) { try { Process.Start("notepad.exe", "\"" + rp0 + "\""); } catch { } }
                return Result.Cancelled;
            }

            // ---------- place (roll back when nothing could be placed) ----------
            TransactionGroup tg = new TransactionGroup(doc, "OBNEVAN - Pipe Supports");
            tg.Start();
            int made = 0, failed = 0, pairedMade = 0;
            string lastErr = "";
            try
            {
                using (Transaction t = new Transaction(doc, "OBNEVAN - add supports"))
                {
                    t.Start();
                    // An inactive family type must be activated, and the document regenerated,
                    // before NewFamilyInstance can place it.
                    if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                    foreach (SupItem it in plan)
                    {
                        try
                        {
                            // The item's level falls back to the view level. With neither, the
                            // item fails and is logged, and the loop moves on to the next item.
                            Level level = doc.GetElement(it.Lvl) as Level ?? viewLevel;
                            if (level == null) throw new InvalidOperationException("no level for the support");
                            // The planner's mm coordinates are converted to feet for placement.
                            FamilyInstance fi = doc.Create.NewFamilyInstance(new XYZ(it.X / F, it.Y / F, it.Z / F), sym, level, StructuralType.NonStructural);
                            // Parameters are copied first so the planner's Width / Height are
                            // written last; CopyParams skips those two names anyway.
                            if (src != null) CopyParams(src, fi);
                            if (hasSize) { SetMm(fi, "Width", it.W); SetMm(fi, "Height", it.H); }
                            // Th is an angle in radians, applied about a vertical axis through the
                            // placed point. Angles near zero are skipped.
                            if (Math.Abs(it.Th) > 1e-6)
                            {
                                XYZ p0 = ((LocationPoint)fi.Location).Point;
                                ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(p0, p0 + XYZ.BasisZ), it.Th);
                            }
                            made++;
                            // Counts supports that sit under more than one pipe, for the summary
                            // dialog.
                            if (it.Pipes.Count > 1) pairedMade++;
                            rep.Add("SUPPORT " + HidePipesCommand.Id(fi.Id) + "  (" + it.Why + ")  pipe(s) " + string.Join("+", it.Pipes)
                                + "  " + it.Sys + "  X " + F0(it.X) + " Y " + F0(it.Y) + " Z " + F0(it.Z)
                                + (hasSize ? "  W " + F0(it.W) + " x H " + F0(it.H) : ""));
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            // Only the first error message is kept for the final dialog; every
                            // failure is written to the report.
                            if (lastErr.Length == 0) lastErr = ex.Message;
                            rep.Add("FAILED  pipe(s) " + string.Join("+", it.Pipes) + "  X " + F0(it.X) + " Y " + F0(it.Y) + "  " + ex.Message);
                        }
                    }
                    // When nothing was placed, the transaction is rolled back, leaving the group
                    // with nothing to keep.
                    if (made == 0) t.RollBack(); else t.Commit();
                }
            }
            catch (Exception ex)
            {
                // An exception from the transaction itself, such as on start or commit, undoes the
                // whole group and ends as Failed.
                try { tg.RollBack(); } catch { }
                rep.Add("STOPPED: " + ex.Message);
                string rp = WriteReport(rep);
                TaskDialog.Show(Title, "Stopped: " + ex.Message + "\nNothing was changed." + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                return Result.Failed;
            }

            // This branch is also reached when every item failed inside the loop.
            if (made == 0)
            {
                try { tg.RollBack(); } catch { }
                string rp = WriteReport(rep);
                TaskDialog.Show(Title, "No support could be placed." + (lastErr.Length > 0 ? "\n" + lastErr : "")
                    + (rp.Length > 0 ? "\n\nReport: " + rp : "")
                    + "\n\nThe family must be placeable without a host (like the bearer / clevis hangers).");
                return Result.Failed;
            }
            // Redraws the view so the new supports are visible behind the Save dialog.
            try { uidoc.RefreshActiveView(); } catch { }

            string rpt = WriteReport(rep);
            bool keep = AskSave(made, pairedMade, failed, stats, rpt, view, paired, settings);
            if (keep)
            {
                // Assimilate merges the group into one undo entry, while RollBack removes every
                // placed support.
                tg.Assimilate();
            }
            else
            {
                tg.RollBack();
            }
            tg.Dispose();
            rep.Add("");
            rep.Add(keep ? "RESULT: SAVED - " + made + " support(s) added" + (failed > 0 ? " (" + failed + " failed)" : "") : "RESULT: CANCELLED - nothing was changed");
            // Overwrites the same report file, now ending with the result line.
            WriteReport(rep, rpt);
            return keep ? Result.Succeeded : Result.Cancelled;
        }

        // Save (keep) / Cancel (undo) / Report (notepad, then ask again)
        private static bool AskSave(int made, int paired, int failed, SupStats st, string rpt, View view, bool pair, PipeSupportsSettings s)
        {
            // Loops so that opening the report returns to the same dialog. Only Save returns true;
            // Cancel or closing the dialog returns false.
            while (true)
            {
                var body = new StringBuilder();
                body.AppendLine("Supports added: " + made + "   every " + F0(s.SpacingMm) + " mm");
                if (pair) body.AppendLine("Under two pipes together: " + paired + "   under one pipe: " + (made - paired));
                body.AppendLine("Routes without supports: " + st.Empty + "   routes with supports, gaps filled on: " + st.WithGaps);
                // Supported minus WithGaps gives the routes that needed nothing, e.g. 10 supported
                // with 3 gap-filled shows 7.
                body.AppendLine("Routes already fine / too short: " + (st.Supported - st.WithGaps) + " / " + st.Short);
                if (failed > 0) body.AppendLine("! Could not place: " + failed + " (see the report)");
                var td = new TaskDialog(Title);
                td.MainInstruction = "Supports placed in " + view.Name + " - keep them?";
                td.MainContent = body.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the supports in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;
                TaskDialogResult r = td.Show();
                if (r == TaskDialogResult.CommandLink3)
                {
                    try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
                    continue;
                }
                return r == TaskDialogResult.CommandLink1;
            }
        }

        private static string F0(double v)
        {
            // Prints at most one decimal using invariant culture, e.g. 1234.56 becomes "1234.6"
            // and 1200 becomes "1200".
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static void SetMm(FamilyInstance fi, string name, double mm)
        {
            // Converts mm to feet, e.g. 150 mm becomes about 0.492 ft. A missing, read-only or
            // non-double parameter is left as it is.
            Parameter p = fi.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                p.Set(mm / F);
        }

        private static void CopyParams(FamilyInstance from, FamilyInstance to)
        {
            // Copies writable parameters that have an internal definition without a built-in id,
            // matching them by name. The target must have a writable parameter with the same
            // storage type, values stored as element ids are not copied, and any parameter that
            // throws is skipped.
            foreach (Parameter p in from.Parameters)
            {
                try
                {
                    if (p.IsReadOnly) continue;
                    var idef = p.Definition as InternalDefinition;
                    if (idef == null || idef.BuiltInParameter != BuiltInParameter.INVALID) continue;
                    string nm = p.Definition.Name; // the planner decides Width/Height
                    if (nm == "Width" || nm == "Height") continue;
                    Parameter q = to.LookupParameter(nm);
                    if (q == null || q.IsReadOnly || q.StorageType != p.StorageType) continue;
                    switch (p.StorageType)
                    {
                        case StorageType.Double: q.Set(p.AsDouble()); break;
                        case StorageType.Integer: q.Set(p.AsInteger()); break;
                        // A null string is written as empty text.
                        case StorageType.String: q.Set(p.AsString() ?? ""); break;
                    }
                }
                catch { }
            }
        }

        // path == null -> new timestamped txt in %APPDATA%\VelreRel\PipeSupports; otherwise overwrite that file
        private static string WriteReport(List<string> lines, string path = null)
        {
            try
            {
                // Without a path, a new file named with the current time to the second is created
                // under the user's application data folder.
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "PipeSupports");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "PipeSupports_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // Writes UTF-8 with a byte-order mark. Any failure returns an empty string, and
                // callers then leave out the report link.
                File.WriteAllText(path, string.Join(Environment.NewLine, lines), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }
    }
}
