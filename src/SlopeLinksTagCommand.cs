using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// Tags the pipes of LINKED models straight from the HOST views: the active plan / section
    /// view or every plan / section view of a publish set. Only pipes of the ticked systems
    /// whose slope lies between the minimum and maximum and which are long enough get a tag.
    /// The tag family needs Above / Below and Right / Left types; each tag is tried at a row
    /// of spots along the pipe, above and below, and kept where it touches the least other
    /// annotation. Pipes that already carry a slope tag are counted and, if asked, their
    /// arrow type is corrected.
    /// Everything sits in one transaction group: Save keeps it, Cancel undoes it. A report
    /// file is written either way.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SlopeLinksTagCommand : IExternalCommand
    {
        private const string Title = "OBNEVAN Pipe Slope Links Tag";
        private const double MM = 304.8;           // millimetres per Revit internal foot
        // 37 spots along the pipe (5% .. 95%), the middle first, then outward on both sides
        private static readonly double[] Positions = Enumerable.Range(0, 37)
            .Select(i => Math.Round(0.05 + 0.025 * i, 3)).OrderBy(t => Math.Abs(t - 0.5)).ThenBy(t => t).ToArray();
        // collector of a link's elements visible in a host view - only in newer Revit versions
        private static readonly System.Reflection.ConstructorInfo LinkCollector =
            typeof(FilteredElementCollector).GetConstructor(new Type[] { typeof(Document), typeof(ElementId), typeof(ElementId) });

        // ------------------------------------------------------------------ run
        private Document doc;
        private View view;
        private readonly Dictionary<string, FamilySymbol> types = new Dictionary<string, FamilySymbol>();  // keys AR / AL / BR / BL
        private string setName = "";               // publish set name - empty = active view only

        // which of the family's types is which: type id -> {above, right arrow}
        private readonly Dictionary<long, bool[]> typeInfo = new Dictionary<long, bool[]>();

        private Summary S;
        private double clear;                      // text clearance in view units
        private bool flip;                         // 'Flip display' option

        // annotation in the view (found there or placed by us): boxes and leader segments
        // in view coordinates, with the id of the element they belong to
        private readonly List<double[]> rects = new List<double[]>();
        private readonly List<long> rectOwner = new List<long>();
        private readonly List<double[]> segs = new List<double[]>();
        private readonly List<long> segOwner = new List<long>();
        private readonly List<string> report = new List<string>();
        // pipes that are already tagged: link instance : pipe id -> our tags on it
        private readonly Dictionary<string, List<IndependentTag>> done = new Dictionary<string, List<IndependentTag>>();
        private XYZ vo, vr, vu;                    // view origin and screen axes

        private void Say(string s) { report.Add(s ?? ""); }
        private static string F2(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        private static long Id(ElementId id) { return HidePipesCommand.Id(id); }
        private static string Key(bool above, bool right) { return (above ? "A" : "B") + (right ? "R" : "L"); }  // AR AL BR BL
        private static string Label(bool above, bool right) { return (above ? "above" : "below") + ", arrow " + (right ? "R" : "L"); }
        private static string PipeKey(long link, long pipe) { return link + ":" + pipe; }
        // the type for the wanted position / arrow - falls back on the above one if a type is missing
        private FamilySymbol SymFor(bool above, bool right)
        {
            FamilySymbol s;
            if (types.TryGetValue(Key(above, right), out s)) return s;
            return types.TryGetValue(Key(true, right), out s) ? s : null;
        }

        // the link's type name, or the instance name up to the first ':'
        internal static string LinkName(Document d, RevitLinkInstance li)
        {
            Element lt = d.GetElement(li.GetTypeId());
            // Without a link type, the instance name up to its first ':' is used.
            if (lt == null) return (li.Name ?? "").Split(':')[0].Trim();
            return lt.Name;
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            doc = uidoc.Document;
            View activeView = doc.ActiveView;
            bool taggable = IsTaggable(activeView);

            // ---- linked models in the project, with their pipes ready to be read
            var linksByName = new Dictionary<string, List<RevitLinkInstance>>(StringComparer.OrdinalIgnoreCase);
            var notLoaded = new List<string>();
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                string n = LinkName(doc, li);
                // Unloaded links are listed by name once and never tagged.
                if (li.GetLinkDocument() == null) { if (!notLoaded.Contains(n)) notLoaded.Add(n); }
                else { List<RevitLinkInstance> list; if (!linksByName.TryGetValue(n, out list)) linksByName[n] = list = new List<RevitLinkInstance>(); list.Add(li); }
            }
            if (linksByName.Count == 0)
            {
                TaskDialog.Show(Title, "No loaded Revit link in this project." +
                    (notLoaded.Count > 0 ? "\n\nNot loaded: " + string.Join(", ", notLoaded.Take(10)) : "") +
                    "\n\nFor pipes of this model use Pipe Slope Tag.");
                return Result.Cancelled;
            }

            // ---- which pipe tag families the project has, and what the links are pre-selected to
            Dictionary<string, Family> fams = TagFamilies(doc);
            if (fams.Count == 0)
            {
                TaskDialog.Show(Title, "No pipe tag family with right / left types is loaded in this project.\n\n" +
                    "Load the slope tag family (label = Slope, arrow, Rotate with component, types Above Right / Above Left / Below Right / Below Left), then run again.");
                return Result.Cancelled;
            }
            var selected = new List<string>();                       // the links selected in the project
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    RevitLinkInstance li = doc.GetElement(id) as RevitLinkInstance;
                    // Only loaded links are pre-selected. Errors reading the selection are
                    // ignored.
                    if (li != null) { string n = LinkName(doc, li); if (linksByName.ContainsKey(n) && !selected.Contains(n)) selected.Add(n); }
                }
            }
            catch { }
            // pipes seen in any of the links, with how many times each short system name appears among them
            var linkStats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var sysStats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var countedPipes = new HashSet<string>();
            foreach (KeyValuePair<string, List<RevitLinkInstance>> kv in linksByName)
            {
                // All instances under one name are read through the first one's document.
                Document ld = kv.Value[0].GetLinkDocument();
                int n = 0;
                foreach (Pipe p in new FilteredElementCollector(ld).OfClass(typeof(Pipe)).Cast<Pipe>())
                {
                    n++;
                    // n counts every pipe of the link, duplicates included. The system stats count
                    // each model's pipe once, keyed by file path and id.
                    if (!countedPipes.Add(ld.PathName + "|" + Id(p.Id))) continue;   // the same model linked twice counts once
                    foreach (string t in SlopeTagCommand.Tokens(SlopeTagCommand.Abbr(p)).Distinct())
                    { int c0; sysStats[t] = sysStats.TryGetValue(t, out c0) ? c0 + 1 : 1; }
                }
                linkStats[kv.Key] = n;
            }

            // ---- the publish sets whose views this command can tag
            List<string> setNames = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .Select(v => v.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            // ---- dialog
            SlopeLinksTagSettings s = SlopeLinksTagSettings.Load();
            var typeNames = fams.ToDictionary(k => k.Key, k => TypeList(doc, k.Value));
            using (var dlg = new SlopeLinksTagForm(s, typeNames, sysStats, linkStats, selected, setNames, activeView, taggable))
            {
                if (dlg.ShowDialog() != WinForms.DialogResult.OK) return Result.Cancelled;
                s = dlg.Result;
            }
            // The settings are saved as soon as the dialog closes with OK, even if a check below
            // then stops the run.
            s.Save();

            // ---- the ticked pipes, from every ticked link
            var links = new List<RevitLinkInstance>();
            foreach (var kv in linksByName)
                if (s.Links.Count == 0 || s.Links.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)) links.AddRange(kv.Value);
            if (links.Count == 0) { TaskDialog.Show(Title, "Tick at least one link."); return Result.Cancelled; }

            // ---- the views to tag: publish set or the active view
            var skipped = new List<string>();
            List<View> views;
            if (string.IsNullOrEmpty(s.Set))
            {
                if (!taggable)
                {
                    TaskDialog.Show(Title, "Open a PLAN or SECTION view, or pick a publish set.\nActive view: " + activeView.Name);
                    return Result.Cancelled;
                }
                views = new List<View> { activeView };
            }
            else
            {
                views = SetViews(doc, s.Set, skipped);
                if (views.Count == 0)
                {
                    TaskDialog.Show(Title, "The publish set \"" + s.Set + "\" has no plan or section views." +
                        (skipped.Count > 0 ? "\n\nSkipped: " + string.Join(", ", skipped.Take(10)) : ""));
                    return Result.Cancelled;
                }
            }

            // ---- the tag type
            Family fam;
            if (!fams.TryGetValue(s.TagFamily, out fam)) { TaskDialog.Show(Title, "Pick the slope tag family."); return Result.Cancelled; }
            ReadTypes(fam);
            // Only the above types are required, because SymFor falls back to the above type of
            // the same arrow when a below one is missing.
            if (!types.ContainsKey("AR") || !types.ContainsKey("AL"))
            {
                TaskDialog.Show(Title, "The family " + fam.Name + " needs at least an Above Right and an Above Left type (or Arrow Right / Arrow Left).");
                return Result.Cancelled;
            }
            if (s.Systems.Count == 0) { TaskDialog.Show(Title, "Tick at least one drainage system."); return Result.Cancelled; }
            // Must be set before RunAll, because ArrowRight and the default arrow read it.
            flip = s.Flip;

            using (TransactionGroup tg = new TransactionGroup(doc, Title))
            {
                tg.Start();
                using (Transaction t = new Transaction(doc, Title))
                {
                    try
                    {
                        t.Start();
                        S = new Summary();
                        S.ViewsSkipped.AddRange(skipped);
                        RunAll(s, views, links, notLoaded);
                        // Nothing placed and nothing corrected: both the transaction and the group
                        // are undone, but the report is still written.
                        if (S.Placed == 0 && S.Fixed == 0)
                        {
                            // The transaction has to end before its group can be rolled back.
                            t.RollBack(); tg.RollBack();
                            string rptFile = WriteReport();
                            TaskDialog.Show(Title, "Nothing to tag.\n\n" + Counts(S) +
                                (S.Hidden.Count > 0 ? "\n\nThe link is hidden in: " + string.Join(", ", S.Hidden.Take(8)) : "") +
                                (rptFile.Length > 0 ? "\n\nReport: " + rptFile : ""));
                            return Result.Cancelled;
                        }
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Start itself may have thrown, so the rollback is only done while the
                        // transaction is open.
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                        tg.RollBack();
                        Say("STOPPED: " + ex.Message);
                        string rptFile = WriteReport();
                        TaskDialog.Show(Title, "Stopped: " + ex.Message + (rptFile.Length > 0 ? "\n\nReport: " + rptFile : ""));
                        return Result.Failed;
                    }
                }

                // ---- Save / Cancel - the report goes out as a FILE whatever the choice
                try { uidoc.RefreshActiveView(); } catch { }
                string rpt = WriteReport();
                bool keep = AskSave(S, rpt);
                // Assimilate merges the group into one undo step. RollBack undoes everything done
                // in it.
                if (keep) tg.Assimilate(); else tg.RollBack();
                Say(""); Say(keep ? "RESULT: SAVED - " + S.Placed + " tag(s), " + S.Fixed + " existing tag(s) corrected" : "RESULT: CANCELLED - nothing was changed");
                // The same file is written again, now with the result line at the end.
                WriteReport(rpt);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }

        private static string Counts(Summary s)
        {
            return "Skipped: flatter than min " + s.Flat + ",  steeper than max " + s.Steep + ",  risers " + s.Risers + ",  too short " + s.Short + ",  other systems " + s.OtherSystem;
        }

        private bool AskSave(Summary s, string rpt)
        {
            while (true)
            {
                var why = new StringBuilder();
                // With no publish set, view still holds the active view set by RunAll.
                why.AppendLine(string.IsNullOrEmpty(setName) ? "View: " + view.Name : "Publish set: " + setName + "   (" + s.Views + " view(s)" + (s.ViewsSkipped.Count > 0 ? ", " + s.ViewsSkipped.Count + " skipped - not plan / section" : "") + ")");
                why.AppendLine("Linked pipes tagged: " + s.Placed + "   (text above " + s.Above + ", below " + s.Below + ")");
                if (s.Forced > 0) why.AppendLine("! No free spot - placed on top of other annotation: " + s.Forced + " - check them (report)");
                if (s.Errors > 0) why.AppendLine("! Could not be tagged: " + s.Errors + " - see the report");
                why.AppendLine("Already tagged: " + s.Already + "   (corrected: " + s.Fixed + ")");
                why.AppendLine(Counts(s));
                if (s.Hidden.Count > 0) why.AppendLine("Link hidden in " + s.Hidden.Count + " view(s) - skipped (report).");
                if (s.Approx.Count > 0) why.AppendLine("Older Revit: pipes found by crop box / view range in " + s.Approx.Count + " view(s).");
                if (flip) why.AppendLine("Arrows reversed (option in the dialog).");

                var td = new TaskDialog(Title);
                td.MainInstruction = "Slope tags placed on the linked pipes - keep them?";
                td.MainContent = why.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the tags in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;
                TaskDialogResult res = td.Show();
                // Opening the report does not answer the question, so the dialog is shown again.
                if (res == TaskDialogResult.CommandLink3) { try { System.Diagnostics.Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { } continue; }
                return res == TaskDialogResult.CommandLink1;
            }
        }

        // ---------------------------------------------------------------- report
        private string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "SlopeLinksTag");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "SlopeLinksTag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // UTF-8 with a byte order mark.
                File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        // ---------------------------------------------------------------- tag families
        // pipe tag and multi-category tag families that have a Right or Left type
        private static Dictionary<string, Family> TagFamilies(Document d)
        {
            var outp = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            foreach (BuiltInCategory cat in new[] { BuiltInCategory.OST_PipeTags, BuiltInCategory.OST_MultiCategoryTags })
            {
                try
                {
                    foreach (FamilySymbol sym in new FilteredElementCollector(d).OfClass(typeof(FamilySymbol)).OfCategory(cat).Cast<FamilySymbol>())
                    {
                        string n = sym.Name.ToUpperInvariant();
                        // A family is listed when any of its type names contains RIGHT or LEFT,
                        // ignoring case. The first family seen under a name is kept.
                        if (!n.Contains("RIGHT") && !n.Contains("LEFT")) continue;
                        if (sym.Family != null && !outp.ContainsKey(sym.Family.Name)) outp[sym.Family.Name] = sym.Family;
                    }
                }
                catch { }
            }
            return outp;
        }

        private static string TypeList(Document d, Family f)
        {
            try { return string.Join(",  ", f.GetFamilySymbolIds().Select(i => d.GetElement(i).Name).OrderBy(x => x)); }
            catch { return ""; }
        }

        // ================================================================ work
        // plan + section only
        private static bool IsTaggable(View v)
        {
            return v != null && !v.IsTemplate && (v is ViewPlan || v is ViewSection);
        }

        // the views of a publish set: views listed directly plus the views placed on its sheets,
        // each once; views that cannot be tagged go to 'skipped'
        private static List<View> SetViews(Document d, string name, List<string> skipped)
        {
            var outp = new List<View>();
            var seen = new HashSet<long>();
            // The set is found by an exact, case-sensitive name match.
            ViewSheetSet ss = new FilteredElementCollector(d).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().FirstOrDefault(v => v.Name == name);
            if (ss == null) return outp;
            Action<View> take = (v) =>
            {
                if (v == null || !seen.Add(Id(v.Id))) return;
                if (IsTaggable(v)) outp.Add(v);
                else skipped.Add(v.Name);
            };
            foreach (View it in ss.Views)
            {
                ViewSheet vs = it as ViewSheet;
                if (vs == null) { take(d.GetElement(it.Id) as View); continue; }   // a view listed on its own
                seen.Add(Id(vs.Id));                                                // the sheet itself counts as handled
                foreach (ElementId pid in vs.GetAllPlacedViews()) take(d.GetElement(pid) as View);
            }
            return outp;
        }

        private void ReadTypes(Family f)
        {
            // types with RIGHT / LEFT in the name; a name with ABOVE / BELOW wins over a plain one
            var best = new Dictionary<string, int>();
            foreach (ElementId id in f.GetFamilySymbolIds())
            {
                FamilySymbol sym = doc.GetElement(id) as FamilySymbol;
                if (sym == null) continue;
                string n = sym.Name.ToUpperInvariant();
                bool right = n.Contains("RIGHT");
                bool left = n.Contains("LEFT");
                if (!right && !left) continue;         // not an Above Right / Below Right / Arrow type
                // A type with neither ABOVE nor BELOW in its name counts as an above type.
                bool above = !n.Contains("BELOW");     // no 'below' in the name -> an above type
                typeInfo[Id(sym.Id)] = new bool[] { above, right };
                int rank = n.Contains("ABOVE") || n.Contains("BELOW") ? 2 : 1;   // prefer 'Above Right' over plain 'Right'
                string key = Key(above, right);
                int br;
                // When two types have the same key and rank, the first one found is kept.
                if (!best.TryGetValue(key, out br) || rank > br) { types[key] = sym; best[key] = rank; }
            }
        }

        private bool IsAbove(IndependentTag t)
        {
            bool[] info;
            // A tag whose type is not in the chosen family counts as above.
            return !typeInfo.TryGetValue(Id(t.GetTypeId()), out info) || info[0];
        }

        // which arrow a leaderless tag needs, from the side of the pipe its box sits on;
        // null when it cannot be told
        private Nullable<bool> ArrowRight(IndependentTag tag, XYZ s0, XYZ s1)
        {
            // A tag with a leader can have its box anywhere, so its side says nothing about the
            // arrow. Null is also returned when the box cannot be read.
            try { if (tag.HasLeader) return null; } catch { }
            double[] r = Rect(tag.get_BoundingBox(view));
            if (r == null) return null;
            double[] h = UV(tag.TagHeadPosition);
            double cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
            // screen direction of the pipe
            double[] d = UVVec(s1 - s0);
            double dl = Math.Sqrt(d[0] * d[0] + d[1] * d[1]);
            if (dl < 1e-9) return null;
            double ux = d[0] / dl, uy = d[1] / dl;
            // offset of the box centre from the head, split along and across the pipe
            double vx = cx - h[0], vy = cy - h[1];
            double along = vx * ux + vy * uy;           // projection on the pipe direction
            double px = vx - along * ux, py = vy - along * uy;   // the part across the pipe
            // Below 1e-6 view units across the pipe, the box has no side to read and the caller
            // falls back to the Z-based default.
            if (Math.Sqrt(px * px + py * py) < 1e-6) return null;    // box centred on the head - no side to tell
            // a below tag sits on the other side: flip the across vector so the test is the same for both
            if (!IsAbove(tag)) { px = -px; py = -py; }
            // The across vector turned a quarter turn, (px, py) -> (py, -px). Its dot with the
            // downhill direction tells which way the arrow has to point, whichever side the box
            // sits on.
            double sx = py, sy = -px;
            // The screen direction towards the lower end. With equal Z it points to end 0.
            double[] down = UVVec(s1.Z < s0.Z ? s1 - s0 : s0 - s1);   // screen direction towards the low end
            // True means Right. XOR with flip, so the Flip option turns every answer round, both
            // for new tags and for corrected existing ones.
            return (sx * down[0] + sy * down[1] > 0) != flip;
        }

        // one pass tags every ticked pipe of every link ----------------------
        private void RunAll(SlopeLinksTagSettings s, List<View> views, List<RevitLinkInstance> links, List<string> notLoaded)
        {
            setName = s.Set ?? "";
            Say("OBNEVAN Pipe Slope Links Tag - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say(string.IsNullOrEmpty(setName) ? "Active view" : "Publish set: " + setName + "   (" + views.Count + " view(s))");
            Say("Links: " + string.Join(", ", links.Select(l => LinkName(doc, l)).Distinct()) + (notLoaded.Count > 0 ? "   (not loaded, skipped: " + string.Join(", ", notLoaded) + ")" : ""));
            Say("Tag family: " + s.TagFamily + "   types: " + string.Join(", ", types.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value.Name)) + (flip ? "   ARROWS REVERSED" : ""));
            Say("Systems: " + string.Join(", ", s.Systems) + "   slope " + F2(s.MinSlope) + " .. " + F2(s.MaxSlope) + " %   shortest " + s.MinLenMm + " mm   clearance " + s.ClearMm + " mm (paper)");
            Say("Pipe ids below are LinkName:id - the id inside the linked model.");
            foreach (string n in S.ViewsSkipped) Say("skipped view (not plan / section): " + n);

            // the types have to be ACTIVE before a tag can use them
            foreach (FamilySymbol sym in types.Values) if (!sym.IsActive) sym.Activate();
            doc.Regenerate();

            foreach (View v in views)
            {
                view = v;
                // A view-scoped collector only returns the link instances shown in this view. Ids
                // are compared as longs.
                var shown = new HashSet<long>(new FilteredElementCollector(doc, v.Id).OfClass(typeof(RevitLinkInstance)).ToElementIds().Select(x => Id(x)));
                List<RevitLinkInstance> instances = links.Where(l => shown.Contains(Id(l.Id))).ToList();   // hidden ones skipped
                Say("");
                if (instances.Count == 0) { S.Hidden.Add(v.Name); Say("=== View: " + v.Name + "   - the link is hidden here, skipped"); continue; }
                Say("=== View: " + v.Name + "   1:" + v.Scale);

                vo = v.Origin; vr = v.RightDirection; vu = v.UpDirection;
                // The paper clearance is scaled to model feet. For example, 2 mm at 1:50 gives 2 /
                // 304.8 * 50 = 0.328 ft. Math.Max keeps a scale of 0 or less from shrinking it.
                clear = s.ClearMm / MM * Math.Max(1, v.Scale);

                // this view's obstacles: tags, text and spot dimensions already here,
                // then (as we go) the tags placed by US
                rects.Clear(); rectOwner.Clear(); segs.Clear(); segOwner.Clear(); done.Clear();
                CollectObstacles();                                         // rects + segs + 'done'

                // Totals before this view, so the per-view line below reports only this view's
                // work.
                int vBefore = S.Placed + S.Fixed;
                foreach (RevitLinkInstance li in instances)
                {
                    bool approx;
                    List<Pipe> pipes = LinkedPipes(v, li, out approx);                // only the pipes shown in this view
                    if (approx && !S.Approx.Contains(v.Name)) S.Approx.Add(v.Name);
                    Say("--- Link: " + LinkName(doc, li) + "   " + pipes.Count + " pipe(s)" + (approx ? " (approx.: crop box / view range)" : " shown in the view"));
                    Run(s, li, pipes);
                    S.LinksDone++;
                }
                S.Views++;
                Say("--- " + (S.Placed + S.Fixed - vBefore) + " tag(s) placed / corrected in this view");
            }

            Say(""); Say("TOTAL  views " + S.Views + "   placed " + S.Placed + " (text above " + S.Above + ", below " + S.Below + ")   on top of other annotation " + S.Forced + "   errors " + S.Errors);
            Say("Already tagged " + S.Already + "   corrected " + S.Fixed);
            Say(Counts(S));
            if (S.Hidden.Count > 0) Say("Link hidden in (skipped): " + string.Join(", ", S.Hidden));
        }

        // the pipes of the linked model VISIBLE in this view, through the link collector
        // where the Revit version has it
        private List<Pipe> LinkedPipes(View v, RevitLinkInstance li, out bool approx)
        {
            approx = false;
            // When the version-specific collector exists but its call throws, the crop box / view
            // range estimate below is used instead.
            if (LinkCollector != null)
                try { return ((FilteredElementCollector)LinkCollector.Invoke(new object[] { doc, v.Id, li.Id })).OfClass(typeof(Pipe)).Cast<Pipe>().ToList(); }
                catch { }
            // older Revit: the whole link document, then limited to the view range and crop box
            approx = true;
            var outp = new List<Pipe>();
            Document ld = li.GetLinkDocument(); if (ld == null) return outp;
            Transform tf = li.GetTotalTransform();
            // Without a readable view range, for example in a section, no height limit is applied.
            double zlo = double.MinValue, zhi = double.MaxValue;
            try
            {
                ViewPlan pv = v as ViewPlan;
                PlanViewRange pr = pv != null ? pv.GetViewRange() : null;
                if (pr != null)
                {
                    // The view range spans from the view depth plane to the cut plane. A pipe is
                    // kept when any part of it lies in that band, with 0.01 ft slack.
                    Level depth = doc.GetElement(pr.GetLevelId(PlanViewPlane.ViewDepthPlane)) as Level;
                    Level cut = doc.GetElement(pr.GetLevelId(PlanViewPlane.CutPlane)) as Level;
                    if (depth != null) zlo = depth.Elevation + pr.GetOffset(PlanViewPlane.ViewDepthPlane);
                    if (cut != null) zhi = cut.Elevation + pr.GetOffset(PlanViewPlane.CutPlane);
                }
            }
            catch { }
            // the crop box: its own box and the transform into it
            Transform inv = null; XYZ bmin = null, bmax = null;
            try
            {
                if (v.CropBoxActive)
                {
                    BoundingBoxXYZ bx = v.CropBox;
                    // The inverse puts points into crop-box coordinates, where Min and Max are
                    // axis-aligned and can be compared directly.
                    inv = bx.Transform.Inverse; bmin = bx.Min; bmax = bx.Max;
                }
            }
            catch { inv = null; }
            bool plan = v is ViewPlan;

            foreach (Pipe p in new FilteredElementCollector(ld).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                LocationCurve lc = p.Location as LocationCurve;
                if (lc == null || lc.Curve == null) continue;
                Curve c = lc.Curve.CreateTransformed(tf);
                XYZ a0 = c.GetEndPoint(0), a1 = c.GetEndPoint(1);
                if (plan && (Math.Max(a0.Z, a1.Z) < zlo - 0.01 || Math.Min(a0.Z, a1.Z) > zhi + 0.01)) continue;
                if (inv != null)
                {
                    // the pipe counts when ANY of its ends or its middle is inside the crop box;
                    // the height is only checked outside plan views
                    bool hit = false;
                    foreach (XYZ probe in new[] { a0, a1, c.Evaluate(0.5, true) })
                    {
                        XYZ lb = inv.OfPoint(probe);
                        // 0.01 ft slack on every side, so a pipe ending on the crop edge still
                        // counts.
                        if (lb.X < bmin.X - 0.01 || lb.X > bmax.X + 0.01 || lb.Y < bmin.Y - 0.01 || lb.Y > bmax.Y + 0.01) continue;
                        if (!plan && (lb.Z < bmin.Z - 0.01 || lb.Z > bmax.Z + 0.01)) continue;
                        hit = true; break;
                    }
                    if (!hit) continue;
                }
                outp.Add(p);
            }
            return outp;
        }

        private void Run(SlopeLinksTagSettings s, RevitLinkInstance li, List<Pipe> pipes)
        {
            // Millimetres to Revit feet.
            double minLen = s.MinLenMm / MM;
            var want = new HashSet<string>(s.Systems, StringComparer.OrdinalIgnoreCase);
            Transform tf = li.GetTotalTransform();
            long liId = Id(li.Id);
            string lname = LinkName(doc, li);

            foreach (Pipe p in pipes)
            {
                long pid = Id(p.Id);
                LocationCurve lc = p.Location as LocationCurve;
                if (lc == null || lc.Curve == null) continue;
                string abbr = SlopeTagCommand.Abbr(p);
                // The pipe is kept when any token of its system abbreviation is one of the ticked
                // systems, compared ignoring case.
                if (!SlopeTagCommand.Tokens(abbr).Any(want.Contains)) { S.OtherSystem++; continue; }

                Curve curve = lc.Curve.CreateTransformed(tf);          // link -> host coordinates
                XYZ a0 = curve.GetEndPoint(0), a1 = curve.GetEndPoint(1);
                // Plan run of the pipe, taken after the link transform so a rotated or moved link
                // still gives the host plan length.
                double len = Math.Sqrt((a1.X - a0.X) * (a1.X - a0.X) + (a1.Y - a0.Y) * (a1.Y - a0.Y));
                double hz = Math.Abs(a1.Z - a0.Z);
                // A riser has as much rise as plan run or more. The test also catches a vertical
                // pipe with len 0, which would divide by zero below.
                if (hz >= len) { S.Risers++; continue; }

                // Slope in percent of the plan run. For example, 0.05 ft of rise over 2.5 ft of
                // plan run gives 0.05 / 2.5 * 100 = 2.00 %.
                double slope = hz / len * 100.0;
                string pk = PipeKey(liId, pid);
                string pname = lname + ":" + pid;
                string tag = pname + " | " + abbr + " | " + F2(slope) + "%";
                // The 0.005 % margin keeps pipes that print as the limit itself. With a minimum of
                // 1.00, a slope of 0.996 passes, while 0.994 is skipped.
                if (slope < s.MinSlope - 0.005) { S.Flat++; Say(pname + " | " + abbr + " | " + slope.ToString("0.000", CultureInfo.InvariantCulture) + "% | flatter than min slope - skipped"); continue; }
                if (slope > s.MaxSlope + 0.005) { S.Steep++; Say(pname + " | " + abbr + " | " + slope.ToString("0.000", CultureInfo.InvariantCulture) + "% | steeper than max slope - skipped"); continue; }
                // This uses the 3D curve length, while the slope above uses the plan run. minLen
                // is in feet; 500 mm gives 500 / 304.8 = 1.64 ft.
                if (curve.Length < minLen) { S.Short++; Say(tag + " | length " + F2(curve.Length * 0.3048) + " m < min - skipped"); continue; }                // 1 Revit foot = 0.3048 m

                List<IndependentTag> existing;
                if (done.TryGetValue(pk, out existing))
                {
                    S.Already++;
                    if (s.FixExisting)
                        foreach (IndependentTag et in existing)
                        {
                            // Existing tags get the same box-side arrow test. Tags with a leader,
                            // or tags whose side cannot be told, are left unchanged.
                            Nullable<bool> r2 = ArrowRight(et, a0, a1);
                            if (r2 == null) continue;
                            bool a2 = IsAbove(et);
                            FamilySymbol want2 = SymFor(a2, r2.Value);
                            // The type is only changed when it differs, so Fixed counts real
                            // changes. All of them fall within the one transaction.
                            if (want2 != null && Id(et.GetTypeId()) != Id(want2.Id)) { et.ChangeTypeId(want2.Id); S.Fixed++; Say(tag + " | existing tag set to " + Label(a2, r2.Value)); }
                        }
                    continue;
                }
                // the tag refers to the pipe through the link instance
                Reference pref;
                IndependentTag tg;
                try
                {
                    // The tag refers to the linked pipe through a link reference. A failure here
                    // or in Create counts as an error and skips the pipe.
                    pref = new Reference(p).CreateLinkReference(li);
                    // Every new tag starts with the AR type at the pipe middle, horizontal and
                    // without a leader. The arrow and spot are chosen afterwards on this one
                    // element.
                    tg = IndependentTag.Create(doc, types["AR"].Id, view.Id, pref, false, TagOrientation.Horizontal, curve.Evaluate(0.5, true));
                }
                catch (Exception ex) { S.Errors++; Say(tag + " | ERROR: " + ex.Message.Split('\n')[0]); continue; }
                // The new tag's bounding box is only valid after a regenerate, and ArrowRight
                // reads that box next.
                doc.Regenerate();

                // ---- the arrow first, then the spot
                Nullable<bool> rs = ArrowRight(tg, a0, a1);
                // Default arrow when the box side cannot be read: the expression equals (a1.Z <
                // a0.Z) != flip, so without Flip the arrow is Right when end 1 is the lower end,
                // and Left when end 0 is.
                bool wantR = rs != null ? rs.Value : !((a1.Z < a0.Z) == flip);   // default from which end is low; flip reverses
                // try every spot along the pipe with the above type and, when the family has it,
                // the below type; keep the one touching the fewest other annotations
                var attSyms = new List<KeyValuePair<bool, FamilySymbol>> { new KeyValuePair<bool, FamilySymbol>(true, SymFor(true, wantR)) };
                if (types.ContainsKey(Key(false, wantR))) attSyms.Add(new KeyValuePair<bool, FamilySymbol>(false, types[Key(false, wantR)]));
                // Start values: best stays at int.MaxValue until some candidate's box has been
                // read.
                int best = int.MaxValue; double bestPos = 0.5; bool best_above = true; List<string> best_clash = new List<string>();
                foreach (double pos in Positions)
                {
                    XYZ head = curve.Evaluate(pos, true);
                    foreach (var sw in attSyms)
                    {
                        // A failed type change or move skips that candidate but keeps the search
                        // going.
                        try { if (Id(tg.GetTypeId()) != Id(sw.Value.Id)) tg.ChangeTypeId(sw.Value.Id); tg.TagHeadPosition = head; }
                        catch { continue; }
                        // Each type and position change needs a regenerate before the box read
                        // below reflects it. That makes this loop up to 74 regenerates per pipe.
                        doc.Regenerate();
                        double[] rb = Rect(tg.get_BoundingBox(view));
                        List<string> clash = rb != null ? ClashIds(rb) : new List<string>();
                        // A strict < keeps the first candidate on a tie. Positions runs from the
                        // middle outward and the above type is tried first, so a central above
                        // spot wins over an equal one.
                        if (clash.Count < best) { best = clash.Count; bestPos = pos; best_above = sw.Key; best_clash = clash; }
                        // A zero-clash spot ends the type loop, and the check below ends the
                        // position loop too.
                        if (clash.Count == 0) break;       // cannot get better
                    }
                    if (best == 0) break;
                }
                // put the tag on the best spot found
                try
                {
                    // After the search the tag holds the last spot tried, not the best one, so the
                    // best type and position are set again here.
                    FamilySymbol finalSym = SymFor(best_above, wantR);
                    if (Id(tg.GetTypeId()) != Id(finalSym.Id)) tg.ChangeTypeId(finalSym.Id);
                    tg.TagHeadPosition = curve.Evaluate(bestPos, true);
                }
                catch { }
                doc.Regenerate();
                double[] rf = Rect(tg.get_BoundingBox(view));
                // The placed tag's box joins the obstacles so later pipes in this view keep clear
                // of it. It is created without a leader, so no segments are added.
                if (rf != null) { rects.Add(rf); rectOwner.Add(Id(tg.Id)); }
                // Marks the pipe as tagged for the rest of this view. A second instance with the
                // same id and key, or a repeated pipe, goes to the Already branch.
                done[pk] = new List<IndependentTag> { tg };
                S.Placed++;
                if (best_above) S.Above++; else S.Below++;
                // The spot as a whole percentage along the pipe, from 5 to 95.
                int apct = (int)Math.Round(bestPos * 100);
                string spot = Label(best_above, wantR) + ", at " + apct + "%";
                // best is still int.MaxValue only when every try threw before a box was read, so
                // there is no clash list to print. A null box counts as zero clashes.
                if (best == 0 || best == int.MaxValue) Say(tag + " | placed (" + spot + ")");
                else { S.Forced++; Say(tag + " | placed (" + spot + ") - NO free spot, touches: " + string.Join(", ", best_clash.Take(4)) + " - check it"); }
            }
        }

        // ---------------------------------------------------------------- clashes
        // collect the annotation already in the view: boxes into `rects`, leaders into `segs`;
        // slope tags on linked pipes go into `done` so those pipes are not tagged twice
        private void CollectObstacles()
        {
            foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                IndependentTag it = e as IndependentTag;
                SpatialElementTag ro = e as SpatialElementTag;
                // Only tags, room / area / space tags, text notes and spot dimensions count as
                // obstacles. Model geometry never blocks a spot.
                if (it == null && ro == null && !(e is TextNote) && !(e is SpotDimension)) continue;
                long eid = Id(e.Id);
                double[] r = Rect(e.get_BoundingBox(view));
                if (r != null) { rects.Add(r); rectOwner.Add(eid); }

                if (it != null)
                {
                    // a tag of our family, or of any family with 'slope' in its name
                    bool ours = typeInfo.ContainsKey(Id(it.GetTypeId()));
                    // A tag of any family with 'slope' in its name also marks a pipe as already
                    // tagged, not only tags of the chosen family.
                    if (!ours) { FamilySymbol fs = doc.GetElement(it.GetTypeId()) as FamilySymbol; ours = fs != null && fs.FamilyName.IndexOf("slope", StringComparison.OrdinalIgnoreCase) >= 0; }
                    if (ours) try
                        {
                            foreach (LinkElementId lid in it.GetTaggedElementIds())
                            {
                                // Only tags on linked elements are recorded. Tags on host elements
                                // still count as obstacles through their box and leaders.
                                if (lid.LinkInstanceId == ElementId.InvalidElementId) continue;
                                // Keyed the same way as PipeKey in Run: the link instance id plus
                                // the id inside the linked model.
                                string pk = PipeKey(Id(lid.LinkInstanceId), Id(lid.LinkedElementId));
                                List<IndependentTag> one;
                                if (!done.TryGetValue(pk, out one)) done[pk] = one = new List<IndependentTag>();
                                one.Add(it);
                            }
                        }
                        catch { }
                    // Leaders are added for every IndependentTag, whether or not it is a slope
                    // tag.
                    foreach (List<XYZ> chain in Leaders(it)) AddChain(chain, eid);
                    continue;
                }
                if (ro != null)
                {
                    try
                    {
                        if (!ro.HasLeader) continue;
                        var c = new List<XYZ> { ro.TagHeadPosition };
                        if (ro.HasElbow) c.Add(ro.LeaderElbow);
                        c.Add(ro.LeaderEnd);
                        AddChain(c, eid);
                    }
                    catch { }
                }
            }
        }

        private void AddChain(List<XYZ> chain, long own)
        {
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                double[] a = UV(chain[i]), b = UV(chain[i + 1]);
                segs.Add(new double[] { a[0], a[1], b[0], b[1] });
                segOwner.Add(own);
            }
        }

        // the leaders of a tag: from the head through its elbow to the end point,
        // ONE chain per tagged reference
        private List<List<XYZ>> Leaders(IndependentTag tag)
        {
            var chains = new List<List<XYZ>>();
            try
            {
                // A leaderless tag only blocks through its box.
                if (!tag.HasLeader) return chains;              // leaderless label: nothing to draw
                XYZ head = tag.TagHeadPosition;
                // With an attached end the leader ends on the tagged element. That point is worked
                // out from the element's location.
                bool toEnd = tag.LeaderEndCondition == LeaderEndCondition.Free;
                foreach (Reference r in tag.GetTaggedReferences())
                {
                    var chain = new List<XYZ> { head };
                    try { if (tag.HasLeaderElbow(r)) chain.Add(tag.GetLeaderElbow(r)); } catch { }
                    XYZ att = null;
                    if (toEnd) { try { att = tag.GetLeaderEnd(r); } catch { } }   // a free end has its own point
                    if (att == null) att = AttachedEnd(r, chain[chain.Count - 1]);   // otherwise the point on the tagged element
                    if (att != null) chain.Add(att);
                    chains.Add(chain);
                }
            }
            catch { }
            return chains;
        }

        private XYZ AttachedEnd(Reference r, XYZ from)
        {
            try
            {
                if (r.LinkedElementId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance li = doc.GetElement(r.ElementId) as RevitLinkInstance;
                    Document ld = li != null ? li.GetLinkDocument() : null;
                    Element le = ld != null ? ld.GetElement(r.LinkedElementId) : null;
                    if (le == null) return null;
                    Transform tf = li.GetTotalTransform();
                    LocationCurve lc = le.Location as LocationCurve;
                    // The end on a curve is the projection of the last chain point, the elbow or
                    // else the head, onto the transformed pipe curve.
                    if (lc != null) return lc.Curve.CreateTransformed(tf).Project(from).XYZPoint;
                    LocationPoint lp = le.Location as LocationPoint;
                    return lp != null ? tf.OfPoint(lp.Point) : null;
                }
                Element el = doc.GetElement(r.ElementId);
                if (el == null) return null;
                LocationCurve lc2 = el.Location as LocationCurve;
                if (lc2 != null) return lc2.Curve.Project(from).XYZPoint;
                LocationPoint lp2 = el.Location as LocationPoint;
                if (lp2 != null) return lp2.Point;
                BoundingBoxXYZ b = el.get_BoundingBox(view);
                // As a last resort, the centre of the element's box in this view.
                return b != null ? (b.Min + b.Max) / 2 : null;
            }
            catch { return null; }
        }

        // ids whose box - or a leader - crosses the candidate rectangle grown by the clearance
        private List<string> ClashIds(double[] r)
        {
            // r and cand are {xmin, ymin, xmax, ymax} in view units. Growing the candidate by the
            // clearance on all sides makes near misses count as clashes.
            double[] cand = new double[] { r[0] - clear, r[1] - clear, r[2] + clear, r[3] + clear };
            var ids = new List<string>();
            for (int i = 0; i < rects.Count; i++)
            {
                double[] o = rects[i];
                // Boxes that only touch at an edge still count as a clash, because the tests are
                // strict.
                if (cand[2] < o[0] || o[2] < cand[0] || cand[3] < o[1] || o[3] < cand[1]) continue;
                ids.Add(rectOwner[i] + " box");
            }
            for (int i = 0; i < segs.Count; i++)
                if (SegHit(cand, segs[i])) ids.Add(segOwner[i] + " leader");
            return ids;
        }

        // does segment (x0,y0)-(x1,y1) enter the closed rectangle? - Liang-Barsky clipping
        private static bool SegHit(double[] r, double[] s)
        {
            double x0 = s[0], y0 = s[1], x1 = s[2], y1 = s[3];
            double dx = x1 - x0, dy = y1 - y0;
            double t0 = 0, t1 = 1;
            double[] p = { -dx, dx, -dy, dy };
            // q holds the distances from the start point to the four edges: left, right, bottom,
            // top.
            double[] q = { x0 - r[0], r[2] - x0, y0 - r[1], r[3] - y0 };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to an edge and outside it can never enter.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }     // parallel and outside
                double u = q[i] / p[i];
                if (p[i] < 0) { if (u > t1) return false; if (u > t0) t0 = u; }
                else { if (u < t0) return false; if (u < t1) t1 = u; }
            }
            // The entry parameter never passed the exit parameter, so part of the segment lies
            // inside.
            return true;
        }

        private double[] UV(XYZ p)
        {
            XYZ o = p - vo;
            // Projection onto the view's right and up axes. The depth along the view direction is
            // dropped.
            return new double[] { o.DotProduct(vr), o.DotProduct(vu) };
        }
        private double[] UVVec(XYZ v) { return new double[] { v.DotProduct(vr), v.DotProduct(vu) }; }

        // axis-aligned extent of a box in view coordinates
        private double[] Rect(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            Transform tr = bb.Transform;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            // All eight corners are transformed and projected, because a box may be rotated
            // relative to the view. Its extent on screen is then their hull.
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        XYZ q = new XYZ(x, y, z); if (tr != null) q = tr.OfPoint(q);
                        double[] u = UV(q);
                        x0 = Math.Min(x0, u[0]); y0 = Math.Min(y0, u[1]);
                        x1 = Math.Max(x1, u[0]); y1 = Math.Max(y1, u[1]);
                    }
            return new double[] { x0, y0, x1, y1 };
        }

        private class Summary
        {
            public int Placed;
            public int Above;
            public int Below;
            public int Forced;
            public int Errors;
            public int Already;
            public int Fixed;
            public int Flat;
            public int Steep;
            public int Risers;
            public int Short;
            public int OtherSystem;
            public int Views;
            public int LinksDone;
            public List<string> ViewsSkipped = new List<string>();
            public List<string> Hidden = new List<string>();
            public List<string> Approx = new List<string>();
        }
    }
}
