/*
 * Tags sloped drainage pipes in Revit plan and section views with a slope tag family, choosing an
 * above or below type and a right or left arrow type for each pipe. ExecuteLicensed gathers tag
 * families and pipes, shows the settings form and picks the target views. RunAll then walks each
 * view, and Run filters every pipe, creates its tag and slides it along the pipe to the spot with
 * the fewest clashes. Clash geometry is flattened into the view's 2D frame (UV) through the view
 * fields set per view, and the obstacle boxes and leader segments are rebuilt per view and grow as
 * tags are placed. All edits happen in one transaction inside a transaction group, so the final
 * Save assimilates the group and Cancel rolls it back, while a text report is written throughout.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VelreRel
{
    // Automatic pipe slope tags.
    //
    // Places one of FOUR directional types of a pipe tag family per pipe:
    // above/below × arrow right/left.  The arrow direction is worked out from where the
    // tag's text sits relative to the pipe and which end of the pipe is lower; an optional
    // "Flip" option reverses the rule for the whole run.
    //
    // Per pipe, in the target view (plan or section):
    //   system is not one of the ticked drainage systems -> skipped
    //   vertical drop >= horizontal run -> skipped (riser)
    //   slope < min -> skipped
    //   slope > max -> skipped
    //   length < min -> skipped
    //   already tagged (a tag of the chosen family or any family named "slope") -> left alone
    //               (or its type corrected: "fix existing tags")
    //   else        -> tagged, then moved to where it clashes with the FEWEST already-placed
    //                  things (other tags and their leaders, text notes, spot dimensions).
    //                  It tries the text ABOVE and BELOW the pipe at several positions along
    //                  the pipe.  If no free spot exists it lands on the best one anyway and
    //                  is reported; later pipes dodge it.
    //                  Clearance is in PAPER mm (scales with the view).
    //
    //   - the tag is created without Revit's own leader.
    //   - cancel = one TransactionGroup rollback (all views at once)
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SlopeTagCommand : IExternalCommand
    {
        private const string Title = "OBNEVAN Pipe Slope Tag";
        /// <summary>
        /// Millimetres per foot; Revit lengths are in feet, so mm values are divided by this (e.g.
        /// 500 mm / 304.8 = 1.64 ft).
        /// </summary>
        private const double MM = 304.8;

        // candidate text positions along the pipe, nearest the middle first
        private static readonly double[] Positions = Enumerable.Range(0, 37)
            .Select(i => Math.Round(0.05 + 0.025 * i, 3))
            .OrderBy(t => Math.Abs(t - 0.5))
            .ThenBy(t => t)
            .ToArray();

        /// <summary>
        /// The fields below are per-run state: view, vo/vr/vu and clear are set by RunAll and Run
        /// for each view, and every geometry helper reads them, so they must be set before UV, Rect
        /// or ArrowRight are called.
        /// </summary>
        private Document doc;
        private string setName = "";
        private View view;
        private XYZ vo, vr, vu;                 // view origin / right / up
        private double clear;                   // clearance in feet
        private bool flip;
        /// <summary>
        /// Chosen family types by key AR, AL, BR, BL (above/below × right/left), filled by
        /// ReadTypes; ExecuteLicensed requires AR and AL before running.
        /// </summary>
        private readonly Dictionary<string, FamilySymbol> types = new Dictionary<string, FamilySymbol>();
        /// <summary>
        /// Holds every type of the chosen family that has RIGHT or LEFT in its name, which
        /// CollectObstacles uses to recognise existing slope tags.
        /// </summary>
        private readonly Dictionary<long, bool[]> typeInfo = new Dictionary<long, bool[]>();  // typeId -> [isAbove, isRight]
        /// <summary>
        /// Obstacle rectangles as [minU, minV, maxU, maxV] in view coordinates (feet); rectOwner
        /// holds the element id at the same index, so the two lists must stay the same length.
        /// </summary>
        private readonly List<double[]> rects = new List<double[]>();
        private readonly List<long> rectOwner = new List<long>();
        /// <summary>
        /// Leader segments as [u0, v0, u1, v1], paired index for index with segOwner.
        /// </summary>
        private readonly List<double[]> segs = new List<double[]>();
        private readonly List<long> segOwner = new List<long>();
        /// <summary>
        /// Pipe id -&gt; slope tags already on it in the current view; a pipe found here is never
        /// tagged again.
        /// </summary>
        private readonly Dictionary<long, List<IndependentTag>> done = new Dictionary<long, List<IndependentTag>>();
        /// <summary>
        /// WriteReport rewrites this whole list to the file each time it runs.
        /// </summary>
        private readonly List<string> report = new List<string>();

        /// <summary>
        /// Counters for the closing dialog and the report; Forced counts tags that were placed
        /// although every spot clashed.
        /// </summary>
        private class Summary
        {
            public int Placed, Above, Below, Forced, Errors, Already, Fixed;
            public int Flat, Steep, Risers, Short, OtherSystem, Views;
            public List<string> ViewsSkipped = new List<string>();
        }

        /// <summary>
        /// A null line is stored as an empty one.
        /// </summary>
        private void Say(string s) => report.Add(s ?? "");
        private static string F2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        private static long Id(ElementId id) => HidePipesCommand.Id(id);

        private static string Key(bool above, bool right) => (above ? "A" : "B") + (right ? "R" : "L");
        private static string Label(bool above, bool right) => (above ? "above" : "below") + ", arrow " + (right ? "R" : "L");

        /// <summary>
        /// Returns the exact type, or for a missing below type the above type with the same arrow;
        /// null only if that is missing too, which the AR/AL check in ExecuteLicensed rules out.
        /// </summary>
        private FamilySymbol SymFor(bool above, bool right)
        {
            FamilySymbol s;
            if (types.TryGetValue(Key(above, right), out s)) return s;
            if (types.TryGetValue(Key(true, right), out s)) return s;   // folding to this side only
            return null;
        }

        /// <summary>
        /// Family name -&gt; family for pipe tag and multi-category tag families with at least one
        /// type named with RIGHT or LEFT. Names compare case-insensitively, the first family seen
        /// under a name is kept, and a category that throws is skipped.
        /// </summary>
        private static Dictionary<string, Family> TagFamilies(Document d)
        {
            var fams = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in new[] { BuiltInCategory.OST_PipeTags, BuiltInCategory.OST_MultiCategoryTags })
            {
                try
                {
                    foreach (FamilySymbol t in new FilteredElementCollector(d).OfClass(typeof(FamilySymbol))
                        .OfCategory(cat).Cast<FamilySymbol>())
                    {
                        string n = t.Name.ToUpperInvariant();
                        if ((n.Contains("RIGHT") || n.Contains("LEFT")) && t.Family != null && !fams.ContainsKey(t.Family.Name))
                            fams[t.Family.Name] = t.Family;
                    }
                }
                catch { }
            }
            return fams;
        }

        /// <summary>
        /// Sorted, comma-joined type names shown in the form; empty on any failure.
        /// </summary>
        private static string TypeList(Document d, Family f)
        {
            try
            {
                return string.Join(",  ", f.GetFamilySymbolIds().Select(i => d.GetElement(i).Name).OrderBy(x => x));
            }
            catch { return ""; }
        }

        // map type ids to (above, right); four preferred, else fold the missing sides in
        private void ReadTypes(Family f)
        {
            // Types without RIGHT or LEFT are ignored. When two types fall on the same key, one
            // naming ABOVE or BELOW (score 2) beats a plain one (score 1), and on equal scores the
            // first is kept; e.g. 'Arrow Right' and 'Above Right' both map to AR, and 'Above
            // Right' wins.
            var score = new Dictionary<string, int>();   // per key: 2 = exact above/below, 1 = above/arrow folded
            foreach (ElementId id in f.GetFamilySymbolIds())
            {
                FamilySymbol t = doc.GetElement(id) as FamilySymbol;
                if (t == null) continue;
                string nm = t.Name.ToUpperInvariant();
                bool right = nm.Contains("RIGHT"), left = nm.Contains("LEFT");
                if (!right && !left) continue;
                // no ABOVE/BELOW in the name means the family has no such distinction - treat as ABOVE
                bool above = !nm.Contains("BELOW");
                // Every qualifying type is recorded here, even one that loses its key below.
                typeInfo[Id(t.Id)] = new[] { above, right };
                int sc = (nm.Contains("ABOVE") || nm.Contains("BELOW")) ? 2 : 1;
                string key = Key(above, right);
                int best;
                if (!score.TryGetValue(key, out best) || sc > best) { types[key] = t; score[key] = sc; }
            }
        }

        /// <summary>
        /// A tag whose type is not in typeInfo counts as above.
        /// </summary>
        private bool IsAbove(IndependentTag t)
        {
            bool[] info;
            return !typeInfo.TryGetValue(Id(t.GetTypeId()), out info) || info[0];
        }

        ///////////////////////////////////////////////////////////////////

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Runs the command only after the license check passes; otherwise it ends as
            // cancelled.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            doc = uidoc.Document;
            View av = doc.ActiveView;
            // Decides whether the active view alone can be used when no publish set is chosen.
            bool taggable = IsTaggable(av);

            var fams = TagFamilies(doc);
            if (fams.Count == 0)
            {
                TaskDialog.Show(Title, "No pipe tag family with right / left types is loaded in this project.\n\n"
                    + "Load the slope tag family (label = Slope, arrow, Rotate with component, "
                    + "types Above Right / Above Left / Below Right / Below Left), then run again.");
                return Result.Cancelled;
            }

            // Selected pipes limit tagging to them only in an active-view run; a publish-set run
            // clears this list further down.
            List<Pipe> picked = new List<Pipe>();
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                    if (doc.GetElement(id) is Pipe) picked.Add(doc.GetElement(id) as Pipe);
            }
            catch { }

            // Counts each abbreviation token over the selected pipes, or over every pipe in the
            // model when none are selected, for the system choice in the form. E.g. abbreviations
            // 'SV' and 'SV-1' give SV=2 and 1=1.
            var prefixes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Pipe p in picked.Count > 0 ? picked : new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
                foreach (string tk in Tokens(Abbr(p)))
                    prefixes[tk] = prefixes.TryGetValue(tk, out int c) ? c + 1 : 1;

            var sets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .Select(v => v.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            SlopeTagSettings settings = SlopeTagSettings.Load();
            var typeNames = fams.ToDictionary(k => k.Key, k => TypeList(doc, k.Value));
            using (var dlg = new SlopeTagForm(settings, typeNames, prefixes, sets, av, taggable, picked.Count))
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                settings = dlg.Result;
            }
            // Settings are stored as soon as the form is confirmed, before the checks below that
            // may still cancel.
            settings.Save();

            List<string> skippedViews = new List<string>();
            List<View> views;
            if (string.IsNullOrEmpty(settings.Set))
            {
                // Without a set, the active view must be a non-template plan or section.
                if (!taggable) { TaskDialog.Show(Title, "Open a PLAN or SECTION view, or pick a publish set.\nActive view: " + av.Name); return Result.Cancelled; }
                views = new List<View> { av };
            }
            else
            {
                views = SetViews(doc, settings.Set, skippedViews);
                if (views.Count == 0)
                {
                    TaskDialog.Show(Title, "The publish set \"" + settings.Set + "\" has no plan or section views."
                        + (skippedViews.Count > 0 ? "\n\nSkipped: " + string.Join(", ", skippedViews.Take(10)) : ""));
                    return Result.Cancelled;
                }
                // Each view then collects its own pipes in RunAll.
                picked.Clear();
            }

            Family family;
            if (!fams.TryGetValue(settings.TagFamily, out family))
            { TaskDialog.Show(Title, "Pick the slope tag family."); return Result.Cancelled; }
            // Must run before RunAll: CollectObstacles and IsAbove read typeInfo, and Run reads
            // types.
            ReadTypes(family);
            if (!types.ContainsKey("AR") || !types.ContainsKey("AL"))
            { TaskDialog.Show(Title, "The family " + family.Name + " needs at least an Above Right and an Above Left type (or Arrow Right / Arrow Left)."); return Result.Cancelled; }
            if (settings.Systems.Count == 0)
            { TaskDialog.Show(Title, "Tick at least one drainage system."); return Result.Cancelled; }

            flip = settings.Flip;
            Summary S = new Summary();

            // The group lets the committed transaction be kept or undone after the user has seen
            // the result dialog.
            using (TransactionGroup tg = new TransactionGroup(doc, Title))
            {
                tg.Start();
                using (Transaction t = new Transaction(doc, Title))
                {
                    try
                    {
                        t.Start();
                        S.ViewsSkipped.AddRange(skippedViews);
                        RunAll(settings, views, picked, S);
                        // With nothing placed or corrected, both are rolled back and the report is
                        // still written.
                        if (S.Placed == 0 && S.Fixed == 0)
                        {
                            t.RollBack(); tg.RollBack();
                            string rp = WriteReport();
                            TaskDialog.Show(Title, "Nothing to tag.\n\n" + Counts(S) + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                            return Result.Cancelled;
                        }
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        // RollBack only if still open, never Commit then
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                        // The group is rolled back as well, so nothing from a stopped run remains.
                        tg.RollBack();
                        Say("STOPPED: " + ex.Message);
                        string rp = WriteReport();
                        TaskDialog.Show(Title, "Stopped: " + ex.Message + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                        return Result.Failed;
                    }
                }
                // Refreshes so the placed tags show while the user decides.
                try { uidoc.RefreshActiveView(); } catch { }

                string path = WriteReport();
                bool save = AskSave(S, path);
                // Assimilate merges the group into one undo step.
                if (save) tg.Assimilate(); else tg.RollBack();

                Say(""); Say(save ? "RESULT: SAVED - " + S.Placed + " tag(s), " + S.Fixed + " existing tag(s) corrected"
                                  : "RESULT: CANCELLED - nothing was changed");
                // Rewrites the same report file with the result line added.
                WriteReport(path);
                return save ? Result.Succeeded : Result.Cancelled;
            }
        }

        /// <summary>
        /// One-line summary of the skip counters, shared by the dialogs and the report.
        /// </summary>
        private static string Counts(Summary s)
        {
            return "Skipped: flatter than min " + s.Flat + ",  steeper than max " + s.Steep + ",  risers " + s.Risers
                 + ",  too short " + s.Short + ",  other systems " + s.OtherSystem;
        }

        // -------- save / cancel --------

        private bool AskSave(Summary s, string rpt)
        {
            // Loops so that opening the report returns to the same dialog. Only Save returns true;
            // Cancel or closing the dialog makes the caller roll everything back.
            TaskDialogResult res;
            while (true)
            {
                var sb = new StringBuilder();
                // view holds the last view processed, which is the active view when no set is
                // used.
                sb.AppendLine(string.IsNullOrEmpty(setName) ? "View: " + view.Name
                    : "Publish set: " + setName + "   (" + s.Views + " view(s)"
                      + (s.ViewsSkipped.Count > 0 ? ", " + s.ViewsSkipped.Count + " skipped - not plan / section" : "") + ")");
                sb.AppendLine("Slope tags placed: " + s.Placed + "   (text above " + s.Above + ", below " + s.Below + ")");
                if (s.Forced > 0) sb.AppendLine("! No free spot - placed on top of other annotation: " + s.Forced + " - check them (report)");
                if (s.Errors > 0) sb.AppendLine("! Could not be tagged: " + s.Errors + " - see the report");
                sb.AppendLine("Already tagged: " + s.Already + "   (corrected: " + s.Fixed + ")");
                sb.AppendLine(Counts(s));
                if (flip) sb.AppendLine("Arrows reversed (option in the dialog).");

                TaskDialog td = new TaskDialog(Title);
                td.MainInstruction = "Slope tags placed - keep them?";
                td.MainContent = sb.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the tags in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;
                res = td.Show();
                if (res != TaskDialogResult.CommandLink3) break;
                try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
            }
            return res == TaskDialogResult.CommandLink1;
        }

        /// <summary>
        /// Without a path, a new timestamped file is made under the user's application data folder;
        /// with a path, that file is overwritten. Returns the path, or an empty string if writing
        /// failed.
        /// </summary>
        private string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "SlopeTag");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "SlopeTag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // Written as UTF-8 with a byte order mark.
                File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        // -------- the run --------

        private void RunAll(SlopeTagSettings s, List<View> views, List<Pipe> picked, Summary S)
        {
            setName = s.Set ?? "";
            Say("OBNEVAN Pipe Slope Tag - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say(string.IsNullOrEmpty(setName) ? "Active view" : "Publish set: " + setName + "   (" + views.Count + " view(s))");
            Say("Tag family: " + s.TagFamily + "   types: "
                + string.Join(", ", types.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value.Name))
                + (flip ? "   ARROWS REVERSED" : ""));
            Say("Systems: " + string.Join(", ", s.Systems) + "   slope " + F2(s.MinSlope) + " .. " + F2(s.MaxSlope)
                + " %   shortest " + s.MinLenMm + " mm   clearance " + s.ClearMm + " mm (paper)");
            foreach (string sv in S.ViewsSkipped) Say("skipped view (not plan / section): " + sv);

            // Types must be active before IndependentTag.Create can use them, and the regenerate
            // makes the activation take effect.
            foreach (FamilySymbol fs in types.Values)
                if (!fs.IsActive) fs.Activate();
            doc.Regenerate();

            foreach (View v in views)
            {
                // Sets the shared view field that Run and all geometry helpers read.
                view = v;
                // A selection applies to every listed view, which after ExecuteLicensed is only
                // the active view.
                List<Pipe> pipes = picked.Count > 0 ? picked
                    : new FilteredElementCollector(doc, v.Id).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
                Say("");
                Say("=== View: " + v.Name + "   1:" + v.Scale + "   " + pipes.Count + " pipe(s)" + (picked.Count > 0 ? " (selected)" : ""));
                // The difference from this count gives this view's total.
                int before = S.Placed + S.Fixed;
                Run(s, pipes, S);
                S.Views++;
                Say("--- " + (S.Placed + S.Fixed - before) + " tag(s) placed / corrected in this view");
            }
            Say("");
            Say("TOTAL  views " + S.Views + "   placed " + S.Placed + " (text above " + S.Above + ", below " + S.Below
                + ")   on top of other annotation " + S.Forced + "   errors " + S.Errors);
            Say("Already tagged " + S.Already + "   corrected " + S.Fixed);
            Say(Counts(S));
        }

        private void Run(SlopeTagSettings s, List<Pipe> pipes, Summary S)
        {
            // Projection frame for UV; all boxes and segments in this view are measured in it.
            vo = view.Origin;
            vr = view.RightDirection;
            vu = view.UpDirection;
            // Converts paper clearance to model feet: e.g. 2 mm at 1:50 gives 2 / 304.8 * 50 =
            // 0.33 ft (100 mm in the model). Math.Max keeps a scale of 0 or less from zeroing it.
            clear = s.ClearMm / MM * Math.Max(1, view.Scale);
            double minLen = s.MinLenMm / MM;
            var systems = new HashSet<string>(s.Systems, StringComparer.OrdinalIgnoreCase);
            // Obstacles and existing tags are per view, so they are cleared and collected again.
            rects.Clear(); rectOwner.Clear();
            segs.Clear(); segOwner.Clear();
            done.Clear();
            CollectObstacles();

            foreach (Pipe pipe in pipes)
            {
                long pid = Id(pipe.Id);
                LocationCurve lc = pipe.Location as LocationCurve;
                // Pipes without a location curve are passed over silently, with no counter.
                if (lc == null || lc.Curve == null) continue;
                string abbr = Abbr(pipe);
                // The pipe passes if any token of its abbreviation is a ticked system; an empty
                // abbreviation has no tokens and counts as another system.
                if (!Tokens(abbr).Any(systems.Contains)) { S.OtherSystem++; continue; }

                Curve cv = lc.Curve;
                XYZ p0 = cv.GetEndPoint(0), p1 = cv.GetEndPoint(1);
                // Horizontal run in plan (XY only) and vertical drop, both in feet. drop >= run
                // means 45 degrees or steeper, and it also catches a zero-length pipe (0 >= 0), so
                // the division below never sees run = 0.
                double run = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
                double drop = Math.Abs(p1.Z - p0.Z);
                if (drop >= run) { S.Risers++; continue; }
                // E.g. a run of 10 ft with a drop of 0.1 ft gives 1.00%.
                double pct = drop / run * 100.0;
                string head = pid + " | " + abbr + " | " + F2(pct) + "%";

                // The 0.005 tolerance keeps slopes that round to the limit at two decimals: 0.996%
                // passes a minimum of 1.00.
                if (pct < s.MinSlope - 0.005)
                {
                    S.Flat++;
                    Say(pid + " | " + abbr + " | " + pct.ToString("0.000", CultureInfo.InvariantCulture) + "% | flatter than min slope - skipped");
                    continue;
                }
                if (pct > s.MaxSlope + 0.005)
                {
                    S.Steep++;
                    Say(pid + " | " + abbr + " | " + pct.ToString("0.000", CultureInfo.InvariantCulture) + "% | steeper than max slope - skipped");
                    continue;
                }
                // Length is the full 3D curve length in feet, compared with the minimum converted
                // from mm; the report shows it in metres.
                if (cv.Length < minLen)
                {
                    S.Short++;
                    Say(head + " | length " + F2(cv.Length * 0.3048) + " m < min - skipped");
                    continue;
                }

                List<IndependentTag> existing;
                // A pipe carrying a slope tag found by CollectObstacles counts as already tagged
                // and never gets a second tag.
                if (done.TryGetValue(pid, out existing))
                {
                    S.Already++;
                    if (!s.FixExisting) continue;
                    foreach (IndependentTag et in existing)
                    {
                        // The arrow side is recomputed from where the existing tag actually sits,
                        // keeping its above/below; tags with a leader or an undecidable position
                        // are left as they are.
                        bool? r = ArrowRight(et, p0, p1);
                        if (!r.HasValue) continue;
                        bool ab = IsAbove(et);
                        FamilySymbol want = SymFor(ab, r.Value);
                        if (want != null && Id(et.GetTypeId()) != Id(want.Id))
                        {
                            et.ChangeTypeId(want.Id);
                            S.Fixed++;
                            Say(head + " | existing tag set to " + Label(ab, r.Value));
                        }
                    }
                    continue;
                }

                IndependentTag tag;
                try
                {
                    // Created with the AR type, without a leader, horizontal, at the pipe's
                    // midpoint; type and position change during the search below.
                    tag = IndependentTag.Create(doc, types["AR"].Id, view.Id, new Reference(pipe), false,
                        TagOrientation.Horizontal, cv.Evaluate(0.5, true));
                }
                catch (Exception ex)
                {
                    S.Errors++;
                    Say(head + " | ERROR: " + ex.Message.Split('\n')[0]);
                    continue;
                }
                // Regenerates so the new tag has a bounding box for ArrowRight.
                doc.Regenerate();

                bool? ar = ArrowRight(tag, p0, p1);
                // If the arrow cannot be read from the tag, it points right when end 1 is lower,
                // reversed by the Flip option.
                bool right = ar.HasValue ? ar.Value : (p1.Z < p0.Z) != flip;
                // The above option is always tried; below is tried only when the family has a real
                // below type for this arrow, not the folded above one.
                var options = new List<KeyValuePair<bool, FamilySymbol>> { new KeyValuePair<bool, FamilySymbol>(true, SymFor(true, right)) };
                if (types.ContainsKey(Key(false, right)))
                    options.Add(new KeyValuePair<bool, FamilySymbol>(false, types[Key(false, right)]));

                // Search: positions nearest the middle come first, and above is tried before below
                // at each. Only strictly fewer clashes replace the best, so ties keep the earlier
                // candidate, and the first clash-free candidate ends both loops. best stays
                // int.MaxValue only if every candidate failed to apply; the defaults (middle,
                // above) are then used.
                int best = int.MaxValue;
                double bestPos = 0.5;
                bool bestAbove = true;
                List<string> bestHits = new List<string>();
                foreach (double pos in Positions)
                {
                    // Normalized evaluation: pos is a fraction of the curve length.
                    XYZ pt = cv.Evaluate(pos, true);
                    foreach (var opt in options)
                    {
                        try
                        {
                            // A candidate whose type change or move throws is skipped.
                            if (Id(tag.GetTypeId()) != Id(opt.Value.Id)) tag.ChangeTypeId(opt.Value.Id);
                            tag.TagHeadPosition = pt;
                        }
                        catch { continue; }
                        // Each trial needs a regeneration for the box to reflect the new type and
                        // spot.
                        doc.Regenerate();
                        double[] box = Rect(tag.get_BoundingBox(view));
                        // A tag with no box in this view is treated as clash-free.
                        List<string> hits = box != null ? ClashIds(box) : new List<string>();
                        if (hits.Count < best) { best = hits.Count; bestPos = pos; bestAbove = opt.Key; bestHits = hits; }
                        if (hits.Count == 0) break;
                    }
                    if (best == 0) break;
                }

                // The tag still sits at the last candidate tried, so the best one is applied
                // again.
                try
                {
                    FamilySymbol fin = SymFor(bestAbove, right);
                    if (Id(tag.GetTypeId()) != Id(fin.Id)) tag.ChangeTypeId(fin.Id);
                    tag.TagHeadPosition = cv.Evaluate(bestPos, true);
                }
                catch { }
                doc.Regenerate();

                double[] placed = Rect(tag.get_BoundingBox(view));
                // The placed tag becomes an obstacle for later pipes in this view; having no
                // leader, it adds no segments.
                if (placed != null) { rects.Add(placed); rectOwner.Add(Id(tag.Id)); }
                S.Placed++;
                if (bestAbove) S.Above++; else S.Below++;

                string where = Label(bestAbove, right) + ", at " + (int)Math.Round(bestPos * 100.0) + "%";
                // Counts as forced only when the best spot still clashed; the report lists up to
                // four of the clashes.
                if (best == 0 || best == int.MaxValue)
                    Say(head + " | placed (" + where + ")");
                else
                {
                    S.Forced++;
                    Say(head + " | placed (" + where + ") - NO free spot, touches: " + string.Join(", ", bestHits.Take(4)) + " - check it");
                }
            }
        }

        private static bool IsTaggable(View v)
        {
            return v != null && !v.IsTemplate && (v is ViewPlan || v is ViewSection);
        }

        /// <summary>
        /// Resolves a publish set by exact name into its taggable views. Sheets are opened up into
        /// the views placed on them, each view is taken once even if it sits on several sheets, and
        /// views that are not plan or section go to skipped. An unknown name gives an empty list.
        /// </summary>
        private static List<View> SetViews(Document d, string name, List<string> skipped)
        {
            var outp = new List<View>();
            var seen = new HashSet<long>();
            ViewSheetSet set = new FilteredElementCollector(d).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .FirstOrDefault(v => v.Name == name);
            if (set == null) return outp;

            Action<View> add = v =>
            {
                if (v == null || !seen.Add(Id(v.Id))) return;
                if (IsTaggable(v)) outp.Add(v);
                else skipped.Add(v.Name);
            };

            foreach (View v in set.Views)
            {
                ViewSheet sheet = v as ViewSheet;
                // A view in the set that is not a sheet is taken as itself.
                if (sheet == null) { add(d.GetElement(v.Id) as View); continue; }
                seen.Add(Id(sheet.Id));
                foreach (ElementId id in sheet.GetAllPlacedViews())
                    add(d.GetElement(id) as View);
            }
            return outp;
        }

        // which way the arrow has to point for the tag as it sits: the text's offset from the pipe line,
        // turned a quarter, against the downhill direction; null when it cannot be told
        private bool? ArrowRight(IndependentTag tag, XYZ s0, XYZ s1)
        {
            // Tags with a leader give null.
            try { if (tag.HasLeader) return null; } catch { }
            double[] box = Rect(tag.get_BoundingBox(view));
            if (box == null) return null;
            double[] head = UV(tag.TagHeadPosition);
            // The box centre relative to the head position gives the text's offset from the pipe
            // line, in view coordinates.
            double cx = (box[0] + box[2]) / 2, cy = (box[1] + box[3]) / 2;
            // Pipe direction in the view; a pipe seen end-on has near-zero length here and gives
            // null.
            double[] dir = UVVec(s1 - s0);
            double len = Math.Sqrt(dir[0] * dir[0] + dir[1] * dir[1]);
            if (len < 1e-9) return null;
            double ux = dir[0] / len, uy = dir[1] / len;
            double dx = cx - head[0], dy = cy - head[1];
            double along = dx * ux + dy * uy;
            // Keeps only the part of the offset across the pipe; text centred on the pipe line
            // gives null.
            double px = dx - along * ux, py = dy - along * uy;
            if (Math.Sqrt(px * px + py * py) < 1e-6) return null;
            // For a below type the offset is negated, so the vector points the way an above type's
            // text would.
            if (!IsAbove(tag)) { px = -px; py = -py; }
            // Quarter turn clockwise; the sign of its dot product with the downhill direction
            // decides the arrow. E.g. a pipe along +U with the text above gives offset (0, 1),
            // which turns to (1, 0); if end 1 is lower and further along +U, down is (+, 0), the
            // product is positive and the arrow is right unless Flip is on.
            double rx = py, ry = -px;
            // Downhill runs from the higher end to the lower; with equal heights it points from
            // end 1 to end 0.
            double[] down = UVVec(s1.Z < s0.Z ? s1 - s0 : s0 - s1);
            return (rx * down[0] + ry * down[1] > 0) != flip;
        }

        // -------- obstacles --------

        private void CollectObstacles()
        {
            // Gathers every annotation in the current view that a new tag should avoid: boxes of
            // independent tags, spatial element tags, text notes and spot dimensions, plus tag
            // leaders. It also fills done with the pipes that already carry a slope tag.
            foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                IndependentTag it = e as IndependentTag;
                SpatialElementTag st = e as SpatialElementTag;
                if (it == null && st == null && !(e is TextNote) && !(e is SpotDimension)) continue;

                long own = Id(e.Id);
                double[] box = Rect(e.get_BoundingBox(view));
                if (box != null) { rects.Add(box); rectOwner.Add(own); }

                if (it != null)
                {
                    // A tag counts as a slope tag if its type is one of the chosen family's arrow
                    // types, or if its family name contains 'slope' in any case.
                    bool slope = typeInfo.ContainsKey(Id(it.GetTypeId()));
                    if (!slope)
                    {
                        FamilySymbol fs = doc.GetElement(it.GetTypeId()) as FamilySymbol;
                        slope = fs != null && fs.FamilyName.IndexOf("slope", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    if (slope)
                    {
                        try
                        {
                            foreach (ElementId tid in it.GetTaggedLocalElementIds())
                            {
                                List<IndependentTag> list;
                                // Keeps one list per tagged element, since a pipe can carry
                                // several slope tags.
                                if (!done.TryGetValue(Id(tid), out list)) done[Id(tid)] = list = new List<IndependentTag>();
                                list.Add(it);
                            }
                        }
                        catch { }
                    }
                    // Leaders of every independent tag are obstacles, slope tag or not.
                    foreach (List<XYZ> chain in Leaders(it)) AddChain(chain, own);
                    continue;
                }

                if (st != null)
                {
                    try
                    {
                        // Spatial tags without a leader contribute only their box.
                        if (!st.HasLeader) continue;
                        var chain = new List<XYZ> { st.TagHeadPosition };
                        if (st.HasElbow) chain.Add(st.LeaderElbow);
                        chain.Add(st.LeaderEnd);
                        AddChain(chain, own);
                    }
                    catch { }
                }
            }
        }

        private void AddChain(List<XYZ> chain, long own)
        {
            // Consecutive points become segments: a chain of n points gives n - 1 segments, and a
            // single point gives none.
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                double[] a = UV(chain[i]), b = UV(chain[i + 1]);
                segs.Add(new[] { a[0], a[1], b[0], b[1] });
                segOwner.Add(own);
            }
        }

        private List<List<XYZ>> Leaders(IndependentTag tag)
        {
            var all = new List<List<XYZ>>();
            try
            {
                // One chain per tagged reference, from the head through the elbow if there is one
                // to the leader end.
                if (!tag.HasLeader) return all;
                XYZ head = tag.TagHeadPosition;
                bool free = tag.LeaderEndCondition == LeaderEndCondition.Free;
                foreach (Reference r in tag.GetTaggedReferences())
                {
                    var chain = new List<XYZ> { head };
                    try { if (tag.HasLeaderElbow(r)) chain.Add(tag.GetLeaderElbow(r)); } catch { }
                    XYZ end = null;
                    if (free) { try { end = tag.GetLeaderEnd(r); } catch { } }
                    // When the end is attached, or a free end cannot be read, it is estimated from
                    // the tagged element.
                    if (end == null) end = AttachedEnd(r, chain[chain.Count - 1]);
                    if (end != null) chain.Add(end);
                    all.Add(chain);
                }
            }
            catch { }
            return all;
        }

        /// <summary>
        /// Estimated leader end: the point on the element's location curve nearest the given point,
        /// else its location point, else the centre of its box in the view; null on failure.
        /// </summary>
        private XYZ AttachedEnd(Reference r, XYZ from)
        {
            try
            {
                Element e = doc.GetElement(r.ElementId);
                if (e == null) return null;
                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null) return lc.Curve.Project(from).XYZPoint;
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null) return lp.Point;
                BoundingBoxXYZ bb = e.get_BoundingBox(view);
                return bb != null ? (bb.Min + bb.Max) / 2 : null;
            }
            catch { return null; }
        }

        private List<string> ClashIds(double[] r)
        {
            // Grows the candidate box by the clearance on every side, and edges that only touch
            // still count as overlap. Each hit is labelled with the owner id and 'box' or
            // 'leader', so one obstacle can count twice.
            double[] g = { r[0] - clear, r[1] - clear, r[2] + clear, r[3] + clear };
            var hits = new List<string>();
            for (int i = 0; i < rects.Count; i++)
            {
                double[] o = rects[i];
                // Overlap unless one rectangle lies wholly left of, right of, below or above the
                // other.
                if (!(g[2] < o[0]) && !(o[2] < g[0]) && !(g[3] < o[1]) && !(o[3] < g[1]))
                    hits.Add(rectOwner[i] + " box");
            }
            for (int i = 0; i < segs.Count; i++)
                if (SegHit(g, segs[i])) hits.Add(segOwner[i] + " leader");
            return hits;
        }

        // segment against rectangle (Liang-Barsky)
        private static bool SegHit(double[] r, double[] s)
        {
            // Clips the segment parameter t to [0, 1] against each of the four sides in turn; the
            // segment hits when the range stays non-empty. E.g. (0,0)-(2,0) against [1,-1,3,1]:
            // the left side raises t0 to 0.5, the right side gives 1.5 and leaves t1 at 1, and the
            // horizontal sides are parallel with the point inside, so it hits.
            double x0 = s[0], y0 = s[1], dx = s[2] - x0, dy = s[3] - y0;
            double t0 = 0, t1 = 1;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { x0 - r[0], r[2] - x0, y0 - r[1], r[3] - y0 };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to this side misses if it lies outside it; otherwise this
                // side sets no limit.
                if (Math.Abs(p[i]) < 1e-12)
                {
                    if (q[i] < 0) return false;
                    continue;
                }
                double t = q[i] / p[i];
                // p < 0 means entering across this side, which raises the start; p > 0 means
                // leaving, which lowers the end.
                if (p[i] < 0)
                {
                    if (t > t1) return false;
                    if (t > t0) t0 = t;
                }
                else
                {
                    if (t < t0) return false;
                    if (t < t1) t1 = t;
                }
            }
            return true;
        }

        private double[] UV(XYZ p)
        {
            // View-plane coordinates in feet: the offset from the view origin dotted with the
            // right and up directions, dropping depth along the view direction.
            XYZ d = p - vo;
            return new[] { d.DotProduct(vr), d.DotProduct(vu) };
        }

        /// <summary>
        /// The same projection for a direction, without subtracting the origin.
        /// </summary>
        private double[] UVVec(XYZ v) => new[] { v.DotProduct(vr), v.DotProduct(vu) };

        private double[] Rect(BoundingBoxXYZ bb)
        {
            // Turns a bounding box into an axis-aligned rectangle in view coordinates: all eight
            // corners are mapped through the box's transform, projected, and their extremes taken.
            // Null when the element has no box in the view.
            if (bb == null) return null;
            Transform tf = bb.Transform;
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        XYZ pt = new XYZ(x, y, z);
                        if (tf != null) pt = tf.OfPoint(pt);
                        double[] uv = UV(pt);
                        minU = Math.Min(minU, uv[0]);
                        minV = Math.Min(minV, uv[1]);
                        maxU = Math.Max(maxU, uv[0]);
                        maxV = Math.Max(maxV, uv[1]);
                    }
            return new[] { minU, minV, maxU, maxV };
        }

        internal static string Abbr(Pipe p)
        {
            try
            {
                // Uses the pipe's system abbreviation parameter, then the abbreviation of its
                // piping system's type; returns empty when neither is found or a lookup throws,
                // e.g. when the pipe has no system.
                Parameter prm = p.get_Parameter(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM);
                if (prm != null && !string.IsNullOrEmpty(prm.AsString())) return prm.AsString();
            }
            catch { }
            try
            {
                PipingSystemType st = p.Document.GetElement(p.MEPSystem.GetTypeId()) as PipingSystemType;
                if (st != null && !string.IsNullOrEmpty(st.Abbreviation)) return st.Abbreviation;
            }
            catch { }
            return "";
        }

        internal static IEnumerable<string> Tokens(string s)
        {
            // Uppercases and splits on every character that is not a letter or digit: 'SV-1, dw'
            // gives SV, 1, DW. Null or empty input gives no tokens, and the tokens are produced
            // lazily.
            var sb = new StringBuilder();
            foreach (char ch in (s ?? "").ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
            }
            if (sb.Length > 0) yield return sb.ToString();
        }
    }
}
