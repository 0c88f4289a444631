/*
 * Runs a Revit external command that puts pipe dimensions on plan and section views. It first
 * gathers the sheet sets, the linear dimension type names and the counts of near-vertical pipes by
 * diameter, and passes them to a settings form. It then builds the list of views to process: the
 * active view when pipes are selected or no set is chosen, otherwise the chosen sheet set with its
 * sheets expanded into their placed views. An AutoDimEngine processes each view inside one
 * TransactionGroup and writes into the shared report list. The group is rolled back on an
 * exception, when nothing was made or removed, or when the user declines in AskSave; otherwise it
 * is assimilated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace VelreRel
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AutoDimCommand : IExternalCommand
    {
        const string Title = "OBNEVAN AUTO DIM";
        /// <summary>
        /// One millimetre in Revit's internal feet. Multiplying millimetres by MM gives feet, and
        /// dividing feet by MM gives millimetres, so 0.5 ft / MM = 152.4 mm.
        /// </summary>
        const double MM = 1.0 / 304.8;
        /// <summary>
        /// The same list is handed to the engine at construction, so its per-view lines fall
        /// between this command's header and totals.
        /// </summary>
        readonly List<string> report = new List<string>();
        /// <summary>
        /// Null is stored as an empty string, which keeps the later string.Join writing a blank
        /// line instead of nothing.
        /// </summary>
        void Say(string s) { report.Add(s ?? ""); }

        internal static long Id(ElementId id) { return HidePipesCommand.Id(id); }

        /// <summary>
        /// True only when Shift is the sole modifier held, because this is an equality test and not
        /// a flag test, so Shift+Ctrl does not count; any exception reads as false.
        /// </summary>
        static bool Shift()
        {
            try { return System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift; }
            catch { return false; }
        }

        /// <summary>
        /// Accepts only floor, ceiling and engineering plans that are not templates; other plan
        /// types such as area plans end up in the skipped tally.
        /// </summary>
        internal static bool IsPlan(View v)
        {
            if (v == null || v.IsTemplate) return false;
            return v is ViewPlan && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan
                || v.ViewType == ViewType.EngineeringPlan);
        }
        /// <summary>
        /// Sections, elevations and detail views qualify only when the object is a ViewSection and
        /// not a template.
        /// </summary>
        internal static bool IsSection(View v)
        {
            if (v == null || v.IsTemplate || !(v is ViewSection)) return false;
            return v.ViewType == ViewType.Section || v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Detail;
        }

        /// <summary>
        /// Returns the outer diameter converted from feet to millimetres, or 0 when the parameter
        /// is missing or reading it throws.
        /// </summary>
        internal static double DiaMm(Element e)
        {
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                return p != null ? p.AsDouble() / MM : 0;
            }
            catch { return 0; }
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The license check gates the whole command; when it fails, the command cancels before
            // touching the document.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            Document doc = uidoc.Document;
            View active = doc.ActiveView;
            bool activeIsPlan = IsPlan(active);
            bool activeIsSection = IsSection(active);

            // pipes chosen in the active view, if any
            List<ElementId> selPipes = new List<ElementId>();
            try
            {
                // Only Pipe elements from the current selection are kept; if reading the selection
                // throws, the list stays empty and the command falls back to the view or set
                // logic.
                foreach (ElementId eid in uidoc.Selection.GetElementIds())
                {
                    Element se = doc.GetElement(eid);
                    if (se is Pipe) selPipes.Add(eid);
                }
            }
            catch { }

            List<string> sheetSets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>().Select(v => v.Name).OrderBy(x => x).ToList();
            // Dimension types whose StyleType cannot be read are left out. Names are de-duplicated
            // and sorted case-insensitively for the form.
            List<string> typeNames = new FilteredElementCollector(doc).OfClass(typeof(DimensionType))
                .Cast<DimensionType>().Where(t => { try { return t.StyleType == DimensionStyleType.Linear; } catch { return false; } })
                .Select(t => t.Name).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            Dictionary<string, int> diaCounts = new Dictionary<string, int>();
            foreach (Pipe p in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                try
                {
                    // Pipes without a curve location are skipped, and any pipe whose data throws
                    // is silently ignored.
                    LocationCurve lc = p.Location as LocationCurve; if (lc == null) continue;
                    XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                    double rp = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    // A pipe counts as a riser when its horizontal projection is at most 5 mm. For
                    // example, from (0,0,0) to (0.01,0,3) ft gives rp = 0.01 ft = 3.048 mm, so it
                    // is counted.
                    if (rp > 5.0 * MM) continue;                               // only risers count
                    // The key is the rounded diameter in invariant text, so 110.2 mm and 109.6 mm
                    // both count under "110".
                    string d = Math.Round(DiaMm(p)).ToString(CultureInfo.InvariantCulture);
                    diaCounts[d] = diaCounts.TryGetValue(d, out int c) ? c + 1 : 1;
                }
                catch { }
            }

            AutoDimSettings st = AutoDimSettings.Load();
            using (AutoDimForm frm = new AutoDimForm(st, sheetSets, typeNames, diaCounts, active, activeIsPlan || activeIsSection, selPipes.Count))
            {
                // Cancelling the form returns before anything is saved, so the stored settings
                // stay unchanged.
                if (frm.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                st = frm.Result;
            }
            // Settings are persisted before any model change, so they are kept even if the
            // dimensions are later rolled back.
            st.Save();

            // --- build the list of views ---
            List<View> views = new List<View>();
            Dictionary<string, int> skipped = new Dictionary<string, int>();
            string scope;
            // A pipe selection forces the active view, even when a sheet set was chosen in the
            // form.
            if (selPipes.Count > 0 || !st.UseSet)
            {
                if (!(activeIsPlan || activeIsSection))
                {
                    TaskDialog.Show(Title, "Open a PLAN, CALLOUT or SECTION view first, or choose a sheet set.\nActive view: " + active.Name);
                    return Result.Cancelled;
                }
                views.Add(active);
                scope = selPipes.Count <= 0 ? "active view" : selPipes.Count + " selected pipe(s) in the active view";
            }
            else
            {
                // The set is matched by exact, case-sensitive name, and the first match wins.
                ViewSheetSet set = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                    .Cast<ViewSheetSet>().FirstOrDefault(v => v.Name == st.SetName);
                if (set == null) { TaskDialog.Show(Title, "Sheet set '" + st.SetName + "' not found."); return Result.Cancelled; }
                // Element ids already handled, so a view placed on several sheets, or listed both
                // directly and on a sheet, is processed once.
                HashSet<long> seen = new HashSet<long>();
                foreach (View sv in set.Views)
                {
                    // expand sheets into their placed views
                    List<View> placed = new List<View>();
                    ViewSheet sh = sv as ViewSheet;
                    if (sh != null)
                    {
                        foreach (ElementId vid in sh.GetAllPlacedViews())
                        {
                            View pv = doc.GetElement(vid) as View;
                            if (pv != null) placed.Add(pv);
                        }
                    }
                    else placed.Add(sv);
                    foreach (View pv in placed)
                    {
                        // De-duplication happens before the type test, so each unsupported view is
                        // tallied only once.
                        if (!seen.Add(Id(pv.Id))) continue;
                        if (IsPlan(pv) || IsSection(pv)) views.Add(pv);
                        else
                        {
                            // Skipped views are tallied by view type name and end up in the scope
                            // text as, for example, "ThreeD x1".
                            string k = pv.ViewType.ToString();
                            skipped[k] = skipped.TryGetValue(k, out int c) ? c + 1 : 1;
                        }
                    }
                }
                if (views.Count == 0) { TaskDialog.Show(Title, "The sheet set '" + st.SetName + "' has no plan or section views."); return Result.Cancelled; }
                scope = "sheet set '" + st.SetName + "': " + views.Count + " view(s)" + (skipped.Count > 0
                    ? ", skipped " + string.Join(", ", skipped.Select(kv => kv.Key + " x" + kv.Value)) : "");
            }

            Say("OBNEVAN AUTO DIM - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("Scope: " + scope);
            Say("Group gap " + st.GapMm + " mm   max distance to a face " + st.MaxDistMm
                + " mm   structural margin " + st.StrMarginMm + " mm   angle tol " + st.AngTol + " deg   slanted up to " + st.SkewTol
                + " deg   risers (plans): " + (st.Risers.Count > 0 ? string.Join(", ", st.Risers) + " mm" : "none")
                + "   dimension type: " + (string.IsNullOrEmpty(st.DimType) ? "(default)" : st.DimType));
            Say("");

            // The engine gets the shared report list and the selected pipe ids, which limit its
            // work when present.
            AutoDimEngine engine = new AutoDimEngine(doc, uidoc, st, report, selPipes);

            // All view runs sit in one group, so the whole batch can be kept or undone as a single
            // step.
            using (TransactionGroup tg = new TransactionGroup(doc, Title))
            {
                tg.Start();
                try
                {
                    foreach (View v in views)
                    {
                        // Shift is polled before each view, and the engine can also set Stopped
                        // itself during RunView.
                        if (Shift()) { engine.Stopped = true; break; }
                        engine.RunView(v);
                        if (engine.Stopped) break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception undoes every view done so far, but the report is still written
                    // with the STOPPED line.
                    tg.RollBack();
                    Say("STOPPED: " + ex.Message);
                    string rp2 = WriteReport(null);
                    TaskDialog.Show(Title, "Stopped: " + ex.Message + (rp2.Length > 0 ? "\n\nReport: " + rp2 : ""));
                    return Result.Failed;
                }
                Say(""); Say("TOTAL: views done " + engine.ViewsDone + " of " + views.Count + "   dimensions " + engine.DimsMade
                    + "   on drawing lines " + engine.OnLines + "   old ones replaced " + engine.OldRemoved
                    + "   failed chains " + engine.Failed + (engine.Stopped ? "   (STOPPED with SHIFT)" : ""));

                // With nothing created and nothing removed, the group is rolled back and the user
                // is told why.
                if (engine.DimsMade == 0 && engine.OldRemoved == 0)
                {
                    tg.RollBack();
                    string rp = WriteReport(null);
                    TaskDialog.Show(Title, "No dimension was made.\n\nCheck that the pipes show in the view and that a pipe of each group has a tag." + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                    return Result.Cancelled;
                }

                // Refreshing while the group is still open lets the user see the new dimensions
                // before choosing Save or Cancel.
                try { uidoc.RefreshActiveView(); } catch { }
                // The report is written before the dialog so its link can open it. If this write
                // fails, rpt is "", the link is hidden, and the final write creates a new
                // timestamped file.
                string rpt = WriteReport(null);
                bool save = AskSave(engine, views.Count, rpt, scope);
                if (save) tg.Assimilate(); else tg.RollBack();

                Say(""); Say(save ? ("RESULT: SAVED - " + engine.DimsMade + " dimension(s)") : "RESULT: CANCELLED - nothing was changed");
                // Rewrites the same file so it ends with the RESULT line.
                WriteReport(rpt);
                return save ? Result.Succeeded : Result.Cancelled;
            }
        }

        /// <summary>
        /// Loops until a decision is made. Save returns true, while Cancel or closing the dialog
        /// returns false. The report link opens Notepad, ignoring any failure, and then shows the
        /// dialog again.
        /// </summary>
        bool AskSave(AutoDimEngine e, int nViews, string rpt, string scope)
        {
            while (true)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Scope: " + scope);
                sb.AppendLine("Views done: " + e.ViewsDone + " of " + nViews);
                sb.AppendLine("Dimensions: " + e.DimsMade + (e.OldRemoved > 0 ? "   (" + e.OldRemoved + " old AUTO DIM ones replaced)" : ""));
                if (e.OnLines > 0) sb.AppendLine("! On drawing lines (will not follow if the pipes move): " + e.OnLines + " (report)");
                if (e.Failed > 0) sb.AppendLine("! Chains that could not be made: " + e.Failed + " (report)");
                if (e.Stopped) sb.AppendLine("Stopped with SHIFT - only the views listed in the report are done.");
                TaskDialog td = new TaskDialog(Title);
                td.MainInstruction = "Pipe dimensions placed - keep them?";
                td.MainContent = sb.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the dimensions in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;
                TaskDialogResult tdr = td.Show();
                if (tdr != TaskDialogResult.CommandLink3)
                    return tdr == TaskDialogResult.CommandLink1;
                try { System.Diagnostics.Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
                // show the dialog again so the report can be reviewed before deciding
            }
        }

        /// <summary>
        /// An empty or null path creates a new file named by the current time under the user's
        /// AppData VelreRel\AutoDim folder. The file is UTF-8 with a byte order mark. Returns the
        /// path written, or "" if anything fails.
        /// </summary>
        string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "AutoDim");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "AutoDim_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                File.WriteAllText(path, string.Join(Environment.NewLine, report), new System.Text.UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }
    }
}
