/*
 * Places flow-direction arrow tags on the horizontal pipes of plan views and corrects existing
 * arrows whose type points the wrong way. ExecuteLicensed reads the selection and the model's
 * systems, shows the settings form, checks the chosen families and resolves the views to work on,
 * then calls Run inside one transaction group. Run collects pipes, fittings and accessories of
 * each view into the shared node map N and gives unresolved accessories a group from their
 * neighbours. It then calls Connect to build the adjacency, and SolveDrain and/or SolveChw to fill
 * dirTo with the end each pipe's flow heads to. Finally it retypes or creates tags view by view,
 * each view in its own transaction. Every finding is added to the report list, which is written to
 * a text file and offered to the user before the group is kept or rolled back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Control = System.Windows.Forms.Control;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    /// <summary>
    /// OBNEVAN MP PIPE ARROWS
    ///
    /// Puts the flow arrow tag on the horizontal pipes of the ticked systems and corrects
    /// existing arrows that point the wrong way:
    ///   chilled water supply - pointing away from the riser
    ///   chilled water return - pointing towards the riser
    ///   drain / vent         - pointing towards the down pipe / vent riser
    ///
    /// The direction is taken from the model. Neighbour pipes are gathered at the connectors,
    /// then open ends lying within the gap of each other or of a pipe body are joined.
    /// Pipes with no direction are reported rather than guessed, and the full report
    /// is saved to a file.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class MPPipeArrowsCommand : IExternalCommand
    {
        /// <summary>
        /// Used both as the caption of every dialog and as the name of the transaction group, so
        /// the whole run shows as one undo entry under this name.
        /// </summary>
        private const string Title = "OBNEVAN MP PIPE ARROWS";
        /// <summary>
        /// Millimetres per foot: internal lengths in feet are multiplied by it for report and
        /// diameter values in mm, and settings given in mm are divided by it before they are
        /// compared with model coordinates.
        /// </summary>
        private const double MM = 304.8;
        /// <summary>
        /// Sentinel neighbour id put into a pipe end's EndNb to mark that end as reaching a riser,
        /// down pipe or chosen entry; Ends scores it -1 so it beats any real distance, which starts
        /// at 0.
        /// </summary>
        private const long SINK = -1;

        // places tried along the pipe, middle first
        private static readonly double[] Positions = { 0.5, 0.35, 0.65, 0.25, 0.75, 0.15, 0.85 };

        /// <summary>
        /// IsChw needs at least one of these substrings in the element's system text.
        /// </summary>
        private static readonly string[] ChwInclude = { "CHW", "CHILLED" };
        /// <summary>
        /// Checked before ChwInclude, so a system text such as CHWRR, which also contains CHW, is
        /// rejected outright.
        /// </summary>
        private static readonly string[] ChwExclude = { "CHWRR", "REVERSE RETURN", "DRAIN", "CDP", "CONDENSATE" };

        /// <summary>
        /// Compared with the numeric category id returned by Cat: the first two make an element a
        /// pipe node (only the first is Taggable), and in Connect the last two mark a neighbour as
        /// a terminal.
        /// </summary>
        private static readonly long C_PIPE = -2008044;
        private static readonly long C_FLEX = -2008050;
        private static readonly long C_FIX = -2001160;
        private static readonly long C_EQ = -2001140;

        /// <summary>
        /// Set by ExecuteLicensed before anything else runs; every collector and transaction in Run
        /// works on it.
        /// </summary>
        private Document doc;
        /// <summary>
        /// Loaded settings, replaced by the form's result; its Drain, Vent, sizes and rule drive
        /// classification and direction.
        /// </summary>
        private MPPipeArrowsSettings S;

        /// <summary>
        /// One node per element id collected from the views in scope; only elements that got a
        /// group are kept. Connect, Components, Distances and both solvers read it, and many
        /// lookups index N directly, so ids outside it must be filtered first.
        /// </summary>
        private readonly Dictionary<long, Node> N = new Dictionary<long, Node>();
        /// <summary>
        /// Elements whose connector meets a vertical pipe outside N that Connect judged a sink;
        /// both solvers take their sources from it, filtered by group.
        /// </summary>
        private readonly HashSet<long> seedsOut = new HashSet<long>();
        /// <summary>
        /// 0 means the flow heads to end A, 1 to end B of the pipe's location curve; only
        /// horizontal pipes with a solved direction get an entry.
        /// </summary>
        private readonly Dictionary<long, int> dirTo = new Dictionary<long, int>();   // end the flow heads to
        /// <summary>
        /// Text naming how the direction was found; set together with dirTo, so reading it for a
        /// pipe that NeedRole accepted always finds a key.
        /// </summary>
        private readonly Dictionary<long, string> dirHow = new Dictionary<long, string>();
        /// <summary>
        /// Reason a pipe got no direction; its count also appears in the closing dialogs.
        /// </summary>
        private readonly Dictionary<long, string> unres = new Dictionary<long, string>();
        /// <summary>
        /// Report lines in order; WriteReport joins them with new lines.
        /// </summary>
        private readonly List<string> report = new List<string>();
        private readonly List<string> bridges = new List<string>();
        private readonly List<string> slopeAgainst = new List<string>();
        private readonly List<string> fallbacks = new List<string>();
        private readonly List<string> entries = new List<string>();
        private readonly List<string> toward = new List<string>();
        /// <summary>
        /// Pressurised pipes accepted as chilled water risers; filled by SolveChw and listed in the
        /// report with their diameters.
        /// </summary>
        private readonly HashSet<long> risers = new HashSet<long>();
        /// <summary>
        /// Case-insensitive token sets from the settings, filled in Run before GroupOf is first
        /// called; GroupOf depends on them being set.
        /// </summary>
        private HashSet<string> drainSet, ventSet;
        /// <summary>
        /// gap and minLen are in feet and sizeTol is a fraction, all converted from the settings at
        /// the start of Run.
        /// </summary>
        private double gap, sizeTol, minLen;
        /// <summary>
        /// ruleAxis 0 measures a flow against the reading direction and 1 against the pipe's own A
        /// to B axis; ruleSign -1 swaps which tag type means agreement.
        /// </summary>
        private int ruleAxis, ruleSign = 1;
        private readonly Dictionary<string, string> sysCache = new Dictionary<string, string>();

        /// <summary>
        /// A null line is stored as an empty string, so the joined report shows a blank line
        /// instead of failing.
        /// </summary>
        private void Say(string s) { report.Add(s ?? ""); }

        // ------------------------------------------------------------------ helpers

        private static long Id(ElementId id) { return HidePipesCommand.Id(id); }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark in the report whatever the machine's
        /// locale.
        /// </summary>
        private static string F2(double v) { return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Polled between views and between pipes so the user can stop a long run; equality with
        /// Keys.Shift means Shift held alone, without Ctrl or Alt, and any failure reading the keys
        /// counts as not pressed.
        /// </summary>
        private static bool Shift()
        {
            try { return Control.ModifierKeys == Keys.Shift; } catch { return false; }
        }

        /// <summary>
        /// S and R are the chilled water supply and return groups, D and V the gravity drain and
        /// vent groups; Kind turns a group into its report label, '?' for anything else.
        /// </summary>
        private static bool Press(char g) { return g == 'S' || g == 'R'; }
        private static bool Grav(char g) { return g == 'D' || g == 'V'; }
        private static string Kind(char g) { return g == 'S' ? "CHWS" : g == 'R' ? "CHWR" : g == 'V' ? "VENT" : g == 'D' ? "DRAIN" : "?"; }

        /// <summary>
        /// Entry point called by Revit; returns Cancelled without touching the model when the
        /// license check fails.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;

            return ExecuteLicensed(data, ref message, elements);
        }

        /// <summary>
        /// Runs the whole command: checks, dialog, scope, then Run inside a transaction group,
        /// ending in Succeeded only when the user keeps the changes.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = data.Application.ActiveUIDocument;
            // Without an active document there is nothing to read, so the command fails with a
            // message.
            if (uiDoc == null) { message = "Open a project first."; return Result.Failed; }
            doc = uiDoc.Document;
            View view = doc.ActiveView;
            // Decides whether the active view itself can be processed; selections and the
            // active-view mode both need a plan.
            bool planView = IsPlan(view);

            // only the pipe tag families with a top and a bottom type are offered
            Dictionary<string, ArrowFam> fams = DrainArrowsFamilies(doc);
            // With no suitable tag family the dialog would have nothing to offer, so the command
            // stops before collecting anything.
            if (fams.Count == 0)
            {
                TaskDialog.Show(Title,
                    "No pipe tag family with TOP / BOTTOM (or UP / DOWN) types is loaded.\n\n" +
                    "Load the flow arrow tag family (e.g. PDP-ARROW), then run again.");
                return Result.Cancelled;
            }

            // selection first - pipes picked in the active plan view
            HashSet<long> picked = new HashSet<long>();
            // Only Pipe elements of the selection count; if reading the selection throws, picked
            // stays empty and the command falls back to whole views.
            try
            {
                foreach (ElementId id in uiDoc.Selection.GetElementIds())
                    if (doc.GetElement(id) is Pipe) picked.Add(Id(id));
            }
            catch { }

            // Picked pipes are tagged in the active view only, so that view has to be a plan.
            if (picked.Count > 0 && !planView)
            {
                TaskDialog.Show(Title, "Selected pipes are done in the active view - open a PLAN view first.\n" + "Active view: " + view.Name);
                return Result.Cancelled;
            }

            // systems and sheet sets are read for the dialog
            Dictionary<string, int> systems = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Supply and return pipe counts are only shown by the form; they do not affect
            // direction solving.
            int chwSupply = 0, chwReturn = 0;
            foreach (Pipe p in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                // Distinct makes a pipe count once per token even if its abbreviation repeats one;
                // the case-insensitive dictionary merges tokens that differ only in case.
                foreach (string s in SlopeTagCommand.Tokens(SlopeTagCommand.Abbr(p)).Distinct())
                {
                    // Adds one to the token's count, starting it at 1 the first time.
                    int c; systems[s] = systems.TryGetValue(s, out c) ? c + 1 : 1;
                }
                if (IsChw(p)) { char w = Side(p); if (w == 'S') chwSupply++; else if (w == 'R') chwReturn++; }
            }

            // Sheet set names are sorted for the form's list; the chosen one is found again by
            // exact name below.
            List<string> sets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                                    .Cast<ViewSheetSet>().Select(v => v.Name).OrderBy(x => x).ToList();

            // The form works on the loaded settings and Save runs only after OK, so cancelling
            // leaves the stored settings as they were.
            S = MPPipeArrowsSettings.Load();
            using (MPPipeArrowsForm frm = new MPPipeArrowsForm(S, fams, systems, chwSupply, chwReturn, sets, view, planView, picked.Count))
            {
                if (frm.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                S = frm.Result;
            }
            S.Save();

            // ---------------- validate
            ArrowFam famP = null, famD = null;
            // A null family name is looked up as an empty string so TryGetValue cannot throw; an
            // unknown name stops the command with a prompt.
            if (S.DoChw)
            {
                if (!fams.TryGetValue(S.ChwFamily ?? "", out famP))
                { TaskDialog.Show(Title, "Pick the arrow family for the chilled water pipes."); return Result.Cancelled; }
            }
            if (S.Drain.Count > 0 || S.Vent.Count > 0)
            {
                if (!fams.TryGetValue(S.DrainFamily ?? "", out famD))
                { TaskDialog.Show(Title, "Pick the arrow family for the drainage pipes."); return Result.Cancelled; }
            }
            // At least one kind of work must be ticked; otherwise there is nothing to solve.
            if (!S.DoChw && S.Drain.Count == 0 && S.Vent.Count == 0)
            { TaskDialog.Show(Title, "Tick the chilled water or at least one drainage / vent system."); return Result.Cancelled; }

            // ---------------- scope
            List<View> views = new List<View>();
            string scope;

            // A selection forces the active view even when a sheet set was chosen.
            if (picked.Count > 0 || !S.UseSet)
            {
                if (!planView)
                {
                    TaskDialog.Show(Title, "Open a PLAN view first, or choose a sheet set.\nActive view: " + view.Name);
                    return Result.Cancelled;
                }
                views.Add(view);
                scope = picked.Count > 0 ? picked.Count + " selected pipe(s) in the active view" : "active view";
            }
            else
            {
                // The set is matched by exact, case-sensitive name against the name stored in the
                // settings.
                ViewSheetSet set = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                                      .Cast<ViewSheetSet>().FirstOrDefault(v => v.Name == S.SetName);
                if (set == null) { TaskDialog.Show(Title, "Sheet set '" + S.SetName + "' not found."); return Result.Cancelled; }

                // Ids of views already taken, so a view placed on several sheets, or listed both
                // directly and on a sheet, is processed once.
                HashSet<long> seen = new HashSet<long>();
                int other = 0;
                foreach (View sv in set.Views)
                {
                    List<View> host = new List<View>();
                    // A sheet expands to the views placed on it; any other view in the set is used
                    // as it is.
                    ViewSheet sheet = sv as ViewSheet;
                    if (sheet != null)
                    {
                        foreach (ElementId pid in sheet.GetAllPlacedViews())
                            if (doc.GetElement(pid) is View pv) host.Add(pv);
                    }
                    else host.Add(sv);

                    foreach (View v2 in host)
                    {
                        // A view id that was already seen is skipped before the plan test, so it
                        // is neither added nor counted again.
                        if (!seen.Add(Id(v2.Id))) continue;
                        // Non-plan views are counted only for the scope text, e.g. two sheets
                        // holding 3 plans and 1 section give "3 plan view(s), 1 other view(s)
                        // skipped".
                        if (IsPlan(v2)) views.Add(v2); else other++;
                    }
                }
                if (views.Count == 0) { TaskDialog.Show(Title, "The sheet set '" + S.SetName + "' has no plan views."); return Result.Cancelled; }
                // The scope text is shown in the keep dialog and written at the top of the report.
                scope = "sheet set '" + S.SetName + "': " + views.Count + " plan view(s)" + (other > 0 ? ", " + other + " other view(s) skipped" : "");
            }

            // ---------------- run
            using (TransactionGroup tg = new TransactionGroup(doc, Title))
            {
                // Every per-view transaction and the type activation happen inside this group, so
                // one rollback undoes all of them.
                tg.Start();
                Summary sum;
                // Any exception from Run rolls back everything and still writes the partial
                // report, with the error as its last line.
                try { sum = Run(famP, famD, fams, views, picked, scope); }
                catch (Exception ex)
                {
                    tg.RollBack();
                    Say("STOPPED: " + ex.Message);
                    string saved = WriteReport();
                    TaskDialog.Show(Title, "Stopped: " + ex.Message + (saved.Length > 0 ? "\n\nReport: " + saved : ""));
                    return Result.Failed;
                }

                // With nothing new and nothing corrected the group is rolled back, which also
                // drops any type activation, and the command ends as Cancelled.
                if (sum.New == 0 && sum.Fixed == 0)
                {
                    tg.RollBack();
                    string saved = WriteReport();
                    TaskDialog.Show(Title,
                        "No arrow to add or correct.\n\n" +
                        "Arrows already right: " + sum.Right +
                        (unres.Count > 0 ? "\nPipes with no direction: " + unres.Count : "") +
                        (saved.Length > 0 ? "\n\nReport: " + saved : ""));
                    return Result.Cancelled;
                }

                // Redraws so the user sees the new arrows behind the keep dialog; a failure here
                // is ignored.
                try { uiDoc.RefreshActiveView(); } catch { }
                // Written before the dialog so its link can open it; the same path is rewritten
                // below with the result line appended.
                string reportPath = WriteReport();
                bool keep = AskSave(sum, reportPath, scope);
                // Assimilate merges the group's transactions into one undo entry; rollback removes
                // every change made by Run.
                if (keep) tg.Assimilate(); else tg.RollBack();

                Say("");
                Say(keep ? "RESULT: SAVED - " + sum.New + " new arrow(s), " + sum.Fixed + " corrected"
                         : "RESULT: CANCELLED - nothing was changed");
                WriteReport(reportPath);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }

        /// <summary>
        /// Copies the tag families found by DrainArrowsCommand into this class's ArrowFam; keys are
        /// case-insensitive, so a later entry whose name differs only in case replaces an earlier
        /// one. Plus is the type used for role +1 and Minus for role -1.
        /// </summary>
        internal static Dictionary<string, ArrowFam> DrainArrowsFamilies(Document d)
        {
            Dictionary<string, ArrowFam> list = new Dictionary<string, ArrowFam>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, DrainArrowsCommand.ArrowFam> p in DrainArrowsCommand.ArrowFamilies(d))
                list[p.Key] = new ArrowFam { Name = p.Value.Name, Plus = p.Value.Plus, Minus = p.Value.Minus };
            return list;
        }

        /// <summary>
        /// Templates are excluded; floor, ceiling and engineering plans are the only view types
        /// accepted.
        /// </summary>
        private static bool IsPlan(View v)
        {
            return v != null && !v.IsTemplate &&
                   (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.EngineeringPlan);
        }

        /// <summary>
        /// Loops so that opening the report returns to the same dialog; only the Save link returns
        /// true, while Cancel or closing the dialog returns false.
        /// </summary>
        private bool AskSave(Summary s, string rpt, string scope)
        {
            while (true)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("Scope: " + scope + "   (" + s.Views + " view(s) done)");
                foreach (char g in new[] { 'S', 'R', 'D', 'V' })
                {
                    int[] c = s.Cnt[g];
                    // A group with no new, corrected or already-right arrow is left out of the
                    // summary.
                    if (c[0] + c[1] + c[2] == 0) continue;
                    msg.AppendLine(Kind(g) + ":  new " + c[0] + "   corrected " + c[1] + "   already right " + c[2]);
                }
                if (s.Busy > 0) msg.AppendLine("! No free spot - placed at the middle of the pipe: " + s.Busy);
                if (unres.Count > 0) msg.AppendLine("! Pipes with no direction (no riser / cut network): " + unres.Count + " (report)");
                if (slopeAgainst.Count > 0) msg.AppendLine("! Drain pipes sloping against the way to the riser: " + slopeAgainst.Count + " (report)");
                if (s.Errors > 0) msg.AppendLine("! Could not be placed: " + s.Errors + " (report)");
                if (s.Stopped) msg.AppendLine("Stopped with SHIFT - only the views listed in the report are done.");

                TaskDialog td = new TaskDialog(Title);
                td.MainInstruction = "Flow arrows placed - keep them?";
                td.MainContent = msg.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the arrows in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;

                TaskDialogResult r = td.Show();
                // Any result other than the report link ends the loop.
                if (r != TaskDialogResult.CommandLink3) return r == TaskDialogResult.CommandLink1;
                // The path is quoted so a folder name with spaces reaches the editor whole; a
                // failure to start it is ignored and the dialog shows again.
                try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
            }
        }

        /// <summary>
        /// With no path a new time-stamped file is made under the roaming application data folder;
        /// the text is UTF-8 with a byte order mark. Returns "" on any failure, and callers test
        /// Length before showing or linking the path.
        /// </summary>
        private string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "MPPipeArrows");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "MPPipeArrows_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        // ============================================================== classification

        private static string Par(Element e, BuiltInParameter b)
        {
            // Prefers the display string and falls back to the raw string; a missing parameter or
            // any failure gives "".
            try { Parameter p = e.get_Parameter(b); return p == null ? "" : (p.AsValueString() ?? p.AsString()) ?? ""; } catch { return ""; }
        }

        // The same value the dialog lists: a pipe's system abbreviation (or its system type's), a
        // fitting's or accessory's system abbreviation parameter.
        private static string AbbrOf(Element e) { return (e is Pipe p ? SlopeTagCommand.Abbr(p) : Par(e, BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM)).ToUpperInvariant(); }

        /// <summary>
        /// Exclusions are tested first, so a system text matching both lists is not chilled water;
        /// empty text never is.
        /// </summary>
        internal static bool IsChw(Element e)
        {
            string b = SysText(e);
            if (b.Length == 0) return false;
            if (ChwExclude.Any(b.Contains)) return false;
            return ChwInclude.Any(b.Contains);
        }

        /// <summary>
        /// Vent tokens are tested before drain tokens, so a token ticked in both sets makes V.
        /// Chilled water counts only when it is ticked, and '\0' means no group. Needs drainSet and
        /// ventSet to be filled.
        /// </summary>
        private char GroupOf(Element e)
        {
            List<string> toks = SlopeTagCommand.Tokens(AbbrOf(e)).ToList();
            if (toks.Any(ventSet.Contains)) return 'V';
            if (toks.Any(drainSet.Contains)) return 'D';
            if (S.DoChw && IsChw(e)) return Side(e);
            return '\0';
        }

        // ============================================================== connectors

        private static long Cat(Element e)
        {
            // Returns 0 for elements with no category or when reading it fails, which matches none
            // of the category constants.
            try { return e.Category == null ? 0 : Id(e.Category.Id); } catch { return 0; }
        }

        /// <summary>
        /// Only End, Curve and Physical connectors count, so logical connectors never join
        /// elements.
        /// </summary>
        private static bool Phys(Connector c)
        {
            ConnectorType t = c.ConnectorType;
            return t == ConnectorType.End || t == ConnectorType.Curve || t == ConnectorType.Physical;
        }

        /// <summary>
        /// Works for both pipe curves and family instances with an MEP model; only piping-domain
        /// connectors are returned, and any failure yields an empty list.
        /// </summary>
        private static List<Connector> Conns(Element e)
        {
            List<Connector> list = new List<Connector>();
            ConnectorManager cm = null;
            try
            {
                if (e is MEPCurve mc) cm = mc.ConnectorManager;
                else if (e is FamilyInstance fi && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
            }
            catch { }
            // Elements without a connector manager simply have no connections.
            if (cm == null) return list;
            foreach (Connector c in cm.Connectors)
            {
                try { if (c.Domain == Domain.DomainPiping && Phys(c)) list.Add(c); } catch { }
            }
            return list;
        }

        /// <summary>
        /// Lists the physical piping connectors joined to c that belong to other elements;
        /// connectors owned by element me, or with no owner, are skipped, and an unconnected
        /// connector gives an empty list.
        /// </summary>
        private static List<Connector> Refs(Connector c, long me)
        {
            List<Connector> list = new List<Connector>();
            try
            {
                if (!c.IsConnected) return list;
                foreach (Connector x in c.AllRefs)
                    try { if (x.Owner == null || Id(x.Owner.Id) == me || !Phys(x) || x.Domain != Domain.DomainPiping) continue; list.Add(x); } catch { }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Takes the location curve's ends when there is one; otherwise it uses the origins of the
        /// first two End connectors. Returns false when neither gives two points.
        /// </summary>
        private static bool Geo(Element e, out XYZ a, out XYZ b)
        {
            a = b = null;
            try { if (e.Location is LocationCurve lc && lc.Curve != null) { a = lc.Curve.GetEndPoint(0); b = lc.Curve.GetEndPoint(1); return true; } } catch { }
            try
            {
                List<Connector> cs = Conns(e).Where(c => c.ConnectorType == ConnectorType.End).ToList();
                if (cs.Count >= 2) { a = cs[0].Origin; b = cs[1].Origin; return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Vertical means the rise is larger than the horizontal run, i.e. steeper than 45 degrees;
        /// e.g. from (0,0,0) to (1,0,2) the run is 1 and the rise 2, so the pipe is vertical.
        /// </summary>
        private static bool IsVert(XYZ a, XYZ b)
        {
            double h = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            return Math.Abs(b.Z - a.Z) > h;
        }

        /// <summary>
        /// Rise over run in percent, e.g. a 10 ft run falling 0.1 ft gives 1 %; with no horizontal
        /// run the slope is infinite, so it always reaches FlatPct.
        /// </summary>
        private static double SlopePct(XYZ a, XYZ b)
        {
            double h = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            if (h <= 1e-9) return double.PositiveInfinity;
            return Math.Abs(b.Z - a.Z) / h * 100.0;
        }

        /// <summary>
        /// Pipe diameter converted to mm; 0 when the element has no diameter parameter or reading
        /// it fails.
        /// </summary>
        private static double DiaMm(Element e)
        {
            try { Parameter p = e.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM); return p == null ? 0 : p.AsDouble() * MM; }
            catch { return 0; }
        }

        /// <summary>
        /// 0 when the connector has no radius, which makes the size check in Connect skip that
        /// pair.
        /// </summary>
        private static double Radius(Connector c) { try { return c.Radius; } catch { return 0; } }

        /// <summary>
        /// Dependent views share the key of their primary view, so a pipe arrowed in one of them is
        /// skipped in the others through the has map in Run.
        /// </summary>
        private static long PrimaryKey(View v)
        {
            try { ElementId pv = v.GetPrimaryViewId(); if (pv != null && pv != ElementId.InvalidElementId) return Id(pv); } catch { }
            return Id(v.Id);
        }

        /// <summary>
        /// G is the group; Taggable marks pipe-category nodes (not flex); Term means joined to a
        /// fixture or equipment; Outside and OutVert mean a pressurised pipe joined to something
        /// outside N, OutVert when that is a vertical pipe. A and B are ends 0 and 1; Adj holds all
        /// neighbours, EndNb the neighbours per end (SINK included), and EndFlag per end is free,
        /// open, fixture, out or null.
        /// </summary>
        private class Node
        {
            public Element E;
            public char G;
            public bool IsPipe, Vert, Taggable, Term, Outside, OutVert;
            public XYZ A, B;
            public double Len, Dia;
            public readonly HashSet<long> Adj = new HashSet<long>();
            public readonly HashSet<long>[] EndNb = { new HashSet<long>(), new HashSet<long>() };
            public readonly string[] EndFlag = new string[2];
        }

        /// <summary>
        /// R and U are the view's right and up directions used to project model points onto the
        /// sheet; Pipes are the pipe nodes visible in the view and Existing the arrow tags already
        /// on them.
        /// </summary>
        private class ViewInfo
        {
            public View V;
            public long Key;
            public XYZ R, U;
            public double Scale;
            public readonly List<long> Pipes = new List<long>();
            public readonly List<Old> Existing = new List<Old>();
        }

        /// <summary>
        /// An arrow tag found in a view, the pipe it tags, its family and its role: +1 for the Plus
        /// type, -1 for the Minus type.
        /// </summary>
        private class Old
        {
            public IndependentTag Tag;
            public long Pipe;
            public ArrowFam Fam;
            public int Role;
        }

        internal class ArrowFam { public string Name; public FamilySymbol Plus, Minus; }

        /// <summary>
        /// Cnt holds, per group, the counts of new, corrected and already-right arrows in slots 0,
        /// 1 and 2; New, Fixed and Right add up one slot over all groups.
        /// </summary>
        private class Summary
        {
            public int Views, Busy, Errors;
            public bool Stopped;
            public readonly Dictionary<char, int[]> Cnt = new Dictionary<char, int[]> { { 'S', new int[3] }, { 'R', new int[3] }, { 'D', new int[3] }, { 'V', new int[3] } };
            public int New { get { return Cnt.Values.Sum(x => x[0]); } }
            public int Fixed { get { return Cnt.Values.Sum(x => x[1]); } }
            public int Right { get { return Cnt.Values.Sum(x => x[2]); } }
        }

        private class OpenC
        {
            public long I;
            public int K;
            public XYZ P;
            public double R;
        }

        // ============================================================== the two graphs

        /// <summary>
        /// Network topology:
        ///   - elements of the same system sharing a connector are neighbours;
        ///   - a connection to a plumbing fixture or equipment marks the pipe as a terminal;
        ///   - a connection to a bigger vertical pipe outside the collected elements is a sink
        ///     (riser / down pipe); other outside connections mark the end as leaving the view;
        ///   - open connector ends within the gap of each other (and of similar size) are joined;
        ///   - a remaining open end within the gap of another pipe's body is joined to that pipe.
        /// </summary>
        private void Connect()
        {
            // Unconnected connectors gathered in the first pass and matched spatially in the two
            // later passes.
            List<OpenC> opens = new List<OpenC>();
            foreach (KeyValuePair<long, Node> kv in N)
            {
                long i = kv.Key;
                Node nd = kv.Value;
                // Pressurised ends left unconnected are flagged free and gravity ends open;
                // SolveChw reads free, SolveDrain reads open.
                bool press = Press(nd.G);

                foreach (Connector c in Conns(nd.E))
                {
                    XYZ p;
                    try { p = c.Origin; } catch { continue; }
                    // Fittings and connectors away from both ends of a pipe get -1, so Put records
                    // them in Adj only.
                    int idx = nd.IsPipe ? EndIndex(nd, p) : -1;
                    List<Connector> rs = Refs(c, i);

                    // An end is flagged only if nothing has been attached to it yet, so a
                    // connector that is joined elsewhere on the same end does not mark it open.
                    if (rs.Count == 0)
                    {
                        opens.Add(new OpenC { I = i, K = idx, P = p, R = Radius(c) });
                        if (idx >= 0 && nd.EndFlag[idx] == null && nd.EndNb[idx].Count == 0)
                            nd.EndFlag[idx] = press ? "free" : "open";
                        continue;
                    }

                    foreach (Connector ro in rs)
                    {
                        Element o = ro.Owner;
                        long oid = Id(o.Id);
                        // Neighbours inside N join only within the same group; a neighbour of
                        // another group is ignored, which keeps each network separate.
                        if (N.TryGetValue(oid, out Node on))
                        {
                            if (on.G == nd.G) Put(i, idx, oid);
                            continue;
                        }
                        long oc = Cat(o);
                        // A fixture or equipment neighbour makes the node a terminal; SolveChw
                        // falls back on these when a network has no riser and nothing leaving the
                        // view.
                        if (oc == C_FIX || oc == C_EQ)
                        {
                            nd.Term = true;
                            if (idx >= 0 && nd.EndFlag[idx] == null) nd.EndFlag[idx] = "fixture";
                            continue;
                        }
                        char og = GroupOf(o);
                        // An outside element of another known group is ignored; one with no group
                        // or the same group is tested as a possible sink.
                        if (og != '\0' && og != '?' && og != nd.G) continue;
                        // The neighbour is tested as a pipe or flex pipe and as vertical in one
                        // expression, so a sloped or horizontal outside pipe is never a sink.
                        bool oPipe = (oc == C_PIPE || oc == C_FLEX) && Geo(o, out XYZ oa, out XYZ ob) && IsVert(oa, ob);
                        bool sink = false;
                        if (oPipe)
                        {
                            Geo(o, out oa, out ob);
                            // A drain is a sink when it meets the vertical pipe nearer its top
                            // end, e.g. a stack from z 0 to 10 met at z 9.8. Vents and chilled
                            // water need a diameter above their riser size; the 1e-6 keeps an
                            // equal size from counting.
                            if (nd.G == 'D') { XYZ higher = oa.Z >= ob.Z ? oa : ob; XYZ lower = oa.Z >= ob.Z ? ob : oa; sink = higher.DistanceTo(p) < lower.DistanceTo(p); }
                            else if (nd.G == 'V') sink = DiaMm(o) > S.VentRiserMm + 1e-6;
                            else sink = DiaMm(o) > S.RiserMm + 1e-6;
                        }
                        // A sink makes the node a seed and marks that pipe end with SINK so Ends
                        // scores it -1.
                        if (sink)
                        {
                            seedsOut.Add(i);
                            if (idx >= 0) nd.EndNb[idx].Add(SINK);
                        }
                        else if (press) { nd.Outside = true; if (oPipe) nd.OutVert = true; if (idx >= 0 && nd.EndNb[idx].Count == 0) nd.EndFlag[idx] = "out"; }
                        else if (idx >= 0 && nd.EndNb[idx].Count == 0 && nd.EndFlag[idx] == null) nd.EndFlag[idx] = "open";
                    }
                }
            }

            // spatial pass - open ends that were never connected are joined to the nearest
            // open end of the same system within the gap
            double cell = Math.Max(gap, 1e-6);
            // Grid key for a point, shifted by dx, dy, dz cells. Cells are at least gap wide, so
            // every open end within gap lies in one of the 27 cells around a point; e.g. a 50 mm
            // gap gives cells about 0.164 ft wide.
            Func<XYZ, int, int, int, string> key = (p, dx, dy, dz) =>
                ((long)Math.Floor(p.X / cell) + dx) + "," + ((long)Math.Floor(p.Y / cell) + dy) + "," + ((long)Math.Floor(p.Z / cell) + dz);

            // Each cell key maps to the indexes of the open ends inside it.
            Dictionary<string, List<int>> hash = new Dictionary<string, List<int>>();
            for (int n = 0; n < opens.Count; n++)
            {
                string k = key(opens[n].P, 0, 0, 0);
                List<int> l; if (!hash.TryGetValue(k, out l)) hash[k] = l = new List<int>();
                l.Add(n);
            }

            // Each open end is joined at most once; both ends of a pair are marked.
            HashSet<int> taken = new HashSet<int>();
            // Pairs are chosen greedily in list order: each still-free end takes its nearest free
            // partner that passes the checks.
            for (int n = 0; n < opens.Count; n++)
            {
                OpenC o = opens[n];
                if (taken.Contains(n)) continue;

                // nearest open end in the surrounding cells
                int best = -1;
                double bestD = double.MaxValue;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!hash.TryGetValue(key(o.P, dx, dy, dz), out List<int> l)) continue;
                            foreach (int m in l)
                            {
                                if (m == n || taken.Contains(m)) continue;
                                OpenC q = opens[m];
                                // An element is never joined to itself, and ends of different
                                // groups are never joined.
                                if (q.I == o.I || N[q.I].G != N[o.I].G) continue;
                                // Elements already neighbours through a real connection are not
                                // bridged again.
                                if (N[o.I].Adj.Contains(q.I)) continue;
                                double d = o.P.DistanceTo(q.P);
                                if (d > gap) continue;
                                // Relative radius difference, e.g. radii 0.10 and 0.08 differ by
                                // 20 % and pass a 25 % tolerance; if either radius is 0 the size
                                // check is skipped.
                                if (o.R > 0 && q.R > 0 && Math.Abs(o.R - q.R) / Math.Max(o.R, q.R) > sizeTol) continue;
                                if (d < bestD) { bestD = d; best = m; }
                            }
                        }
                if (best >= 0)
                {
                    OpenC b = opens[best];
                    // Put runs for both sides so adjacency stays symmetric, and clears any open or
                    // free flag on the joined ends.
                    Put(o.I, o.K, b.I); Put(b.I, b.K, o.I);
                    taken.Add(n); taken.Add(best);
                    // Logged with the distance in mm for the report's bridged-pipes section.
                    bridges.Add(o.I + " <-> " + b.I + "   " + Math.Round(bestD * MM) + " mm (connector) [" + Kind(N[o.I].G) + "]");
                }
            }

            // pipe end to pipe body - a branch that ends against another pipe joins its network
            List<KeyValuePair<long, Node>> pipes = N.Where(k => k.Value.IsPipe).ToList();
            // Open ends still unpaired are tested against the bodies of same-group pipes, so a
            // branch stopping on a main joins it.
            for (int n = 0; n < opens.Count; n++)
            {
                OpenC o = opens[n];
                if (taken.Contains(n)) continue;
                long bestPipe = -1;
                double bestD = double.MaxValue;
                foreach (KeyValuePair<long, Node> pk in pipes)
                {
                    Node pn = pk.Value;
                    if (pk.Key == o.I || pn.G != N[o.I].G || N[o.I].Adj.Contains(pk.Key)) continue;
                    // Cheap bounding-box test, widened by gap on every side, before the exact
                    // segment distance.
                    if (o.P.X < Math.Min(pn.A.X, pn.B.X) - gap || o.P.X > Math.Max(pn.A.X, pn.B.X) + gap ||
                        o.P.Y < Math.Min(pn.A.Y, pn.B.Y) - gap || o.P.Y > Math.Max(pn.A.Y, pn.B.Y) + gap ||
                        o.P.Z < Math.Min(pn.A.Z, pn.B.Z) - gap || o.P.Z > Math.Max(pn.A.Z, pn.B.Z) + gap) continue;
                    double d = SegDist(o.P, pn.A, pn.B);
                    // The closest pipe body within gap wins.
                    if (d <= gap && d < bestD) { bestD = d; bestPipe = pk.Key; }
                }
                if (bestPipe >= 0)
                {
                    Put(o.I, o.K, bestPipe);
                    // On the target pipe the meeting point is usually mid-length, where EndIndex
                    // returns -1, so only Adj links them; near an end the end is linked too.
                    Put(bestPipe, EndIndex(N[bestPipe], o.P), o.I);
                    taken.Add(n);
                    bridges.Add(o.I + " -> pipe " + bestPipe + "   " + Math.Round(bestD * MM) + " mm (touches the pipe) [" + Kind(N[o.I].G) + "]");
                }
            }
        }

        /// <summary>
        /// Distance from p to the segment a-b: the projection parameter is clamped to [0,1]. E.g.
        /// a=(0,0,0), b=(10,0,0), p=(12,1,0) gives t=1 and distance sqrt(5); a zero-length segment
        /// falls back to the distance to a.
        /// </summary>
        private static double SegDist(XYZ p, XYZ a, XYZ b)
        {
            XYZ ab = b - a;
            double len2 = ab.DotProduct(ab);
            if (len2 < 1e-12) return p.DistanceTo(a);
            double t = Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / len2));
            return p.DistanceTo(a + ab * t);
        }

        /// <summary>
        /// Returns the nearer end, or -1 when the point is farther than a quarter of the length (at
        /// least 0.05 ft) from both ends; e.g. on an 8 ft pipe a point 3 ft from its nearest end
        /// gives -1.
        /// </summary>
        private int EndIndex(Node nd, XYZ p)
        {
            double da = nd.A.DistanceTo(p), db = nd.B.DistanceTo(p);
            // a branch that plants in the middle of another pipe is not at either end
            if (Math.Min(da, db) > Math.Max(0.25 * nd.Len, 0.05)) return -1;
            return da <= db ? 0 : 1;
        }

        /// <summary>
        /// Adds j to i's neighbours and, for a pipe end, to that end's neighbours; open and free
        /// flags are cleared since the end now has a neighbour, while out and fixture stay.
        /// </summary>
        private void Put(long i, int k, long j)
        {
            Node nd = N[i];
            nd.Adj.Add(j);
            if (!nd.IsPipe || k < 0) return;
            nd.EndNb[k].Add(j);
            if (nd.EndFlag[k] == "open" || nd.EndFlag[k] == "free") nd.EndFlag[k] = null;
        }

        // ---------------------------------------------------------------- components

        private List<List<long>> Components(char g)
        {
            // Depth-first search over Adj restricted to group g; each node ends in exactly one
            // component of its group.
            HashSet<long> seen = new HashSet<long>();
            List<List<long>> comps = new List<List<long>>();
            foreach (KeyValuePair<long, Node> kv in N)
            {
                if (kv.Value.G != g || seen.Contains(kv.Key)) continue;
                List<long> comp = new List<long>();
                Stack<long> st = new Stack<long>();
                st.Push(kv.Key); seen.Add(kv.Key);
                while (st.Count > 0)
                {
                    long cur = st.Pop(); comp.Add(cur);
                    foreach (long nb in N[cur].Adj)
                    {
                        if (!N.TryGetValue(nb, out Node nn) || nn.G != g) continue;
                        if (seen.Add(nb)) st.Push(nb);
                    }
                }
                comps.Add(comp);
            }
            return comps;
        }

        /// <summary>
        /// Missing entries count as unreached, i.e. infinitely far.
        /// </summary>
        private static double Get(Dictionary<long, double> d, long k) { return d.TryGetValue(k, out double v) ? v : double.PositiveInfinity; }

        // weighted distance to the nearest source node over a component
        private Dictionary<long, double> Distances(List<long> cs, char g)
        {
            Dictionary<long, double> dist = new Dictionary<long, double>();
            // The sorted set of (distance, id) pairs acts as the priority queue; improved entries
            // are added again instead of updated.
            SortedSet<Tuple<double, long>> pq = new SortedSet<Tuple<double, long>>();
            foreach (long i in cs) { dist[i] = 0; pq.Add(Tuple.Create(0.0, i)); }

            while (pq.Count > 0)
            {
                Tuple<double, long> cur = pq.Min; pq.Remove(cur);
                // Stale pairs left behind by a later improvement are skipped.
                if (cur.Item1 > Get(dist, cur.Item2)) continue;
                foreach (long nb in N[cur.Item2].Adj)
                {
                    // Neighbours of another group, or dropped from N, are not crossed.
                    if (!N.TryGetValue(nb, out Node nn) || nn.G != g) continue;
                    double nd = cur.Item1 + (nn.IsPipe ? nn.Len : 0);
                    if (nd < Get(dist, nb)) { dist[nb] = nd; pq.Add(Tuple.Create(nd, nb)); }
                }
            }
            return dist;
        }

        /// <summary>
        /// Scores each end of pipe p by its nearest neighbour's distance; SINK scores -1 and an end
        /// with no neighbour stays infinite. E.g. end A on a riser (SINK) and end B on a fitting at
        /// 12 gives {-1, 12}.
        /// </summary>
        private double[] Ends(long p, Dictionary<long, double> dist)
        {
            double[] d = new double[2];
            for (int k = 0; k < 2; k++)
            {
                double best = double.PositiveInfinity;
                foreach (long nb in N[p].EndNb[k]) best = Math.Min(best, nb == SINK ? -1 : Get(dist, nb));
                d[k] = best;
            }
            return d;
        }

        /// <summary>
        /// Depth-first search from the given neighbours, crossing at most four non-pipe nodes; true
        /// as soon as a horizontal pipe is reached, while vertical pipes end that branch. The pipe
        /// me itself is never entered.
        /// </summary>
        private bool ReachesHorizontal(IEnumerable<long> starts, long me)
        {
            HashSet<long> seen = new HashSet<long> { me };
            Stack<KeyValuePair<long, int>> st = new Stack<KeyValuePair<long, int>>();
            foreach (long s in starts) if (s != SINK && N.ContainsKey(s)) st.Push(new KeyValuePair<long, int>(s, 0));
            while (st.Count > 0)
            {
                KeyValuePair<long, int> cur = st.Pop();
                if (!seen.Add(cur.Key)) continue;
                Node c = N[cur.Key];
                if (c.IsPipe) { if (!c.Vert) return true; continue; }
                // Fittings deeper than four hops are not expanded.
                if (cur.Value >= 4) continue;
                foreach (long nb in c.Adj) if (N.ContainsKey(nb)) st.Push(new KeyValuePair<long, int>(nb, cur.Value + 1));
            }
            return false;
        }

        // ============================================================== step 2 - drain / vent

        private void SolveDrain()
        {
            // Sinks found by Connect that belong to drain or vent networks are the first sources.
            HashSet<long> seeds = new HashSet<long>(seedsOut.Where(s => N.ContainsKey(s) && Grav(N[s].G)));
            foreach (KeyValuePair<long, Node> kv in N)
            {
                Node nd = kv.Value;
                if (!nd.IsPipe || !nd.Vert) continue;
                // A vertical vent above the vent riser size is a source by itself.
                if (nd.G == 'V') { if (nd.Dia > S.VentRiserMm + 1e-6) seeds.Add(kv.Key); }
                else if (nd.G == 'D')
                {
                    // A vertical drain is a down pipe when its lower end is unconnected, open or
                    // on a sink, horizontal pipes reach its top and none reach its bottom.
                    int hi = nd.A.Z >= nd.B.Z ? 0 : 1, lo = 1 - hi;
                    if ((nd.EndNb[lo].Count == 0 || nd.EndNb[lo].Contains(SINK) || nd.EndFlag[lo] == "open") &&
                        ReachesHorizontal(nd.EndNb[hi], kv.Key) && !ReachesHorizontal(nd.EndNb[lo], kv.Key)) seeds.Add(kv.Key);
                }
            }

            foreach (char g in new[] { 'D', 'V' })
            {
                foreach (List<long> comp in Components(g))
                {
                    // Only horizontal pipes get arrows; a component without any is skipped.
                    List<long> pipes = comp.Where(n => N[n].IsPipe && !N[n].Vert).ToList();
                    if (pipes.Count == 0) continue;
                    List<long> srcs = comp.Where(seeds.Contains).ToList();

                    // a drain network with no down pipe - sent to its lowest open end
                    bool fallback = false;
                    // A drain network with no source is drained to its lowest open end; vents get
                    // no such fallback.
                    if (srcs.Count == 0 && g == 'D')
                    {
                        long low = -1; int side = -1; double lv = double.MaxValue;
                        foreach (long n in pipes)
                        {
                            Node nd = N[n];
                            for (int k = 0; k < 2; k++)
                                if (nd.EndFlag[k] == "open" && nd.EndNb[k].Count == 0)
                                {
                                    double z = k == 0 ? nd.A.Z : nd.B.Z;
                                    if (z < lv) { lv = z; low = n; side = k; }
                                }
                        }
                        // SINK on that end makes Ends score it -1, so the whole network flows
                        // towards it.
                        if (low >= 0) { N[low].EndNb[side].Add(SINK); srcs.Add(low); fallback = true;
                            fallbacks.Add("open end of pipe " + low + " at level " + Math.Round(lv * MM) + " mm"); }
                    }

                    // With no source every distance stays infinite, so each pipe falls to the
                    // slope or unresolved cases below.
                    Dictionary<long, double> dist = srcs.Count > 0 ? Distances(srcs, g) : new Dictionary<long, double>();
                    foreach (long n in pipes)
                    {
                        Node nd = N[n];
                        double[] d = Ends(n, dist);
                        // Flow heads to the end nearer a source; equal scores give -1. E.g. {-1,
                        // 12} gives 0, towards end A.
                        int to = d[0] == d[1] ? -1 : (d[1] < d[0] ? 1 : 0);
                        // Only drains with a slope at or above FlatPct use the slope; vents never
                        // do.
                        bool slope = g == 'D' && SlopePct(nd.A, nd.B) >= S.FlatPct;
                        // Index of the lower end, the way a sloped drain runs.
                        int down = nd.B.Z < nd.A.Z ? 1 : 0;

                        if (to >= 0)
                        {
                            dirTo[n] = to; dirHow[n] = fallback ? "open end" : (g == 'V' ? "to vent riser" : "to riser");
                            // The network direction is kept even when it runs uphill; the pipe is
                            // only listed for checking.
                            if (slope && down != to) slopeAgainst.Add("pipe " + n + "   slope " + F2(SlopePct(nd.A, nd.B)) + " %");
                        }
                        else if (slope) { dirTo[n] = down; dirHow[n] = "slope"; }
                        else if (srcs.Count == 0) unres[n] = g == 'V'
                            ? "vent network without a riser > " + S.VentRiserMm + " mm in the view"
                            : "no down pipe and no open end in its network";
                        else unres[n] = "flat, both ends the same way (loop / not connected)";
                    }
                }
            }
        }

        // ============================================================== step 2 - chilled water

        /// <summary>
        /// Chilled water runs from its riser (supply) or towards it (return). With no riser in
        /// the view the flow enters where the network leaves the view; with nothing leaving the
        /// view either, the direction is taken from the FCUs.
        /// </summary>
        private void SolveChw()
        {
            // risers: pipes ending on a bigger vertical pipe, and vertical pipes above the riser
            // size with a free end and no FCU close by
            foreach (long n in seedsOut) if (N.ContainsKey(n) && Press(N[n].G)) risers.Add(n);
            // Vertical pressurised pipes above the riser size count when an end lands on a sink,
            // leaves the view, is free or is unconnected without a fixture.
            foreach (KeyValuePair<long, Node> kv in N)
            {
                Node nd = kv.Value;
                if (!Press(nd.G) || !nd.IsPipe || !nd.Vert || nd.Dia <= S.RiserMm + 1e-6) continue;
                bool lands = false;
                for (int k = 0; k < 2; k++)
                    if (nd.EndNb[k].Contains(SINK) || nd.EndFlag[k] == "out" || nd.EndFlag[k] == "free" ||
                        (nd.EndNb[k].Count == 0 && nd.EndFlag[k] != "fixture")) lands = true;
                // A candidate with a terminal close by is left out, so vertical drops to FCUs are
                // not taken as risers.
                if (lands && !NearTerm(kv.Key)) risers.Add(kv.Key);
            }

            foreach (char g in new[] { 'S', 'R' })
            {
                foreach (List<long> comp in Components(g))
                {
                    // Vertical pipes are not arrowed; a component with only vertical pipes is
                    // skipped.
                    List<long> pipes = comp.Where(n => N[n].IsPipe && !N[n].Vert).ToList();
                    if (pipes.Count == 0) continue;             // vertical pipes are risers, nothing to point

                    List<long> srcs = comp.Where(risers.Contains).ToList();
                    // more than one riser on one network - only the biggest are kept
                    if (srcs.Count > 1)
                    {
                        // Keeps the largest risers, within 1 mm of the biggest; e.g. 150, 150 and
                        // 100 mm keep both 150s. Non-pipe sources count as 0 and drop out when a
                        // pipe riser exists.
                        double dmax = srcs.Max(n => N[n].IsPipe ? N[n].Dia : 0);
                        if (dmax > 0) srcs = srcs.Where(n => N[n].IsPipe && N[n].Dia >= dmax - 1.0).ToList();
                    }

                    // Set when the sources are FCUs, which reverses the sense of distance below.
                    bool downstream = false;
                    string how = g == 'S' ? "from riser" : "to riser";
                    Dictionary<long, double> dist;

                    if (srcs.Count == 0)
                    {
                        // no riser in the view - the flow enters where the network leaves the view,
                        // a vertical pipe leaving the view preferred
                        srcs = comp.Where(n => N[n].OutVert || (N[n].IsPipe && N[n].Vert && OutEnds(n).Count > 0)).ToList();
                        // Nodes joined to a vertical pipe outside the view, or vertical pipes with
                        // an end leaving it, are the first choice of entry.
                        how = "vertical pipe leaving the view";
                        if (srcs.Count == 0)
                        {
                            // Failing that, anything leaving the view is an entry.
                            srcs = comp.Where(n => N[n].Outside || OutEnds(n).Count > 0).ToList();
                            how = "pipe leaving the view";
                        }
                        // SINK on each leaving end makes that end score -1 in Ends.
                        foreach (long n in srcs) foreach (int k in OutEnds(n)) N[n].EndNb[k].Add(SINK);
                        if (srcs.Count > 0) entries.Add(Kind(g) + " network of pipe " + pipes[0] + " - " + how + " (" + srcs.Count + " place(s))");

                        // nothing leaves the view either - the direction is taken from the FCUs
                        if (srcs.Count == 0)
                        {
                            // Terminal nodes become sources and their fixture ends get SINK.
                            srcs = comp.Where(n => N[n].Term).ToList();
                            foreach (long n in srcs) if (N[n].IsPipe) for (int k = 0; k < 2; k++) if (N[n].EndFlag[k] == "fixture") N[n].EndNb[k].Add(SINK);
                            if (srcs.Count > 0)
                            {
                                downstream = true; how = g == 'S' ? "to the FCUs" : "from the FCUs";
                                toward.Add(Kind(g) + " network of pipe " + pipes[0] + " (" + srcs.Count + " FCU connection(s))");
                            }
                        }
                    }

                    // Without any source all distances stay infinite and each pipe below is
                    // unresolved.
                    dist = srcs.Count > 0 ? Distances(srcs, g) : new Dictionary<long, double>();
                    foreach (long n in pipes)
                    {
                        double[] d = Ends(n, dist);
                        // Equal scores mean either no source reached the pipe (both infinite) or
                        // it is fed from both sides.
                        if (srcs.Count == 0) unres[n] = "no riser, nothing leaving the view and no FCU in its network";
                        else if (d[0] == d[1]) unres[n] = double.IsPositiveInfinity(d[0]) ? "not reached from the riser" : "loop - water comes from both sides";
                        else
                        {
                            // Normally the flow heads to the end farther from the sources; with
                            // FCU sources to the nearer one. E.g. {-1, 20} gives 1, away from a
                            // riser at end A. Return pipes then take the opposite end, so they
                            // head to the riser.
                            int to = (downstream ? d[1] < d[0] : d[1] > d[0]) ? 1 : 0;
                            dirTo[n] = g == 'S' ? to : 1 - to;
                            dirHow[n] = how;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the node is a terminal, or a terminal is reached through at most two fittings;
        /// pipes met on the way are checked but not crossed.
        /// </summary>
        private bool NearTerm(long i)
        {
            if (N[i].Term) return true;
            HashSet<long> seen = new HashSet<long> { i };
            Stack<KeyValuePair<long, int>> st = new Stack<KeyValuePair<long, int>>();
            foreach (long x in N[i].Adj) if (N.ContainsKey(x)) st.Push(new KeyValuePair<long, int>(x, 0));
            while (st.Count > 0)
            {
                KeyValuePair<long, int> cur = st.Pop();
                if (!seen.Add(cur.Key)) continue;
                Node c = N[cur.Key];
                if (c.Term) return true;
                if (c.IsPipe || cur.Value >= 2) continue;
                foreach (long nb in c.Adj) if (N.ContainsKey(nb)) st.Push(new KeyValuePair<long, int>(nb, cur.Value + 1));
            }
            return false;
        }

        /// <summary>
        /// Ends flagged out, i.e. leaving the view; fittings have none.
        /// </summary>
        private List<int> OutEnds(long n)
        {
            List<int> l = new List<int>();
            Node nd = N[n];
            if (!nd.IsPipe) return l;
            for (int k = 0; k < 2; k++) if (nd.EndFlag[k] == "out") l.Add(k);
            return l;
        }

        // ============================================================== step 3 - arrows

        private static double[] V2(ViewInfo vi, XYZ d) { return new[] { d.DotProduct(vi.R), d.DotProduct(vi.U) }; }
        /// <summary>
        /// The same projection applied to a point gives its view coordinates.
        /// </summary>
        private static double[] UV(ViewInfo vi, XYZ p) { return V2(vi, p); }

        /// <summary>
        /// Point at fraction t from a towards b.
        /// </summary>
        private static XYZ Lerp(XYZ a, XYZ b, double t) { return a + (b - a) * t; }

        /// <summary>
        /// Null for a zero-length vector, e.g. a pipe axis seen end-on in the view.
        /// </summary>
        private static double[] Unit(double[] v)
        {
            double h = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
            return h <= 1e-9 ? null : new[] { v[0] / h, v[1] / h };
        }

        /// <summary>
        /// Flips a direction so it points right, and turns a near-vertical one into straight up;
        /// e.g. (-0.6, 0.8) becomes (0.6, -0.8).
        /// </summary>
        private static double[] Readable(double[] d)
        {
            if (Math.Abs(d[0]) <= 1e-3) return new[] { 0.0, 1.0 };
            if (d[0] < 0) return new[] { -d[0], -d[1] };
            return d;
        }

        /// <summary>
        /// 0 when the pipe has no direction or projects to a point. Otherwise compares the flow
        /// with the grain (the readable pipe direction, or the A to B axis) and returns +1 or -1.
        /// E.g. rule reading+, A to B pointing left and flow to B: flow (-1,0), grain (1,0),
        /// product -1, so the Minus type.
        /// </summary>
        private int NeedRole(ViewInfo vi, long p, out double[] f2)
        {
            f2 = null;
            if (!dirTo.TryGetValue(p, out int to)) return 0;
            Node nd = N[p];
            XYZ axis = nd.B - nd.A;
            double[] pe = Unit(V2(vi, axis)), fl = Unit(V2(vi, to == 1 ? axis : axis.Negate()));
            if (pe == null || fl == null) return 0;
            f2 = fl;
            double[] grain = ruleAxis == 0 ? Readable(pe) : pe;
            return ruleSign * (grain[0] * fl[0] + grain[1] * fl[1]) > 0 ? 1 : -1;
        }

        /// <summary>
        /// Eight 45-degree sectors centred on their names; e.g. (0,1) is 90 degrees, (90+22.5)/45
        /// gives 2, "up".
        /// </summary>
        private static string Compass(double[] d)
        {
            if (d == null) return "?";
            string[] n = { "right", "up-right", "up", "up-left", "left", "down-left", "down", "down-right" };
            double a = Math.Atan2(d[1], d[0]) * 180 / Math.PI;
            if (a < 0) a += 360;
            return n[(int)((a + 22.5) / 45) % 8];
        }

        /// <summary>
        /// Projects the four base corners of the box, through its transform when it has one, and
        /// returns minU, minV, maxU, maxV in view coordinates; null for no box.
        /// </summary>
        private static double[] Rect(ViewInfo vi, BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            Transform tf = bb.Transform;
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                {
                    XYZ p = new XYZ(x, y, bb.Min.Z);
                    if (tf != null) p = tf.OfPoint(p);
                    double[] uv = UV(vi, p);
                    minU = Math.Min(minU, uv[0]); minV = Math.Min(minV, uv[1]);
                    maxU = Math.Max(maxU, uv[0]); maxV = Math.Max(maxV, uv[1]);
                }
            return new[] { minU, minV, maxU, maxV };
        }

        /// <summary>
        /// Rectangles overlap, touching edges included.
        /// </summary>
        private static bool Hit(double[] a, double[] b)
        {
            return a[2] >= b[0] && b[2] >= a[0] && a[3] >= b[1] && b[3] >= a[1];
        }

        /// <summary>
        /// Collects, connects and solves, then places and corrects arrows view by view; returns the
        /// counts for the dialogs.
        /// </summary>
        private Summary Run(ArrowFam famP, ArrowFam famD, Dictionary<string, ArrowFam> fams,
                             List<View> views, HashSet<long> picked, string scope)
        {
            Summary sum = new Summary();

            drainSet = new HashSet<string>(S.Drain, StringComparer.OrdinalIgnoreCase);
            ventSet = new HashSet<string>(S.Vent, StringComparer.OrdinalIgnoreCase);
            // Settings in mm are turned into feet and the size tolerance from percent into a
            // fraction.
            gap = S.GapMm / MM; sizeTol = S.SizeTolPct / 100.0; minLen = S.MinLenMm / MM;
            // A missing rule means reading+; a rule starting with pipe uses the pipe axis and a
            // trailing minus swaps the roles.
            string rule = (S.Rule ?? "reading+").Trim().ToLowerInvariant();
            ruleAxis = rule.StartsWith("pipe") ? 1 : 0;
            ruleSign = rule.EndsWith("-") ? -1 : 1;
            string btn = "OBNEVAN MP PIPE ARROWS - ";

            // The start time heads the report.
            DateTime t0 = DateTime.Now;
            Say(btn + t0.ToString("yyyy-MM-dd HH:mm"));
            Say("Scope: " + scope);
            Say("Chilled water: " + (S.DoChw ? "yes - riser > " + S.RiserMm + " mm, family " + famP.Name : "no"));
            Say("Drain: " + string.Join(", ", S.Drain) + "   Vent: " + string.Join(", ", S.Vent) +
                " (riser > " + S.VentRiserMm + " mm)" + (famD != null ? "   family " + famD.Name : ""));
            Say("Rule: " + rule + "   shortest " + S.MinLenMm + " mm   gap " + S.GapMm + " mm   size tolerance " + S.SizeTolPct + " %   flat below " + F2(S.FlatPct) + " %");
            Say("");

            // categories collected per view - pipes, flex pipes, fittings and accessories
            List<BuiltInCategory> cats = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory
            };

            // ---------------- collect per view
            List<ViewInfo> vinfo = new List<ViewInfo>();
            foreach (View v in views)
            {
                // Scale is at least 1 so the mm-to-model sizes below never collapse to zero.
                ViewInfo vi = new ViewInfo { V = v, Key = PrimaryKey(v), R = v.RightDirection, U = v.UpDirection, Scale = Math.Max(1, v.Scale) };
                // Only elements the view's collector returns, of the four categories and not
                // types, are considered.
                foreach (Element e in new FilteredElementCollector(doc, v.Id).WherePasses(new ElementMulticategoryFilter(cats)).WhereElementIsNotElementType())
                {
                    long id = Id(e.Id);
                    // The first view that shows an element builds its node; later views reuse it,
                    // so geometry and group are fixed once.
                    if (!N.ContainsKey(id))
                    {
                        long cat = Cat(e);
                        bool pipe = cat == C_PIPE || cat == C_FLEX;
                        char g = GroupOf(e);
                        // Pipes without a group are dropped; fittings and accessories without one
                        // are kept as '?' to be resolved from neighbours.
                        if (g == '\0' && pipe) continue;

                        // A '\0' group is stored as '?'; only the pipe category is taggable.
                        Node nd = new Node { E = e, G = g == 0 ? '?' : g, IsPipe = pipe, Taggable = cat == C_PIPE };
                        if (pipe)
                        {
                            // A pipe with no end points cannot be placed or measured, so it is
                            // left out.
                            if (!Geo(e, out XYZ pa, out XYZ pb)) continue;
                            nd.A = pa; nd.B = pb; nd.Vert = IsVert(pa, pb); nd.Len = pa.DistanceTo(pb); nd.Dia = DiaMm(e);
                        }
                        N[id] = nd;
                    }
                    // Each view lists every pipe node it shows, including ones created by earlier
                    // views.
                    if (N.ContainsKey(id) && N[id].IsPipe) vi.Pipes.Add(id);
                }
                vinfo.Add(vi);
            }

            // unknown accessories - resolve from a neighbour that is known, and only
            // drop the node when it cannot be resolved on any pass
            for (int pass = 0; pass < 3; pass++)
            {
                // Up to three passes: a '?' node takes the group its known neighbours agree on, if
                // there is exactly one, so groups spread one fitting further each pass and stop
                // early when nothing changes.
                bool any = false;
                foreach (long i in N.Where(k => k.Value.G == '?').Select(k => k.Key).ToList())
                {
                    HashSet<char> gs = new HashSet<char>();
                    foreach (Connector c in Conns(N[i].E))
                        foreach (Connector rr in Refs(c, i))
                        {
                            long oid = Id(rr.Owner.Id);
                            // Neighbours outside N are classified directly with GroupOf.
                            char g = N.TryGetValue(oid, out Node on) ? on.G : GroupOf(rr.Owner);
                            if (Press(g) || Grav(g)) gs.Add(g);
                        }
                    if (gs.Count == 1) { N[i].G = gs.First(); any = true; }
                }
                if (!any) break;
            }
            // Nodes still '?' are removed; pipes among them are listed in the report.
            List<long> leftover = new List<long>();
            foreach (long i in N.Where(k => k.Value.G == '?').Select(k => k.Key).ToList())
            {
                if (N[i].IsPipe) leftover.Add(i);
                N.Remove(i);
            }
            // Pipe lists drop ids that were removed above.
            foreach (ViewInfo vi in vinfo) vi.Pipes.RemoveAll(p => !N.ContainsKey(p));
            // The exception makes ExecuteLicensed roll back and report the message.
            if (!N.Values.Any(n => n.IsPipe)) throw new Exception("no chilled water / drainage pipes in the view(s) - check the ticked systems");

            // ---------------- steer
            Connect();
            // Connect must run first because both solvers read Adj, EndNb and EndFlag; the solvers
            // handle separate groups.
            if (S.Drain.Count > 0 || S.Vent.Count > 0) SolveDrain();
            if (S.DoChw) SolveChw();

            // ---------------- family map
            Dictionary<long, KeyValuePair<ArrowFam, int>> fmap = new Dictionary<long, KeyValuePair<ArrowFam, int>>();
            // Maps each arrow type id to its family and role, so existing tags can be recognised
            // and judged.
            foreach (ArrowFam f in new[] { famP, famD }.Where(x => x != null))
            {
                fmap[Id(f.Plus.Id)] = new KeyValuePair<ArrowFam, int>(f, 1);
                fmap[Id(f.Minus.Id)] = new KeyValuePair<ArrowFam, int>(f, -1);
            }

            foreach (ViewInfo vi in vinfo)
                foreach (IndependentTag t in new FilteredElementCollector(doc, vi.V.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                {
                    // Tags of other types are not arrows handled here.
                    if (!fmap.TryGetValue(Id(t.GetTypeId()), out KeyValuePair<ArrowFam, int> fam)) continue;
                    long host = -1;
                    // The first tagged element that is a pipe node becomes the host; failures
                    // leave it unhosted and the tag is skipped.
                    try { foreach (ElementId h in t.GetTaggedLocalElementIds()) if (N.ContainsKey(Id(h)) && N[Id(h)].IsPipe) { host = Id(h); break; } } catch { }
                    if (host < 0) continue;
                    // With a selection only tags on picked pipes are touched.
                    if (picked.Count > 0 && !picked.Contains(host)) continue;
                    vi.Existing.Add(new Old { Tag = t, Pipe = host, Fam = fam.Key, Role = fam.Value });
                }

            // Inactive arrow types are activated in their own transaction inside the group before
            // any tag is created with them.
            foreach (ArrowFam f in new[] { famP, famD }.Where(x => x != null))
                foreach (FamilySymbol s in new[] { f.Plus, f.Minus })
                    if (!s.IsActive) { using (Transaction at = new Transaction(doc, "Activate arrow types")) { at.Start(); s.Activate(); at.Commit(); } }

            // Per primary-view key, the pipes that already carry an arrow, so no pipe gets a
            // second one in the same or a dependent view.
            Dictionary<long, HashSet<long>> has = new Dictionary<long, HashSet<long>>();
            // Tag ids already judged, so a tag seen in several views is corrected once.
            HashSet<long> handled = new HashSet<long>();
            // Half-size of an arrow in paper mm per kind, starting at 3 and updated from the tags
            // measured in each view.
            Dictionary<char, double> wid = new Dictionary<char, double> { { 'P', 3 }, { 'D', 3 } };
            List<string> created = new List<string>(), fixedLines = new List<string>(), perView = new List<string>();
            // Pipes left without an arrow and the reason, for the report.
            Dictionary<long, string> unknown = new Dictionary<long, string>();

            foreach (ViewInfo vi in vinfo)
            {
                // Shift stops before the next view is started.
                if (Shift()) { sum.Stopped = true; break; }
                View v = vi.V;
                if (!has.TryGetValue(vi.Key, out HashSet<long> h)) has[vi.Key] = h = new HashSet<long>();
                // Pipes with an existing arrow count as arrowed even when the correction below is
                // switched off.
                foreach (Old o in vi.Existing) h.Add(o.Pipe);

                int made = 0, fixedN = 0, already = 0, wasBusy = 0;

                // One transaction per view, named after it.
                using (Transaction tx = new Transaction(doc, btn + v.Name))
                {
                    tx.Start();

                    // ---------------- correct the existing arrows in this view
                    if (S.FixExisting)
                    {
                        foreach (Old o in vi.Existing)
                        {
                            // Each tag is judged once even if listed in several views.
                            if (!handled.Add(Id(o.Tag.Id))) continue;
                            int want = NeedRole(vi, o.Pipe, out double[] f2);
                            if (want == 0) continue;
                            char g = N[o.Pipe].G;
                            // The right type is counted as already right and left alone.
                            if (want == o.Role) { already++; sum.Cnt[g][2]++; continue; }

                            // A wrong arrow is corrected by swapping the tag to the other type of
                            // its own family.
                            FamilySymbol ns = want > 0 ? o.Fam.Plus : o.Fam.Minus;
                            string from = o.Role > 0 ? o.Fam.Plus.Name : o.Fam.Minus.Name;
                            try
                            {
                                o.Tag.ChangeTypeId(ns.Id);
                                fixedN++; sum.Cnt[g][1]++;
                                fixedLines.Add("FIXED tag " + Id(o.Tag.Id) + " | " + from + " -> " + ns.Name +
                                               " | pipe " + o.Pipe + " [" + Kind(g) + "] water goes " + Compass(f2) +
                                               " (" + dirHow[o.Pipe] + ") | view " + v.Name);
                            }
                            catch (Exception ex)
                            {
                                sum.Errors++;
                                // Only the first line of the error is logged.
                                fixedLines.Add("NOT fixed tag " + Id(o.Tag.Id) + " on pipe " + o.Pipe + ": " + ex.Message.Split('\n')[0]);
                            }
                        }
                    }

                    // ---------------- occupied boxes - tags and text notes already in the view
                    List<double[]> occ = new List<double[]>();
                    // Boxes of tags and text notes in the view are treated as taken, so new arrows
                    // avoid covering them.
                    foreach (Element t in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType())
                    {
                        if (!(t is IndependentTag) && !(t is TextNote)) continue;
                        double[] r = Rect(vi, t.get_BoundingBox(v));
                        if (r != null) occ.Add(r);
                    }
                    // Arrows made in this view, in order, for the re-centring pass after
                    // regeneration.
                    List<KeyValuePair<IndependentTag, long>> freshOrder = new List<KeyValuePair<IndependentTag, long>>();

                    foreach (long p in vi.Pipes)
                    {
                        // Shift also stops between pipes; the view's work so far is still
                        // committed.
                        if (Shift()) { sum.Stopped = true; break; }
                        // With a selection only picked pipes get arrows.
                        if (picked.Count > 0 && !picked.Contains(p)) continue;

                        Node nd = N[p];
                        // P selects the chilled water family and width, D the drainage ones.
                        char g = Press(nd.G) ? 'P' : 'D';
                        ArrowFam fam = g == 'P' ? famP : famD;
                        // No family for the kind, flex pipes, vertical pipes and pipes shorter
                        // than the minimum length are skipped.
                        if (fam == null || !nd.Taggable || nd.Vert || nd.Len < minLen) continue;
                        // A pipe already arrowed here or in a view sharing its key is skipped.
                        if (h.Contains(p)) continue;

                        int want = NeedRole(vi, p, out double[] f2);
                        // Pipes with no direction are recorded with the solver's reason when there
                        // is one.
                        if (want == 0)
                        {
                            if (!dirTo.ContainsKey(p)) unknown[p] = Kind(nd.G) + " - " + (unres.TryGetValue(p, out string why) ? why : "no direction");
                            continue;
                        }

                        // Half-size in model feet: paper mm divided by MM and scaled by the view;
                        // e.g. 3 mm at 1:100 is about 0.98 ft.
                        double w = wid[g] / MM * vi.Scale;
                        // One paper millimetre of padding around the test box.
                        double pad = 1.0 / MM * vi.Scale;

                        double t = -1; double[] pos = null;
                        // Positions are tried in order, the middle first; the first spot whose
                        // padded box hits no taken box is used.
                        foreach (double cand in Positions)
                        {
                            double[] uv = UV(vi, Lerp(nd.A, nd.B, cand));
                            // The padded box is used only for the test; the unpadded box is kept
                            // as taken.
                            double[] box = new[] { uv[0] - w - pad, uv[1] - w - pad, uv[0] + w + pad, uv[1] + w + pad };
                            if (!occ.Any(o => Hit(box, o))) { t = cand; pos = new[] { uv[0] - w, uv[1] - w, uv[0] + w, uv[1] + w }; break; }
                        }

                        // When every spot is taken the arrow goes to the middle anyway and is
                        // counted as busy.
                        bool slipped = t < 0;
                        if (slipped)
                        {
                            t = 0.5;
                            double[] uv = UV(vi, Lerp(nd.A, nd.B, t));
                            pos = new[] { uv[0] - w, uv[1] - w, uv[0] + w, uv[1] + w };
                            wasBusy++;
                        }

                        FamilySymbol sym = want > 0 ? fam.Plus : fam.Minus;
                        IndependentTag tag;
                        try
                        {
                            // Created without a leader, horizontal, with its point on the pipe at
                            // the chosen fraction.
                            tag = IndependentTag.Create(doc, sym.Id, v.Id, new Reference(nd.E), false, TagOrientation.Horizontal, Lerp(nd.A, nd.B, t));
                        }
                        catch (Exception ex) { sum.Errors++; created.Add("ERROR  pipe " + p + " | view " + v.Name + " | " + ex.Message.Split('\n')[0]); continue; }

                        // Later arrows in the view avoid this one too.
                        occ.Add(pos);
                        freshOrder.Add(new KeyValuePair<IndependentTag, long>(tag, p));
                        h.Add(p);
                        made++; sum.Cnt[nd.G][0]++;
                        created.Add("NEW    pipe " + p + " [" + Kind(nd.G) + "] " + dirHow[p] + " -> " + sym.Name + "   water goes " + Compass(f2) + "   at " + (int)Math.Round(t * 100) + "%" + (slipped ? "  (NO free spot - check it)" : "") + " | view " + v.Name);
                    }

                    // origin sits on the pipe, so the tip lands wherever the text ends up.
                    // Pull the tag across its pipe until the centre of its box is over the pipe again.
                    if (freshOrder.Count > 0)
                    {
                        // Regeneration gives the new tags their real bounding boxes.
                        doc.Regenerate();
                        Dictionary<char, List<double>> widths = new Dictionary<char, List<double>> { { 'P', new List<double>() }, { 'D', new List<double>() } };
                        foreach (KeyValuePair<IndependentTag, long> kv2 in freshOrder)
                        {
                            try
                            {
                                IndependentTag tag = kv2.Key;
                                Node nd = N[kv2.Value];
                                double[] box = Rect(vi, tag.get_BoundingBox(v));
                                if (box == null) continue;
                                // Half the larger side of the box, in paper mm, feeds the width
                                // used for the next views.
                                widths[Press(nd.G) ? 'P' : 'D'].Add(Math.Max(box[2] - box[0], box[3] - box[1]) / vi.Scale * MM / 2);

                                double[] axis = Unit(V2(vi, nd.B - nd.A));
                                if (axis == null) continue;
                                double[] head = UV(vi, tag.TagHeadPosition);
                                // Offset from the tag head to the centre of its box, in view
                                // coordinates.
                                double ex = (box[0] + box[2]) / 2 - head[0], ey = (box[1] + box[3]) / 2 - head[1];
                                double along = ex * axis[0] + ey * axis[1];
                                // Only the part across the pipe is removed; e.g. axis (1,0) and
                                // offset (0.2, 0.5) leave the head moved by (0, -0.5), putting the
                                // box centre on the pipe line.
                                double ox = ex - along * axis[0], oy = ey - along * axis[1];
                                if (Math.Sqrt(ox * ox + oy * oy) > 1e-6)
                                    tag.TagHeadPosition = tag.TagHeadPosition - (vi.R * ox + vi.U * oy);
                            }
                            catch { }
                        }
                        // the median measured half-size per arrow kind is used for the following
                        // views, kept between 1 and 10 mm
                        foreach (KeyValuePair<char, List<double>> kv2 in widths)
                            if (kv2.Value.Count > 0) { kv2.Value.Sort(); wid[kv2.Key] = Math.Max(1, Math.Min(10, kv2.Value[kv2.Value.Count / 2])); }
                    }

                    // The view's changes are committed inside the group, so a later rollback still
                    // undoes them.
                    tx.Commit();
                }

                // A view counts as done even when Shift stopped it part way.
                sum.Views++; sum.Busy += wasBusy;
                perView.Add("   " + v.Name + "   new " + made + "   corrected " + fixedN + "   already right " + already + (wasBusy > 0 ? "   no free spot " + wasBusy : ""));
                // Leaves the view loop after the stopped view is counted.
                if (sum.Stopped) break;
            }

            // ---------------- report
            Say("Views done: " + sum.Views + " of " + vinfo.Count + (sum.Stopped ? "   (STOPPED with SHIFT)" : ""));
            foreach (string l in perView) Say(l);
            Say("");
            foreach (char g in new[] { 'S', 'R', 'D', 'V' })
            {
                int[] c = sum.Cnt[g];
                Say(Kind(g) + ":  new " + c[0] + "   corrected " + c[1] + "   already right " + c[2]);
            }
            Say("No free spot " + sum.Busy + "   errors " + sum.Errors);
            if (S.DoChw)
            {
                // At most 60 risers are listed, each with its diameter in mm rounded.
                Say("CHW risers used: " + risers.Count + " -> " + string.Join(", ", risers.Where(N.ContainsKey).Take(60).Select(r => r + "/" + Math.Round(N[r].Dia))));
                if (entries.Count > 0) { Say("CHW networks with no riser in the view, fed from outside the view: " + entries.Count); foreach (string add in entries) Say("   check: " + add); }
                if (toward.Count > 0) { Say("! CHW networks with no riser and nothing leaving the view - direction from the FCUs: " + toward.Count); foreach (string add in toward) Say("   " + add); }
                // At most 40 ids are listed.
                if (leftover.Count > 0) Say("! CHW pipes with no SUPPLY / RETURN in their system (no arrow): " + leftover.Count + " -> " + string.Join(", ", leftover.Take(40)));
            }

            Say("");
            Say("---- NEW ARROWS");
            foreach (string l in created) Say(l);

            Say("");
            // Counts only the successful corrections, not the failed ones.
            Say("---- CORRECTED ARROWS: " + fixedLines.Count(x => x.StartsWith("FIXED")));
            if (fixedLines.Count == 0) Say(S.FixExisting ? "none needed" : "not checked (option off)");
            foreach (string l in fixedLines) Say(l);

            Say("");
            if (unknown.Count > 0)
            {
                Say("---- PIPES WITH NO ARROW - direction unknown: " + unknown.Count);
                // Sorted by reason, then by id, so pipes with the same cause sit together.
                foreach (KeyValuePair<long, string> kv2 in unknown.OrderBy(k => k.Value).ThenBy(k => k.Key)) Say(kv2.Key + " | " + kv2.Value);
                Say("");
            }
            if (slopeAgainst.Count > 0)
            {
                Say("---- DRAIN PIPES SLOPING AGAINST THE WAY TO THE RISER (arrow follows the network - check the slope): " + slopeAgainst.Count);
                foreach (string l in slopeAgainst) Say(l);
                Say("");
            }
            if (fallbacks.Count > 0)
            {
                Say("---- DRAIN NETWORKS WITH NO DOWN PIPE IN THE VIEW - sent to the lowest open end:");
                foreach (string l in fallbacks) Say(l);
                Say("");
            }
            Say("---- PIPES JOINED ACROSS A GAP (<= " + S.GapMm + " mm): " + bridges.Count);
            foreach (string l in bridges) Say(l);

            // Unknown pipes are merged into unres so the closing dialogs count them among the
            // pipes with no direction.
            foreach (KeyValuePair<long, string> kv in unknown)
                if (!unres.ContainsKey(kv.Key)) unres[kv.Key] = kv.Value;

            return sum;
        }
    }
}
