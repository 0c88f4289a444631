/*
 * Places flow-direction arrow tags on pipes in plan views and corrects existing ones, for drain
 * and vent networks or, when Water is overridden to true, for cold and hot networks. Execute
 * checks the licence, then ExecuteLicensed gathers arrow families, links, plan views and sheet
 * sets, shows the settings form, resolves the views to work on, and runs everything inside one
 * transaction group. Run builds a graph of pipe, fitting and accessory nodes from every view read,
 * from the host or from a link. Connect joins the nodes through connectors and small gaps, and
 * Solve or SolveWater gives each non-vertical pipe a downstream end. The arrow rule is then fixed
 * or learned from the existing tags before tags are retyped and placed view by view. All working
 * state lives in instance fields filled during one run, the report is collected through Say, and
 * the user finally keeps or rolls back the whole group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace VelreRel
{
    /// <summary>
    /// Place drainage flow arrows - always read the slope, never the Z values alone.
    ///
    /// For every pipe: if it slopes, its high end is the upstream end. If it is flat,
    /// it follows the end that comes from above (up the down pipe and across the tops,
    /// or straight off a vent riser) and still leaves into the network.
    /// A pipe with no usable information gets no arrow and is listed in the report -
    /// it is never guessed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DrainArrowsCommand : IExternalCommand
    {
        /// <summary>
        /// Type-name pairs that make a tag family usable as an arrow family: the first name becomes
        /// the Plus type and the second the Minus type. The pairs are tried in this order, so
        /// TOP/BOTTOM wins when a family has both pairs.
        /// </summary>
        static readonly string[][] Pairs = { new[] { "TOP", "BOTTOM" }, new[] { "UP", "DOWN" } };
        /// <summary>
        /// Fractions along the pipe tried for a new arrow, the middle first and then alternating
        /// outwards. The first spot whose padded box hits no tag or text is used; when none is
        /// free, the arrow goes to 0.5 anyway.
        /// </summary>
        static readonly double[] Positions = { 0.5, 0.35, 0.65, 0.25, 0.75, 0.15, 0.85 };
        /// <summary>
        /// Millimetres per foot. Revit lengths are in feet, so millimetre settings are divided by
        /// this and lengths in feet are multiplied by it.
        /// </summary>
        const double MM = 304.8;
        /// <summary>
        /// Pseudo-neighbour added to a pipe end that meets a source: a down pipe, a riser, an
        /// outside feed or a chosen open end. It counts as distance -1, below any real distance, so
        /// that end is always the one nearest to the starts. Drain solving points the flow at that
        /// end, while water solving points it away unless it is heading towards angle valves.
        /// </summary>
        const long SINK = -1;

        /// <summary>
        /// Category ids stored as long values so they can be compared directly with Cat(e).
        /// </summary>
        static readonly long C_PIPE = (long)BuiltInCategory.OST_PipeCurves;
        static readonly long C_FLEX = (long)BuiltInCategory.OST_FlexPipeCurves;
        static readonly long C_FIX = (long)BuiltInCategory.OST_PlumbingFixtures;
        static readonly long C_ACC = (long)BuiltInCategory.OST_PipeAccessory;

        // Revit 2024+ can collect the elements of a link that are visible in a host view
        static readonly ConstructorInfo LinkCollector =
            typeof(FilteredElementCollector).GetConstructor(new[] { typeof(Document), typeof(ElementId), typeof(ElementId) });

        /// <summary>
        /// The document of the active view, set in ExecuteLicensed before any helper collects,
        /// creates or regenerates elements.
        /// </summary>
        Document doc;
        /// <summary>
        /// System abbreviation tokens ticked in the dialog, compared case-insensitively by GroupOf.
        /// The vent/hot set is checked first.
        /// </summary>
        HashSet<string> drainSet, ventSet;
        /// <summary>
        /// Settings converted in Run: ventDia in mm, gap and minLen in feet, sizeTol as a fraction
        /// (10 % becomes 0.1), and flatPct as a slope percentage.
        /// </summary>
        double ventDia, gap, sizeTol, flatPct, minLen;
        /// <summary>
        /// Chosen or learned in Run. NeedRole uses it to decide whether the drawing direction is
        /// first turned to read left to right.
        /// </summary>
        int ruleAxis;   // 0 = reading direction, 1 = pipe drawing direction

        /// <summary>
        /// A subclass overriding Water switches to the cold/hot solve and changes the texts, the
        /// report folder and the settings that are loaded. LinkFirst makes the dialog start with
        /// the link option on, but only when a loaded link exists.
        /// </summary>
        virtual protected bool Water => false;
        virtual protected bool LinkFirst => false;
        string Title => Water ? "OBNEVAN WS ARROW" : "OBNEVAN DR ARROW";

        /// <summary>
        /// Stops with Cancelled when the licence check fails; otherwise it runs the whole command.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;

            return ExecuteLicensed(data, ref message, elements);
        }

        /// <summary>
        /// Collects the inputs, shows the dialog, resolves the scope, and runs the work in a
        /// transaction group that is assimilated only when the user keeps the result. Every early
        /// exit before the group returns Cancelled or Failed without touching the model.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // Without an open document there is nothing to work on. The message goes back to Revit
            // together with Failed.
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            doc = uidoc.Document;

            View view = doc.ActiveView;
            // Whether the active view is a plan. Both a pipe selection and the active-view scope
            // need one.
            bool planNow = IsPlan(view);
            Dictionary<string, ArrowFam> fams = ArrowFamilies(doc);
            // Without an arrow family no tag can be created, so the command stops before the
            // dialog opens.
            if (fams.Count == 0)
            {
                TaskDialog.Show(Title,
                    "No pipe tag family with TOP / BOTTOM (or UP / DOWN) types is loaded.\n\n"
                    + "Load the flow arrow tag family (e.g. PDP-ARROW), then run again.");
                return Result.Cancelled;
            }

            // preselecting pipes in a view narrows the work - keep them when the dialog opens
            HashSet<long> picked = new HashSet<long>();
            // Only Pipe elements of the selection are kept. Any failure while reading the
            // selection just leaves the set empty.
            try { foreach (ElementId id in uidoc.Selection.GetElementIds()) if (doc.GetElement(id) is Pipe) picked.Add(Id(id)); } catch { }
            // A selection means "work in the active view", which only makes sense in a plan view.
            if (picked.Count > 0 && !planNow)
            {
                TaskDialog.Show(Title, "Selected pipes are done in the active view - open a PLAN view first.\nActive view: " + view.Name);
                return Result.Cancelled;
            }

            // linked models and what is in them - loaded with the model, never saved to it
            Dictionary<string, List<RevitLinkInstance>> linkByType = new Dictionary<string, List<RevitLinkInstance>>(StringComparer.OrdinalIgnoreCase);
            // Only loaded links (those with a document) are grouped. The key is their type name,
            // or the instance name when there is no type, so several instances of one link share
            // one entry.
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                     .Cast<RevitLinkInstance>().Where(x => x.GetLinkDocument() != null))
            {
                Element t = doc.GetElement(li.GetTypeId());
                string tn = t != null ? t.Name : li.Name;
                if (!linkByType.TryGetValue(tn, out List<RevitLinkInstance> lst)) linkByType[tn] = lst = new List<RevitLinkInstance>();
                lst.Add(li);
            }
            // Counts how many pipes use each system token across the host and each distinct linked
            // document, so the dialog can show how much each token is used.
            var typeCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var sources = new List<Document> { doc };
            foreach (List<RevitLinkInstance> lst in linkByType.Values)
            {
                // Only the first instance's document is read; a document already in the list is
                // not added again.
                Document ld = lst[0].GetLinkDocument();
                if (ld != null && !sources.Contains(ld)) sources.Add(ld);
            }
            foreach (Document sd in sources)
            foreach (Pipe pi in new FilteredElementCollector(sd).OfClass(typeof(Pipe)).Cast<Pipe>())
            foreach (string tok in SlopeTagCommand.Tokens(SlopeTagCommand.Abbr(pi)).Distinct())
            {
                int c;
                typeCount[tok] = typeCount.TryGetValue(tok, out c) ? c + 1 : 1;
            }
            // Names of the non-template plan views, offered as master-plan choices, with
            // duplicates removed and sorted case-insensitively.
            List<string> planNames = (from v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                                  where IsPlan(v) select v.Name).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            List<string> setNames = (from s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                                     select s.Name).OrderBy(x => x).ToList();

            // Loads the stored settings for this mode. LinkFirst turns the link option on only
            // when at least one link is loaded.
            DrainArrowsSettings cfg = DrainArrowsSettings.Load(Water);
            if (LinkFirst && linkByType.Count > 0) cfg.FromLink = true;
            using (DrainArrowsForm frm = new DrainArrowsForm(cfg, fams, typeCount, setNames, view, planNow, picked.Count, Water,
                       linkByType.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(), planNames))
            {
                // Closing the dialog in any way other than OK leaves the settings unsaved and the
                // model untouched.
                if (frm.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                cfg = frm.Result;
                // The form's result is stamped with the current mode before it is saved.
                cfg.Water = Water;
            }
            cfg.Save();

            ArrowFam fam;
            // The family picked in the dialog must still be among the loaded arrow families.
            if (!fams.TryGetValue(cfg.Family, out fam)) { TaskDialog.Show(Title, "Pick the arrow tag family."); return Result.Cancelled; }
            // At least one system token must be ticked; otherwise no pipe could get a group.
            if (cfg.Drain.Count == 0 && cfg.Vent.Count == 0) { TaskDialog.Show(Title, Water ? "Tick at least one cold or hot water system." : "Tick at least one drainage or vent system."); return Result.Cancelled; }

            // arrows may come from a link instead of this project
            List<RevitLinkInstance> linkInst = new List<RevitLinkInstance>();
            if (cfg.FromLink)
            {
                // The link is found by the type name chosen in the dialog. A null name becomes
                // empty and fails the lookup.
                if (!linkByType.TryGetValue(cfg.LinkName ?? "", out linkInst) || linkInst.Count == 0)
                { TaskDialog.Show(Title, "Pick the link that holds the pipes (it must be loaded)."); return Result.Cancelled; }
                picked.Clear();   // the pipes come from the link - keep the host selection out
            }

            // directions may also be read from a master plan
            View masterView = null;
            if (!string.IsNullOrEmpty(cfg.Master))
            {
                // The master plan is matched by exact name among plan views. It is read for
                // directions and receives arrows only when OnMaster is set.
                masterView = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => IsPlan(v) && v.Name == cfg.Master);
                if (masterView == null) { TaskDialog.Show(Title, "Master plan '" + cfg.Master + "' not found."); return Result.Cancelled; }
            }

            var views = new List<View>();
            var skipped = new List<string>();
            string scope;
            // A selection always works in the active view, even when a sheet set is chosen in the
            // settings.
            if (picked.Count > 0 || !cfg.UseSet)
            {
                if (!planNow) { TaskDialog.Show(Title, "Open a PLAN view first, or choose a sheet set.\nActive view: " + view.Name); return Result.Cancelled; }
                views.Add(view);
                scope = picked.Count > 0 ? picked.Count + " selected pipe(s) in the active view" : "active view";
            }
            else
            {
                // The sheet set is matched by exact name. Each sheet is expanded into its placed
                // views, and a view listed directly is taken as it is.
                ViewSheetSet vs = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                    .FirstOrDefault(x => x.Name == cfg.SetName);
                if (vs == null) { TaskDialog.Show(Title, "Sheet set '" + cfg.SetName + "' not found."); return Result.Cancelled; }
                // seen stops a view that appears on several sheets, or directly and on a sheet,
                // from being worked twice. Non-plan views are only counted as skipped.
                var seen = new HashSet<long>();
                foreach (View item in vs.Views)
                {
                    var expand = new List<View>();
                    ViewSheet sheet = item as ViewSheet;
                    if (sheet != null) { foreach (ElementId pid in sheet.GetAllPlacedViews()) if (doc.GetElement(pid) is View v) expand.Add(v); }
                    else expand.Add(item);
                    foreach (View v in expand) if (seen.Add(Id(v.Id))) { if (IsPlan(v)) views.Add(v); else skipped.Add(v.Name); }
                }
                if (views.Count == 0) { TaskDialog.Show(Title, "The sheet set '" + cfg.SetName + "' has no plan views."); return Result.Cancelled; }
                // Scope text for the report and the dialog, for example "sheet set 'A': 3 plan
                // view(s), 1 other view(s) skipped".
                scope = "sheet set '" + cfg.SetName + "': " + views.Count + " plan view(s)" + (skipped.Count > 0 ? ", " + skipped.Count + " other view(s) skipped" : "");
            }

            // One group holds all the per-view transactions of Run, so the whole run can be kept
            // or undone at once.
            using (TransactionGroup tg = new TransactionGroup(doc, Title))
            {
                tg.Start();
                Summary sum;
                // UserCancelled comes from the rule-check dialog and undoes everything without a
                // message. Any other exception undoes everything, writes the report logged so far,
                // and returns Failed.
                try { sum = Run(cfg, fam, fams, views, picked, scope, linkInst, masterView); }
                catch (UserCancelled) { tg.RollBack(); return Result.Cancelled; }
                catch (Exception ex)
                {
                    tg.RollBack();
                    Say("STOPPED: " + ex.Message);
                    string rptS = WriteReport();
                    TaskDialog.Show(Title, "Stopped: " + ex.Message + (rptS.Length > 0 ? "\n\nReport: " + rptS : ""));
                    return Result.Failed;
                }

                // When nothing was added or corrected, the group is rolled back, even though it
                // may still hold arrow-type activations, and only the counts are shown.
                if (sum.New == 0 && sum.Fixed == 0)
                {
                    tg.RollBack();
                    string r0 = WriteReport();
                    TaskDialog.Show(Title, "No arrow to add or correct.\n\nArrows already right: " + sum.Right + (sum.NoDir > 0 ? "\nPipes with no direction: " + sum.NoDir : "") + (r0.Length > 0 ? "\n\nReport: " + r0 : ""));
                    return Result.Cancelled;
                }

                // Refreshes the view so the arrows are visible behind the keep/undo dialog. A
                // failure here is ignored.
                try { uidoc.RefreshActiveView(); } catch { }
                // The report is written before the question so it can be opened from the dialog.
                // Afterwards the result line is appended and the file at the same path is
                // rewritten.
                string rpt = WriteReport();
                bool keep = AskSave(sum, rpt, scope);
                if (keep) tg.Assimilate(); else tg.RollBack();
                Say("");
                Say(keep
                    ? "RESULT: SAVED - " + sum.New + " new arrow(s), " + sum.Fixed + " existing arrow(s) corrected"
                    : "RESULT: CANCELLED - nothing was changed");
                WriteReport(rpt);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }

        /// <summary>
        /// Floor, ceiling and engineering plans count as plans; templates never do.
        /// </summary>
        static bool IsPlan(View v)
        {
            return v != null && !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.EngineeringPlan);
        }

        /// <summary>
        /// Shows the summary with Save and Cancel links and repeats while the user opens the
        /// report. Only the Save link returns true, so closing the dialog counts as cancelling.
        /// </summary>
        bool AskSave(Summary s, string rpt, string scope)
        {
            while (true)
            {
                StringBuilder body = new StringBuilder();
                body.AppendLine("Scope: " + scope + "   (" + s.Views + " view(s) done)");
                body.AppendLine("New arrows: " + s.New);
                body.AppendLine("Existing arrows corrected: " + s.Fixed + "   already right: " + s.Right);
                if (s.Busy > 0) body.AppendLine("! No free spot - placed at the middle of the pipe: " + s.Busy + " (report)");
                if (s.NoDir > 0) body.AppendLine("! Pipes left without an arrow - direction unknown: " + s.NoDir + " (report)");
                // conflicts is a field filled by Solve, so this warning needs no counter in
                // Summary.
                if (conflicts.Count > 0) body.AppendLine("! Drain pipes sloping against the way to the riser: " + conflicts.Count + " (report)");
                if (s.Errors > 0) body.AppendLine("! Could not be placed: " + s.Errors + " (report)");
                if (s.Stopped) body.AppendLine("Stopped with SHIFT - only the views listed in the report are done.");
                TaskDialog dlg = new TaskDialog(Title);
                dlg.MainInstruction = "Flow arrows placed - keep them?";
                dlg.MainContent = body.ToString();
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the arrows in the model");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                dlg.CommonButtons = TaskDialogCommonButtons.None;
                dlg.AllowCancellation = true;
                TaskDialogResult rr = dlg.Show();
                if (rr == TaskDialogResult.CommandLink3)
                {
                    // The report opens in a separate text-editor process; a failure is ignored and
                    // the dialog is shown again either way.
                    try { System.Diagnostics.Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
                    continue;
                }
                return rr == TaskDialogResult.CommandLink1;
            }
        }

        /// <summary>
        /// With no path, creates a new time-stamped file in this mode's folder under the user's
        /// application data. Writes every report line as UTF-8 with a byte-order mark and returns
        /// the path, or an empty string when anything fails.
        /// </summary>
        string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", Water ? "WaterArrows" : "DrainArrows");
                    System.IO.Directory.CreateDirectory(dir);
                    path = System.IO.Path.Combine(dir, (Water ? "WaterArrows_" : "DrainArrows_") + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                System.IO.File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Appends one report line; null becomes an empty line.
        /// </summary>
        void Say(string s) { report.Add(s ?? ""); }

        /// <summary>
        /// Two decimals with a dot whatever the user's culture, so 1.5 becomes "1.50".
        /// </summary>
        static string F2(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        // ===================== arrow families =====================

        internal class ArrowFam { public string Name; public FamilySymbol Plus; public FamilySymbol Minus; }
        /// <summary>
        /// Report lines of the current command run, written out by WriteReport.
        /// </summary>
        readonly List<string> report = new List<string>();
        /// <summary>
        /// Correction lines, both corrected and failed, added to the report after the list of new
        /// arrows.
        /// </summary>
        readonly List<string> fixLines = new List<string>();
        /// <summary>
        /// Set together with ruleAxis before any arrow is placed or corrected.
        /// </summary>
        int ruleSign = 1;   // +1 = TOP points right / up , -1 = points left / down

        /// <summary>
        /// Groups pipe-tag and multi-category-tag types by family name, and keeps the families that
        /// hold both types of one of the Pairs. Type names are trimmed and compared
        /// case-insensitively.
        /// </summary>
        internal static Dictionary<string, ArrowFam> ArrowFamilies(Document d)
        {
            var fams = new Dictionary<string, Dictionary<string, FamilySymbol>>(StringComparer.OrdinalIgnoreCase);
            foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_PipeTags, BuiltInCategory.OST_MultiCategoryTags })
            {
                try
                {
                    // A category whose collection fails is skipped, and the families of the other
                    // category are still kept.
                    foreach (FamilySymbol fs in new FilteredElementCollector(d).OfClass(typeof(FamilySymbol))
                        .OfCategory(bic).Cast<FamilySymbol>())
                    {
                        string fn = fs.FamilyName;
                        if (string.IsNullOrEmpty(fn)) continue;
                        if (!fams.TryGetValue(fn, out var t)) fams[fn] = t = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
                        // A later type with the same trimmed name replaces the earlier one.
                        t[fs.Name.Trim()] = fs;
                    }
                }
                catch { }
            }
            var result = new Dictionary<string, ArrowFam>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Dictionary<string, FamilySymbol>> kv in fams)
                foreach (string[] pr in Pairs)
                    if (kv.Value.ContainsKey(pr[0]) && kv.Value.ContainsKey(pr[1]))
                    {
                        // The first matching pair wins; the break stops UP/DOWN from overriding
                        // TOP/BOTTOM.
                        result[kv.Key] = new ArrowFam { Name = kv.Key, Plus = kv.Value[pr[0]], Minus = kv.Value[pr[1]] };
                        break;
                    }
            return result;
        }

        // ===================== selection =====================

        // graph nodes are raw element ids; when the pipes come from a link the same raw id
        // exists in the host and in the link, so every node is ALSO told apart by which link
        // instance it belongs to
        readonly Dictionary<string, long> keyMap = new Dictionary<string, long>();
        /// <summary>
        /// Synthetic keys for linked elements count up from 1 within one run.
        /// </summary>
        long nextKey = 1;
        /// <summary>
        /// A host element is keyed by its own id. A linked element gets one key per "instance
        /// id:element id" pair, created on demand when create is true. Otherwise an unknown pair
        /// returns 0, which is never handed out as a link key.
        /// </summary>
        long KeyOf(RevitLinkInstance inst, Element e, bool create)
        {
            if (inst == null) return Id(e.Id);
            string k = Id(inst.Id) + ":" + Id(e.Id);
            long hk;
            if (keyMap.TryGetValue(k, out hk)) return hk;
            if (!create) return 0;
            hk = nextKey++; keyMap[k] = hk; return hk;
        }
        /// <summary>
        /// The id inside the element's own model, used in the report. The key itself is returned
        /// for SINK or any key not in N.
        /// </summary>
        long Raw(long k) { Node nd; return N.TryGetValue(k, out nd) ? nd.Raw : k; }

        /// <summary>
        /// Turns an ElementId into the long used as the key throughout; the conversion is done by
        /// HidePipesCommand.
        /// </summary>
        static long Id(ElementId id)
        {
            return HidePipesCommand.Id(id);
        }

        /// <summary>
        /// True only while Shift alone is held. It is polled between views and between pipes to
        /// stop early.
        /// </summary>
        static bool Shift()
        {
            try { return System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift; } catch { return false; }
        }

        // ===================== element info =====================

        static long Cat(Element e)
        {
            // The category id as a long; 0 when the element has no category or reading it fails.
            try { return e.Category == null ? 0 : Id(e.Category.Id); } catch { return 0; }
        }

        static bool IsAngle(Element e)
        {
            // An element counts as an angle valve when its name or its family name contains
            // "ANGLE", in any case.
            string name = e.Name ?? "";
            FamilyInstance fi = e as FamilyInstance;
            try { if (fi != null && fi.Symbol != null) name += " " + fi.Symbol.FamilyName; } catch { }
            return name.IndexOf("ANGLE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static string AbbrOf(Element e)
        {
            // Pipes use the shared abbreviation helper. Other elements read the system
            // abbreviation parameter, which gives an empty string when missing or failing.
            Pipe p = e as Pipe;
            if (p != null) return SlopeTagCommand.Abbr(p);
            try
            {
                Parameter prm = e.get_Parameter(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM);
                return prm == null ? "" : prm.AsString() ?? "";
            }
            catch { return ""; }
        }

        // 'V' vent (hot water), 'D' drain (cold water), 0 = neither
        char GroupOf(Element e)
        {
            // Vent/hot tokens are checked before drain/cold tokens, so an element carrying both
            // goes to 'V'.
            List<string> tokens = SlopeTagCommand.Tokens(AbbrOf(e)).ToList();
            if (tokens.Any(ventSet.Contains)) return 'V';
            if (tokens.Any(drainSet.Contains)) return 'D';
            return '\0';
        }

        /// <summary>
        /// End points of a curve-based element, mapped into host coordinates when a link transform
        /// is given. Returns false for elements without a location curve and on any failure.
        /// </summary>
        static bool Geo(Element e, Transform T, out XYZ a, out XYZ b)
        {
            a = b = null;
            try
            {
                LocationCurve lc = e.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return false;
                a = lc.Curve.GetEndPoint(0);
                b = lc.Curve.GetEndPoint(1);
                if (T != null) { a = T.OfPoint(a); b = T.OfPoint(b); }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Vertical means the height difference exceeds the plan length, that is, steeper than 45
        /// degrees. For example, 1 m across and 1.2 m down counts as vertical.
        /// </summary>
        static bool IsVert(XYZ a, XYZ b)
        {
            double h = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            return Math.Abs(b.Z - a.Z) > h;
        }

        /// <summary>
        /// Rise over plan run in percent: a 0.02 ft drop over a 2 ft run gives 1.00. A pipe with no
        /// plan run returns infinity.
        /// </summary>
        static double SlopePct(XYZ a, XYZ b)
        {
            double h = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            if (!(h > 1e-9)) return double.PositiveInfinity;
            return Math.Abs(b.Z - a.Z) / h * 100;
        }

        /// <summary>
        /// The diameter parameter converted from feet to mm; 0 when it is missing or reading it
        /// fails.
        /// </summary>
        static double DiaMm(Element e)
        {
            try
            {
                Parameter prm = e.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                return prm != null ? prm.AsDouble() * MM : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Only end, curve and physical connectors take part; logical connectors are ignored.
        /// </summary>
        static bool Phys(Connector c)
        {
            ConnectorType t = c.ConnectorType;
            return t == ConnectorType.End || t == ConnectorType.Curve || t == ConnectorType.Physical;
        }

        /// <summary>
        /// Piping-domain physical connectors of a pipe or of an MEP family instance. An element
        /// with neither kind of connector manager gives an empty list.
        /// </summary>
        static List<Connector> Conns(Element e)
        {
            var list = new List<Connector>();
            ConnectorManager cm = null;
            try
            {
                MEPCurve mc = e as MEPCurve;
                if (mc != null) cm = mc.ConnectorManager;
                else
                {
                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
                }
            }
            catch { }
            if (cm == null) return list;
            foreach (Connector c in cm.Connectors)
            {
                try { if (c.Domain == Domain.DomainPiping && Phys(c)) list.Add(c); } catch { }
            }
            return list;
        }

        /// <summary>
        /// Connectors joined to c that belong to another element, are physical, and are in the
        /// piping domain. me is the owner's raw id, compared within its own model.
        /// </summary>
        static List<Connector> Refs(Connector c, long me)
        {
            var list = new List<Connector>();
            try
            {
                if (!c.IsConnected) return list;
                foreach (Connector o in c.AllRefs)
                {
                    try
                    {
                        if (o.Owner == null || Id(o.Owner.Id) == me || !Phys(o) || o.Domain != Domain.DomainPiping) continue;
                        list.Add(o);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns 0 when the radius cannot be read, which switches off the size check for that
        /// connector when gaps are bridged.
        /// </summary>
        static double Radius(Connector c)
        {
            try { return c.Radius; } catch { return 0; }
        }

        // ===================== geometry node =====================

        class Node
        {
            public Element E;
            public char G;            // 'D' drain, 'V' vent
            /// <summary>
            /// Only rigid pipes are taggable; flex pipes are nodes in the network but never get an
            /// arrow.
            /// </summary>
            public bool IsPipe, Vert, Taggable;
            public XYZ A, B;
            /// <summary>
            /// Len is the 3D length in feet; Dia is in mm.
            /// </summary>
            public double Len, Dia;
            /// <summary>
            /// Adj holds every neighbour key. EndNb holds the neighbours at each end of a pipe (0 =
            /// A, 1 = B) and may contain SINK.
            /// </summary>
            public readonly HashSet<long> Adj = new HashSet<long>();
            public readonly HashSet<long>[] EndNb = { new HashSet<long>(), new HashSet<long>() };
            /// <summary>
            /// Put clears "open" and "free" when it joins that end; "fixture" and "out" survive a
            /// join.
            /// </summary>
            public readonly string[] EndFlag = new string[2]; // "open" "fixture" "out" "free"
            public long Raw;            // element id inside its own model (a link has its own ids)
            public bool Angle;          // same element is an angle valve
            public bool Outside;        // the network also touches something outside the view
            public bool OutVert;        // ... and the part outside is a pipe going up/down
            public Transform T;         // host coordinates = T + local coordinates (identity for the host model)
            public RevitLinkInstance Inst;
        }
        /// <summary>
        /// An unconnected connector: its node key, its pipe end index (-1 for fittings or a point
        /// along the pipe), its origin in host coordinates, and its radius. Gap bridging works on
        /// these.
        /// </summary>
        class OpenC { public long I; public int K; public XYZ P; public double R; }
        /// <summary>
        /// Every node of the run, keyed by host id or link key and shared by all views, so a pipe
        /// seen in several views is one node.
        /// </summary>
        readonly Dictionary<long, Node> N = new Dictionary<long, Node>();
        /// <summary>
        /// Source nodes. Connect adds nodes that touch an outside down pipe or riser; Solve adds
        /// drain down pipes and large vent verticals from the graph.
        /// </summary>
        readonly HashSet<long> seeds = new HashSet<long>();
        readonly Dictionary<long, int> dirTo = new Dictionary<long, int>();   // 0 = to A end, 1 = to B end
        /// <summary>
        /// How each direction was found; the text appears in the report line of each arrow.
        /// </summary>
        readonly Dictionary<long, string> dirHow = new Dictionary<long, string>();
        /// <summary>
        /// The reason a pipe got no direction, reported for the pipes that would have needed an
        /// arrow.
        /// </summary>
        readonly Dictionary<long, string> unres = new Dictionary<long, string>();
        /// <summary>
        /// Report lines for sloped drains running against the way through the network, networks
        /// solved from their lowest open end, and joins across gaps.
        /// </summary>
        readonly List<string> conflicts = new List<string>();
        readonly List<string> fallbacks = new List<string>();
        readonly List<string> bridges = new List<string>();
        /// <summary>
        /// Water riser limits: minimum diameter in mm and minimum length in feet.
        /// </summary>
        double riserDia, riserLen;

        // strict per water standard: THE riser is vertical and open at
        // its top or bottom, at least the minimum size AND at least the minimum length. When
        // a view has none of those, the feed is taken from where the pipes leave the view,
        // or - failing that - from the angle valve they end at.
        readonly HashSet<long> risers = new HashSet<long>();
        /// <summary>
        /// Water report lists: networks fed from a pipe leaving the view, networks pointed at angle
        /// valves, free branch ends, and risers far apart. Vertical feeds are only counted in
        /// wEntryVert.
        /// </summary>
        readonly List<string> wEntry = new List<string>(), wToward = new List<string>(), wDead = new List<string>(), wFar = new List<string>();
        int wEntryVert;

        // ===================== run =====================

        Summary Run(DrainArrowsSettings s, ArrowFam fam, Dictionary<string, ArrowFam> fams, List<View> views, HashSet<long> picked,
                    string scope, List<RevitLinkInstance> links, View master)
        {
            // Turns the settings into working fields, writes the report header, builds nodes from
            // every view read, resolves directions, fixes the arrow rule, then places and corrects
            // arrows view by view before writing the report body.
            Summary sum = new Summary();
            drainSet = new HashSet<string>(s.Drain, StringComparer.OrdinalIgnoreCase);
            ventSet = new HashSet<string>(s.Vent, StringComparer.OrdinalIgnoreCase);
            ventDia = s.VentRiserMm;
            // Gap and minimum length are stored in mm and turned into feet; for example, 50 mm
            // becomes about 0.164 ft.
            gap = s.GapMm / MM;
            sizeTol = s.SizeTolPct / 100.0;
            flatPct = s.FlatPct;
            minLen = s.MinLenMm / MM;
            riserDia = s.VentRiserMm;
            riserLen = s.FlatPct / MM;   // water: the same setting holds the shortest riser length in mm

            Say(Title + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("Scope: " + scope);
            if (links.Count > 0)
                Say("Pipes from the link: " + s.LinkName + "   (" + links.Count + " instance(s))   - report ids are ids INSIDE the link");
            if (master != null)
                Say("Master plan: " + master.Name + " - directions read from it" + (s.OnMaster ? ", arrows on it too" : " (no arrows on it)"));
            Say("Arrow family: " + fam.Name + "   types " + fam.Plus.Name + " / " + fam.Minus.Name);
            if (Water)
                Say("Cold: " + string.Join(", ", s.Drain) + "   Hot: " + string.Join(", ", s.Vent) + "   riser: vertical, >= " + s.VentRiserMm + " mm, open at top or bottom"
                    + (s.FlatPct > 0 ? ", >= " + s.FlatPct + " mm long" : "") + "   shortest " + s.MinLenMm + " mm   gap " + s.GapMm + " mm   size tolerance " + s.SizeTolPct + " %");
            else
                Say("Drain: " + string.Join(", ", s.Drain) + "   Vent: " + string.Join(", ", s.Vent) + " (riser > " + s.VentRiserMm + " mm)   shortest " + s.MinLenMm
                    + " mm   flat below " + F2(s.FlatPct) + " %   gap " + s.GapMm + " mm   size tolerance " + s.SizeTolPct + " %");
            Say("");

            // Pipes, flex pipes, fittings and accessories form the network. Fixtures are not
            // nodes; they only mark the pipe ends that meet them.
            var cats = new List<BuiltInCategory> { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory };
            // Arrows go only on the chosen views, plus the master when OnMaster is set. The master
            // is still read when it receives no arrows.
            var placeIds = new HashSet<long>(views.Select(v => Id(v.Id)));
            var readViews = new List<View>(views);
            if (master != null)
            {
                if (s.OnMaster) placeIds.Add(Id(master.Id));
                if (!views.Any(v => Id(v.Id) == Id(master.Id))) readViews.Add(master);
            }

            var infos = new List<ViewInfo>();
            var hidden = new List<string>();
            var approx = new List<string>();
            foreach (View v in readViews)
            {
                // Each view keeps its right and up axes and its scale (at least 1) for paper-space
                // maths. It also keeps its primary view id, so dependent views share their arrows.
                var vi = new ViewInfo { V = v, Key = PrimaryKey(v), R = v.RightDirection, U = v.UpDirection, Scale = Math.Max(1, v.Scale), Place = placeIds.Contains(Id(v.Id)) };
                // In host mode every visible element of the categories is added. In link mode only
                // link instances visible in the view are used, and a view showing none of them is
                // skipped.
                if (links.Count == 0)
                {
                    foreach (Element e in new FilteredElementCollector(doc, v.Id).WherePasses(new ElementMulticategoryFilter(cats)).WhereElementIsNotElementType())
                        AddNode(e, null, vi);
                }
                else
                {
                    var shown = new HashSet<long>(new FilteredElementCollector(doc, v.Id).OfClass(typeof(RevitLinkInstance)).ToElementIds().Select(x => Id(x)));
                    bool any = false;
                    foreach (RevitLinkInstance li in links)
                    {
                        if (!shown.Contains(Id(li.Id))) continue;
                        any = true;
                        foreach (Element e in LinkedInView(v, li, cats, approx)) AddNode(e, li, vi);
                    }
                    // A view with no visible link instance is neither read nor worked.
                    if (!any) { hidden.Add(v.Name); continue; }
                }
                infos.Add(vi);
            }
            if (hidden.Count > 0) Say("Views where the link is hidden (skipped): " + hidden.Count + " - " + string.Join(", ", hidden.Take(15)));
            if (approx.Count > 0) Say("! Revit older than 2024: linked elements taken by crop box + view range (approximate) in: " + string.Join(", ", approx.Distinct().Take(10)));
            // Only placing views are worked; a master that is only read just contributes nodes.
            List<ViewInfo> work = infos.Where(x => x.Place).ToList();
            // Having nothing to place on stops the run as an error, which rolls everything back.
            if (work.Count == 0) throw new Exception(links.Count > 0 ? "the link is not visible in the views to work on" : "no view to work on");

            // elements without a system of their own take the one of what they are connected to
            foreach (long k in N.Where(x => x.Value.G == '?').Select(x => x.Key).ToList())
            {
                // A fitting or accessory without a system takes the single group of its connected
                // neighbours, so a tee between two drain pipes becomes 'D'. When no group or both
                // groups are found, the node is removed, and walks that check N skip it.
                var groups = new HashSet<char>();
                foreach (Connector c in Conns(N[k].E))
                    foreach (Connector o in Refs(c, N[k].Raw))
                    {
                        // Neighbours already in N give their group; any other neighbour is read
                        // from its own abbreviation.
                        long ok = KeyOf(N[k].Inst, o.Owner, false);
                        Node on;
                        char g = N.TryGetValue(ok, out on) ? on.G : GroupOf(o.Owner);
                        if (g == 'D' || g == 'V') groups.Add(g);
                    }
                if (groups.Count == 1) N[k].G = groups.First();
                else N.Remove(k);
            }

            // Connect has to run before Solve, which reads the adjacency, end neighbours and end
            // flags that Connect builds.
            Connect();
            Solve();

            // arrows already placed on these pipes
            var typeRole = new Dictionary<long, KeyValuePair<ArrowFam, int>>();
            // Maps every arrow type id of every loaded arrow family to its family and role (+1 for
            // the first type, -1 for the second). Tags of any arrow family are found this way and
            // corrected within their own family.
            foreach (ArrowFam af in fams.Values)
            {
                typeRole[Id(af.Plus.Id)] = new KeyValuePair<ArrowFam, int>(af, 1);
                typeRole[Id(af.Minus.Id)] = new KeyValuePair<ArrowFam, int>(af, -1);
            }
            var votes = new List<double[]>();   // per existing arrow: fit with the reading rule, fit with the pipe rule
            // Existing arrow tags in each working view are tied to the first tagged pipe node. In
            // link mode, the tag's link instance and linked id are turned back into the link key.
            foreach (ViewInfo vi in work)
                foreach (IndependentTag tag in new FilteredElementCollector(doc, vi.V.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                {
                    KeyValuePair<ArrowFam, int> role;
                    if (!typeRole.TryGetValue(Id(tag.GetTypeId()), out role)) continue;
                    long pipe = -1;
                    try
                    {
                        if (links.Count == 0)
                        {
                            foreach (ElementId tid in tag.GetTaggedLocalElementIds())
                                if (N.ContainsKey(Id(tid)) && N[Id(tid)].IsPipe) { pipe = Id(tid); break; }
                        }
                        else
                        {
                            foreach (LinkElementId lid in tag.GetTaggedElementIds())
                            {
                                if (lid.LinkInstanceId == null || lid.LinkInstanceId == ElementId.InvalidElementId) continue;
                                long hk;
                                if (keyMap.TryGetValue(Id(lid.LinkInstanceId) + ":" + Id(lid.LinkedElementId), out hk) && N.ContainsKey(hk) && N[hk].IsPipe) { pipe = hk; break; }
                            }
                        }
                    }
                    catch { }
                    // Tags on pipes outside the selection, or not in the graph, are ignored.
                    if (pipe < 0 || (picked.Count > 0 && !picked.Contains(pipe))) continue;
                    vi.Existing.Add(new Old { Tag = tag, Pipe = pipe, Fam = role.Key, Role = role.Value });
                    double[] pd, f;
                    // Each existing arrow on a pipe with a known flow gives two votes: its role
                    // times the agreement between the flow and the readable direction, and its
                    // role times the agreement between the flow and the drawing direction. A
                    // positive vote means the "+" rule on that axis would pick the same type.
                    if (Axes(vi, pipe, out pd, out f))
                        votes.Add(new[] { role.Value * Dot(Readable(pd), f), role.Value * Dot(pd, f) });
                }

            // ---- the arrow rule
            string rule = (s.Rule ?? "auto").Trim().ToLowerInvariant();
            // A named rule is checked against the votes; any other value means the rule is learned
            // from the existing arrows.
            if (rule == "reading+" || rule == "reading-" || rule == "pipe+" || rule == "pipe-")
            {
                ruleAxis = rule.StartsWith("pipe") ? 1 : 0;
                ruleSign = rule.EndsWith("+") ? 1 : -1;
                // Counts the votes whose sign matches the rule on its axis. For example, 3 of 10
                // agreeing is below half and opens the check dialog.
                int agree = votes.Count(x => ruleSign * x[ruleAxis] > 0);
                Say("Arrow rule: TOP points " + (ruleSign > 0 ? "WITH" : "AGAINST") + " the " + (ruleAxis == 0 ? "reading" : "pipe drawing")
                    + " direction   (existing arrows agreeing: " + agree + " of " + votes.Count + ")");
                if (votes.Count > 0 && agree * 2 < votes.Count)
                {
                    // Tries all four rules and keeps the one that agrees with the most arrows. A
                    // tie keeps the user's rule.
                    int bestAxis = ruleAxis, bestSign = ruleSign, best = agree;
                    foreach (int ax in new[] { 0, 1 })
                        foreach (int sg in new[] { 1, -1 })
                        {
                            int n = votes.Count(x => sg * x[ax] > 0);
                            if (n > best) { best = n; bestAxis = ax; bestSign = sg; }
                        }
                    TaskDialog td = new TaskDialog(Title);
                    td.MainInstruction = "The arrow rule looks wrong for this family";
                    td.MainContent = "Your rule: " + RuleName(ruleAxis, ruleSign) + "\nIt agrees with only " + agree + " of the " + votes.Count + " arrows already on these pipes.\n\n"
                        + (best > agree ? "This rule agrees with " + best + " of " + votes.Count + ":\n" + RuleName(bestAxis, bestSign) + "\n\n" : "")
                        + "If the arrows already there were placed with a wrong rule themselves, they are not a good guide - look at one arrow on the sheet before you choose.";
                    if (best > agree)
                        td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Use: " + RuleName(bestAxis, bestSign), "Agrees with " + best + " of " + votes.Count + " existing arrows (saved for next time)");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Keep my rule", RuleName(ruleAxis, ruleSign));
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Cancel", "Change nothing");
                    td.CommonButtons = TaskDialogCommonButtons.None;
                    td.AllowCancellation = true;
                    TaskDialogResult res = td.Show();
                    // Choosing the better rule also saves it into the settings for the next run.
                    if (res == TaskDialogResult.CommandLink1)
                    {
                        ruleAxis = bestAxis;
                        ruleSign = bestSign;
                        s.Rule = (bestAxis == 1 ? "pipe" : "reading") + (bestSign > 0 ? "+" : "-");
                        s.Save();
                        Say("! Rule changed after the check: TOP points " + (ruleSign > 0 ? "WITH" : "AGAINST") + " the " + (ruleAxis == 0 ? "reading" : "pipe drawing")
                            + " direction (agrees with " + best + " of " + votes.Count + ")");
                    }
                    else if (res == TaskDialogResult.CommandLink2)
                        Say("! Rule kept by the user although only " + agree + " of " + votes.Count + " existing arrows agree");
                    else
                        throw new UserCancelled();
                }
            }
            else
            {
                // Learning needs at least five votes; fewer stop the run with an error.
                if (votes.Count < 5)
                    throw new Exception("'Learn from the arrows already placed' needs at least 5 arrows on these pipes - found " + votes.Count
                        + ". Pick the rule in the dialog (PDP-ARROW: TOP points right / up).");
                int best = -1;
                // The pipe-drawing axis is tried first, so on a tie it wins over the reading
                // direction, and "+" wins over "-".
                foreach (int ax in new[] { 1, 0 })
                    foreach (int sg in new[] { 1, -1 })
                    {
                        int n = votes.Count(x => sg * x[ax] > 0);
                        if (n > best) { best = n; ruleAxis = ax; ruleSign = sg; }
                    }
                Say("Arrow rule (learned): TOP points " + (ruleSign > 0 ? "WITH" : "AGAINST") + " the " + (ruleAxis == 0 ? "reading" : "pipe drawing")
                    + " direction - fits " + best + " of " + votes.Count);
                // A learned rule fitting below 70 % is refused: 6 of 10 fails and 7 of 10 passes.
                if (best < 0.7 * votes.Count)
                    throw new Exception("the learned rule fits only " + best + " of " + votes.Count + " existing arrows - not reliable. Pick the rule in the dialog.");
            }
            Say("");

            // Inactive arrow types are activated in their own transaction before any tag of them
            // is created.
            foreach (FamilySymbol fs in new[] { fam.Plus, fam.Minus })
                if (!fs.IsActive)
                    using (Transaction t = new Transaction(doc, "Activate arrow types")) { t.Start(); fs.Activate(); t.Commit(); }

            // ---- place and correct, view by view
            var tagged = new Dictionary<long, HashSet<long>>();   // primary view -> pipes that already carry an arrow
            // seenTags lets each tag be checked at most once during the run.
            var seenTags = new HashSet<long>();
            var noDir = new Dictionary<long, string>();
            double halfMm = 3;                                     // half the arrow size on paper, taken from the arrows placed so far
            var newLines = new List<string>();
            var viewLines = new List<string>();
            foreach (ViewInfo vi in work)
            {
                // Shift stops the run before the next view; the views already done stay in the
                // group.
                if (Shift()) { sum.Stopped = true; break; }
                View v = vi.V;
                HashSet<long> done;
                // Pipes tagged in one view count for every view sharing its primary view, so
                // dependent views do not get duplicate arrows.
                if (!tagged.TryGetValue(vi.Key, out done)) tagged[vi.Key] = done = new HashSet<long>();
                foreach (Old o in vi.Existing) done.Add(o.Pipe);
                int nNew = 0, nFixed = 0, nRight = 0, nBusy = 0;
                using (Transaction t = new Transaction(doc, Title + " - " + v.Name))
                {
                    t.Start();
                    // With FixExisting on, each existing arrow whose pipe has a known flow is
                    // compared with the type the rule needs. A wrong one is switched to the other
                    // type of its own family.
                    if (s.FixExisting)
                        foreach (Old o in vi.Existing)
                        {
                            if (!seenTags.Add(Id(o.Tag.Id))) continue;
                            double[] f;
                            int need = NeedRole(vi, o.Pipe, out f);
                            // No direction is known for this pipe, so the arrow is left as it is
                            // and not counted.
                            if (need == 0) continue;
                            if (need == o.Role) { nRight++; continue; }
                            FamilySymbol to = need > 0 ? o.Fam.Plus : o.Fam.Minus;
                            string was = o.Role > 0 ? o.Fam.Plus.Name : o.Fam.Minus.Name;
                            try
                            {
                                o.Tag.ChangeTypeId(to.Id);
                                nFixed++;
                                fixLines.Add("FIXED tag " + Id(o.Tag.Id) + " | " + o.Fam.Name + " " + was + " -> " + to.Name + " | pipe " + Raw(o.Pipe)
                                    + " [" + Kind(o.Pipe) + "] water goes " + Compass(f) + " (" + dirHow[o.Pipe] + ") | view " + v.Name);
                            }
                            catch (Exception ex)
                            {
                                sum.Errors++;
                                fixLines.Add("NOT fixed tag " + Id(o.Tag.Id) + " on pipe " + Raw(o.Pipe) + ": " + ex.Message.Split('\n')[0]);
                            }
                        }

                    // places already taken in the view by tags and text
                    var busy = new List<double[]>();
                    foreach (Element e in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType())
                        if (e is IndependentTag || e is TextNote)
                        {
                            // Rect maps each tag or text-note box into view right/up coordinates.
                            double[] r = Rect(vi, e.get_BoundingBox(v));
                            if (r != null) busy.Add(r);
                        }

                    var placed = new List<KeyValuePair<IndependentTag, long>>();
                    foreach (long p in vi.Pipes)
                    {
                        if (Shift()) { sum.Stopped = true; break; }
                        if (picked.Count > 0 && !picked.Contains(p)) continue;
                        Node nd = N[p];
                        // Only taggable, non-vertical pipes that are at least the minimum length
                        // and not yet tagged in this primary view get a new arrow.
                        if (!nd.Taggable || nd.Vert || nd.Len < minLen || done.Contains(p)) continue;
                        double[] f;
                        int role = NeedRole(vi, p, out f);
                        // Role 0 means no usable direction. The reason is recorded only when the
                        // pipe has no direction at all, not when its direction merely vanishes in
                        // this view.
                        if (role == 0)
                        {
                            if (!dirTo.ContainsKey(p)) { string why; noDir[p] = unres.TryGetValue(p, out why) ? why : "no direction"; }
                            continue;
                        }
                        // Arrow half-size and padding are paper millimetres scaled to model feet;
                        // for example, 3 mm at scale 100 gives 3 / 304.8 * 100, about 0.98 ft.
                        double half = halfMm / MM * vi.Scale;
                        double pad = 1.0 / MM * vi.Scale;   // 1 mm on paper
                        double at = -1;
                        double[] box = null;
                        foreach (double pos in Positions)
                        {
                            double[] c = UV(vi, Lerp(nd.A, nd.B, pos));
                            double[] test = { c[0] - half - pad, c[1] - half - pad, c[0] + half + pad, c[1] + half + pad };
                            if (busy.Any(r => Hit(test, r))) continue;
                            at = pos;
                            box = new[] { c[0] - half, c[1] - half, c[0] + half, c[1] + half };
                            break;
                        }
                        bool crowded = at < 0;
                        // With no free spot, the arrow goes to the middle anyway and is counted
                        // for the report.
                        if (crowded)
                        {
                            at = 0.5;
                            double[] c = UV(vi, Lerp(nd.A, nd.B, at));
                            box = new[] { c[0] - half, c[1] - half, c[0] + half, c[1] + half };
                            nBusy++;
                        }
                        FamilySymbol sym = role > 0 ? fam.Plus : fam.Minus;
                        IndependentTag tag;
                        try
                        {
                            // A linked pipe is referenced through its link instance so that the
                            // host tag can point at it.
                            Reference rf = nd.Inst == null ? new Reference(nd.E) : new Reference(nd.E).CreateLinkReference(nd.Inst);
                            // Creates a horizontal tag without a leader, with its head at the
                            // chosen point on the pipe.
                            tag = IndependentTag.Create(doc, sym.Id, v.Id, rf, false, TagOrientation.Horizontal, Lerp(nd.A, nd.B, at));
                        }
                        catch (Exception ex)
                        {
                            sum.Errors++;
                            newLines.Add("ERROR  pipe " + Raw(p) + " | view " + v.Name + " | " + ex.Message.Split('\n')[0]);
                            continue;
                        }
                        // The new arrow's box blocks later arrows in this view.
                        busy.Add(box);
                        placed.Add(new KeyValuePair<IndependentTag, long>(tag, p));
                        done.Add(p);
                        nNew++;
                        newLines.Add("NEW    pipe " + Raw(p) + " [" + Kind(p) + "] " + dirHow[p] + " -> " + sym.Name + "   water goes " + Compass(f)
                            + "   at " + (int)Math.Round(at * 100) + "%" + (crowded ? "  (NO free spot - check it)" : "") + " | view " + v.Name);
                    }

                    // put every new arrow back on the line of its pipe
                    if (placed.Count > 0)
                    {
                        // Regenerates so the new tags have bounding boxes to measure.
                        doc.Regenerate();
                        var sizes = new List<double>();
                        foreach (KeyValuePair<IndependentTag, long> kv in placed)
                        {
                            try
                            {
                                IndependentTag tag = kv.Key;
                                Node nd = N[kv.Value];
                                double[] r = Rect(vi, tag.get_BoundingBox(v));
                                if (r == null) continue;
                                // Half of the larger side of each new tag, in paper mm, sets the
                                // arrow size used in the following views.
                                sizes.Add(Math.Max(r[2] - r[0], r[3] - r[1]) / vi.Scale * MM / 2);
                                double[] ax = Unit(V2(vi, nd.B - nd.A));
                                if (ax == null) continue;
                                double[] head = UV(vi, tag.TagHeadPosition);
                                // The offset from the tag head to the box centre is split into a
                                // part along the pipe and a part across it. Only the across part
                                // is removed, so the box centre lands on the pipe line without
                                // sliding along it. With axis (1,0) and offset (0.2,0.5), the head
                                // moves by (0,-0.5).
                                double dx = (r[0] + r[2]) / 2 - head[0], dy = (r[1] + r[3]) / 2 - head[1];
                                double along = dx * ax[0] + dy * ax[1];
                                double ox = dx - along * ax[0], oy = dy - along * ax[1];
                                if (Math.Sqrt(ox * ox + oy * oy) > 1e-6) tag.TagHeadPosition = tag.TagHeadPosition - (vi.R * ox + vi.U * oy);
                            }
                            catch { }
                        }
                        // Takes the median half-size, limited to 1–10 mm; sizes 2, 3 and 8 give 3.
                        if (sizes.Count > 0) { sizes.Sort(); halfMm = Math.Max(1, Math.Min(10, sizes[sizes.Count / 2])); }
                    }
                    t.Commit();
                }
                sum.Views++;
                sum.New += nNew; sum.Fixed += nFixed; sum.Right += nRight; sum.Busy += nBusy;
                viewLines.Add("   " + v.Name + "   new " + nNew + "   corrected " + nFixed + "   already right " + nRight + (nBusy > 0 ? "   no free spot " + nBusy : ""));
                // Shift pressed inside the pipe loop ends the run after this view's transaction is
                // committed.
                if (sum.Stopped) break;
            }

            // ---- report
            sum.NoDir = noDir.Count;
            // Directed drain or cold pipes; the rest of dirTo are vent or hot pipes.
            int drains = dirTo.Keys.Count(p => N[p].G == 'D');
            Say("Views done: " + sum.Views + " of " + work.Count + (sum.Stopped ? "   (STOPPED with SHIFT)" : ""));
            foreach (string l in viewLines) Say(l);
            Say("");
            Say("New arrows " + sum.New + "   corrected " + sum.Fixed + "   already right " + sum.Right + "   no free spot " + sum.Busy
                + "   no direction " + sum.NoDir + "   errors " + sum.Errors);
            if (Water)
            {
                Say("Directions: " + drains + " cold pipes, " + (dirTo.Count - drains) + " hot pipes   risers used: " + risers.Count);
                // Lists only the risers still in the graph, at most 80.
                Say("   risers (id / mm): " + string.Join(", ", risers.Where(N.ContainsKey).Take(80).Select(r => Raw(r) + " / " + Math.Round(N[r].Dia))));
                if (wFar.Count > 0)
                {
                    Say("! Networks fed by risers more than 2 m apart (check the arrows between them): " + wFar.Count);
                    foreach (string l in wFar) Say("   " + l);
                }
                if (wEntryVert + wEntry.Count > 0)
                {
                    Say("Networks with no riser in the view, fed from outside the view: " + (wEntryVert + wEntry.Count)
                        + "  (vertical feed " + wEntryVert + ", pipe leaving the view " + wEntry.Count + ")");
                    foreach (string l in wEntry) Say("   check: " + l);
                }
                if (wToward.Count > 0)
                {
                    Say("! Networks with no riser and nothing leaving the view - arrows point TO their angle valves: " + wToward.Count);
                    foreach (string l in wToward) Say("   " + l);
                }
                if (wDead.Count > 0)
                    Say("! Branch ends NOT at an angle valve / fixture (free connector - cut pipe?): " + wDead.Count + " -> " + string.Join(", ", wDead.Take(60)));
            }
            else
                Say("Directions: " + drains + " drain pipes (" + dirHow.Values.Count(x => x == "slope") + " by slope), " + (dirTo.Count - drains)
                    + " vent pipes   down pipes / vent risers used: " + seeds.Count);
            Say("");
            Say("---- NEW ARROWS");
            foreach (string l in newLines) Say(l);
            Say("");
            Say("---- CORRECTED ARROWS: " + fixLines.Count(x => x.StartsWith("FIXED")));
            if (fixLines.Count == 0) Say(s.FixExisting ? "none needed" : "not checked (option off)");
            foreach (string l in fixLines) Say(l);
            Say("");
            if (noDir.Count > 0)
            {
                Say("---- PIPES WITH NO ARROW - direction unknown: " + noDir.Count);
                // Undirected pipes are grouped by reason, then ordered by key.
                foreach (KeyValuePair<long, string> kv in noDir.OrderBy(k => k.Value).ThenBy(k => k.Key)) Say(Raw(kv.Key) + " | " + kv.Value);
                Say("");
            }
            if (conflicts.Count > 0)
            {
                Say("---- DRAIN PIPES SLOPING AGAINST THE WAY TO THE RISER (arrow follows the slope - check the slope): " + conflicts.Count);
                foreach (string l in conflicts) Say(l);
                Say("");
            }
            if (fallbacks.Count > 0)
            {
                Say("---- NETWORKS WITH NO DOWN PIPE IN THE VIEW - flat pipes sent to the lowest open end:");
                foreach (string l in fallbacks) Say(l);
                Say("");
            }
            Say("---- PIPES JOINED ACROSS A GAP (<= " + s.GapMm + " mm): " + bridges.Count);
            foreach (string l in bridges) Say(l);
            return sum;
        }

        // ===================== water solve =====================

        void SolveWater()
        {
            // Nodes touching a riser-size vertical outside the graph count as risers. A vertical
            // graph pipe also counts when it is at least riser diameter (0.5 mm tolerance), long
            // enough, open at one end, and has no angle valve a few hops away.
            foreach (long s in seeds) risers.Add(s);
            foreach (KeyValuePair<long, Node> kv in N)
            {
                Node nd = kv.Value;
                if (!nd.IsPipe || !nd.Vert || nd.Dia < riserDia - 0.5) continue;
                bool open = false;
                for (int k = 0; k < 2; k++)
                    if (nd.EndNb[k].Contains(SINK) || nd.EndFlag[k] == "out" || nd.EndFlag[k] == "free" || (nd.EndNb[k].Count == 0 && nd.EndFlag[k] != "fixture")) open = true;
                if (open && nd.Len >= riserLen && !NearAngle(kv.Key)) risers.Add(kv.Key);
            }

            // Each cold network and each hot network is solved on its own.
            foreach (char g in new[] { 'D', 'V' })
                foreach (List<long> cp in Components(g))
                {
                    List<long> hp = cp.Where(p => N[p].IsPipe && !N[p].Vert).ToList();
                    // A network without a horizontal pipe gets no arrows, so it is skipped.
                    if (hp.Count == 0) continue;
                    List<long> starts = cp.Where(p => risers.Contains(p)).ToList();

                    // more than 2 m between two risers of one network means the model is
                    // missing a pipe between them - the arrows still run, but they are
                    // unreliable over that gap, so the drafter gets an explicit warning
                    if (starts.Count > 1)
                    {
                        // Largest plan distance between the A ends of the pipe risers in this
                        // network.
                        double far = 0;
                        // A fitting that meets a riser outside the view is a start too, but it
                        // has no ends to measure from, so only pipe risers are measured.
                        List<long> ends = starts.Where(r => N[r].IsPipe).ToList();
                        foreach (long r1 in ends) foreach (long r2 in ends)
                        {
                            XYZ a1 = N[r1].A, a2 = N[r2].A;
                            far = Math.Max(far, Math.Sqrt((a1.X - a2.X) * (a1.X - a2.X) + (a1.Y - a2.Y) * (a1.Y - a2.Y)));
                        }
                        // 2 m expressed in feet, about 6.56 ft.
                        if (far > 2.0 / 0.3048)
                            wFar.Add("network of pipe " + Raw(hp[0]) + ": risers " +
                                string.Join(", ", starts.Take(8).Select(r => Raw(r) + "/" + Math.Round(N[r].Dia))) +
                                "  (" + F2(far * 0.3048) + " m apart)");
                    }

                    bool toward = false;   // true = arrows point at the angle valves / cut ends
                    string how = "from riser";

                    if (starts.Count == 0)
                    {
                        // no riser in this view: take the feed from where the pipes leave the view,
                        // or at least from what they end at
                        starts = cp.Where(p => N[p].OutVert || (N[p].IsPipe && N[p].Vert && OutEnds(p).Count > 0)).ToList();
                        how = "from feed outside the view (vertical)";
                        if (starts.Count == 0)
                        {
                            starts = cp.Where(p => N[p].Outside || OutEnds(p).Count > 0).ToList();
                            how = "from where it leaves the view";
                        }
                        // Ends of the chosen starts that lead out are marked with SINK, so they
                        // count as the feed.
                        foreach (long p in starts) foreach (int k in OutEnds(p)) N[p].EndNb[k].Add(SINK);
                        if (starts.Count > 0)
                        {
                            if (how.Contains("vertical"))
                                wEntryVert++;
                            else
                                wEntry.Add("network of pipe " + Raw(hp[0]) + " - " + how + " (" + starts.Count + " place(s))");
                        }
                    }

                    if (starts.Count == 0)
                    {
                        // nothing leaves the view either: arrows point towards the angle valves in the network
                        starts = cp.Where(p => N[p].Angle).ToList();
                        if (starts.Count > 0)
                        {
                            toward = true; how = "to angle valves";
                            wToward.Add("network of pipe " + Raw(hp[0]) + " (" + starts.Count + " angle valve(s))");
                        }
                    }
                    // Shortest path lengths from all starts, staying within this group.
                    Dictionary<long, double> dist = Distances(starts, g);

                    foreach (long e in hp)
                    {
                        Node nd = N[e];
                        double[] d = new double[2];
                        for (int k = 0; k < 2; k++)
                        {
                            double best = double.PositiveInfinity;
                            // Each end takes the smallest distance among its neighbours, with SINK
                            // counting as -1. For example, ends at 0 ft and 4.2 ft make the water
                            // run from A towards B.
                            foreach (long n2 in nd.EndNb[k]) best = Math.Min(best, n2 == SINK ? -1 : Get(dist, n2));
                            d[k] = best;
                            if (nd.EndFlag[k] == "free" && nd.EndNb[k].Count == 0) wDead.Add(Raw(e).ToString());
                        }
                        if (starts.Count == 0) { unres[e] = "no riser and no angle valve in its network"; continue; }
                        // Equal distances cannot pick a side: both infinite means the pipe was not
                        // reached; otherwise the network forms a loop.
                        if (d[0] == d[1]) { unres[e] = double.IsPositiveInfinity(d[0]) ? "not reached from the riser" : "loop - water comes from both sides"; continue; }
                        // From a feed, water runs towards the farther end; towards angle valves,
                        // it runs towards the nearer end.
                        dirTo[e] = toward ? (d[1] < d[0] ? 1 : 0) : (d[1] > d[0] ? 1 : 0);
                        dirHow[e] = how;
                    }
                }
        }

        /// <summary>
        /// Dependent views map to their primary view id; other views, and any failure, use their
        /// own id.
        /// </summary>
        static long PrimaryKey(View v)
        {
            try { ElementId pid = v.GetPrimaryViewId(); if (pid != null && pid != ElementId.InvalidElementId) return Id(pid); } catch { }
            return Id(v.Id);
        }

        /// <summary>
        /// The point at fraction t from a to b; t = 0.35 lies 35 % of the way along.
        /// </summary>
        static XYZ Lerp(XYZ a, XYZ b, double t) { return a + (b - a) * t; }

        /// <summary>
        /// Normalised 2D vector, or null when shorter than 1e-9, so callers skip directions that
        /// vanish.
        /// </summary>
        static double[] Unit(double[] v)
        {
            double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
            return l > 1e-9 ? new[] { v[0] / l, v[1] / l } : null;
        }

        // the same direction, turned so that it reads left to right (or bottom to top when vertical)
        static double[] Readable(double[] d)
        {
            // Flips vectors that point left, or straight down: (-0.6, 0.8) becomes (0.6, -0.8),
            // and (0, -1) becomes (0, 1).
            if (d[0] < -1e-6 || (Math.Abs(d[0]) <= 1e-6 && d[1] < 0)) return new[] { -d[0], -d[1] };
            return d;
        }

        /// <summary>
        /// For a directed pipe, gives the unit drawing direction A→B in the view and the unit flow
        /// direction (A→B when dirTo is 1, B→A when it is 0). Returns false when either direction
        /// vanishes in the view.
        /// </summary>
        bool Axes(ViewInfo vi, long p, out double[] pd, out double[] f)
        {
            pd = f = null;
            int sg;
            if (!dirTo.TryGetValue(p, out sg)) return false;
            Node nd = N[p];
            XYZ d = nd.B - nd.A;
            pd = Unit(V2(vi, d));
            if (pd == null) return false;
            f = Unit(V2(vi, sg == 1 ? d : d.Negate()));
            return f != null;
        }

        /// <summary>
        /// The rule axis is the drawing direction, turned readable for the reading rule. When it
        /// agrees with the flow, times ruleSign, the first type (+1) is needed; otherwise the
        /// second (-1). For a pipe drawn right to left with the flow to the right under reading+,
        /// readable (1,0) · (1,0) &gt; 0 gives +1.
        /// </summary>
        int NeedRole(ViewInfo vi, long p, out double[] f)
        {
            double[] pd;
            if (!Axes(vi, p, out pd, out f)) return 0;
            double[] pdR = ruleAxis == 0 ? Readable(pd) : pd;
            return ruleSign * Dot(pdR, f) > 0 ? 1 : -1;
        }

        // system label of a pipe for the report
        string Kind(long p) { return Water ? (N[p].G == 'V' ? "HOT" : "COLD") : (N[p].G == 'V' ? "VENT" : "DRAIN"); }

        // is there an angle valve within a few link hops through plain pipes/accessories?
        bool NearAngle(long i)
        {
            // Depth-limited walk: the direct neighbours are depth 0, and only non-pipe nodes below
            // depth 2 are expanded. An angle valve within three hops through fittings and
            // accessories returns true; pipes are checked but not passed through.
            var seen = new HashSet<long> { i };
            var st = new Stack<KeyValuePair<long, int>>();
            foreach (long n in N[i].Adj) if (N.ContainsKey(n)) st.Push(new KeyValuePair<long, int>(n, 0));
            while (st.Count > 0)
            {
                KeyValuePair<long, int> cur = st.Pop();
                if (!seen.Add(cur.Key)) continue;
                Node nd = N[cur.Key];
                if (nd.Angle) return true;
                if (!nd.IsPipe && cur.Value < 2)
                    foreach (long n in nd.Adj) if (N.ContainsKey(n)) st.Push(new KeyValuePair<long, int>(n, cur.Value + 1));
            }
            return false;
        }

        /// <summary>
        /// Indexes of the pipe ends flagged "out"; empty for fittings.
        /// </summary>
        List<int> OutEnds(long n)
        {
            var o = new List<int>();
            Node nd = N[n];
            if (!nd.IsPipe) return o;
            for (int k = 0; k < 2; k++) if (nd.EndFlag[k] == "out") o.Add(k);
            return o;
        }

        // ===================== connectivity =====================

        static double Get(Dictionary<long, double> d, long k) { double v; return d.TryGetValue(k, out v) ? v : double.PositiveInfinity; }

        /// <summary>
        /// Dijkstra from all starts at 0 over the nodes of group g. Entering a pipe costs its
        /// length and entering a fitting costs nothing, so start fitting → 3 ft pipe → tee → 2 ft
        /// pipe gives 0, 3, 3, 5.
        /// </summary>
        Dictionary<long, double> Distances(List<long> starts, char g)
        {
            var dist = new Dictionary<long, double>();
            var pq = new SortedSet<Tuple<double, long>>();
            foreach (long start in starts) { dist[start] = 0; pq.Add(Tuple.Create(0.0, start)); }
            while (pq.Count > 0)
            {
                Tuple<double, long> cur = pq.Min; pq.Remove(cur);
                // Stale queue entries, left behind when a shorter distance was found later, are
                // skipped.
                if (cur.Item1 > Get(dist, cur.Item2)) continue;
                foreach (long nb in N[cur.Item2].Adj)
                {
                    Node nn;
                    if (!N.TryGetValue(nb, out nn) || nn.G != g) continue;
                    double nd = cur.Item1 + (nn.IsPipe ? nn.Len : 0);
                    if (nd < Get(dist, nb)) { dist[nb] = nd; pq.Add(Tuple.Create(nd, nb)); }
                }
            }
            return dist;
        }

        /// <summary>
        /// Which end a point belongs to: the nearer end if it lies within a quarter of the length
        /// (at least 0.05 ft), otherwise -1 for a point along the pipe. On a 4 ft pipe, a point 0.8
        /// ft from A gives 0; a point 2 ft from both ends gives -1.
        /// </summary>
        int EndIndex(Node nd, XYZ p)
        {
            double tol = Math.Max(0.25 * nd.Len, 0.05);
            double d0 = nd.A.DistanceTo(p), d1 = nd.B.DistanceTo(p);
            if (Math.Min(d0, d1) > tol) return -1;          // in the middle of the pipe
            return d0 <= d1 ? 0 : 1;
        }
        /// <summary>
        /// Joins j to i: j always goes into Adj, and for a pipe at a known end also into that end's
        /// neighbours, clearing an "open" or "free" flag. The join is one-way, so callers add the
        /// reverse themselves.
        /// </summary>
        void Put(long i, int k, long j)
        {
            Node a = N[i];
            a.Adj.Add(j);
            if (!a.IsPipe || k < 0) return;
            a.EndNb[k].Add(j);
            if (a.EndFlag[k] == "open" || a.EndFlag[k] == "free") a.EndFlag[k] = null;
        }

        /// <summary>
        /// The first pass reads every connector. Joined connectors link to same-group nodes, or
        /// classify what lies outside the graph (fixture, seed, outside feed, open end). Unjoined
        /// connectors become OpenC records, which are then paired when close, and any left over are
        /// snapped onto another pipe's line.
        /// </summary>
        void Connect()
        {
            var ops = new List<OpenC>();
            foreach (KeyValuePair<long, Node> kv in N)
            {
                long i = kv.Key; Node nd = kv.Value;
                foreach (Connector c in Conns(nd.E))
                {
                    // connector points live in their OWN model - bring them into the host model
                    XYZ org;
                    try { org = nd.T == null ? c.Origin : nd.T.OfPoint(c.Origin); }
                    catch { continue; }
                    // Fittings get -1, so only their Adj is filled.
                    int k = nd.IsPipe ? EndIndex(nd, org) : -1;
                    List<Connector> rs = Refs(c, nd.Raw);
                    if (rs.Count == 0)
                    {
                        ops.Add(new OpenC { I = i, K = k, P = org, R = Radius(c) });
                        // An unjoined pipe end becomes "free" in water mode and "open" in drain
                        // mode, unless it is already flagged or joined.
                        if (k >= 0 && nd.EndFlag[k] == null && nd.EndNb[k].Count == 0) nd.EndFlag[k] = Water ? "free" : "open";
                    }
                    else foreach (Connector o in rs)
                        {
                            Element oe = o.Owner;
                            long oeKey = KeyOf(nd.Inst, oe, false);   // a ref always lives in the same model as its owner
                            Node onn;
                            if (N.TryGetValue(oeKey, out onn))
                            {
                                // Graph neighbours of the other group are not joined, which keeps
                                // drain and vent (or cold and hot) apart.
                                if (onn.G == nd.G) Put(i, k, oeKey);
                            }
                            else
                            {
                                long cat = Cat(oe);
                                // A fixture marks the pipe end instead of joining it.
                                if (cat == C_FIX) { if (k >= 0 && nd.EndFlag[k] == null) nd.EndFlag[k] = "fixture"; continue; }
                                char g2 = GroupOf(oe);
                                // An element of the other group is ignored; one with no group, or
                                // with this group, can still be a seed or an outside end.
                                if (g2 != 0 && g2 != nd.G) continue;
                                // a down pipe or a vertical riser is where the network is fed from
                                XYZ x0 = null, x1 = null;
                                bool seed = false;
                                bool vert = (cat == C_PIPE || cat == C_FLEX) && Geo(oe, nd.T, out x0, out x1) && IsVert(x0, x1);
                                if (vert && Water) seed = DiaMm(oe) >= riserDia - 0.5;   // a down pipe of riser size is the feed
                                else if (vert)
                                {
                                    // For a drain, an outside vertical pipe is a down pipe only
                                    // when its upper end is the one at this connector; ends at 3 m
                                    // and 0 m with the connector at 3 m make it a seed.
                                    if (nd.G == 'D') { XYZ hi = x0.Z >= x1.Z ? x0 : x1, lo = x0.Z >= x1.Z ? x1 : x0; seed = hi.DistanceTo(org) < lo.DistanceTo(org); }   // the high end meets the drain
                                    else seed = DiaMm(oe) > ventDia + 1e-6;
                                }
                                // A seed end gets SINK as a neighbour, so the solve starts there.
                                if (seed) { seeds.Add(i); if (k >= 0) nd.EndNb[k].Add(SINK); }
                                else if (Water) { nd.Outside = true; if (vert) nd.OutVert = true; if (k >= 0 && nd.EndNb[k].Count == 0) nd.EndFlag[k] = "out"; }
                                else if (k >= 0 && nd.EndNb[k].Count == 0 && nd.EndFlag[k] == null) nd.EndFlag[k] = "open";
                            }
                        }
                }
            }

            // close small gaps between pipes of the same side that are not joined by connectors (nearest first)
            double cell = Math.Max(gap, 1e-6);
            // Grid with a cell size equal to gap. Any two points within gap lie in the same or an
            // adjacent cell, so only the 27 surrounding cells are searched.
            Func<XYZ, int, int, int, string> cellOf = (p, dx, dy, dz) =>
                ((long)Math.Floor(p.X / cell) + dx) + "," + ((long)Math.Floor(p.Y / cell) + dy) + "," + ((long)Math.Floor(p.Z / cell) + dz);
            var grid = new Dictionary<string, List<int>>();
            for (int i = 0; i < ops.Count; i++)
            {
                string key = cellOf(ops[i].P, 0, 0, 0);
                List<int> l;
                if (!grid.TryGetValue(key, out l)) grid[key] = l = new List<int>();
                l.Add(i);
            }
            var done = new HashSet<int>();
            // Greedy pairing in list order. Each open connector takes its nearest partner within
            // gap that has the same group, is not already adjacent, and has a similar radius; both
            // connectors are then used up.
            for (int a = 0; a < ops.Count; a++)
            {
                if (done.Contains(a)) continue;
                OpenC oa = ops[a];
                if (!N.ContainsKey(oa.I)) continue;
                int bi = -1; double bd = double.MaxValue;
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                        {
                            List<int> l;
                            if (!grid.TryGetValue(cellOf(oa.P, dx, dy, dz), out l)) continue;
                            foreach (int v in l)
                            {
                                if (v == a || done.Contains(v)) continue;
                                OpenC ov = ops[v];
                                if (ov.I == oa.I || !N.ContainsKey(ov.I) || N[ov.I].G != N[oa.I].G || N[oa.I].Adj.Contains(ov.I)) continue;
                                double dist = oa.P.DistanceTo(ov.P);
                                if (dist > gap) continue;
                                // Radius check: radii of 50 and 55 differ by 5 / 55, about 9 %,
                                // which passes at a 10 % tolerance.
                                if (oa.R > 0 && ov.R > 0 && Math.Abs(oa.R - ov.R) / Math.Max(oa.R, ov.R) > sizeTol) continue;
                                if (dist < bd) { bd = dist; bi = v; }
                            }
                        }
                if (bi >= 0)
                {
                    OpenC ob = ops[bi];
                    Put(oa.I, oa.K, ob.I); Put(ob.I, ob.K, oa.I);
                    done.Add(a); done.Add(bi);
                    // Bridge lengths are written to the report in mm.
                    bridges.Add(Raw(oa.I) + " <-> " + Raw(ob.I) + "   " + Math.Round(bd * MM) + " mm (connector)");
                }
            }

            // a free end of a drain or vent pipe that ends against ANOTHER pipe touches it there
            var cand = N.Where(k => k.Value.IsPipe).ToList();
            // Connectors still unpaired may end on another pipe of the same group. A box check
            // widened by gap comes first, then the true point-to-segment distance.
            for (int a = 0; a < ops.Count; a++)
            {
                if (done.Contains(a)) continue;
                OpenC oa = ops[a];
                if (!N.ContainsKey(oa.I)) continue;
                long best = -1;
                double bd = double.MaxValue;
                foreach (var kv in cand)
                {
                    Node pp = kv.Value;
                    if (kv.Key == oa.I || pp.G != N[oa.I].G || N[oa.I].Adj.Contains(kv.Key)) continue;
                    if (oa.P.X < Math.Min(pp.A.X, pp.B.X) - gap || oa.P.X > Math.Max(pp.A.X, pp.B.X) + gap) continue;
                    if (oa.P.Y < Math.Min(pp.A.Y, pp.B.Y) - gap || oa.P.Y > Math.Max(pp.A.Y, pp.B.Y) + gap) continue;
                    if (oa.P.Z < Math.Min(pp.A.Z, pp.B.Z) - gap || oa.P.Z > Math.Max(pp.A.Z, pp.B.Z) + gap) continue;
                    double dd = SegDist(oa.P, pp.A, pp.B);
                    if (dd <= gap && dd < bd) { bd = dd; best = kv.Key; }
                }
                if (best >= 0)
                {
                    Put(oa.I, oa.K, best);
                    // The other pipe is joined at the end nearest the point, or only in Adj when
                    // the point lies along its middle.
                    Put(best, EndIndex(N[best], oa.P), oa.I);
                    done.Add(a);
                    bridges.Add(Raw(oa.I) + " -> pipe " + Raw(best) + "   " + Math.Round(bd * MM) + " mm (touches the pipe)");
                }
            }
        }

        /// <summary>
        /// Distance from p to segment ab, found by clamping the projection to 0..1; a zero-length
        /// segment uses a.
        /// </summary>
        static double SegDist(XYZ p, XYZ a, XYZ b)
        {
            XYZ ab = b - a;
            double l2 = ab.DotProduct(ab);
            if (l2 < 1e-12) return p.DistanceTo(a);
            double t = Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / l2));
            return p.DistanceTo(a + ab * t);
        }

        // is there a NON-vertical pipe reachable from the start (walking adjacent components)?
        // a pipe with no horizontal pipe on it anywhere else is the head of a vent/down stack
        bool ReachesHorizontal(IEnumerable<long> starts, long me)
        {
            // Walks from the given neighbours without ever going back through me, and SINK is not
            // walked. A pipe ends the walk (true when non-vertical), while fittings are passed
            // through up to depth 4.
            var seen = new HashSet<long> { me };
            var st = new Stack<KeyValuePair<long, int>>();
            foreach (long s in starts) if (s != SINK && N.ContainsKey(s)) st.Push(new KeyValuePair<long, int>(s, 0));
            while (st.Count > 0)
            {
                KeyValuePair<long, int> cur = st.Pop();
                if (!seen.Add(cur.Key)) continue;
                Node nd = N[cur.Key];
                if (nd.IsPipe) { if (!nd.Vert) return true; continue; }
                if (cur.Value >= 4) continue;
                foreach (long n in nd.Adj) if (N.ContainsKey(n)) st.Push(new KeyValuePair<long, int>(n, cur.Value + 1));
            }
            return false;
        }

        /// <summary>
        /// Connected groups of the nodes of group g, found by iterative depth-first search. Links
        /// to the other group or to removed nodes are not followed.
        /// </summary>
        List<List<long>> Components(char g)
        {
            var seen = new HashSet<long>();
            var res = new List<List<long>>();
            foreach (KeyValuePair<long, Node> kv in N)
            {
                if (kv.Value.G != g || seen.Contains(kv.Key)) continue;
                var comp = new List<long>();
                var st = new Stack<long>(); st.Push(kv.Key); seen.Add(kv.Key);
                while (st.Count > 0)
                {
                    long cur = st.Pop(); comp.Add(cur);
                    foreach (long n in N[cur].Adj)
                    {
                        Node nn;
                        if (N.TryGetValue(n, out nn) && nn.G == g && seen.Add(n)) st.Push(n);
                    }
                }
                res.Add(comp);
            }
            return res;
        }

        /// <summary>
        /// Water mode has its own solve. For drain and vent, seeds are chosen first; then each
        /// network's horizontal pipes are directed by slope (drain only) or by their distance to
        /// the seeds.
        /// </summary>
        void Solve()
        {
            if (Water) { SolveWater(); return; }
            // drain: every vertical pipe with a horizontal pipe on it is a down pipe and feeds downwards
            // vent : every vent pipe bigger than the riser size (in dia.mm) is a riser and feeds upwards
            foreach (KeyValuePair<long, Node> kv in N)
            {
                Node nd = kv.Value;
                if (!nd.IsPipe || !nd.Vert) continue;
                if (nd.G == 'V')
                {
                    if (nd.Dia > ventDia + 1e-6) seeds.Add(kv.Key);
                }
                else if (nd.G == 'D')
                {
                    // down pipe: the end that carries a horizontal pipe above is the top
                    int topK = nd.A.Z >= nd.B.Z ? 0 : 1;
                    // A down pipe is a source only when pipes hang off its top end and none off
                    // its bottom end; topK is the higher end.
                    if (ReachesHorizontal(nd.EndNb[topK], kv.Key) && !ReachesHorizontal(nd.EndNb[1 - topK], kv.Key))
                        seeds.Add(kv.Key);   // a down pipe whose both ends carry pipes is a through pipe - not a source
                }
            }

            foreach (char g in new[] { 'D', 'V' })
                foreach (List<long> comp in Components(g))
                {
                    List<long> horiz = comp.Where(n => N[n].IsPipe && !N[n].Vert).ToList();
                    if (horiz.Count == 0) continue;
                    List<long> starts = comp.Where(seeds.Contains).ToList();
                    bool openFlow = false;
                    // A drain network without a down pipe falls back to its lowest open, unjoined
                    // horizontal end as the outlet.
                    if (starts.Count == 0 && g == 'D')
                    {
                        long low = -1; int lowK = -1; double lowZ = double.MaxValue;
                        foreach (long p in horiz)
                            for (int k = 0; k < 2; k++)
                            {
                                Node np = N[p];
                                if (np.EndFlag[k] != "open" || np.EndNb[k].Count > 0) continue;
                                double z = k == 0 ? np.A.Z : np.B.Z;
                                if (z < lowZ) { lowZ = z; low = p; lowK = k; }
                            }
                        if (low >= 0)
                        {
                            N[low].EndNb[lowK].Add(SINK);
                            starts.Add(low);
                            openFlow = true;
                            fallbacks.Add("open end of pipe " + Raw(low) + " at level " + Math.Round(lowZ * MM) + " mm");
                        }
                    }
                    Dictionary<long, double> dist = Distances(starts, g);
                    foreach (long p in horiz)
                    {
                        Node nd = N[p];
                        double d0 = double.PositiveInfinity, d1 = double.PositiveInfinity;
                        foreach (long n in nd.EndNb[0]) d0 = Math.Min(d0, n == SINK ? -1 : Get(dist, n));
                        foreach (long n in nd.EndNb[1]) d1 = Math.Min(d1, n == SINK ? -1 : Get(dist, n));

                        int to = d0 == d1 ? -1 : (d1 < d0 ? 1 : 0);   // arrow head is the end with the SMALLER source distance

                        double sp = SlopePct(nd.A, nd.B);
                        // Drain pipes sloping at least flatPct follow the slope towards their
                        // lower end, even against the way through the network; 1.00 % with flatPct
                        // 0.5 uses the slope.
                        if (g == 'D' && sp >= flatPct)
                        {
                            // slope comes first. if it points against the way to the riser, say so - never guess
                            int sTo = nd.B.Z < nd.A.Z ? 1 : 0;
                            // A slope that disagrees with the network way is only listed; the
                            // arrow still follows the slope.
                            if (to >= 0 && to != sTo) conflicts.Add("pipe " + Raw(p) + "   slope " + F2(sp) + " %");
                            dirTo[p] = sTo; dirHow[p] = "slope"; continue;
                        }
                        // Otherwise the way through the network gives the direction, labelled by
                        // how the start was found.
                        if (to >= 0) { dirTo[p] = to; dirHow[p] = openFlow ? "open end" : (g == 'V' ? "to vent riser" : "network"); continue; }

                        if (starts.Count == 0) unres[p] = g == 'V' ? "vent network without a riser > " + ventDia + " mm in the view" : "flat, no down pipe and no open end in its network";
                        else unres[p] = "flat, both ends the same way (loop / not connected)";
                    }
                }
        }

        // ===================== one view =====================

        class Old { public IndependentTag Tag; public long Pipe; public ArrowFam Fam; public int Role; }
        /// <summary>
        /// Per-view data for one run: axes and scale for paper-space maths, the pipes seen in the
        /// view, and the existing arrows found there.
        /// </summary>
        class ViewInfo
        {
            public View V;
            public long Key;       // primary view id - dependent views share it
            public bool Place = true; // arrows go on this view (a master plan may only be read)
            public XYZ R, U;
            public double Scale;
            /// <summary>
            /// A pipe can appear in several ViewInfos; the per-primary-view tagged map stops
            /// duplicate arrows.
            /// </summary>
            public readonly List<long> Pipes = new List<long>();
            public readonly List<Old> Existing = new List<Old>();
        }

        /// <summary>
        /// Counters shown in the dialog and in the report. Stopped is set when Shift ends the run
        /// early.
        /// </summary>
        class Summary { public int Views, New, Fixed, Right, Busy, NoDir, Errors; public bool Stopped; }
        /// <summary>
        /// Thrown from the rule check to cancel the whole run without an error message.
        /// </summary>
        class UserCancelled : Exception { }

        // ===================== where an arrow has to point =====================

        // direction in view coordinates (right, up)
        static double[] V2(ViewInfo vi, XYZ d)
        {
            // Projection onto the view's right and up axes; in a plan view this drops the height.
            return new[] { d.DotProduct(vi.R), d.DotProduct(vi.U) };
        }
        /// <summary>
        /// Points use the same projection, so positions and sizes share one view frame.
        /// </summary>
        static double[] UV(ViewInfo vi, XYZ p)
        {
            return V2(vi, p);
        }
        static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1];
        }

        // ===================== load =====================

        IEnumerable<Element> LinkedInView(View v, RevitLinkInstance li, List<BuiltInCategory> cats, List<string> approx)
        {
            // When the link-aware collector exists, the view's own visibility decides what is
            // collected. When it is missing or fails, elements are taken from the link document by
            // crop box in plan and by view-range heights, and the view name is noted as
            // approximate.
            if (LinkCollector != null)
            {
                try
                {
                    return ((FilteredElementCollector)LinkCollector.Invoke(new object[] { doc, v.Id, li.Id }))
                        .WherePasses(new ElementMulticategoryFilter(cats)).WhereElementIsNotElementType().ToList();
                }
                catch { /* fall through to the box/level approximation */ }
            }
            approx.Add(v.Name);
            var found = new List<Element>();
            Document ld = li.GetLinkDocument();
            if (ld == null) return found;
            Transform T = li.GetTotalTransform();
            // Without a view range or an active crop box, the corresponding limit stays open.
            double minZ = double.MinValue, maxZ = double.MaxValue;
            try
            {
                var vp = v as ViewPlan;
                PlanViewRange pvr = vp != null ? vp.GetViewRange() : null;
                if (pvr != null)
                {
                    // The bottom is the view-depth plane and the top the cut plane, each as level
                    // elevation plus offset.
                    Level bot = doc.GetElement(pvr.GetLevelId(PlanViewPlane.ViewDepthPlane)) as Level;
                    Level top = doc.GetElement(pvr.GetLevelId(PlanViewPlane.CutPlane)) as Level;
                    if (bot != null) minZ = bot.Elevation + pvr.GetOffset(PlanViewPlane.ViewDepthPlane);
                    if (top != null) maxZ = top.Elevation + pvr.GetOffset(PlanViewPlane.CutPlane);
                }
            }
            catch { }
            double[] box = null;
            try
            {
                if (v.CropBoxActive)
                {
                    BoundingBoxXYZ cb = v.CropBox;
                    var xs = new List<double>();
                    var ys = new List<double>();
                    foreach (double x in new[] { cb.Min.X, cb.Max.X })
                        foreach (double y in new[] { cb.Min.Y, cb.Max.Y })
                        {
                            // Crop box corners are mapped through its transform into model
                            // coordinates before the plan extent is taken.
                            XYZ p = cb.Transform.OfPoint(new XYZ(x, y, cb.Min.Z));
                            xs.Add(p.X); ys.Add(p.Y);
                        }
                    box = new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max() };
                }
            }
            catch { box = null; }
            foreach (Element e in new FilteredElementCollector(ld).WherePasses(new ElementMulticategoryFilter(cats)).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                // Each element's box is moved into host coordinates and kept when it overlaps the
                // crop extent and the height range.
                XYZ p1 = T.OfPoint(bb.Min), p2 = T.OfPoint(bb.Max);
                double x1 = Math.Min(p1.X, p2.X), x2 = Math.Max(p1.X, p2.X);
                double y1 = Math.Min(p1.Y, p2.Y), y2 = Math.Max(p1.Y, p2.Y);
                double z1 = Math.Min(p1.Z, p2.Z), z2 = Math.Max(p1.Z, p2.Z);
                if (box != null && (x2 < box[0] || x1 > box[2] || y2 < box[1] || y1 > box[3])) continue;
                if (z2 < minZ || z1 > maxZ) continue;
                found.Add(e);
            }
            return found;
        }

        static string RuleName(int axis, int sign)
        {
            if (axis == 0) return sign > 0 ? "TOP points right / up on the sheet" : "TOP points left / down on the sheet";
            return sign > 0 ? "TOP follows the pipe drawing direction" : "TOP points against the pipe drawing direction";
        }

        /// <summary>
        /// Adds an element once per run under its key and lists the pipe in the view. Pipes without
        /// a system are dropped; other elements without one get '?' for later resolution.
        /// </summary>
        void AddNode(Element e, RevitLinkInstance inst, ViewInfo vi)
        {
            long key = KeyOf(inst, e, true);
            if (!N.ContainsKey(key))
            {
                long cat = Cat(e);
                bool isPipe = cat == C_PIPE || cat == C_FLEX;
                char g = GroupOf(e);
                if (g == 0 && isPipe) return;
                Transform T = inst == null ? null : inst.GetTotalTransform();
                var nd = new Node { E = e, G = g != 0 ? g : '?', IsPipe = isPipe, Taggable = cat == C_PIPE, Raw = Id(e.Id), T = T, Inst = inst, Angle = cat == C_ACC && IsAngle(e) };
                if (isPipe)
                {
                    XYZ a, b;
                    // A pipe without usable end points is not added.
                    if (!Geo(e, T, out a, out b)) return;
                    nd.A = a; nd.B = b;
                    nd.Vert = IsVert(a, b);
                    nd.Len = a.DistanceTo(b);
                    nd.Dia = DiaMm(e);
                }
                N[key] = nd;
            }
            // Every view that shows the pipe lists it, even when the node already existed.
            if (N[key].IsPipe) vi.Pipes.Add(key);
        }

        /// <summary>
        /// Eight 45° sectors centred on the axes. (1,1) is at 45°, and (45 + 22.5) / 45 gives 1,
        /// which is up-right; (0.9, -0.1) is at about 353.7°, which gives 8 mod 8 = 0, which is
        /// right.
        /// </summary>
        static string Compass(double[] d)
        {
            if (d == null) return "?";
            string[] names = { "right", "up-right", "up", "up-left", "left", "down-left", "down", "down-right" };
            double ang = Math.Atan2(d[1], d[0]) * 180.0 / Math.PI;
            if (ang < 0) ang += 360.0;
            return names[((int)((ang + 22.5) / 45.0)) % 8];
        }

        /// <summary>
        /// Projects the four bottom corners of a box, through its transform when present, into view
        /// coordinates. Returns [minU, minV, maxU, maxV], or null when there is no box.
        /// </summary>
        static double[] Rect(ViewInfo vi, BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            Transform T = bb.Transform;
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                {
                    XYZ p = new XYZ(x, y, bb.Min.Z);
                    if (T != null) p = T.OfPoint(p);
                    double[] uv = UV(vi, p);
                    minU = Math.Min(minU, uv[0]); minV = Math.Min(minV, uv[1]);
                    maxU = Math.Max(maxU, uv[0]); maxV = Math.Max(maxV, uv[1]);
                }
            return new[] { minU, minV, maxU, maxV };
        }

        /// <summary>
        /// Overlap test of two [minU, minV, maxU, maxV] rectangles; touching edges count as a hit.
        /// </summary>
        static bool Hit(double[] a, double[] b)
        {
            return a[2] >= b[0] && b[2] >= a[0] && a[3] >= b[1] && b[3] >= a[1];
        }
    }
}
