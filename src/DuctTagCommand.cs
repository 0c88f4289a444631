/*
 * Places tags in the active plan view on ducts, flexible ducts, duct accessories, air terminals
 * and mechanical equipment, taken from the selection or from everything the view shows.
 * ExecuteLicensed checks the document and the view, loads tag types and settings through a form,
 * and then calls Run inside one transaction, which itself sits inside a transaction group. Run
 * sorts ducts by slope, joins connected horizontal segments into sections with a union-find, and
 * keeps one riser per size in each column stack. It then builds TagJob entries, creates or reuses
 * the tags, measures their boxes, hands the layout to AutoTagEngine, and moves each tag to the
 * spot the engine chose. The fields doc, view and report are set or filled during one run and are
 * shared by Run, AskSave and WriteReport. At the end the user either keeps the whole group or
 * rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace VelreRel
{
    /// <summary>
    /// Tags ducts, flexible ducts, duct accessories, air terminals and mechanical equipment in a plan view.
    /// A connected run of ducts is split where size, flow or elevation changes, and each section gets one tag.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DuctTagCommand : IExternalCommand
    {
        /// <summary>
        /// Used as the caption of every dialog and as the name of both the transaction group and
        /// the transaction.
        /// </summary>
        private const string Title = "OBNEVAN Duct Auto Tag";
        /// <summary>
        /// Divide millimetres by this to get feet, or multiply feet by it to get millimetres; for
        /// example, 300 mm / 304.8 = 0.984 ft.
        /// </summary>
        private const double MM = 304.8;        // mm in 1 ft
        /// <summary>
        /// Classify compares the rise-to-length ratio against this cosine (about 0.9962). A piece
        /// with rise 1.0 and plan run 0.08 gives a ratio of 0.9968 and is a riser, while a run of
        /// 0.1 gives 0.9950 and is not.
        /// </summary>
        private static readonly double VertZ = Math.Cos(5.0 * Math.PI / 180.0); // within 5 degrees of vertical counts as a riser
        /// <summary>
        /// Raw category ids, compared against what CatOf returns. CAT_FIT is not in IsOurs and is
        /// used only to spot fittings that sit between horizontal ducts.
        /// </summary>
        private static readonly long CAT_DUCT  = -2008000, CAT_FLEX = -2008020, CAT_ACC = -2008016;
        private static readonly long CAT_TERM  = -2008013, CAT_EQUIP = -2001140, CAT_FIT = -2008010;

        /// <summary>
        /// Every Say appends here; WriteReport joins all lines into one text file, so the report
        /// holds everything said since the command object was created.
        /// </summary>
        private readonly List<string> report = new List<string>();
        /// <summary>
        /// Set by ExecuteLicensed before Run and AskSave, which read them without checking for
        /// null.
        /// </summary>
        private Document doc;
        private View view;

        /// <summary>
        /// A null line is stored as an empty line so that string.Join never meets a null.
        /// </summary>
        private void Say(string s) { report.Add(s ?? ""); }
        /// <summary>
        /// The invariant culture keeps '.' as the decimal mark whatever the user's locale; F1 turns
        /// 12.34 into "12.3".
        /// </summary>
        private static string F0(double v) { return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }
        private static string F1(double v) { return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads ElementId's "Value" property through reflection when the type has one, and
        /// otherwise reads "IntegerValue", so the same code gives a long id with either property.
        /// </summary>
        private static long Id(ElementId id)
        {
            var p = typeof(ElementId).GetProperty("Value");
            return (p != null) ? Convert.ToInt64(p.GetValue(id)) : Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }
        /// <summary>
        /// An element with no category, or one whose category read throws, gets 0, which matches no
        /// CAT_ constant and so counts as not ours.
        /// </summary>
        private static long CatOf(Element e) { try { return e.Category == null ? 0 : Id(e.Category.Id); } catch { return 0; } }
        /// <summary>
        /// Limits tagging, selection and tag deletion to the five taggable categories; fittings are
        /// left out.
        /// </summary>
        private static bool IsOurs(Element e) { long c = CatOf(e); return c == CAT_DUCT || c == CAT_FLEX || c == CAT_ACC || c == CAT_TERM || c == CAT_EQUIP; }

        /// <summary>
        /// Collects the tag types of each given category in turn. A category whose collector throws
        /// is skipped, so the list may be empty but is never null.
        /// </summary>
        private static List<FamilySymbol> Symbols(Document d, params BuiltInCategory[] cats)
        {
            var all = new List<FamilySymbol>();
            foreach (var c in cats)
            {
                try { all.AddRange(new FilteredElementCollector(d).OfClass(typeof(FamilySymbol)).OfCategory(c).Cast<FamilySymbol>()); }
                catch { }
            }
            // A symbol can be collected under more than one category (every list includes
            // bicMulti), so duplicates by key are dropped and the list is sorted by key.
            return all.GroupBy(AutoTagCommand.SymKey).Select(g => g.First()).OrderBy(AutoTagCommand.SymKey).ToList();
        }

        // ------------------------------------------------------------------
        // Entry point
        // ------------------------------------------------------------------
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // When the licence check fails the command stops with Cancelled before it touches the
            // document.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        /// <summary>
        /// The steps here run in a fixed order: open document, plan view, available tag types,
        /// settings form, mapping of types to kinds, then the transaction group around Run.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            doc = uidoc.Document; view = doc.ActiveView;

            // Run works in plan X/Y and reads view.GenLevel for the tag height, so every other
            // kind of view is refused.
            if (!(view is ViewPlan))
            {
                TaskDialog.Show(Title, "Open a PLAN view first.\nActive view: " + view.Name);
                return Result.Cancelled;
            }

            // bicMulti is added to each of the five lookups below, so the tag types of that
            // category can be chosen for every kind.
            BuiltInCategory bicMulti = (BuiltInCategory)(-2005022);
            var symD = Symbols(doc, BuiltInCategory.OST_DuctTags, bicMulti);
            // The flex-duct list also takes ordinary duct tag types, so a duct tag can be picked
            // for flexible ducts.
            var symF = Symbols(doc, BuiltInCategory.OST_FlexDuctTags, BuiltInCategory.OST_DuctTags, bicMulti);
            var symA = Symbols(doc, BuiltInCategory.OST_DuctAccessoryTags, bicMulti);
            var symT = Symbols(doc, BuiltInCategory.OST_DuctTerminalTags, bicMulti);
            var symE = Symbols(doc, (BuiltInCategory)(-2005009), bicMulti);

            // With no tag types at all the form would have nothing to offer, so the command stops
            // first.
            if (symD.Count + symF.Count + symA.Count + symT.Count + symE.Count == 0)
            {
                TaskDialog.Show(Title, "No duct, air terminal, duct accessory or equipment tag family is loaded in this project.");
                return Result.Cancelled;
            }

            // Only selected elements of the five categories are kept. If reading the selection
            // throws, picked stays empty, and Run then tags the whole view.
            var picked = new List<Element>();
            try { foreach (ElementId id in uidoc.Selection.GetElementIds()) { Element e = doc.GetElement(id); if (e != null && IsOurs(e)) picked.Add(e); } }
            catch { }
            // The saved settings prefill the form. A cancelled form returns before cfg.Save, so
            // only settings that were confirmed are written back.
            DuctTagSettings cfg = DuctTagSettings.Load();
            using (DuctTagForm win = new DuctTagForm(cfg, symD, symF, symA, symT, symE, view, picked.Count))
            {
                if (win.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                cfg = win.Result;
            }
            cfg.Save();

            // An empty key means that kind is skipped. A key that no longer matches any loaded
            // type also gives null, which addJob treats the same way.
            Func<List<FamilySymbol>, string, FamilySymbol> byKey = (l, k) => (string.IsNullOrEmpty(k)) ? null : l.FirstOrDefault(x => AutoTagCommand.SymKey(x) == k);
            var symOf = new Dictionary<string, FamilySymbol>
            {
                { "H-duct", byKey(symD, cfg.TagH) },
                { "V-duct", byKey(symD, cfg.TagV) },
                { "accessory", byKey(symA, cfg.TagA) },
                { "terminal",  byKey(symT, cfg.TagT) },
                { "equipment", byKey(symE, cfg.TagE) },
            };
            // The form's special flex entry reuses whatever type was chosen for horizontal ducts,
            // including null.
            symOf["flex"] = (cfg.TagF == "(same as horizontal ducts)") ? symOf["H-duct"] : byKey(symF, cfg.TagF);
            // If every kind maps to null, no job could get a symbol, so the command stops here.
            if (symOf.Values.All(x => x == null)) { TaskDialog.Show(Title, "Pick at least one tag type."); return Result.Cancelled; }

            DuctTagCommand.Summary s;
            string rpt;
            // The group lets the user look at the committed tags and then keep them with
            // Assimilate or undo them all with RollBack.
            using (TransactionGroup tg = new TransactionGroup(doc, Title))
            {
                tg.Start();
                using (Transaction tx = new Transaction(doc, Title))
                {
                    try
                    {
                        tx.Start();
                        // Run returns null when no job was built, and Placed is 0 when the engine
                        // finished none; both cases undo the work.
                        s = Run(cfg, picked, symOf);
                        if (s == null || s.Placed == 0)
                        {
                            // The dialog shows up to 12 report lines, namely those starting with
                            // three spaces (counts) or '[' (notes such as [skip] and [stop]).
                            tx.RollBack(); tg.RollBack();
                            string rp = WriteReport();
                            TaskDialog.Show(Title, "Nothing was tagged.\n\n" + string.Join("\n", report.Where(x => x.StartsWith("   ") || x.StartsWith("[")).Take(12))
                                + ((rp.Length > 0) ? "\n\nReport: " + rp : ""));
                            return Result.Cancelled;
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The transaction is rolled back only when it is still open, because it
                        // may already have been committed or rolled back before the exception.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        tg.RollBack();
                        Say("STOPPED: " + ex.Message);
                        string rp = WriteReport();
                        TaskDialog.Show(Title, "Stopped: " + ex.Message + ((rp.Length > 0) ? "\n\nReport: " + rp : ""));
                        return Result.Failed;
                    }
                }
                // The tags are redrawn before the dialog, so the user sees the result while
                // deciding whether to keep it.
                try { uidoc.RefreshActiveView(); } catch { }
                // The report is written once before the question and again afterwards at the same
                // path with the RESULT line added. If the first write failed, rpt is empty and the
                // second call creates a new timestamped file.
                rpt = WriteReport();
                bool keep = AskSave(s, rpt);
                // Assimilate merges the group into a single undo step named after the group.
                if (keep) tg.Assimilate(); else tg.RollBack();
                Say(""); Say(keep ? "RESULT: SAVED - " + s.Placed + " tag(s)" : "RESULT: CANCELLED - nothing was changed");
                WriteReport(rpt);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }

        /// <summary>
        /// Travels on TagJob.Payload. Tag is the new or reused tag, Ref is the reference that
        /// leader calls use, Sym is needed only to create a tag, Existing marks a reused tag, and
        /// Hz keeps the measured head Z so later moves do not change it.
        /// </summary>
        private sealed class Item { public Element El; public IndependentTag Tag; public Reference Ref; public FamilySymbol Sym; public bool Existing; public double Hz; }

        /// <summary>
        /// Collects the counts and measures that Run produces and AskSave shows. Placed counts only
        /// the tags the engine finished, while New and Reused count the jobs before layout.
        /// </summary>
        private sealed class Summary
        {
            public int Placed, New, Reused, Deleted;
            public int Aside, InColumn, Columns, Forced, Crossings, Drift;
            public double AvgPaper, MaxPaper;
            public int TextOver;        // another tag's text overlaps it
            public int LeaderOverText;  // a leader crosses another tag's text
            public int Touching;
            public Dictionary<string, int> ByKind = new Dictionary<string, int>();
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// One straight duct with its endpoints and its id as Key. PlanLength and Dir ignore Z, so
        /// a riser has a plan length near 0, and Dir gives (0, 0) for it, which makes it parallel
        /// to nothing.
        /// </summary>
        private sealed class Seg3
        {
            public Element El;
            public XYZ A, B;
            public long Key;
            public double PlanLength { get { return PlanLen(A, B); } }
            public V2 Dir
            {
                get
                {
                    double dx = B.X - A.X, dy = B.Y - A.Y;
                    double l = Math.Sqrt(dx * dx + dy * dy);
                    return (l > 1e-9) ? new V2(dx / l, dy / l) : new V2(0.0, 0.0);
                }
            }
        }

        // ------------------------------------------------------------------
        // The work
        // ------------------------------------------------------------------
        private Summary Run(DuctTagSettings s, List<Element> picked, Dictionary<string, FamilySymbol> symOf)
        {
            // Works in feet throughout and turns every millimetre setting into model feet at the
            // view scale. It returns null when no tag job is left, and otherwise returns a Summary
            // whose Placed may still be 0.
            var sum = new Summary();
            double scale = Math.Max(1, view.Scale);
            // For example, at 1:100 this is 100 / 304.8 = 0.328 ft of model per paper millimetre.
            // The Math.Max guards against a scale below 1.
            double paperMm = scale / MM;            // one mm on paper = this many feet in the model
            // Lengths are stored in feet, and the slope setting becomes a rise-per-run ratio, so 2
            // % becomes 0.02.
            double minH = s.MinHMm / MM, minV = s.MinVMm / MM, maxSlope = s.MaxSlopePct / 100.0;
            double riserTol = s.RiserTolMm / MM, elevTol = s.ElevTolMm / MM;

            string banner = "OBNEVAN DUCT AUTO TAG   ";
            Say(banner + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "   (edit by J. Rivera  ·  Sep 2026)");
            Say("View: " + view.Name + "   scale 1:" + F0(scale));
            Say("Layout '" + s.Layout + "'   leader end '" + (s.FreeEnd ? "free" : "attached") + "'   existing tags '" + s.Existing + "'   "
                + (s.Together ? "all categories laid out together" : "each category on its own"));
            Say(new string('-', 62));
            foreach (var kv in symOf) Say(kv.Key.PadRight(10) + ": " + ((kv.Value != null) ? AutoTagCommand.SymKey(kv.Value) : "(skipped)"));
            Say(new string('-', 62));

            // ---------- gather what the active view shows ----------
            List<Element> src;
            // With a selection, only those elements are tagged. pickSet later also limits which
            // old tags get deleted or rearranged.
            if (picked.Count > 0) { src = picked; Say("Source: the " + picked.Count + " selected element(s) - only those are tagged"); }
            else
            {
                var ourCats = new List<BuiltInCategory> { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctAccessory,
                                                          BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_MechanicalEquipment };
                src = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                      .WherePasses(new ElementMulticategoryFilter(ourCats)).ToElements().ToList();
                Say("Source: everything visible in the active view");
            }
            var pickSet = new HashSet<long>(picked.Select(e => Id(e.Id)));

            var ducts = src.Where(e => CatOf(e) == CAT_DUCT).ToList();
            var flex  = src.Where(e => CatOf(e) == CAT_FLEX).ToList();
            var acc   = src.Where(e => CatOf(e) == CAT_ACC).ToList();
            var term  = src.Where(e => CatOf(e) == CAT_TERM).ToList();
            var eqp   = src.Where(e => CatOf(e) == CAT_EQUIP).ToList();

            // ---------- what is already tagged ----------
            var tagOf = new Dictionary<long, IndependentTag>();
            var elOf = new Dictionary<long, Element>();
            // Every tag in the view is read. Each tagged element is mapped to the first tag found
            // for it, so any further tags on that element are not in tagOf; ids of 0 or below are
            // ignored.
            var oldTags = new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            foreach (IndependentTag t in oldTags)
            {
                ICollection<ElementId> tagged = null;
                try { tagged = t.GetTaggedLocalElementIds(); } catch { }
                if (tagged == null) continue;
                foreach (ElementId tid in tagged)
                {
                    long k = Id(tid);
                    if (k > 0 && !tagOf.ContainsKey(k)) { tagOf[k] = t; elOf[k] = doc.GetElement(tid); }
                }
            }

            // ---------- sort the ducts into horizontal, vertical and sloped ----------
            var hSeg = new List<Seg3>();                    // every horizontal duct
            var vSeg = new List<Seg3>();                    // every (non-degenerate) vertical piece
            var skSeg = new List<Seg3>();                   // sloped - reported, never tagged
            int droppedH = 0, droppedV = 0;
            foreach (Element e in ducts)
            {
                // Elements without a usable straight location get kind 0 and are dropped without
                // being counted.
                XYZ A, B; char kind = Classify(e, maxSlope, out A, out B);
                if (kind == 0) continue;
                var sg = new Seg3 { El = e, A = A, B = B, Key = Id(e.Id) };
                if (kind == 'S') skSeg.Add(sg);
                else if (kind == 'V')
                {
                    // A riser's length is its Z difference, compared against the separate vertical
                    // minimum.
                    if (Math.Abs(B.Z - A.Z) < minV) droppedV++;     // a riser too short to tag
                    else vSeg.Add(sg);
                }
                else hSeg.Add(sg);
            }

            // ---------- split horizontal runs at every size / flow / elevation change ----------
            var chosen = new List<Seg3>(); int sections = 0, leftOut = 0, noFlow = 0;
            var breaks = new Dictionary<string, int> { { "size", 0 }, { "flow", 0 }, { "elev", 0 }, { "branch", 0 } };
            // Each horizontal segment starts as its own set. Joints that pass every check merge
            // sets, and each final set becomes one section with one tag.
            if (s.OnePerLine && hSeg.Count > 0)
            {
                var hid = hSeg.ToDictionary(x => x.Key, x => x);
                // Size, flow and sets are keyed by element id; a segment without a flow value is
                // counted in noFlow.
                var skey = hid.ToDictionary(kv => kv.Key, kv => SizeKey(kv.Value.El));
                var fkey = hid.ToDictionary(kv => kv.Key, kv => FlowLs(kv.Value.El));
                noFlow = fkey.Values.Count(v => !v.HasValue);
                var parent = hid.Keys.ToDictionary(k => k, k => k);
                Func<long, long> findRoot = null;
                // Path halving: every step points the node at its grandparent before moving on,
                // which keeps later lookups short.
                findRoot = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };

                // Takes the pair of endpoints, one from each duct, that lie closest in plan, and
                // returns their height difference. Ends at the same X/Y with Z 3.0 and 3.2 give
                // 0.2 ft.
                Func<Seg3, Seg3, double> zGap = (A, B) =>
                {
                    double best = double.MaxValue, dz = 0.0;
                    foreach (XYZ a in new[] { A.A, A.B }) foreach (XYZ b in new[] { B.A, B.B })
                    {
                        double dd = (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
                        if (dd < best) { best = dd; dz = Math.Abs(a.Z - b.Z); }
                    }
                    return dz;
                };
                Func<Seg3, Seg3, bool> parallel = (A, B) =>
                {
                    V2 d1 = A.Dir, d2 = B.Dir;
                    // The absolute value makes opposite drawing directions count as parallel;
                    // acos(0.98) is about 11.5 degrees.
                    return Math.Abs(d1.X * d2.X + d1.Y * d2.Y) >= 0.98; // within about 11 degrees
                };
                // parallel, and no further apart sideways than the wider duct's half width plus 100 mm
                Func<Seg3, Seg3, bool> colinear = (A, B) =>
                {
                    if (!parallel(A, B)) return false;
                    // off is the cross product of the vector from A's start to B's midpoint with
                    // A's unit direction, which is the perpendicular distance. A 610 mm wide duct
                    // gives 1.0 / 2 = 0.5 ft plus 0.328 ft, so the limit is 0.828 ft.
                    V2 d1 = A.Dir; double midx = (B.A.X + B.B.X) * 0.5 - A.A.X, midy = (B.A.Y + B.B.Y) * 0.5 - A.A.Y;
                    double off = Math.Abs(midx * d1.Y - midy * d1.X);     // sideways distance between the two lines
                    double half = Math.Max(HalfWidth(A.El), HalfWidth(B.El));
                    return off <= half + (100.0 / MM);
                };
                // The checks run in order (size, then flow, then elevation), and the first one
                // that fails adds one to its break counter and leaves the sets apart. Flow is
                // compared only when both segments have a value, and a pair already in one set
                // returns before any counting.
                Action<long, long> tryMerge = (k1, k2) =>
                {
                    long r = findRoot(k1), r2 = findRoot(k2); if (r == r2) return;
                    if (skey[k1] != skey[k2]) { breaks["size"]++; return; }
                    double? f1 = fkey[k1], f2 = fkey[k2];
                    if (f1.HasValue && f2.HasValue && Math.Abs(f1.Value - f2.Value) > s.FlowTolLs) { breaks["flow"]++; return; }
                    if (zGap(hid[k1], hid[k2]) > elevTol) { breaks["elev"]++; return; }
                    parent[r2] = r;
                };
                // Fittings and accessories that touch a horizontal duct, keyed by id so that each
                // one is examined once, however many ducts list it.
                var feeders = new Dictionary<long, Element>();
                foreach (KeyValuePair<long, Seg3> kv in hid)
                {
                    foreach (Element n in Neighbours(kv.Value.El))
                    {
                        long nid = Id(n.Id);
                        if (hid.ContainsKey(nid))
                        {
                            // Each direct duct-to-duct pair is seen from both sides, and only the
                            // lower id handles it.
                            if (kv.Key >= nid) continue;
                            // two ducts joined directly at an angle start a new tag
                            if (!parallel(kv.Value, hid[nid])) { breaks["branch"]++; continue; }
                            tryMerge(kv.Key, nid);
                            continue;
                        }
                        long nc = CatOf(n);
                        // Neighbours of other categories, such as terminals or flexible ducts,
                        // neither join nor split runs.
                        if (nc != CAT_FIT && nc != CAT_ACC) continue;    // fittings and accessories between ducts are checked below
                        feeders[nid] = n;
                    }
                }
                foreach (KeyValuePair<long, Element> ft in feeders)
                {
                    // The distinct horizontal ducts on this fitting, sorted by id so the pair
                    // order, and with it the merge results, stay the same from run to run.
                    var fb = Neighbours(ft.Value).Select(x => Id(x.Id)).Where(hid.ContainsKey).Distinct().OrderBy(x => x).ToList();
                    // Ducts on a tap-type fitting are never merged; a tap joining 2 ducts adds 1
                    // branch break.
                    if (IsBranchFitting(ft.Value)) { breaks["branch"] += Math.Max(0, fb.Count - 1); continue; }
                    // With more than two connectors (tee, cross), only colinear ducts merge, so
                    // the straight run continues and the side outlet starts a new tag.
                    // Two-connector fittings such as elbows and transitions can join any pair,
                    // subject to tryMerge.
                    bool wyed = Conns(ft.Value).Count > 2;
                    for (int i = 0; i < fb.Count; i++) for (int j = i + 1; j < fb.Count; j++)
                    {
                        if (wyed && !colinear(hid[fb[i]], hid[fb[j]])) { breaks["branch"]++; continue; }
                        tryMerge(fb[i], fb[j]);
                    }
                }

                // Sections are measured by their total plan length. A short section drops all its
                // segments; otherwise the longest segment carries the tag. For example, lengths 2,
                // 5 and 1 ft give 8 ft, so the tag goes on the 5 ft piece and leftOut grows by 2.
                foreach (var g in hid.Keys.GroupBy(findRoot))
                {
                    var idx = g.ToList();
                    double len = idx.Sum(m => hid[m].PlanLength);
                    if (len < minH) { droppedH += idx.Count; continue; }
                    chosen.Add(hid[idx.OrderByDescending(m => hid[m].PlanLength).First()]);
                    sections++; leftOut += idx.Count - 1;
                }
            }
            else
            {
                // Without sectioning, each horizontal segment is judged on its own length and gets
                // its own tag.
                foreach (Seg3 sg in hSeg)
                {
                    if (sg.PlanLength < minH) droppedH++;
                    else chosen.Add(sg);
                }
            }

            // ---------- flexible ducts long enough to tag ----------
            var flexOk = new List<Element>(); int droppedF = 0;
            foreach (Element fl in flex)
            {
                // A flexible duct with neither spline points nor a usable line is skipped without
                // being counted in droppedF.
                var pts = FlexPoints(fl);
                if (pts.Count < 2) continue;
                if (PolyPlanLen(pts) < minH) droppedF++;
                else flexOk.Add(fl);
            }

            // ---------- vertical pieces: one tag per column stack ----------
            var stacks = new List<Tuple<V2, Dictionary<string, Element>>>();
            foreach (Seg3 sg in vSeg)
            {
                // A riser joins the first stack whose centre lies within riserTol in plan. The
                // stack keeps the centre of its first riser, so stacks do not creep.
                V2 c = new V2((sg.A.X + sg.B.X) * 0.5, (sg.A.Y + sg.B.Y) * 0.5);
                var st = stacks.FirstOrDefault(p => Geo.Hypot(p.Item1.X - c.X, p.Item1.Y - c.Y) <= riserTol);
                if (st == null) { st = Tuple.Create(c, new Dictionary<string, Element>()); stacks.Add(st); }
                // one tag per size, on the longest riser of that size
                string skv = SizeKey(sg.El); Element prev;
                // Within a stack only one riser per size key is kept; a later riser of the same
                // size replaces it only if its curve is longer.
                if (!st.Item2.TryGetValue(skv, out prev)) st.Item2[skv] = sg.El;
                else { try { if (sg.El.Location is LocationCurve && prev.Location is LocationCurve
                        && ((LocationCurve)sg.El.Location).Curve.Length > ((LocationCurve)prev.Location).Curve.Length) st.Item2[skv] = sg.El; } catch { } }
            }
            int riserTags = stacks.Sum(p => p.Item2.Count);

            // ========== reporting ==========
            if (s.OnePerLine)
            {
                Say("Ducts: " + hSeg.Count + " horizontal segment(s) -> " + sections + " section(s) of one size, flow and elevation -> " + sections + " tag(s)"
                    + "   (" + leftOut + " segment(s) left untagged)");
                Say("       a new tag starts at: " + breaks["size"] + " size change(s), " + breaks["flow"] + " flow change(s), "
                    + breaks["elev"] + " elevation change(s), " + breaks["branch"] + " branch(es) off a tee / cross / tap");
                if (noFlow > 0) Say("       [note] " + noFlow + " segment(s) have no flow value - flow is not used to split those");
            }
            else Say("Ducts: " + chosen.Count + " horizontal");
            Say("       " + vSeg.Count + " vertical -> " + stacks.Count + " riser stack(s) -> " + riserTags + " riser tag(s)");
            Say("       skipped: " + skSeg.Count + " SLOPED (by rule), " + droppedH + " horizontal shorter than " + F0(s.MinHMm) + " mm"
                + (s.OnePerLine ? " (whole run)" : "") + ", " + droppedV + " vertical shorter than " + F0(s.MinVMm) + " mm, " + (vSeg.Count - riserTags) + " duplicate riser(s)");
            Say("Flexible ducts: " + flexOk.Count + " (" + droppedF + " shorter than " + F0(s.MinHMm) + " mm skipped)");
            Say("Duct accessories: " + acc.Count + "   air terminals: " + term.Count + "   mechanical equipment: " + eqp.Count);
            Say("Already in this view: " + oldTags.Count + " tag(s) on " + tagOf.Count + " element(s)");

            // ========== geometry of one element ==========
            Func<Element, TagJob> geomJob = el =>
            {
                long c = CatOf(el);
                if (c == CAT_DUCT)
                {
                    XYZ A, B; char kind = Classify(el, maxSlope, out A, out B);
                    if (kind == 0 || kind == 'S') return null;
                    if (kind == 'V')
                    {
                        V2 m = new V2((A.X + B.X) * 0.5, (A.Y + B.Y) * 0.5);
                        // R is the duct's half width, passed on to the engine with the job.
                        return new TagJob { Kind = "V-duct", A = m, B = m, Anchor = m, R = HalfWidth(el) };
                    }
                    return new TagJob { Kind = "H-duct", A = new V2(A.X, A.Y), B = new V2(B.X, B.Y), Anchor = new V2((A.X + B.X) * 0.5, (A.Y + B.Y) * 0.5) };
                }
                if (c == CAT_FLEX)
                {
                    var pts = FlexPoints(el); if (pts.Count < 2) return null;
                    V2 m = PointAlong(pts, 0.5);
                    return new TagJob { Kind = "flex", A = m, B = m, Anchor = m };
                }
                if (c == CAT_ACC)
                {
                    XYZ p = null; try { p = (el.Location as LocationPoint)?.Point; } catch { }
                    BoundingBoxXYZ bb0 = el.get_BoundingBox(view);
                    if (p == null && bb0 == null) return null;
                    V2 m = (p != null) ? new V2(p.X, p.Y) : new V2((bb0.Min.X + bb0.Max.X) * 0.5, (bb0.Min.Y + bb0.Max.Y) * 0.5);
                    return new TagJob { Kind = "accessory", A = m, B = m, Anchor = m };
                }
                if (c == CAT_TERM || c == CAT_EQUIP)
                {
                    // the radius covers the whole box in plan
                    string k = (c == CAT_TERM) ? "terminal" : "equipment";
                    BoundingBoxXYZ bb = el.get_BoundingBox(view);
                    if (bb != null)
                    {
                        V2 m = new V2((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5);
                        // The radius is half the plan diagonal of the box; a 0.6 by 0.8 ft box
                        // gives 0.5 ft.
                        return new TagJob { Kind = k, A = m, B = m, Anchor = m, R = 0.5 * Geo.Hypot(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) };
                    }
                    XYZ p = null; try { p = (el.Location as LocationPoint)?.Point; } catch { }
                    if (p == null) return null;
                    V2 m2 = new V2(p.X, p.Y);
                    return new TagJob { Kind = k, A = m2, B = m2, Anchor = m2 };
                }
                return null;
            };

            var jobs = new List<TagJob>();
            var inJob = new HashSet<long>();
            var toDelete = new List<ElementId>();
            // Builds at most one job per element, since the first call wins. An anchor passed in
            // moves the whole job onto that point, which is how every riser of a stack lands on
            // the stack centre.
            Action<Element, int, V2?> addJob = (el, ring, anchor) =>
            {
                long k = Id(el.Id);
                if (inJob.Contains(k)) return;
                TagJob j = geomJob(el);
                if (j == null) return;
                j.Ring = ring;
                if (anchor.HasValue) { j.A = j.B = j.Anchor = anchor.Value; }
                var it = new Item { El = el };
                IndependentTag old; tagOf.TryGetValue(k, out old);
                // The Existing setting decides what happens to an element that already has a tag:
                // "skip" leaves it untouched, "relayout" moves the old tag, and any other value
                // queues the old tag for deletion and creates a new one.
                if (old != null && s.Existing == "skip") return;
                if (old != null && s.Existing == "relayout") { it.Tag = old; it.Existing = true; }
                else
                {
                    if (old != null) toDelete.Add(old.Id);
                    FamilySymbol sym; symOf.TryGetValue(j.Kind, out sym);
                    // This return comes after the old tag was queued at the line above, so that
                    // deletion still goes ahead.
                    if (sym == null) return;                 // no type chosen for this kind
                    it.Sym = sym;
                }
                j.Payload = it; jobs.Add(j); inJob.Add(k);
            };
            // The order here is the priority order: sections, then risers, then flexible ducts,
            // accessories, terminals and equipment.
            foreach (Seg3 g in chosen) addJob(g.El, 0, null);
            foreach (var st in stacks)
            {
                int ring = 0;
                // Risers of one stack are numbered 0, 1, 2 in ordinal order of their size keys,
                // which gives each one a different Ring on the same centre.
                foreach (KeyValuePair<string, Element> kv in st.Item2.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    addJob(kv.Value, ring++, st.Item1);
            }
            foreach (Element el in flexOk) addJob(el, 0, null);
            foreach (Element el in acc) addJob(el, 0, null);
            foreach (Element el in term) addJob(el, 0, null);
            foreach (Element el in eqp) addJob(el, 0, null);
            // In delete mode, every other tag in the view on one of the five categories is removed
            // as well, limited to the selection when there is one, and never listed twice.
            if (s.Existing == "delete")
            {
                Element owner;
                foreach (KeyValuePair<long, IndependentTag> kv in tagOf.OrderBy(k => k.Key))
                {
                    if (elOf.TryGetValue(kv.Key, out owner) && owner != null && IsOurs(owner) && (picked.Count == 0 || pickSet.Contains(kv.Key)) && !toDelete.Contains(kv.Value.Id))
                        toDelete.Add(kv.Value.Id);
                }
            }
            // In relayout mode, existing tags on elements that got no job (for example short
            // segments or segments left out of a section) are also rearranged, using only
            // geomJob's geometry.
            if (s.Existing == "relayout")
            {
                Element owner;
                foreach (KeyValuePair<long, IndependentTag> kv in tagOf.OrderBy(k => k.Key))
                {
                    if (inJob.Contains(kv.Key) || (picked.Count > 0 && !pickSet.Contains(kv.Key)) || !elOf.TryGetValue(kv.Key, out owner) || owner == null || !IsOurs(owner)) continue;
                    TagJob j0 = geomJob(owner); if (j0 == null) continue;
                    j0.Payload = new DuctTagCommand.Item { El = owner, Tag = kv.Value, Existing = true };
                    jobs.Add(j0); inJob.Add(kv.Key);
                }
            }
            // Reused counts jobs that carry an existing tag; all the rest still need
            // IndependentTag.Create.
            sum.Reused = jobs.Count(j => ((Item)j.Payload).Existing);
            sum.New = jobs.Count - sum.Reused;
            Say("   " + sum.New + " new tag(s) to create, " + sum.Reused + " existing tag(s) re-arranged");
            if (toDelete.Count > 0) Say("   " + toDelete.Count + " existing tag(s) will be deleted and replaced");
            // A null return makes the caller roll everything back and show the [stop] line.
            if (jobs.Count == 0) { Say("[stop] nothing left to tag - every element is already tagged and 'skip' is chosen, or its tag type is set to skip"); return null; }

            // Sorting by Length, then by higher Y, then by lower X gives the engine a fixed job
            // order, so the same model lays out the same way.
            jobs = jobs.OrderByDescending(j => j.Length).ThenByDescending(j => j.Anchor.Y).ThenBy(j => j.Anchor.X).ToList();
            Say(new string('-', 62)); Say("Tags to place: " + jobs.Count);

            // ---------- obstacles (everything already on paper, plus the layout itself) ----------
            double GAP = paperMm * s.GapMm * 0.5;    // half the clearance each, so two tags end up GapMm apart

            var obs = new List<Obs>();
            // ducts, closed
            foreach (Seg3 sg in hSeg.Concat(skSeg)) obs.Add(new Obs(Geo.SegRect(new V2(sg.A.X, sg.A.Y), new V2(sg.B.X, sg.B.Y), Math.Max(GAP, HalfWidth(sg.El) + GAP))));
            // Only vertical pieces that passed the minimum length become obstacles; short risers
            // and flexible ducts are not added here.
            foreach (Seg3 sg in vSeg)
            {
                // a riser is closed with a square around its centre
                double r = Math.Max(GAP, HalfWidth(sg.El) + GAP);
                double mx = (sg.A.X + sg.B.X) * 0.5, my = (sg.A.Y + sg.B.Y) * 0.5;
                obs.Add(new Obs(new[] { new V2(mx - r, my - r), new V2(mx + r, my - r), new V2(mx + r, my + r), new V2(mx - r, my + r) }));
            }
            // Terminal and equipment boxes are taken unpadded and only for elements in src, so
            // with a selection only the selected ones block space.
            foreach (Element e in term.Concat(eqp))
            {
                var bb = e.get_BoundingBox(view); if (bb == null) continue;
                obs.Add(new Obs(new[] { new V2(bb.Min.X, bb.Min.Y), new V2(bb.Max.X, bb.Min.Y), new V2(bb.Max.X, bb.Max.Y), new V2(bb.Min.X, bb.Max.Y) }));
            }

            // RowsPerCol is raised to at least 2, and grouping by kind is the opposite of the
            // "together" setting.
            var eng = new AutoTagEngine(new AutoTagOptions
            {
                Layout = s.Layout, PaperMm = paperMm, LeadMm = s.LeadMm, GapMm = s.GapMm, ColGapMm = s.ColGapMm,
                RowGapMm = s.GapMm, ClusterMm = s.ClusterMm, MaxLeadMm = s.MaxLeadMm, RowsPerCol = Math.Max(2, s.RowsPerCol),
                GroupByKind = !s.Together, ModelPenalty = 4.0, CrossEarlierPenalty = 2.0, LongestLeadFactor = 1.5, TagAlignPass = s.AlignPass
            }, obs);

            // Each chosen type is activated once, since Distinct removes a type shared by several
            // kinds.
            foreach (FamilySymbol fs in symOf.Values.Where(x => x != null).Distinct())
                if (!fs.IsActive) fs.Activate();

            doc.Regenerate();                                // activation must take effect before anything below
            // A deletion that throws is skipped and not counted in Deleted.
            foreach (ElementId tid in toDelete) { try { doc.Delete(tid); sum.Deleted++; } catch { } }
            if (toDelete.Count > 0) doc.Regenerate();

            // ========== create ==========
            double level = 0.0; try { if (view.GenLevel != null) level = view.GenLevel.ProjectElevation; } catch { }
            var made = new List<TagJob>();
            foreach (TagJob j in jobs)
            {
                Item it = (Item)j.Payload;
                if (it.Tag != null) { made.Add(j); continue; }                              // re-arranging an existing tag
                // The tag is created without a leader, horizontal, at the job anchor. A failure is
                // logged with the first line of its message, and the job is dropped from made.
                try { it.Tag = IndependentTag.Create(doc, it.Sym.Id, view.Id, new Reference(it.El), false, TagOrientation.Horizontal, new XYZ(j.Anchor.X, j.Anchor.Y, level)); }
                catch (Exception ex) { Say("[skip] " + j.Kind + " id " + it.El.Id + " - " + ex.Message.Split('\n')[0]); continue; }
                if (it.Tag == null) { Say("[skip] " + j.Kind + " id " + it.El.Id + " - Create returned nothing"); continue; }
                made.Add(j);
            }
            doc.Regenerate();
            // Orientation is set again after regeneration; each failure is ignored for that tag
            // alone.
            foreach (TagJob j in made) { try { ((Item)j.Payload).Tag.TagOrientation = TagOrientation.Horizontal; } catch { } }
            doc.Regenerate();
            foreach (TagJob j in made)
            {
                Item it = (Item)j.Payload;
                // Leaders are turned on with a free end so that the end and the elbow can be
                // placed. The first tagged reference is kept for every later leader call.
                try { it.Tag.HasLeader = true; } catch { }
                try { it.Tag.LeaderEndCondition = LeaderEndCondition.Free; } catch { }
                try { var refs = it.Tag.GetTaggedReferences(); if (refs != null && refs.Count > 0) it.Ref = refs[0]; } catch { }
            }
            doc.Regenerate();

            int noBox = 0;
            // At 1:100 this is 0.26 ft; a box narrower or lower than that is not kept.
            double cminW = paperMm * 0.8;       // the smallest tag this family could plausibly be - below it, the box is wrong
            // Each tag is measured twice, first with its leader end and elbow set 0.4 and 0.2
            // paper mm to the right of the head, then to the left. Each box is stored as min X,
            // min Y, max X, max Y relative to the head and padded by GAP.
            foreach (double side in new double[] { +1.0, -1.0 })        // measure the tag box with the elbow to each side
            {
                foreach (TagJob j in made)
                {
                    Item it = (Item)j.Payload;
                    // A tag without a reference keeps its leader where it is but is still measured
                    // below.
                    if (it.Ref == null) continue;
                    try
                    {
                        XYZ h0 = it.Tag.TagHeadPosition;
                        it.Tag.SetLeaderEnd(it.Ref, h0 + XYZ.BasisX * (side * 0.4 * paperMm));
                        it.Tag.SetLeaderElbow(it.Ref, h0 + XYZ.BasisX * (side * 0.2 * paperMm));
                    }
                    catch { }
                }
                doc.Regenerate();
                foreach (TagJob j in made)
                {
                    Item it = (Item)j.Payload;
                    // The head Z is kept, so every later position is set back at this height.
                    XYZ h = it.Tag.TagHeadPosition; it.Hz = h.Z;
                    BoundingBoxXYZ bb = it.Tag.get_BoundingBox(view);
                    double[] box = (bb == null || bb.Max.X - bb.Min.X < cminW || bb.Max.Y - bb.Min.Y < cminW) ? null   // not measured or too small to be the real tag
                        : new[] { bb.Min.X - h.X - GAP, bb.Min.Y - h.Y - GAP, bb.Max.X - h.X + GAP, bb.Max.Y - h.Y + GAP };
                    if (side > 0) j.BoxRight = box; else j.BoxLeft = box;
                }
            }
            // nothing was measured - fall back on an assumed 26 x 9 mm box
            foreach (TagJob j in made)
            {
                // A tag with neither box gets 26 × 9 paper mm, which at 1:100 is 8.53 by 2.95 ft
                // before GAP.
                if (j.BoxRight == null && j.BoxLeft == null)
                {
                    noBox++;
                    double W = paperMm * 26.0, H = paperMm * 9.0;
                    j.BoxLeft = new double[] { -W * 0.5 - GAP, -H * 0.5 - GAP, W * 0.5 + GAP, H * 0.5 + GAP };
                    j.BoxRight = new double[] { -W * 0.5 - GAP, -H * 0.5 - GAP, W * 0.5 + GAP, H * 0.5 + GAP };
                }
                // When only one side was measured, it stands in for the other.
                j.BoxRight = j.BoxRight ?? j.BoxLeft; j.BoxLeft = j.BoxLeft ?? j.BoxRight;
                // The Rel bounds are the union of both boxes, so they cover the tag whichever side
                // its elbow ends up on.
                j.RelL = Math.Min(j.BoxRight[0], j.BoxLeft[0]); j.RelB = Math.Min(j.BoxRight[1], j.BoxLeft[1]);
                j.RelR = Math.Max(j.BoxRight[2], j.BoxLeft[2]); j.RelT = Math.Max(j.BoxRight[3], j.BoxLeft[3]);
            }
            // The two GAP margins are subtracted again, so the figure reads as the tag's own size
            // in paper mm.
            if (made.Count > 0) Say("   measured tag box (leader on): " + F1(made.Average(j => j.W - 2 * GAP) / paperMm) + " x " + F1(made.Average(j => j.H - 2 * GAP) / paperMm)
                                      + " mm on paper (average of " + made.Count + ")");
            if (noBox > 0) Say("   [warn] " + noBox + " tag(s) reported no bounding box - 26 x 9 mm assumed");

            // the measured height per tag type, without the two margins that were added
            Say("   measured text height by tag type (paper mm):");
            // Tags are grouped by the key of their type, with "?" when that lookup throws. Each
            // group shows up to 3 distinct text samples, with line breaks turned into " | ".
            foreach (IGrouping<string, TagJob> g in made.GroupBy(j => { try { return AutoTagCommand.SymKey((FamilySymbol)doc.GetElement(((Item)j.Payload).Tag.GetTypeId())); } catch { return "?"; } })
                                                       .OrderByDescending(g => g.Count()))
            {
                var hs = g.Select(j => (j.H - 2 * GAP) / paperMm).ToList();
                var sample = g.Select(j => { try { return (((Item)j.Payload).Tag.TagText ?? "").Replace("\r", " ").Replace("\n", " | ").Trim(); } catch { return ""; } })
                              .Where(x => x.Length > 0).Distinct().Take(3).ToList();
                Say("      " + g.Key + "   x" + g.Count() + "   avg " + F1(hs.Average()) + "  (min " + F1(hs.Min()) + " / max " + F1(hs.Max()) + ")"
                    + ((sample.Count > 0) ? "   e.g. '" + string.Join("', '", sample) + "'" : ""));
            }

            // tags in the view that are not part of this run are fixed obstacles
            var tagIds = new HashSet<long>(made.Select(j => Id(((Item)j.Payload).Tag.Id)));
            foreach (IndependentTag t in oldTags)
            {
                if (!t.IsValidObject || tagIds.Contains(Id(t.Id))) continue;
                BoundingBoxXYZ bb = t.get_BoundingBox(view); if (bb == null) continue;
                eng.AddFixedText(new[] { new V2(bb.Min.X - GAP, bb.Min.Y - GAP), new V2(bb.Max.X + GAP, bb.Min.Y - GAP), new V2(bb.Max.X + GAP, bb.Max.Y + GAP), new V2(bb.Min.X - GAP, bb.Max.Y + GAP) });
            }
            // After this call, each job's Done, Head, Elbow and End hold the chosen layout that
            // the loops below apply.
            eng.Run(made);

            if (s.Layout != "columns") Say("   " + eng.Aside + " tag(s) sit beside their own element");
            if (s.Layout != "local") Say("   " + eng.InColumn + " tag(s) stacked in " + eng.Columns + " stack(s)");
            if (eng.Forced > 0) Say("   " + eng.Forced + " tag(s) needed a long leader to find room");
            if (s.AlignPass) Say("   Tag Align pass: " + eng.Realigned + " of " + eng.Columns + " stack(s) re-ordered to untangle their leaders");
            foreach (TagJob j in eng.Tight) Say("[tight] " + j.Kind + " id " + ((Item)j.Payload).El.Id + " - no clear spot anywhere");

            // ---------- move the tags to their measured spots ----------
            foreach (TagJob j in made)
            {
                // Jobs the engine did not finish keep their tag at the anchor and are not counted
                // in Placed.
                if (!j.Done) continue;
                Item it = (Item)j.Payload;
                try
                {
                    it.Tag.TagHeadPosition = new XYZ(j.Head.X, j.Head.Y, it.Hz);
                    if (it.Ref != null)
                    {
                        // With the free-end setting, the leader end goes where the engine put it;
                        // otherwise the leader is attached to the element. The elbow is set in
                        // both cases.
                        if (s.FreeEnd) it.Tag.SetLeaderEnd(it.Ref, new XYZ(j.End.X, j.End.Y, it.Hz));
                        else it.Tag.LeaderEndCondition = LeaderEndCondition.Attached;
                        it.Tag.SetLeaderElbow(it.Ref, new XYZ(j.Elbow.X, j.Elbow.Y, it.Hz));
                    }
                }
                catch (Exception ex) { Say("[warn] could not move the tag of " + j.Kind + " id " + it.El.Id + " - " + ex.Message.Split('\n')[0]); }
            }
            doc.Regenerate();

            // Revit may move a tag after it is set - put it back where it was laid out.
            double worst = 0; bool anyLeader = false;
            foreach (TagJob j in made)
            {
                if (!j.Done) continue;
                Item it = (Item)j.Payload;
                try
                {
                    XYZ h = it.Tag.TagHeadPosition;
                    double moved = Geo.Hypot(h.X - j.Head.X, h.Y - j.Head.Y);
                    if (moved <= paperMm * 0.05) continue;
                    it.Tag.TagHeadPosition = new XYZ(j.Head.X, j.Head.Y, it.Hz);
                    // Regenerating for each tag here lets the read below show where the tag really
                    // ended up.
                    doc.Regenerate();
                    h = it.Tag.TagHeadPosition;
                    moved = Geo.Hypot(h.X - j.Head.X, h.Y - j.Head.Y);
                    if (moved <= paperMm * 0.05) continue;
                    sum.Drift++; worst = Math.Max(worst, moved);
                    double[] box = j.Box(j.Elbow.X >= j.Head.X);
                    if (it.Ref != null) { it.Tag.SetLeaderElbow(it.Ref, new XYZ(j.Elbow.X, h.Y + 0.5 * (box[1] + box[3]), it.Hz)); anyLeader = true; }
                }
                catch { }
            }
            if (anyLeader) doc.Regenerate();

            // Placed and the per-kind counts include only finished jobs, while the clash counts
            // are measured over all of made.
            var kept = made.Where(j => j.Done).ToList();
            sum.Placed = kept.Count;
            sum.Aside = eng.Aside; sum.InColumn = eng.InColumn; sum.Columns = eng.Columns; sum.Forced = eng.Forced; sum.Crossings = eng.Crossings();
            sum.TextOver = eng.TextOverlaps(made); sum.LeaderOverText = eng.LeaderTextClashes(made); sum.Touching = eng.Touching;
            foreach (TagJob j in kept) { int n; sum.ByKind.TryGetValue(j.Kind, out n); sum.ByKind[j.Kind] = n + 1; }
            // Head-to-anchor distance is measured as |dx| + |dy|; 3 ft and 1 ft at 1:100 give 4 /
            // 0.328 = 12.2 paper mm.
            var pd = kept.Select(j => Math.Abs(j.Head.X - j.Anchor.X) + Math.Abs(j.Head.Y - j.Anchor.Y)).ToList();
            if (pd.Count > 0) { sum.AvgPaper = pd.Average() / paperMm; sum.MaxPaper = pd.Max() / paperMm; }

            Say(new string('-', 62));
            foreach (KeyValuePair<string, int> k in sum.ByKind.OrderBy(k => k.Key, StringComparer.Ordinal)) Say("   " + k.Key.PadRight(12) + " " + k.Value + " tag(s)");
            Say("   layout      : '" + s.Layout + "'  -  " + sum.Aside + " beside their element, " + sum.InColumn + " in stacks, " + sum.Forced + " needed a long leader");
            Say("   leaders     : average " + F0(sum.AvgPaper) + " / longest " + F0(sum.MaxPaper) + " mm on paper, " + sum.Crossings + " crossing(s)");
            Say("   clashes     : text on text " + sum.TextOver + ", leader over another tag's text " + sum.LeaderOverText + "   (measured)");
            if (sum.Forced > 0) sum.Warnings.Add(sum.Forced + " tag(s) did not fit a stack and got a long leader");
            if (sum.Touching > 0) sum.Warnings.Add(sum.Touching + " tag(s) found no clean spot anywhere - check them");
            if (eng.Tight.Count > 0) sum.Warnings.Add(eng.Tight.Count + " tag(s) found no clear spot at all");
            if (noBox > 0) sum.Warnings.Add(noBox + " tag(s) had no size - 26 x 9 mm assumed");
            if (sum.Drift > 0)
            {
                // worst is in feet and is turned into model millimetres for the message.
                string w = "Revit moved " + sum.Drift + " tag(s) after placement, worst " + F0(worst * MM) + " mm - corners re-levelled";
                Say("   [warn] " + w); sum.Warnings.Add(w);
            }
            return sum;
        }

        // ------------------------------------------------------------------
        // Shape of one element, in plan
        // ------------------------------------------------------------------
        private static bool Line(Element e, out XYZ A, out XYZ B)
        {
            // Returns false (with points possibly null) for elements without a location curve, for
            // a curve that throws, and for one of zero length.
            A = B = null;
            try
            {
                LocationCurve lc = e.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return false;
                A = lc.Curve.GetEndPoint(0); B = lc.Curve.GetEndPoint(1);
                return (B - A).GetLength() > 1e-9;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns '\0' for no line, 'V' within five degrees of vertical, 'H' when rise/run stays
        /// at or below maxSlope, and 'S' otherwise. With maxSlope 0.02, a run of 10 with a rise of
        /// 0.15 gives 0.015, which is 'H', while a rise of 0.3 gives 0.03, which is 'S'.
        /// </summary>
        private static char Classify(Element e, double maxSlope, out XYZ A, out XYZ B)
        {
            if (!Line(e, out A, out B)) return '\0';
            double dx = B.X - A.X, dy = B.Y - A.Y, dz = B.Z - A.Z;
            double run = Math.Sqrt(dx * dx + dy * dy), rise = Math.Abs(dz);
            double len = Math.Sqrt(run * run + rise * rise);
            if (len < 1e-9) return '\0';
            if (rise / len >= VertZ) return 'V';                    // within five degrees of vertical - a riser
            if (run > 1e-9 && rise / run <= maxSlope + 1e-9) return 'H';
            return 'S';                                             // sloped too much to count as horizontal
        }

        /// <summary>
        /// Distance in plan only; Z is ignored.
        /// </summary>
        private static double PlanLen(XYZ a, XYZ b) { return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)); }

        /// <summary>
        /// Prefers the calculated size text, trimmed. Otherwise width and height are rounded to
        /// whole mm, so 0.984 by 0.656 ft becomes "300x200", and a round duct becomes "D250". Every
        /// element with no size gives "?", so such elements all share one key.
        /// </summary>
        private static string SizeKey(Element p)
        {
            try { Parameter q = p.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE); if (q != null && q.HasValue) { string t = q.AsString() ?? q.AsValueString(); if (!string.IsNullOrWhiteSpace(t)) return t.Trim(); } } catch { }
            Func<BuiltInParameter, double> mm = bip => { try { Parameter q = p.get_Parameter(bip); return (q != null && q.HasValue) ? Math.Round(q.AsDouble() * MM) : 0.0; } catch { return 0.0; } };
            double w = mm(BuiltInParameter.RBS_CURVE_WIDTH_PARAM), h = mm(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM), d = mm(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (w > 0 && h > 0) return F0(w) + "x" + F0(h);
            if (d > 0) return "D" + F0(d);
            return "?";
        }

        /// <summary>
        /// Returns the larger of half the width and half the diameter in feet, or 0 when neither
        /// can be read.
        /// </summary>
        private static double HalfWidth(Element p)
        {
            double w = 0;
            foreach (BuiltInParameter bip in new[] { BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM })
                try { Parameter q = p.get_Parameter(bip); if (q != null && q.HasValue) w = Math.Max(w, q.AsDouble() * 0.5); } catch { }
            return w;
        }

        /// <summary>
        /// The flow is read in cubic feet per second and multiplied by 28.3168, so 1 cfs becomes
        /// 28.3 L/s, the unit of FlowTolLs. Null means no usable value.
        /// </summary>
        private static double? FlowLs(Element p)
        {
            try { Parameter q = p.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM); if (q != null && q.HasValue) return q.AsDouble() * 28.316846592; } catch { }
            return null;     // feet cubed per second to litres per second
        }

        /// <summary>
        /// Uses the flexible duct's spline points when the cast works; otherwise falls back to the
        /// two ends of its location curve, and otherwise returns fewer than 2 points.
        /// </summary>
        private static List<XYZ> FlexPoints(Element p)
        {
            var pts = new List<XYZ>();
            try { pts.AddRange(((FlexDuct)p).Points); } catch { }
            XYZ A, B;
            if (pts.Count < 2 && Line(p, out A, out B)) { pts.Clear(); pts.Add(A); pts.Add(B); }
            return pts;
        }

        /// <summary>
        /// Sum of the plan lengths of consecutive legs; one point or none gives 0.
        /// </summary>
        private static double PolyPlanLen(List<XYZ> pts) { double s = 0; for (int i = 0; i + 1 < pts.Count; i++) s += PlanLen(pts[i], pts[i + 1]); return s; }

        /// <summary>
        /// Walks the legs until the running plan length reaches frac of the total. For points
        /// (0,0), (4,0), (4,6), the total is 10, the target is 5, and the second leg gives u = 1/6,
        /// which is point (4,1).
        /// </summary>
        private static V2 PointAlong(List<XYZ> pts, double frac)
        {
            double total = PolyPlanLen(pts);
            if (total < 1e-9) return new V2(pts[0].X, pts[0].Y);
            double want = total * frac, acc = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double l = PlanLen(pts[i], pts[i + 1]);
                if (acc + l >= want && l > 1e-12)
                {
                    double u = (want - acc) / l;
                    return new V2(pts[i].X + (pts[i + 1].X - pts[i].X) * u, pts[i].Y + (pts[i + 1].Y - pts[i].Y) * u);
                }
                acc += l;
            }
            return new V2(pts[pts.Count - 1].X, pts[pts.Count - 1].Y);
        }

        /// <summary>
        /// Duct curves expose connectors directly and family instances through their MEP model.
        /// Anything else, or any failure, gives an empty list.
        /// </summary>
        private static List<Connector> Conns(Element e)
        {
            var res = new List<Connector>();
            ConnectorManager cm = null;
            try
            {
                if (e is MEPCurve) cm = ((MEPCurve)e).ConnectorManager;
                else if (e is FamilyInstance && ((FamilyInstance)e).MEPModel != null) cm = ((FamilyInstance)e).MEPModel.ConnectorManager;
            }
            catch { }
            if (cm == null) return res;
            try { foreach (Connector c in cm.Connectors) res.Add(c); }
            catch { }
            return res;
        }

        /// <summary>Everything physically joined to an element - through its connectors, both ends.</summary>
        private static List<Element> Neighbours(Element e)
        {
            // Reference connectors and the element itself are skipped. The list is not
            // deduplicated, so an element joined through two connectors appears twice.
            var res = new List<Element>();
            long me = Id(e.Id);
            foreach (Connector c in Conns(e))
            {
                try
                {
                    if (!c.IsConnected) continue;
                    foreach (Connector o in c.AllRefs)
                    {
                        try
                        {
                            if (o.ConnectorType == ConnectorType.Reference) continue;
                            Element owner = o.Owner;
                            if (owner != null && Id(owner.Id) != me) res.Add(owner);
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return res;
        }

        /// <summary>A fitting that leads a branch off the run rather than through it.</summary>
        private static bool IsBranchFitting(Element o)
        {
            // The fitting's part type name is lowercased and searched for "tap", "spud" or
            // "takeoff". Accessories and anything that is not a mechanical fitting give an empty
            // name and count as in-line.
            try
            {
                MechanicalFitting f = ((FamilyInstance)o).MEPModel as MechanicalFitting;
                string pt = (f != null) ? f.PartType.ToString().ToLowerInvariant() : "";
                return pt.Contains("tap") || pt.Contains("spud") || pt.Contains("takeoff");
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // Ask whether to keep the result
        // ------------------------------------------------------------------
        private bool AskSave(DuctTagCommand.Summary s, string rpt)
        {
            // The loop shows the dialog again after the report has been opened. Only Save returns
            // true; Cancel or closing the dialog returns false.
            for (;;)
            {
            StringBuilder c = new StringBuilder();
            c.AppendLine("View: " + view.Name);
            c.AppendLine("Tags placed: " + s.Placed + "   (" + s.New + " new, " + s.Reused + " re-arranged" + (s.Deleted > 0 ? ", " + s.Deleted + " old deleted" : "") + ")");
            c.AppendLine("   " + string.Join(",  ", s.ByKind.OrderBy(k => k.Key).Select(k => k.Key + " " + k.Value)));
            c.AppendLine("In stacks: " + s.InColumn + " (" + s.Columns + " stacks)   beside element: " + s.Aside + "   long leader: " + s.Forced);
            c.AppendLine("Clashes: text on text " + s.TextOver + ",  leader over text " + s.LeaderOverText);
            c.AppendLine("Leaders on paper: average " + F0(s.AvgPaper) + " mm, longest " + F0(s.MaxPaper) + " mm,  " + s.Crossings + " leader crossing(s)");
            // At most six warnings are listed, to keep the dialog readable.
            foreach (string w in s.Warnings.Take(6)) c.AppendLine("! " + w);
            TaskDialog td = new TaskDialog(DuctTagCommand.Title);
            td.MainInstruction = "Duct tags placed - keep them?";
            td.MainContent = c.ToString();
            td.FooterText = "edit by J. Rivera  ·  Sep 2026";
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the tags in the model");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
            // The report link appears only when the report file was written.
            if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
            td.CommonButtons = TaskDialogCommonButtons.None; td.AllowCancellation = true;
            TaskDialogResult r = td.Show();
            // Opens the report in notepad.exe and then asks again. A failure to start it is
            // ignored.
            if (r == TaskDialogResult.CommandLink3) { try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { } continue; }
            return (r == TaskDialogResult.CommandLink1);
        }
        }

        /// <summary>
        /// Writes every report line as UTF-8 with a byte-order mark. Without a path, it creates a
        /// timestamped file in a folder under the user's application data. It returns the path it
        /// wrote, or an empty string if anything fails.
        /// </summary>
        private string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "DuctTag");
                    System.IO.Directory.CreateDirectory(dir);
                    path = System.IO.Path.Combine(dir, "DuctTag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                System.IO.File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }
    }
}
