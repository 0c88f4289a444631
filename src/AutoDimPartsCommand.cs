/*
 * Revit command that places dimension chains on piping in plan views and lets the user keep or
 * undo them. It checks the licence, collects any pipes selected in the active view, and fills the
 * settings dialog with sheet sets, linear dimension types and counts of riser diameters. After the
 * dialog, it picks the plan views to run: the active plan, or every plan placed on the chosen
 * sheet set. It runs AutoDimPartsEngine on each view inside one transaction group, then asks
 * whether to keep the result. The engine and this class both add lines to the shared report list,
 * which is written to a text file.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Control = System.Windows.Forms.Control;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AutoDimPartsCommand : IExternalCommand
    {
        private const string Title = "OBNEVAN AUTO DIM PARTS";
        /// <summary>
        /// Revit stores lengths in feet, so this is feet per millimetre; 5 * MM is about 0.0164 ft.
        /// </summary>
        private const double MM = 1.0 / 304.8;
        /// <summary>
        /// The engine gets this same list, so its lines fall between the header and totals written
        /// here; WriteReport joins it with newlines.
        /// </summary>
        private readonly List<string> report = new List<string>();
        private void Say(string s) { report.Add(s ?? ""); }

        /// <summary>
        /// Gives a long key for an element id; used only by the set that drops repeated views.
        /// </summary>
        private static long Id(ElementId id) { return HidePipesCommand.Id(id); }
        /// <summary>
        /// Checked before each view so the user can stop a long run; if reading the keys throws, it
        /// counts as not pressed.
        /// </summary>
        private static bool Shift() { try { return (Control.ModifierKeys & Keys.Shift) == Keys.Shift; } catch { return false; } }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Without a licence the command returns Cancelled before it reads the document.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;
            bool active_is_plan = AutoDimCommand.IsPlan(activeView);

            /* --- pipes selected in the active view (optional) */
            List<ElementId> selPipes = new List<ElementId>();
            // If reading the selection fails, selPipes stays empty and the run falls back to the
            // active view or the sheet set.
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                    if (doc.GetElement(id) is Pipe) selPipes.Add(id);
            }
            catch { }

            /* --- dialog lists */
            List<string> setNames = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>().Select(v => v.Name).OrderBy(x => x).ToList();
            // Only linear dimension types are listed; a type whose StyleType throws is left out,
            // and names that appear twice are merged.
            List<string> dimTypes = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(t => { try { return t.StyleType == DimensionStyleType.Linear; } catch { return false; } })
                .Select(t => t.Name).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            /* riser diameters counted from the whole project, for the Risers box */
            Dictionary<string, int> dias = new Dictionary<string, int>();
            foreach (Pipe pp in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                try
                {
                    LocationCurve lc = pp.Location as LocationCurve; if (lc == null) continue;
                    XYZ p0 = lc.Curve.GetEndPoint(0), p1 = lc.Curve.GetEndPoint(1);
                    // Only the plan (XY) length counts; Z is ignored, so a pipe going straight up
                    // has length 0.
                    double ln = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
                    // A plan length of 5 mm or less counts as a riser; anything longer is skipped.
                    if (ln > 5 * MM) continue;                                         // not vertical -> not a riser
                    // The key is the whole-mm diameter, so a 109.6 mm pipe counts under "110".
                    double d = Math.Round(AutoDimCommand.DiaMm(pp));                    // whole mm, for the list
                    string k = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Counts pipes per diameter; the first one found sets the count to 1.
                    int c; dias[k] = dias.TryGetValue(k, out c) ? c + 1 : 1;
                }
                catch { }
            }

            AutoDimPartsSettings s = AutoDimPartsSettings.Load();
            using (AutoDimPartsForm dlg = new AutoDimPartsForm(s, setNames, dimTypes, dias, activeView, active_is_plan, selPipes.Count))
            {
                if (dlg.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                s = dlg.Result;
            }
            // Settings are saved as soon as the dialog returns OK, even if a later check cancels
            // the run.
            s.Save();

            /* --- views to run (always plans: parts are piping) */
            List<View> plans = new List<View>();
            Dictionary<string, int> skipped = new Dictionary<string, int>();
            string scope;
            // A pipe selection overrides the sheet set choice; either way only the active view is
            // used, and it must be a plan.
            if (selPipes.Count > 0 || !s.UseSet)
            {
                if (!active_is_plan)
                {
                    TaskDialog.Show(Title, "Open a PLAN (part plan) first, or choose a sheet set.\n" +
                        "Sections and callout sections: use AUTO DIM.\nActive view: " + activeView.Name);
                    return Result.Cancelled;
                }
                plans.Add(activeView);
                scope = selPipes.Count > 0 ? selPipes.Count + " selected pipe(s) in the active view" : "active view";
            }
            else
            {
                ViewSheetSet set = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                    .Cast<ViewSheetSet>().FirstOrDefault(v => v.Name == s.SetName);
                if (set == null) { TaskDialog.Show(Title, "Sheet set '" + s.SetName + "' not found."); return Result.Cancelled; }
                // Holds views already handled, so a view found through two sheets, or both
                // directly and through a sheet, runs once.
                HashSet<long> seen = new HashSet<long>();
                foreach (View vv in set.Views)
                {
                    List<View> vs = new List<View>();
                    ViewSheet sh = vv as ViewSheet;
                    if (sh != null)
                    {
                        // A sheet is replaced by the views placed on it; the sheet itself is never
                        // dimensioned.
                        foreach (ElementId vid in sh.GetAllPlacedViews())
                        {
                            View v2 = doc.GetElement(vid) as View;
                            if (v2 != null) vs.Add(v2);
                        }
                    }
                    else vs.Add(vv);
                    foreach (View v in vs)
                    {
                        if (!seen.Add(Id(v.Id))) continue;
                        if (AutoDimCommand.IsPlan(v)) plans.Add(v);
                        else { string vt = v.ViewType.ToString(); int c; skipped[vt] = skipped.TryGetValue(vt, out c) ? c + 1 : 1; }
                    }
                }
                if (plans.Count == 0)
                {
                    TaskDialog.Show(Title, "The sheet set '" + s.SetName + "' has no plan views.");
                    return Result.Cancelled;
                }
                scope = "sheet set '" + s.SetName + "': " + plans.Count + " view(s)" +
                    (skipped.Count > 0 ? ", skipped " + string.Join(", ", skipped.Select(kv => kv.Key + " x" + kv.Value)) : "");
            }

            /* --- run */
            Say("OBNEVAN AUTO DIM PARTS - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("Scope: " + scope);
            Say("Bundle gap " + s.GapMm + " mm   max distance to a face " + s.MaxDistMm + " mm   column margin " +
                s.StrMarginMm + " mm   angle tol " + s.AngTol + " deg   slanted up to " + s.SkewTol +
                " deg   pieces under " + s.MinLenMm + " mm skipped   risers: " +
                (s.Risers.Count > 0 ? string.Join(", ", s.Risers) + " mm" : "none") +
                "   dimension type: " + (string.IsNullOrEmpty(s.DimType) ? "(default)" : s.DimType));
            Say("");

            AutoDimPartsEngine eng = new AutoDimPartsEngine(doc, uidoc, s, report, selPipes);
            // The group holds every transaction the engine makes, so the whole run can be kept or
            // undone in one step.
            using (TransactionGroup tg = new TransactionGroup(doc, Title))
            {
                tg.Start();
                try
                {
                    foreach (View v in plans)
                    {
                        // SHIFT is checked only between views; the engine can also set Stopped
                        // itself partway through.
                        if (Shift()) { eng.Stopped = true; break; }
                        eng.RunView(v);
                        if (eng.Stopped) break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception undoes every view, but the report is still written so the user
                    // can see how far the run got.
                    tg.RollBack();
                    Say("STOPPED: " + ex.Message);
                    string rpt0 = WriteReport();
                    TaskDialog.Show(Title, "Stopped: " + ex.Message + (rpt0.Length > 0 ? "\n\nReport: " + rpt0 : ""));
                    return Result.Failed;
                }

                Say("");
                Say("TOTAL: views done " + eng.ViewsDone + " of " + plans.Count + "   dimensions " + eng.DimsMade +
                    "   on drawing lines " + eng.OnLines + "   old ones replaced " + eng.OldRemoved +
                    "   failed chains " + eng.Failed + (eng.Stopped ? "   (STOPPED with SHIFT)" : ""));

                // If nothing was made or removed, the group is rolled back and no save question is
                // asked.
                if (eng.DimsMade == 0 && eng.OldRemoved == 0)
                {
                    tg.RollBack();
                    string rpt = WriteReport();
                    TaskDialog.Show(Title, "No dimension was made.\n\nCheck that the pipes show in the view and that " +
                        "a pipe of each group has a tag." + (rpt.Length > 0 ? "\n\nReport: " + rpt : ""));
                    return Result.Cancelled;
                }

                try { uidoc.RefreshActiveView(); } catch { }
                string rptPath = WriteReport();
                bool keep = AskSave(eng, plans.Count, rptPath, scope);
                // Assimilate merges the group into a single undo step.
                if (keep) tg.Assimilate(); else tg.RollBack();
                Say(""); Say(keep ? "RESULT: SAVED - " + eng.DimsMade + " dimension(s)" : "RESULT: CANCELLED - nothing was changed");
                WriteReport(rptPath);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }

        private bool AskSave(AutoDimPartsEngine e, int nViews, string rpt, string scope)
        {
            // Loops because "Open the full report" shows the question again instead of answering
            // it.
            while (true)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Scope: " + scope);
                sb.AppendLine("Views done: " + e.ViewsDone + " of " + nViews);
                sb.AppendLine("Dimensions: " + e.DimsMade + (e.OldRemoved > 0 ? "   (" + e.OldRemoved + " old AUTO DIM ones replaced)" : ""));
                if (e.OnLines > 0) sb.AppendLine("! On drawing lines (will not follow if the pipes move): " + e.OnLines + " (report)");
                if (e.Failed > 0) sb.AppendLine("! Chains that could not be made: " + e.Failed + " (report)");
                if (e.Stopped) sb.AppendLine("Stopped with SHIFT - only the views listed in the report are done.");

                TaskDialog dlg = new TaskDialog(Title);
                dlg.MainInstruction = "Pipe dimensions placed - keep them?";
                dlg.MainContent = sb.ToString();
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the dimensions in the model");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                dlg.CommonButtons = TaskDialogCommonButtons.None;
                // Closing the dialog gives a result other than CommandLink1, which counts as
                // Cancel and rolls everything back.
                dlg.AllowCancellation = true;
                TaskDialogResult r = dlg.Show();
                if (r == TaskDialogResult.CommandLink3)
                {
                    // The path is quoted so folder names with spaces still work; if Notepad cannot
                    // start, the question simply shows again.
                    try { System.Diagnostics.Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
                    continue;
                }
                return r == TaskDialogResult.CommandLink1;
            }
        }

        /// <summary>
        /// With no path, creates a new timestamped file under the user's AppData. Returns "" if
        /// anything fails, and callers check Length before offering the report.
        /// </summary>
        private string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "AutoDimParts");
                    System.IO.Directory.CreateDirectory(dir);
                    path = System.IO.Path.Combine(dir, "AutoDimParts_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // Writes UTF-8 with a byte-order mark.
                System.IO.File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }
    }
}
