/*
 * Computes chilled-water flow for the pipes of the active plan view from the loads of its fan-coil
 * units and writes it into pipe parameters, inside one transaction group the user keeps or
 * discards. ExecuteLicensed sets doc and view, then FixSystemTypes gives untyped pipes the System
 * Type most pipes on their path carry, in its own transaction, before Run works inside a second
 * one. Run builds a connection graph of the filtered visible piping, labels supply and return,
 * bridges gaps, loads pipes from FCUs, prunes dead ends, joins cut-off pieces and solves each
 * network from its source. Every step appends to the shared report, which is saved as a text file
 * around the save dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace VelreRel
{
    // RES G2 MP FLOW FILL
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class FlowFillCommand : IExternalCommand
    {
        /// <summary>
        /// Revit stores lengths in feet, so multiplying by this gives millimetres and dividing
        /// gives feet. For example, a diameter of 0.5 ft is 152.4 mm, and a 50 mm setting is 50 /
        /// 304.8 ≈ 0.164 ft.
        /// </summary>
        private const double MM = 304.8;
        /// <summary>
        /// Set by ExecuteLicensed before any other instance method runs. Visible, ReadText and
        /// FindTypeId all read doc, and Visible and WhyLines also read view.
        /// </summary>
        private Document doc;
        private View view;
        /// <summary>
        /// Holds the number of System Types that FixSystemTypes assigned, so Run can report it and
        /// store it in the summary.
        /// </summary>
        private int fixedTypes;
        /// <summary>
        /// Report lines in order. WriteReport joins them with newlines and rewrites the whole file
        /// on each call.
        /// </summary>
        private readonly List<string> report = new List<string>();
        /// <summary>
        /// Caches the joined system text per element id for Passes. It fills only once Run starts,
        /// after the System Type changes, so cached values reflect the new types.
        /// </summary>
        private readonly Dictionary<long, string> sysCache = new Dictionary<long, string>();
        /// <summary>
        /// Lines collected by FixSystemTypes, which Run copies into the report after its step
        /// headings.
        /// </summary>
        private readonly List<string> typeLines = new List<string>();

        private void Say(string s)
        {
            // A null message becomes an empty line, so the report never holds a null entry.
            report.Add(s ?? "");
        }

        private static string F0(double v)
        {
            // The invariant culture keeps '.' as the decimal mark whatever the user's locale is.
            // For example, 152.4 gives "152".
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string F2(double v)
        {
            // For example, 0.5 gives "0.50". Used for the L/s totals and per-FCU flows.
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static long Id(ElementId id)
        {
            // Reads the element id through reflection. It uses the 64-bit "Value" property when
            // ElementId has one, and otherwise falls back to "IntegerValue". This lets the rest of
            // the code handle every id as a long.
            var p = typeof(ElementId).GetProperty("Value");
            return p != null
                ? Convert.ToInt64(p.GetValue(id))
                : Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }

        private static long Id(Element e)
        {
            return Id(e.Id);
        }

        // Categories kept as long values, compared against the category id of each element.
        private static readonly long CAT_PIPE = (long)BuiltInCategory.OST_PipeCurves;
        private static readonly long CAT_FLEX = (long)BuiltInCategory.OST_FlexPipeCurves;
        private static readonly long CAT_FIT = (long)BuiltInCategory.OST_PipeFitting;
        private static readonly long CAT_ACC = (long)BuiltInCategory.OST_PipeAccessory;

        // System parameters read for the system filter; the first two name the system.
        private static readonly BuiltInParameter[] SysBips = new BuiltInParameter[]
        {
            BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
            BuiltInParameter.RBS_SYSTEM_NAME_PARAM,
            BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM,
        };

        private static long CatOf(Element e)
        {
            // Returns 0 when the element has no category or reading it throws. Because 0 equals
            // none of the CAT_ constants, IsNetCat treats such elements as outside the network.
            try { return e.Category != null ? Id(e.Category.Id) : 0; } catch { return 0; }
        }

        private static bool IsNetCat(long c)
        {
            // True only for pipes, flex pipes, fittings and accessories. Mechanical equipment is
            // left out, so FCUs are never walked through as network parts.
            return c == CAT_PIPE || c == CAT_FLEX || c == CAT_FIT || c == CAT_ACC;
        }

        private static List<Connector> Conns(Element e)
        {
            // Collects the piping connectors of an element. Pipes and flex pipes expose them
            // through MEPCurve; fittings, accessories and equipment expose them through
            // FamilyInstance.MEPModel.
            var list = new List<Connector>();
            ConnectorManager m = null;
            try
            {
                var mc = e as MEPCurve;
                if (mc != null) m = mc.ConnectorManager;
                else
                {
                    var fi = e as FamilyInstance;
                    if (fi != null && fi.MEPModel != null) m = fi.MEPModel.ConnectorManager;
                }
            }
            catch { }
            // Elements that have neither connector source, or whose lookup threw, give an empty
            // list, so callers just see nothing connected.
            if (m == null) return list;
            try
            {
                foreach (Connector c in m.Connectors)
                {
                    // Connectors of other domains, such as electrical or duct ones on equipment,
                    // are dropped one at a time. A failure on one connector does not lose the
                    // others.
                    try { if (c.Domain == Domain.DomainPiping) list.Add(c); } catch { }
                }
            }
            catch { }
            return list;
        }

        private static List<Element> Refs(Connector c)
        {
            // Returns the elements joined to this connector. The result is empty when the
            // connector is unconnected or on any error.
            var list = new List<Element>();
            try
            {
                if (!c.IsConnected) return list;
                long own = Id(c.Owner);
                foreach (Connector r in c.AllRefs)
                {
                    try
                    {
                        // Reference connectors are skipped, and so is any ref owned by the same
                        // element, so an element is never listed as its own neighbour.
                        if (r.ConnectorType == ConnectorType.Reference) continue;
                        var o = r.Owner;
                        if (o == null || Id(o) == own) continue;
                        list.Add(o);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        private static string PStr(Parameter p)
        {
            // Prefers the formatted value, so an ElementId parameter such as System Type gives its
            // name rather than a number. It falls back to the raw string and never returns null.
            if (p == null) return "";
            string s = null;
            try { s = p.AsValueString(); } catch { }
            if (string.IsNullOrEmpty(s)) { try { s = p.AsString(); } catch { } }
            return s ?? "";
        }

        // All system parameters of the element joined into one text, cached per element.
        private string SysText(Element e)
        {
            // Joins the non-empty values of the three SysBips parameters with " | ". For example,
            // a type text "A", a blank name and a classification "B" give "A | B".
            long key = Id(e);
            string cached;
            if (sysCache.TryGetValue(key, out cached)) return cached;
            var parts = new List<string>();
            foreach (var bip in SysBips)
            {
                try { string t = PStr(e.get_Parameter(bip)); if (t.Length > 0) parts.Add(t); } catch { }
            }
            string all = string.Join(" | ", parts);
            sysCache[key] = all;
            return all;
        }

        // The display name of the element's system ("CHWR" / "CLASSIFICATION : CHWR" / "CHWR [S]"),
        // used to name the network in the report.
        private static string SysName(Element e)
        {
            // Checks only the first two entries of SysBips (System Type, then System Name) and
            // returns the first non-empty one. The classification is never used for the label.
            for (int i = 0; i < 2; i++)
            {
                try { string n = PStr(e.get_Parameter(SysBips[i])); if (n.Length > 0) return n; } catch { }
            }
            return "?";
        }

        private bool Passes(Element e)
        {
            // The text is uppercased, but Contains stays case-sensitive, so only Include and
            // Exclude words written in upper case can ever match.
            string t = SysText(e).ToUpperInvariant();
            // Exclusion is checked first and wins
            if (FlowFillSettings.Exclude.Any(w => t.Contains(w))) return false;
            // Pipes with no system assigned at all are kept
            var clean = t.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0 && x != "NONE" && x != "UNDEFINED");
            if (!clean.Any()) return true;
            // A hydronic element without System Type and without Classification is kept as well
            string ty = "", kind = "";
            try { ty = PStr(e.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)).Trim().ToUpperInvariant(); } catch { }
            try { kind = PStr(e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)).Trim().ToUpperInvariant(); } catch { }
            bool typeBlank = ty.Length == 0 || ty == "UNDEFINED" || ty == "NONE";
            bool kindBlank = kind.Length == 0 || kind == "UNDEFINED" || kind == "NONE";
            // This branch returns true before the Include check, so an element with a blank type
            // and classification but "HYDRONIC" in its name passes even when Include would reject
            // it.
            if (typeBlank && kindBlank && t.Contains("HYDRONIC")) return true;
            // With an Include list, any single listed word is enough. Without one, the element
            // must mention HYDRONIC somewhere in its system text.
            if (FlowFillSettings.Include.Length > 0) return FlowFillSettings.Include.Any(w => t.Contains(w));
            return t.Contains("HYDRONIC");
        }

        private static bool Curve(Element e, out XYZ a, out XYZ b)
        {
            // Gives the two end points of a curve-located element in feet. Fittings and
            // accessories placed by a point return false.
            a = b = null;
            try
            {
                var lc = e.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return false;
                a = lc.Curve.GetEndPoint(0);
                b = lc.Curve.GetEndPoint(1);
                return true;
            }
            catch { return false; }
        }

        private static bool IsVertical(Element e)
        {
            XYZ a, b;
            if (!Curve(e, out a, out b)) return false;
            var d = b - a;
            // Zero-length curves are never vertical. Otherwise the Z part of the unit direction is
            // compared with VertZ. For example, a pipe rising 1 ft over 0.1 ft horizontally has
            // |Z| ≈ 0.995.
            return d.GetLength() > 1e-6 && Math.Abs(d.Normalize().Z) > FlowFillSettings.VertZ;
        }

        private static double CurveLen(Element e)
        {
            try
            {
                var lc = e.Location as LocationCurve;
                // The length is in feet. Point-located elements and failures give 0, so they never
                // pass the riser length checks.
                return lc != null ? lc.Curve.Length : 0;
            }
            catch { return 0; }
        }

        private static P3 P(XYZ x)
        {
            // Copies the coordinates unchanged, still in feet. All distances computed from P3 must
            // be multiplied by MM before they are compared with mm settings.
            return new P3(x.X, x.Y, x.Z);
        }

        // -------------------------------------------------------- diagnosis

        // Record which FCU runs into this network, once.
        private static void AddFcuAt(Dictionary<long, List<string>> fcuAt, long node, Fcu f)
        {
            // Maps a graph node to the FCUs whose flow was placed on it. WhyLines and the
            // skipped-network warnings read it.
            List<string> l;
            if (!fcuAt.TryGetValue(node, out l)) { l = new List<string>(); fcuAt[node] = l; }
            // The element id is added to the tag, so two FCUs with the same IFC tag stay separate
            // entries. The Contains check keeps an FCU that touches the node twice from being
            // listed twice.
            string tag = f.Tag + " " + Id(f.E);
            if (!l.Contains(tag)) l.Add(tag);
        }

        // Explain why an FCU's network failed to reach a riser: which FCUs share it,
        // which side it touches across a bridged/cut join, and whether a visible pipe
        // leaves the component.
        private string WhyLines(List<long> comp, Dictionary<long, List<string>> fcuAt,
            List<Tuple<long, long>> cuts, Func<long, string> labOf, Func<long, string> kind,
            Dictionary<long, Element> el, HashSet<long> visIds)
        {
            // Every line begins with a newline and indent, so the result can be appended straight
            // after a network line in the report.
            var sb = new StringBuilder();
            var inComp = new HashSet<long>(comp);
            // Collects the distinct FCU entries placed on any node of this component, or "-" if
            // there are none.
            var onThis = comp.Where(fcuAt.ContainsKey).SelectMany(n => fcuAt[n]).Distinct().ToList();
            sb.Append("\n        FCUs on it: " + (onThis.Count > 0 ? string.Join(", ", onThis) : "-"));
            var seenX = new HashSet<string>();
            foreach (var c in cuts)
            {
                // Only cuts with exactly one end inside the component are reported; both-in or
                // both-out cuts are skipped. seenX then reports each unordered pair once, in
                // either order.
                bool a = inComp.Contains(c.Item1), b = inComp.Contains(c.Item2);
                if (a == b) continue;
                long mine = a ? c.Item1 : c.Item2, other = a ? c.Item2 : c.Item1;
                string key = Math.Min(mine, other) + "-" + Math.Max(mine, other);
                if (!seenX.Add(key)) continue;
                // Any label other than "S" on the far end is named RETURN, which includes an empty
                // label.
                sb.Append("\n        touches the " + (labOf(other) == "S" ? "SUPPLY" : "RETURN")
                    + " side: " + kind(mine) + " " + mine + " [" + SysName(el[mine]) + "] <-> "
                    + kind(other) + " " + other + " [" + SysName(el[other]) + "]"
                    + "  <-- if this is not a real bypass, the System of one of them is wrong");
            }
            // Lists neighbours that are piping elements but did not make it into el. Equipment is
            // skipped. After six such lines, further neighbours are still counted but not printed.
            int shown = 0;
            foreach (long n in comp)
            {
                foreach (var conn in Conns(el[n]))
                {
                    foreach (var r in Refs(conn))
                    {
                        long id = Id(r);
                        // Elements already in el are part of the graph and give no extra
                        // explanation.
                        if (el.ContainsKey(id)) continue; // already a CHW element of this view
                        if (r.Category == null) continue;
                        long cat = Id(r.Category.Id);
                        if (cat == (long)BuiltInCategory.OST_MechanicalEquipment) continue;
                        if (cat != CAT_PIPE && cat != CAT_FLEX && cat != CAT_FIT && cat != CAT_ACC) continue;
                        if (shown++ >= 6) continue;
                        bool hid = false;
                        // A neighbour is reported as hidden when it is hidden in the view or was
                        // not collected as visible. Otherwise it was visible but failed Passes, so
                        // it is reported as filtered by system.
                        try { hid = r.IsHidden(view) || !visIds.Contains(id); } catch { }
                        sb.Append("\n        continues into " + kind(n) + " " + n + " -> "
                            + r.Category.Name + " " + id + " [" + SysName(r) + "]"
                            + (hid ? "  <-- NOT VISIBLE in this view" : "  <-- system filtered out"));
                    }
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------ side resolution

        // Give an unlabelled pipe the side most of its connected path has
        private static int MajoritySides(List<long> order, Dictionary<long, HashSet<long>> adj,
            Dictionary<long, string> side)
        {
            // Returns how many unlabelled elements were given a side. It changes side in place,
            // and an empty string there means no side yet.
            int n = 0;
            var seen = new HashSet<long>();
            foreach (long start in order)
            {
                // Each connected group of unlabelled elements is handled once, starting from its
                // first member in order. Labelled starts and starts already covered by an earlier
                // group are skipped.
                if (side[start].Length > 0 || seen.Contains(start)) continue;
                var comp = new List<long>();
                int s = 0, r = 0;
                var q = new Queue<long>();
                q.Enqueue(start);
                seen.Add(start);
                // gather the unlabelled pipes reachable from here; labelled neighbours only vote,
                // so the two sides do not pool into one vote
                var voted = new HashSet<long>();
                // Runs a breadth-first walk that spreads only through unlabelled neighbours.
                // Labelled neighbours add one vote each through the voted set, however many group
                // members touch them.
                while (q.Count > 0)
                {
                    long x = q.Dequeue();
                    comp.Add(x);
                    HashSet<long> nb;
                    if (!adj.TryGetValue(x, out nb)) continue;
                    foreach (long y in nb)
                    {
                        string ly;
                        // Neighbours outside side, meaning elements not in order, take no part at
                        // all.
                        if (!side.TryGetValue(y, out ly)) continue;
                        if (ly.Length == 0)
                        {
                            if (seen.Add(y)) q.Enqueue(y);
                        }
                        else if (voted.Add(y))
                        {
                            // Any non-empty label other than "S" counts as a return vote here. For
                            // example, three unlabelled pipes next to two S pipes and one R pipe
                            // all become S, and n grows by 3.
                            if (ly == "S") s++; else r++;
                        }
                    }
                }
                // one extra ring so a labelled pipe two steps away can still break a local tie
                if (s == r)
                {
                    // The tie-break ring spreads outward from the voters through any nodes not yet
                    // seen. Its loop is capped at 400 dequeues, so a large network cannot make it
                    // slow.
                    var ring = new Queue<long>(voted);
                    var got = new HashSet<long>(comp);
                    got.UnionWith(voted);
                    int guard = 0;
                    while (ring.Count > 0 && guard < 400)
                    {
                        long x = ring.Dequeue();
                        guard++;
                        HashSet<long> nb;
                        if (!adj.TryGetValue(x, out nb)) continue;
                        foreach (long y in nb)
                        {
                            string ly;
                            if (!got.Add(y)) continue;
                            if (!side.TryGetValue(y, out ly)) continue;
                            // In the ring only exact "S" and "R" labels count. Unlabelled nodes
                            // are enqueued so the ring can pass through them, but they add no
                            // vote.
                            if (ly == "S") s++;
                            else if (ly == "R") r++;
                            ring.Enqueue(y);
                        }
                    }
                }
                // A group that is still tied stays unlabelled and is left for SplitSides to
                // settle.
                if (s == r) continue; // still a tie
                string won = s > r ? "S" : "R";
                // The whole group takes the winning side. Any other unlabelled group cannot touch
                // this one directly, because touching groups would have been walked as one group.
                foreach (long x in comp) side[x] = won;
                n += comp.Count;
            }
            return n;
        }

        // LookupParameter alone misses parameters added to Pipes but not Flex Pipes
        // (or vice-versa) - scan the element's own collection as a fallback
        private static Parameter FindParam(Element e, string name)
        {
            Parameter p = null;
            try { p = e.LookupParameter(name); } catch { }
            if (p != null) return p;
            // Both sides of the comparison go through FlowCore.Norm, so names that differ only in
            // whatever Norm removes still match.
            string want = FlowCore.Norm(name);
            try
            {
                foreach (Parameter q in e.Parameters)
                {
                    if (FlowCore.Norm(q.Definition.Name) == want) return q;
                }
            }
            catch { }
            return null;
        }

        // Revit's own additional flow parameters, resolved by name so that a Revit
        // version without one of them still loads.
        private static readonly BuiltInParameter[] AddFlowBips = MakeAddFlowBips();

        private static BuiltInParameter[] MakeAddFlowBips()
        {
            // Each enum name is parsed at run time, and a name the loaded Revit API lacks is
            // skipped. The Contains check stops both names from adding the same value twice.
            var list = new List<BuiltInParameter>();
            foreach (string name in new[] { "RBS_PIPE_ADDITIONAL_FLOW_PARAM", "RBS_ADDITIONAL_FLOW" })
            {
                BuiltInParameter bip;
                if (Enum.TryParse(name, out bip) && !list.Contains(bip)) list.Add(bip);
            }
            return list.ToArray();
        }

        private static Parameter FindTarget(Element e, string name, out bool builtIn)
        {
            // The project parameter found by name wins over the built-in ones. builtIn tells the
            // caller which one was used, because a failed write to a built-in is counted as a
            // missing parameter.
            builtIn = false;
            Parameter p = FindParam(e, name);
            if (p != null) return p;
            foreach (var bip in AddFlowBips)
            {
                try { p = e.get_Parameter(bip); } catch { p = null; }
                if (p != null) { builtIn = true; return p; }
            }
            return null;
        }

        // IFC tag: element parameter first, then type parameter
        private string ReadText(Element e, string name)
        {
            // The type element is looked up so the tag can come from a type parameter when the
            // instance one is blank.
            Element typ = null;
            try { typ = doc.GetElement(e.GetTypeId()); } catch { }
            foreach (var el in new[] { e, typ })
            {
                if (el == null) continue;
                Parameter p = FindParam(el, name);
                if (p == null) continue;
                // String parameters are read raw, and others through their formatted value.
                // Whitespace-only text counts as absent, and the first non-blank value is returned
                // trimmed.
                string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return null;
        }

        // "number" writes straight in L/s; measurable writes converted from L/s;
        // anything else would throw a storage mismatch
        private static string ParamKind(Parameter p)
        {
            if (p.StorageType == StorageType.Double)
            {
                // A Double parameter whose data type is not a measurable spec, or whose check
                // throws, is treated as a plain "number".
                try { if (UnitUtils.IsMeasurableSpec(p.Definition.GetDataType())) return "measurable"; } catch { }
                return "number";
            }
            // "text" and "other" decide the branch in WriteFlow. "other" covers Integer and
            // ElementId parameters, which are never written.
            if (p.StorageType == StorageType.String) return "text";
            return "other";
        }

        // Returns null on success, otherwise the reason (Revit rejected the value).
        // The value is rounded to the given decimals before it is written.
        private static string WriteFlow(Parameter p, double ls, int dec)
        {
            // Read-only parameters are rejected before any conversion is tried.
            if (p.IsReadOnly) return "read-only";
            string kind = ParamKind(p);
            // Math.Round uses banker's rounding. With dec = 2, 0.12345 becomes 0.12, and 0.125
            // also becomes 0.12 because the midpoint goes to the even digit.
            ls = Math.Round(ls, dec);
            if (kind == "measurable")
            {
                // Converts L/s into Revit's internal flow units. If the parameter's spec is not a
                // flow, Set or the conversion throws, and only the first line of the message is
                // kept as the reason.
                try { p.Set(UnitUtils.ConvertToInternalUnits(ls, UnitTypeId.LitersPerSecond)); }
                catch (Exception ex) { return "not a flow unit: " + ex.Message.Split('\n')[0]; }
                return null;
            }
            // Plain numbers take the L/s value as it is. Exceptions from this Set and the text Set
            // are not caught here; the callers in Run catch them and use the first message line.
            if (kind == "number") { p.Set(ls); return null; }
            // Text gets a fixed-decimal invariant string. For example, 0.5 with 2 decimals is
            // written as "0.50".
            if (kind == "text") { p.Set(ls.ToString("F" + dec, CultureInfo.InvariantCulture)); return null; }
            return "parameter type not supported (Integer / ElementId)";
        }

        private List<Element> Visible(BuiltInCategory bic)
        {
            // Collects only instances of the category that the active view shows. This choice
            // decides what counts as inside the view for the graph and for visIds.
            return new FilteredElementCollector(doc, view.Id)
                .OfCategory(bic)
                .WhereElementIsNotElementType()
                .ToElements().ToList();
        }

        // ------------------------------------------------------------ core

        private static void AddLink(Dictionary<long, HashSet<long>> adj, long a, long b)
        {
            // Both ids must already be keys in adj, or the indexer throws. Run creates an entry
            // for every id in order before adding any link.
            adj[a].Add(b);
            adj[b].Add(a);
        }

        private static T Get<T>(Dictionary<long, T> d, long k, T dflt)
        {
            T v;
            // Returns dflt when the key is absent, so missing flags read as false, missing loads
            // as 0 and missing labels as "".
            return d.TryGetValue(k, out v) ? v : dflt;
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // When the license check returns false, the command cancels before it opens a
            // transaction or touches the model.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // With no active document there is nothing to read, and the message is shown by Revit
            // as the failure reason.
            if (uidoc == null)
            {
                message = "Open a project first.";
                return Result.Failed;
            }
            doc = uidoc.Document;
            view = doc.ActiveView;
            // Only plan views are accepted. All later collectors are scoped to this view, so its
            // visible piping defines the networks.
            if (!(view is ViewPlan))
            {
                TaskDialog.Show("RES G2 MP FLOW FILL", "Open a PLAN view first.\nActive view: " + view.Name);
                return Result.Cancelled;
            }
            // Elements selected before running become sources of their networks in Run, ahead of
            // risers. A failure reading the selection just leaves the set empty.
            var rootSel = new HashSet<long>();
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds()) rootSel.Add(Id(id));
            }
            catch { }
            // The group wraps both the System Type transaction and tx. Rolling the group back also
            // undoes the System Type changes, and Assimilate merges everything into one undo step.
            using (var group = new TransactionGroup(doc, "RES G2 MP FLOW FILL"))
            using (var tx = new Transaction(doc, "RES G2 MP FLOW FILL"))
            {
                group.Start();
                Summary sum;
                try
                {
                    // FixSystemTypes opens and commits its own Transaction, so it must finish
                    // before tx starts, because only one transaction can be open at a time.
                    fixedTypes = FixSystemTypes();
                    tx.Start();
                    sum = Run(rootSel);
                }
                catch (Exception ex)
                {
                    // On any exception, both levels are rolled back so the model is left as it
                    // was. The partial report is still written with a STOPPED line.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                    Say("STOPPED: " + ex.Message);
                    string path = WriteReport();
                    TaskDialog.Show("RES G2 MP FLOW FILL", "Stopped: " + ex.Message + (path.Length > 0 ? "\n\nReport: " + path : ""));
                    return Result.Failed;
                }
                // The report is written once before the dialog, so the "Open the full report" link
                // has a file to show while tx is still open.
                string rpt = WriteReport();
                bool save = AskSave(sum, rpt);
                if (save)
                {
                    tx.Commit();
                    group.Assimilate();
                }
                else
                {
                    tx.RollBack();
                    group.RollBack();
                }
                Say("");
                Say(save ? "RESULT: SAVED" : "RESULT: CANCELLED - nothing was changed");
                // Rewrites the same file with the RESULT line added. If the first write failed,
                // rpt is empty and a new timestamped file is tried.
                WriteReport(rpt);
                return save ? Result.Succeeded : Result.Cancelled;
            }
        }

        private bool AskSave(Summary s, string rpt)
        {
            TaskDialogResult res;
            // The dialog is built and shown again each time the report link is chosen. Only Save
            // or Cancel, or closing the dialog, ends the loop.
            while (true)
            {
                var sb = new StringBuilder();
                sb.AppendLine("View: " + view.Name);
                sb.AppendLine("FCUs used: " + s.Fcus + "     networks: " + s.Networks);
                sb.AppendLine("Supply total: " + F2(s.TotalS) + " L/s     Return total: " + F2(s.TotalR) + " L/s");
                // Written counts pipes and flex pipes together, so the rigid pipe count is Written
                // minus WrittenFlex.
                sb.AppendLine("Written: " + (s.Written - s.WrittenFlex) + " pipes + " + s.WrittenFlex + " flexible pipes");
                if (s.ViaFlex > 0) sb.AppendLine("FCUs not connected, flow put on nearest flex: " + s.ViaFlex);
                if (s.Joined > 0) sb.AppendLine("Cut-off pieces joined to a riser network: " + s.Joined);
                if (s.CutOff > 0) sb.AppendLine("Networks NOT connected to a riser (filled from open end): " + s.CutOff);
                if (s.Unsolved > 0) sb.AppendLine("Networks skipped - no source: " + s.Unsolved);
                if (s.Loops > 0) sb.AppendLine("Closed loops (path not right): " + s.Loops);
                if (s.TypesSet > 0) sb.AppendLine("Pipes given the System Type of their path: " + s.TypesSet + " - list in the report");
                if (s.Fix > 0) sb.AppendLine("Connections to fix (> " + F0(FlowFillSettings.ReportGapMm) + " mm): " + s.Fix + " - ids in the report");
                sb.AppendLine("'Flow MP' written: " + s.Written2 + " (pipes + flex)");
                if (s.NoParam > 0) sb.AppendLine("Pipes without 'ADDITIONAL FLOW' (skipped): " + s.NoParam);
                if (s.NoParam2 > 0) sb.AppendLine("Pipes without 'Flow MP' (skipped): " + s.NoParam2);
                // At most eight warnings are shown here; the report holds the full detail.
                foreach (string w in s.Warnings.Take(8)) sb.AppendLine("! " + w);

                var td = new TaskDialog("RES G2 MP FLOW FILL");
                td.MainInstruction = "Flow calculated - save it to the model?";
                td.MainContent = sb.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the values in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                // Closing the dialog gives a result other than CommandLink1, so it counts as
                // Cancel and everything is rolled back.
                td.AllowCancellation = true;
                res = td.Show();
                if (res != TaskDialogResult.CommandLink3) break;
                // Notepad opens the report while the transactions stay open. If it fails to start,
                // the dialog simply comes back.
                try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
            }
            return res == TaskDialogResult.CommandLink1;
        }

        private string WriteReport(string path = null)
        {
            try
            {
                // Without a path, a new file named by the current time is created under the user's
                // roaming AppData folder.
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "FlowFill");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "FlowFill_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // The file is written as UTF-8 with a byte-order mark. Any IO failure returns an
                // empty path instead of throwing.
                File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        private static bool BlankType(Element e)
        {
            string ty = "";
            // A System Type counts as blank when it is empty, "UNDEFINED" or "NONE", ignoring case
            // and surrounding spaces.
            try { ty = PStr(e.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)).Trim().ToUpperInvariant(); } catch { }
            return ty.Length == 0 || ty == "UNDEFINED" || ty == "NONE";
        }

        // "S" / "R" when the text names exactly one side, otherwise ""
        private static string SideWord(string t)
        {
            // For example, "CHWS" gives "S", "Hydronic Return" gives "R", and a text naming both
            // sides or neither gives "".
            t = (t ?? "").ToUpperInvariant();
            bool s = t.Contains("SUPPLY") || t.Contains("CHWS");
            bool r = t.Contains("RETURN") || t.Contains("CHWR");
            if (s == r) return "";
            return s ? "S" : "R";
        }

        // Pipes / parts without a System Type get the type most pipes on their path have
        private int FixSystemTypes()
        {
            // Uses all visible piping of the four categories, without the system filter that Run
            // applies later.
            var all = new List<Element>();
            all.AddRange(Visible(BuiltInCategory.OST_PipeCurves));
            all.AddRange(Visible(BuiltInCategory.OST_FlexPipeCurves));
            all.AddRange(Visible(BuiltInCategory.OST_PipeAccessory));
            all.AddRange(Visible(BuiltInCategory.OST_PipeFitting));
            if (!all.Any(e => BlankType(e)))
            {
                typeLines.Add("   none - every pipe / part has a System Type");
                return 0;
            }
            int set = 0;
            var notes = new List<string>();
            using (var tx = new Transaction(doc, "OBNEVAN - System Type from path"))
            {
                tx.Start();
                // Runs up to six rounds. Blanks are found again each round, so a pipe typed in one
                // round can vote for its untyped neighbours in the next. The loop stops early once
                // a round sets nothing.
                for (int pass = 1; pass <= 6; pass++)
                {
                    var blanks = all.Where(e =>
                    {
                        try { return e.IsValidObject && BlankType(e); } catch { return false; }
                    }).ToList();
                    if (blanks.Count == 0) break;
                    // notes is cleared each round, so only the skip and failure notes of the last
                    // round reach the report. The [set] lines go straight to typeLines and build
                    // up over all rounds.
                    notes.Clear();
                    int before = set;
                    foreach (Element blank in blanks)
                    {
                        // want is the side named by the blank's classification. Neighbours whose
                        // type name clearly names the other side are then not counted as votes.
                        string want = SideWord(PStr(blank.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)));
                        string cls = PStr(blank.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM));
                        string exc = (cls ?? "").ToUpperInvariant();
                        if (FlowFillSettings.Exclude.Any(w => exc.Contains(w))) continue;

                        var votes = new Dictionary<long, int>();
                        var names = new Dictionary<long, string>();
                        var seen = new HashSet<long> { Id(blank) };
                        var queue = new Queue<Element>();
                        queue.Enqueue(blank);
                        int found = 0, steps = 0;
                        // Runs a breadth-first walk over connected piping from the blank. It stops
                        // after five votes or 300 dequeued elements, so only the nearest typed
                        // pipes decide.
                        while (queue.Count > 0 && found < 5 && steps < 300)
                        {
                            Element cur = queue.Dequeue();
                            steps++;
                            foreach (Connector conn in Conns(cur))
                            {
                                foreach (Element other in Refs(conn))
                                {
                                    if (!seen.Add(Id(other))) continue;
                                    long cat = CatOf(other);
                                    if (!IsNetCat(cat)) continue;
                                    // Fittings and accessories, and pipes that are still blank,
                                    // are walked through but never vote. Only typed pipes and flex
                                    // pipes add a vote for their System Type id.
                                    queue.Enqueue(other);
                                    if (cat != CAT_PIPE && cat != CAT_FLEX) continue;
                                    if (BlankType(other)) continue;
                                    Parameter tp = other.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                                    ElementId typeId = null;
                                    try { typeId = tp.AsElementId(); } catch { }
                                    if (typeId == null) continue;
                                    string typeName = PStr(tp);
                                    if (want.Length > 0 && SideWord(typeName).Length > 0 && SideWord(typeName) != want) continue;
                                    long key = Id(typeId);
                                    votes[key] = Get(votes, key, 0) + 1;
                                    names[key] = typeName;
                                    found++;
                                }
                            }
                        }

                        string label = cls.Length > 0 ? " [" + cls + "]" : "";
                        if (votes.Count == 0)
                        {
                            notes.Add("   [skip] " + Id(blank) + label + ": no pipe with a System Type found on its path");
                            continue;
                        }
                        // The leader must have at least TypeVotes votes and a strict lead. For
                        // example, {A:3, B:3} is a tie and is skipped, while {A:3, B:1} with
                        // TypeVotes 3 sets A.
                        var best = votes.OrderByDescending(v => v.Value).First();
                        if (best.Value < FlowFillSettings.TypeVotes || (votes.Count > 1 && votes.Values.OrderByDescending(v => v).Skip(1).First() == best.Value))
                        {
                            notes.Add("   [skip] " + Id(blank) + label + ": path not clear ("
                                + string.Join(", ", votes.Select(v => names[v.Key] + " x" + v.Value)) + ")");
                            continue;
                        }
                        Parameter target = blank.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                        // Parts whose System Type is read-only get a "part" note instead of a
                        // value, and are left as they are.
                        if (target == null || target.IsReadOnly)
                        {
                            notes.Add("   [part] " + Id(blank) + label + ": Revit sets its system from the pipes (read-only) - kept in the path as " + names[best.Key]);
                            continue;
                        }
                        // Each assignment runs in its own SubTransaction, so a rejected value
                        // rolls back only that element and the loop goes on with the next blank.
                        using (var sub = new SubTransaction(doc))
                        {
                            try
                            {
                                sub.Start();
                                // FindTypeId returning null, or Set returning false, both become
                                // the "not accepted" failure.
                                ElementId newType = FindTypeId(blank, best.Key);
                                if (newType == null || !target.Set(newType)) throw new Exception("not accepted");
                                doc.Regenerate();
                                sub.Commit();
                                set++;
                                typeLines.Add("   [set]  " + (CatOf(blank) == CAT_PIPE || CatOf(blank) == CAT_FLEX ? "" : "part ")
                                    + Id(blank) + label + " -> " + names[best.Key] + "  (" + best.Value + " pipes on its path)");
                            }
                            catch (Exception ex)
                            {
                                if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                                notes.Add("   [fail] " + Id(blank) + label + ": " + ex.Message.Split('\n')[0] + " - should be " + names[best.Key]);
                            }
                        }
                    }
                    if (set == before) break;
                }
                typeLines.AddRange(notes);
                // If the outer commit fails, the reported count becomes 0 so Run does not claim
                // any types were set.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    typeLines.Add("   Revit refused the System Type changes - nothing changed, pipes still without a type");
                    set = 0;
                }
            }
            return set;
        }

        private ElementId FindTypeId(Element e, long id)
        {
            // Scans every PipingSystemType in the document for the voted id and returns null when
            // none matches.
            foreach (Element t in new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)))
            {
                if (Id(t) == id) return t.Id;
            }
            return null;
        }

        private Summary Run(HashSet<long> rootSel)
        {
            // Run executes inside tx. Any exception it throws ends the command through the
            // rollback path in ExecuteLicensed.
            var sum = new Summary();
            double gapMm = FlowFillSettings.GapMm;
            double joinMm = FlowFillSettings.JoinMm;
            Say("RES G2 MP FLOW FILL   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("View: " + view.Name);
            Say("System filter: include [" + string.Join(", ", FlowFillSettings.Include) + "]   exclude [" + string.Join(", ", FlowFillSettings.Exclude) + "]");
            Say("STEP 1 - pipes / parts without a System Type (empty or Undefined) -> given the system of their path (>= 3 pipes agree): " + fixedTypes + " set");
            Say("STEP 2 - flow calculated on the model AFTER step 1:");
            foreach (string line in typeLines) Say(line);
            sum.TypesSet = fixedTypes;

            // Each table entry is read later as (name, flow in L/s) through Item1 and Item2, keyed
            // by what MatchTag returns.
            var table = FlowCore.BuildTable();
            Say("Schedule (built in): " + table.Count + " FCU types, L/s   (not in use: " + string.Join(", ", FlowCore.NotInUse) + ")");

            // piping elements of the view that belong to the chosen systems
            var all = new List<Element>();
            // The categories here are added in a different order from FixSystemTypes. order
            // follows this list, which affects which element starts each group in MajoritySides.
            all.AddRange(Visible(BuiltInCategory.OST_PipeCurves));
            all.AddRange(Visible(BuiltInCategory.OST_FlexPipeCurves));
            all.AddRange(Visible(BuiltInCategory.OST_PipeFitting));
            all.AddRange(Visible(BuiltInCategory.OST_PipeAccessory));
            // visIds holds every visible piping element, even those the filter rejects. Later
            // checks use it to tell an off-view neighbour from one that was filtered out.
            var visIds = new HashSet<long>(all.Select(e => Id(e)));
            var el = new Dictionary<long, Element>();
            var order = new List<long>();
            var isPipe = new Dictionary<long, bool>();
            var vert = new Dictionary<long, bool>();
            int otherSys = 0;
            foreach (Element elem in all)
            {
                // Duplicates are skipped through el. isPipe covers pipes and flex pipes, but vert
                // only ever marks rigid pipes.
                if (!Passes(elem)) { otherSys++; continue; }
                long id = Id(elem);
                if (el.ContainsKey(id)) continue;
                el[id] = elem;
                order.Add(id);
                long cat = CatOf(elem);
                isPipe[id] = cat == CAT_PIPE || cat == CAT_FLEX;
                vert[id] = cat == CAT_PIPE && IsVertical(elem);
            }
            Say("Visible piping elements: " + all.Count + "  -> CHW " + el.Count + ", other systems ignored " + otherSys);
            Say("Flexible pipes (visible): " + order.Count(k => CatOf(el[k]) == CAT_FLEX));
            // Throwing here rolls back the System Type changes too, because the caller rolls back
            // the whole group.
            if (el.Count == 0) throw new Exception("no CHW pipes in this view");

            Func<long, string> kind = n => Get(isPipe, n, false) ? "pipe" : "part";

            var risers = new HashSet<long>();
            // A riser is a vertical rigid pipe whose diameter in mm is above RiserDiaMm and whose
            // length in mm is above RiserLenMm. For example, a 0.5 ft diameter is 152.4 mm.
            foreach (long id in order)
            {
                Element pipe = el[id];
                if (!vert[id] || CatOf(pipe) != CAT_PIPE) continue;
                double dia = 0;
                try { dia = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble() * MM; } catch { }
                if (dia > FlowFillSettings.RiserDiaMm && CurveLen(pipe) * MM > FlowFillSettings.RiserLenMm) risers.Add(id);
            }
            Say("Risers (vertical, dia > " + F0(FlowFillSettings.RiserDiaMm) + " mm, length > " + F0(FlowFillSettings.RiserLenMm) + " mm): " + risers.Count);

            // connections inside the view, and elements that continue outside it
            var adj = new Dictionary<long, HashSet<long>>();
            // Every id gets an empty neighbour set first, so AddLink and later adj lookups never
            // hit a missing key.
            foreach (long id in order) adj[id] = new HashSet<long>();
            var boundary = new HashSet<long>();
            var vboundary = new HashSet<long>();
            // Links to elements in the graph become edges. A link to a filtered-passing piping
            // element that the view does not show marks this element as a boundary, meaning the
            // network continues off the view.
            foreach (long id in order)
            {
                foreach (Connector conn in Conns(el[id]))
                {
                    foreach (Element other in Refs(conn))
                    {
                        long oid = Id(other);
                        if (el.ContainsKey(oid))
                        {
                            AddLink(adj, id, oid);
                        }
                        else if (IsNetCat(CatOf(other)) && !visIds.Contains(oid) && Passes(other))
                        {
                            boundary.Add(id);
                            long ocat = CatOf(other);
                            // A boundary where either side is vertical goes into vboundary, which
                            // later ranks with risers as a source, because the pipe most likely
                            // continues to another floor.
                            if (vert[id] || ((ocat == CAT_PIPE || ocat == CAT_FLEX) && IsVertical(other))) vboundary.Add(id);
                        }
                    }
                }
            }

            // FCUs from the mechanical equipment of the view
            var equip = Visible(BuiltInCategory.OST_MechanicalEquipment);
            var fcus = new List<Fcu>();
            var noTag = new List<Element>();
            var unknown = new List<Fcu>();
            int ignored = 0;
            // Equipment without an IFC TAG and tags on the ignore list are left out. Tags missing
            // from the table go to unknown and never get a load.
            foreach (Element eq in equip)
            {
                string tag = ReadText(eq, "IFC TAG");
                if (string.IsNullOrEmpty(tag)) { noTag.Add(eq); continue; }
                if (FlowCore.IgnoreTags.Any(x => FlowCore.Norm(tag).StartsWith(x))) { ignored++; continue; }
                string key = FlowCore.MatchTag(tag, table);
                if (key == null) unknown.Add(new Fcu { E = eq, Tag = tag });
                else fcus.Add(new Fcu { E = eq, Tag = tag, Name = table[key].Item1, Flow = table[key].Item2 });
            }

            // supply / return sides
            var side = new Dictionary<long, string>();
            // side starts from SideOf and is then filled in by MajoritySides. SplitSides produces
            // the working labels lab and the S-R links it reports as cuts.
            foreach (long id in order) side[id] = SideOf(el[id]);
            int unlabelled = order.Count(k => side[k].Length == 0);
            int byMajority = MajoritySides(order, adj, side);
            List<Tuple<long, long>> cuts;
            var lab = FlowCore.SplitSides(adj, side, out cuts);
            // labOf reads lab at call time, so it sees the labels recomputed after gap bridging
            // further down.
            Func<long, string> labOf = n => Get(lab, n, "");
            Say("Supply / return: " + lab.Values.Count(v => v == "S") + " S, " + lab.Values.Count(v => v == "R") + " R, "
                + unlabelled + " without SUPPLY/RETURN (" + byMajority + " given the side most of their path has); S-R links cut (bypass - ignored): " + cuts.Count);
            foreach (var cut in cuts.Take(15))
            {
                Say("   cut " + kind(cut.Item1) + " " + cut.Item1 + " (" + labOf(cut.Item1) + ") <-> "
                    + kind(cut.Item2) + " " + cut.Item2 + " (" + labOf(cut.Item2) + ")  - bypass / supply joined to return");
            }
            if (cuts.Count > 15) Say("   ... " + (cuts.Count - 15) + " more");

            // Gives each element the index of its connected component before any bridging. The
            // index is passed to GapLinks.
            var compOf = new Dictionary<long, long>();
            long compNo = 0;
            foreach (List<long> piece in FlowCore.Components(order, adj))
            {
                foreach (long id in piece) compOf[id] = compNo;
                compNo++;
            }

            // connector points and pipe segments for gap bridging
            var fcuGaps = new Dictionary<long, List<long>>();
            var gapLines = new List<string>();
            int connGaps = 0, bodyGaps = 0;
            var openEnd = new Dictionary<long, P3>();
            var openPts = new List<Tuple<long, P3>>();
            var pts = new List<CPoint>();
            var segs = new Dictionary<long, CSeg>();
            // FCU connectors whose pipe system type contains one of these words are not offered
            // for bridging.
            var otherSystems = new[] { "SANITARY", "DOMESTIC", "VENT", "FIRE", "STORM" };
            foreach (long id in order)
            {
                Element elem = el[id];
                string sd = labOf(id);
                // Every piping connector becomes a point, marked open when unconnected and tagged
                // with its element's current side label.
                foreach (Connector conn in Conns(elem))
                {
                    try { pts.Add(new CPoint { Owner = id, Fcu = false, P = P(conn.Origin), Open = !conn.IsConnected, Side = sd }); } catch { }
                }
                XYZ a, b;
                // Body segments are built only for rigid pipes. Flex pipes take part through their
                // connector points alone.
                if (isPipe[id] && CatOf(elem) == CAT_PIPE && Curve(elem, out a, out b))
                    segs[id] = new CSeg { A = P(a), B = P(b), Side = sd };
            }
            foreach (Fcu fcu in fcus)
            {
                foreach (Connector conn in Conns(fcu.E))
                {
                    try
                    {
                        // Only unconnected FCU connectors are offered. Their owner is the negative
                        // equipment id, which keeps them apart from the positive piping ids in
                        // every later check.
                        if (conn.IsConnected) continue;
                        string pst = conn.PipeSystemType.ToString().ToUpperInvariant();
                        if (otherSystems.Any(w => pst.Contains(w))) continue;
                        pts.Add(new CPoint { Owner = -Id(fcu.E), Fcu = true, P = P(conn.Origin), Open = true, Side = "" });
                    }
                    catch { }
                }
            }
            List<int> openIdx;
            // The gap setting is turned into feet, with a floor of 0.01 mm so that open ends are
            // still found when bridging is off. For example, 50 mm gives 0.164 ft.
            var gaps = FlowCore.GapLinks(pts, segs, Math.Max(gapMm, 0.01) / MM, compOf, out openIdx);
            // Records open ends of piping only. openEnd keeps the first open point per element,
            // and openPts keeps every one.
            foreach (int idx in openIdx)
            {
                if (pts[idx].Fcu) continue;
                if (!openEnd.ContainsKey(pts[idx].Owner)) openEnd[pts[idx].Owner] = pts[idx].P;
                openPts.Add(Tuple.Create(pts[idx].Owner, pts[idx].P));
            }
            // A gap setting of zero or less disables bridging, but the open ends found above stay
            // in use.
            if (gapMm <= 0) gaps.Clear();
            foreach (GapLink gap in gaps)
            {
                string what;
                // A gap to an FCU adds no graph edge. The pipe end is recorded under the positive
                // FCU id so it becomes one of that FCU's hits.
                if (gap.A < 0 || gap.B < 0)
                {
                    long fcuEnd = gap.A < 0 ? gap.A : gap.B;
                    long pipeEnd = gap.A < 0 ? gap.B : gap.A;
                    List<long> onFcu;
                    if (!fcuGaps.TryGetValue(-fcuEnd, out onFcu)) { onFcu = new List<long>(); fcuGaps[-fcuEnd] = onFcu; }
                    onFcu.Add(pipeEnd);
                    what = "FCU " + (-fcuEnd) + " -> " + kind(pipeEnd) + " " + pipeEnd;
                }
                else
                {
                    // A piping-to-piping gap becomes a real edge, so flow can pass through it when
                    // the network is solved.
                    AddLink(adj, gap.A, gap.B);
                    what = kind(gap.A) + " " + gap.A + " -> " + kind(gap.B) + " " + gap.B;
                }
                // Any How other than "conn" is counted as a gap onto a pipe body.
                if (gap.How == "conn") connGaps++; else bodyGaps++;
                gapLines.Add("   " + gap.How.PadRight(4) + " " + what + "  (" + F0(gap.D * MM) + " mm)"
                    + (gap.How == "body" ? "  <-- no tee: whole main pipe gets one value" : ""));
            }
            List<Tuple<long, long>> cuts2;
            // Sides are computed again over the bridged graph. The new labels overwrite lab entry
            // by entry, and the new cuts are added to allCuts for WhyLines.
            foreach (var kv in FlowCore.SplitSides(adj, side, out cuts2)) lab[kv.Key] = kv.Value;
            if (cuts2.Count > 0) Say("   S-R links cut after bridging: " + cuts2.Count);
            var allCuts = cuts.Concat(cuts2).ToList();
            Say("Gaps bridged (<= " + F0(gapMm) + " mm): " + connGaps + " connector-connector, " + bodyGaps + " onto pipe body");
            foreach (string line in gapLines.Take(40)) Say(line);
            if (gapLines.Count > 40) Say("   ... " + (gapLines.Count - 40) + " more");

            // FCU loads on the pipes they connect to
            var loads = new Dictionary<long, double>();
            // Lists, per graph node, the FCU tags loaded onto it, for the diagnostic text.
            var fcuAt = new Dictionary<long, List<string>>();
            var used = new List<Fcu>();
            var lost = new List<Fcu>();
            var oneSided = new List<Fcu>();
            var viaFlex = new List<Fcu>();
            // An FCU's hits are the graph elements its connectors touch plus any gap-bridged pipe
            // ends.
            foreach (Fcu fcu in fcus)
            {
                foreach (Connector conn in Conns(fcu.E))
                {
                    foreach (Element other in Refs(conn))
                    {
                        long oid = Id(other);
                        if (el.ContainsKey(oid)) fcu.Hits.Add(oid);
                    }
                }
                List<long> extra;
                if (fcuGaps.TryGetValue(Id(fcu.E), out extra)) fcu.Hits.AddRange(extra);
                // An FCU with fewer than two distinct hit labels counts as one-sided and is
                // handled below. An empty label counts as its own label, so hits labelled {S, ""}
                // already pass here.
                if (new HashSet<string>(fcu.Hits.Select(h => labOf(h))).Count < 2)
                {
                    oneSided.Add(fcu);
                    continue;
                }
                // The full FCU flow goes onto each hit. For example, a 0.30 L/s unit touching one
                // S pipe and one R pipe adds 0.30 to both.
                foreach (long hitId in fcu.Hits)
                {
                    loads[hitId] = Get(loads, hitId, 0.0) + fcu.Flow;
                    AddFcuAt(fcuAt, hitId, fcu);
                }
                // The sides are sorted ordinally, so a complete unit always reads "R+S", the exact
                // string checked when the report lists FCUs.
                fcu.Sides = string.Join("+", fcu.Hits.Select(h => labOf(h).Length > 0 ? labOf(h) : "?").OrderBy(x => x, StringComparer.Ordinal));
                used.Add(fcu);
            }

            // an FCU missing a side takes the nearest free flex of that side
            var taken = new HashSet<long>(loads.Keys);
            var flexes = order.Where(k => CatOf(el[k]) == CAT_FLEX).ToList();
            foreach (Fcu fcu in oneSided)
            {
                var have = new HashSet<string>(fcu.Hits.Select(h => labOf(h)));
                // Distances are measured from the FCU's connector origins, or from its placement
                // point when it has no connectors.
                var at = new List<P3>();
                foreach (Connector conn in Conns(fcu.E))
                {
                    try { at.Add(P(conn.Origin)); } catch { }
                }
                if (at.Count == 0)
                {
                    try
                    {
                        var lp = fcu.E.Location as LocationPoint;
                        if (lp != null) at.Add(P(lp.Point));
                    }
                    catch { }
                }
                var hits = new List<long>(fcu.Hits);
                // For each side the FCU lacks, the nearest free flex with that label is found by
                // the distance from either curve end to any reference point.
                foreach (string sd in new[] { "S", "R" })
                {
                    if (have.Contains(sd)) continue;
                    long best = 0;
                    double bestD = double.MaxValue;
                    foreach (long flexId in flexes)
                    {
                        XYZ a, b;
                        if (taken.Contains(flexId) || labOf(flexId) != sd || !Curve(el[flexId], out a, out b)) continue;
                        foreach (P3 end in new[] { P(a), P(b) })
                        {
                            foreach (P3 pt in at)
                            {
                                double dist = end.Dist(pt);
                                if (dist < bestD) { bestD = dist; best = flexId; }
                            }
                        }
                    }
                    // The flex is accepted only within FlexMm. For example, a distance of 0.5 ft
                    // is 152 mm, so it is accepted when FlexMm is 200.
                    if (best != 0 && bestD * MM <= FlowFillSettings.FlexMm)
                    {
                        hits.Add(best);
                        taken.Add(best);
                        fcu.Notes.Add(sd + " flex " + best + " (" + F0(bestD * MM) + " mm)");
                    }
                    else
                    {
                        fcu.Notes.Add(sd + ": no free flex within " + F0(FlowFillSettings.FlexMm) + " mm");
                    }
                }
                // Only an FCU with no hits at all and no accepted flex is lost. One found side is
                // still used, and the report later flags its Sides.
                if (hits.Count == 0)
                {
                    lost.Add(fcu);
                    continue;
                }
                // The original hits are loaded here too, because one-sided FCUs skipped the
                // loading loop above.
                foreach (long hitId in hits)
                {
                    loads[hitId] = Get(loads, hitId, 0.0) + fcu.Flow;
                    AddFcuAt(fcuAt, hitId, fcu);
                }
                fcu.Hits = hits;
                fcu.Sides = string.Join("+", hits.Select(h => labOf(h).Length > 0 ? labOf(h) : "?").OrderBy(x => x, StringComparer.Ordinal));
                used.Add(fcu);
                viaFlex.Add(fcu);
            }
            Say("Mechanical equipment in view: " + equip.Count + "  -> FCUs used " + used.Count + ", ignored (FPB fans) " + ignored);
            foreach (Fcu fcu in viaFlex)
            {
                Say("   " + fcu.Tag + " (id " + Id(fcu.E) + ") not connected -> flow put on nearest free flex: " + string.Join(", ", fcu.Notes));
            }
            sum.Fcus = used.Count;
            sum.ViaFlex = viaFlex.Count;

            // dead ends (nothing loaded or fed behind them) are left out of the calculation
            var pruned = new HashSet<long>();
            // allOpen keeps every open end, pruned or not, for the connection list further down.
            // openPts is cut down to open ends that are not pruned.
            var allOpen = new List<Tuple<long, P3>>();
            // These nodes are never pruned: loaded nodes, risers, selected roots and boundary
            // elements, because they either carry flow or act as sources.
            Func<long, bool> keep = n => loads.ContainsKey(n) || risers.Contains(n) || rootSel.Contains(n) || boundary.Contains(n);
            // Pipes with an open end are also kept, so a cut-off network still has an open end to
            // be filled from.
            Func<long, bool> openPipe = n => Get(isPipe, n, false) && openEnd.ContainsKey(n);
            // Peels leaves one by one. When a node is removed, its neighbours are checked again
            // once their degree drops to one. For example, a vent on a stub pipe is removed, then
            // the stub pipe, then the walk stops at the tee.
            var queue = new Queue<long>(order.Where(n => adj[n].Count <= 1));
            while (queue.Count > 0)
            {
                long id = queue.Dequeue();
                // The degree is checked again at dequeue, because a node may have been enqueued
                // before a bridge link gave it more neighbours.
                if (pruned.Contains(id) || keep(id) || openPipe(id) || adj[id].Count > 1) continue;
                pruned.Add(id);
                foreach (long nb in adj[id].ToList())
                {
                    adj[nb].Remove(id);
                    if (adj[nb].Count <= 1) queue.Enqueue(nb);
                }
                // Pruned nodes keep their entries in adj but with no links, so they become
                // single-element components later and are skipped as unloaded.
                adj[id].Clear();
            }
            foreach (long id in pruned) openEnd.Remove(id);
            allOpen.AddRange(openPts);
            openPts.RemoveAll(t => pruned.Contains(t.Item1));
            Say("Dead ends not counted in the flow (air vents, one-side valves, caps, bypass stubs and their pipes - NOTHING is deleted from the model, they are only skipped in the calculation): " + pruned.Count + " elements");

            // connections to fix: bridged gaps and open ends close to another element
            var fixes = new List<Tuple<double, string>>();
            // Lists bridged piping gaps wider than ReportGapMm whose ends were not pruned. FCU
            // gaps are left out. Item1 holds the mm distance used for sorting.
            foreach (GapLink gap in gaps)
            {
                if (gap.A < 0 || gap.B < 0 || !(gap.D * MM > FlowFillSettings.ReportGapMm) || pruned.Contains(gap.A) || pruned.Contains(gap.B)) continue;
                fixes.Add(Tuple.Create(gap.D * MM, "   " + F0(gap.D * MM).PadLeft(4) + " mm  " + kind(gap.A) + " " + gap.A + " <-> "
                    + kind(gap.B) + " " + gap.B + "  (" + (gap.How == "body" ? "onto pipe body, no tee" : "not connected") + " - bridged by the tool)"));
            }
            var fixSeen = new HashSet<string>();
            // Each open end is searched for the nearest positive-owner element it is not already
            // linked to. Pairs within 500 mm are listed once per unordered pair, unless both ends
            // were pruned.
            foreach (var end in allOpen)
            {
                NearHit hit = FlowCore.Nearest(end.Item2, labOf(end.Item1), pts, segs,
                    x => x > 0 && x != end.Item1 && (!adj.ContainsKey(end.Item1) || !adj[end.Item1].Contains(x)));
                if (hit == null || hit.D * MM > 500) continue;
                if (pruned.Contains(end.Item1) && pruned.Contains(hit.Owner)) continue;
                if (!fixSeen.Add(Math.Min(end.Item1, hit.Owner) + "-" + Math.Max(end.Item1, hit.Owner))) continue;
                fixes.Add(Tuple.Create(hit.D * MM, "   " + F0(hit.D * MM).PadLeft(4) + " mm  " + kind(end.Item1) + " " + end.Item1 + " <-> "
                    + kind(hit.Owner) + " " + hit.Owner + "  (CUT - NOT bridged, flow stops here)  at x "
                    + F0(end.Item2.X * MM) + ", y " + F0(end.Item2.Y * MM)));
            }

            // join cut-off loaded pieces to a network with a riser
            Func<List<long>, bool> hasSource = comp => comp.Any(n => rootSel.Contains(n) || boundary.Contains(n) || risers.Contains(n));
            // Components are computed again after pruning and bridging. cid maps each element to
            // its index in this list.
            var comps = FlowCore.Components(order, adj);
            var cid = new Dictionary<long, int>();
            for (int ci = 0; ci < comps.Count; ci++)
            {
                foreach (long id in comps[ci]) cid[id] = ci;
            }
            var sourced = new HashSet<int>();
            for (int ci = 0; ci < comps.Count; ci++)
            {
                if (hasSource(comps[ci])) sourced.Add(ci);
            }
            // A long vertical is a rigid vertical pipe of at least 1000 mm.
            Func<long, bool> longVertical = n => Get(vert, n, false) && CurveLen(el[n]) * MM >= 1000;
            var looseRisers = new HashSet<int>();
            // Unloaded, unsourced components holding a long vertical are risers drawn only in this
            // view. They become targets a cut-off piece may join.
            for (int ci = 0; ci < comps.Count; ci++)
            {
                if (sourced.Contains(ci)) continue;
                if (comps[ci].Any(n => loads.ContainsKey(n))) continue;
                if (comps[ci].Any(n => longVertical(n))) looseRisers.Add(ci);
            }
            var targets = new HashSet<int>(sourced);
            targets.UnionWith(looseRisers);
            var softRoots = new HashSet<long>();
            var nearAny = new Dictionary<int, Tuple<long, double, long>>();
            var nearRiser = new Dictionary<int, Tuple<long, long, double, string, P3>>();
            var joined = new List<string>();
            // Only loaded pieces without a source try to join. Their non-pruned open ends are
            // searched, passing the end's side label to Nearest.
            for (int ci = 0; ci < comps.Count; ci++)
            {
                List<long> piece = comps[ci];
                if (sourced.Contains(ci)) continue;
                if (!piece.Any(n => loads.ContainsKey(n))) continue;
                var inPiece = new HashSet<long>(piece);
                Tuple<long, long, double, string, P3> best = null;
                Tuple<long, long, double, string, P3> bestVert = null;
                foreach (var end in openPts)
                {
                    long endId = end.Item1;
                    if (!inPiece.Contains(endId)) continue;
                    P3 at = end.Item2;
                    string sd = labOf(endId);
                    // Three searches run from each open end: the nearest vertical in a target, the
                    // nearest element in a target, and the nearest element of any other component.
                    // The last one is only used in the report.
                    NearHit toRiser = FlowCore.Nearest(at, sd, pts, segs,
                        x => x > 0 && cid.ContainsKey(x) && targets.Contains(cid[x]) && Get(vert, x, false));
                    if (toRiser != null && (bestVert == null || toRiser.D < bestVert.Item3))
                        bestVert = Tuple.Create(endId, toRiser.Owner, toRiser.D, toRiser.How, at);
                    NearHit toTarget = FlowCore.Nearest(at, sd, pts, segs,
                        x => x > 0 && cid.ContainsKey(x) && targets.Contains(cid[x]));
                    if (toTarget != null && (best == null || toTarget.D < best.Item3))
                        best = Tuple.Create(endId, toTarget.Owner, toTarget.D, toTarget.How, at);
                    NearHit toAny = FlowCore.Nearest(at, sd, pts, segs,
                        x => x > 0 && cid.ContainsKey(x) && cid[x] != ci);
                    if (toAny != null)
                    {
                        Tuple<long, double, long> prev;
                        if (!nearAny.TryGetValue(ci, out prev) || toAny.D < prev.Item2)
                            nearAny[ci] = Tuple.Create(toAny.Owner, toAny.D, endId);
                    }
                }
                nearRiser[ci] = best;
                bool viaRiser = false;
                // When the best target is missing or beyond joinMm, a riser pipe up to twice
                // joinMm away is used instead. For example, with joinMm 300, a target at 450 mm
                // and a riser at 500 mm joins to the riser.
                if ((best == null || !(best.Item3 * MM <= joinMm)) && bestVert != null && bestVert.Item3 * MM <= 2 * joinMm)
                {
                    best = bestVert;
                    viaRiser = true;
                }
                if (best == null) continue;
                if (!(best.Item3 * MM <= joinMm || (viaRiser && best.Item3 * MM <= 2 * joinMm))) continue;
                long src = best.Item1;
                long dst = best.Item2;
                // The join adds a graph edge, but comps and cid are not recomputed until the solve
                // loop.
                AddLink(adj, src, dst);
                // Joining onto a riser drawn only in the view makes its long vertical pipes soft
                // roots, the source of last resort when the network is solved.
                if (looseRisers.Contains(cid[dst]))
                {
                    foreach (long id in comps[cid[dst]])
                    {
                        if (longVertical(id)) softRoots.Add(id);
                    }
                }
                double carried = piece.Sum(n => Get(loads, n, 0.0));
                joined.Add("   joined " + kind(src) + " " + src + " -> " + kind(dst) + " " + dst + (Get(vert, dst, false) ? " (RISER)" : "")
                    + " (" + best.Item4 + ", " + F0(best.Item3 * MM) + " mm)  at x " + F0(best.Item5.X * MM) + ", y " + F0(best.Item5.Y * MM)
                    + " mm  - " + F2(carried) + " L/s now reaches the riser");
            }
            Say("Cut-off pieces joined to a network with a riser (<= " + F0(joinMm) + " mm, riser pipe <= " + F0(2 * joinMm) + " mm): " + joined.Count
                + "   (risers drawn in the view without a connection to other floors: " + looseRisers.Count + ")");
            foreach (string line in joined) Say(line);
            sum.Joined = joined.Count;
            sum.Fix = fixes.Count;

            // Copies each piece's nearest-target and nearest-other data onto every element of the
            // piece, so a cut network can look it up by its open-end element. riserNear holds the
            // target chosen before any riser fallback.
            var riserNear = new Dictionary<long, Tuple<long, long, double, string, P3>>();
            var anyNear = new Dictionary<long, Tuple<long, double, long>>();
            foreach (var kv in nearAny)
            {
                foreach (long id in comps[kv.Key]) anyNear[id] = kv.Value;
            }
            foreach (var kv in nearRiser)
            {
                if (kv.Value == null) continue;
                foreach (long id in comps[kv.Key]) riserNear[id] = kv.Value;
            }

            // solve every network from its source
            var flow = new Dictionary<long, double>();
            // Lists pipe ids in the order each was first solved, which is the order values are
            // written in.
            var writeOrder = new List<long>();
            var riserKept = new HashSet<long>();
            var netLines = new List<string>();
            int unsolved = 0, loopCount = 0;
            var reached = new HashSet<long>();
            // Roots are chosen in priority order: the pre-run selection, then risers or vertical
            // boundaries, then any boundary, then soft roots.
            foreach (List<long> comp in FlowCore.Components(order, adj))
            {
                bool loaded = comp.Any(n => loads.ContainsKey(n));
                List<long> roots = comp.Where(n => rootSel.Contains(n)).ToList();
                string source = "selected before running";
                if (roots.Count == 0)
                {
                    roots = comp.Where(n => risers.Contains(n) || vboundary.Contains(n)).ToList();
                    source = "riser";
                }
                if (roots.Count == 0)
                {
                    roots = comp.Where(n => boundary.Contains(n)).ToList();
                    source = "WARNING: horizontal pipe leaving the view (no riser found)";
                }
                if (roots.Count == 0)
                {
                    roots = comp.Where(n => softRoots.Contains(n)).ToList();
                    source = "riser drawn in this view (not connected to other floors)";
                }
                bool cutOff = false;
                string why = "";
                // A loaded network with no root is filled from an open end chosen by FarEnd. Every
                // candidate comes from openEnd, so the lookup of its point below always succeeds.
                if (roots.Count == 0 && loaded)
                {
                    long? far = FlowCore.FarEnd(adj, comp.Where(n => loads.ContainsKey(n)), comp.Where(n => openEnd.ContainsKey(n)));
                    if (far.HasValue)
                    {
                        cutOff = true;
                        roots = new List<long> { far.Value };
                        why = WhyLines(comp, fcuAt, allCuts, labOf, kind, el, visIds);
                        P3 at = openEnd[far.Value];
                        source = "NOT CONNECTED to the riser - filled from open end at element " + far.Value
                            + " (x " + F0(at.X * MM) + ", y " + F0(at.Y * MM) + " mm) - the main does NOT get this flow";
                        Tuple<long, long, double, string, P3> rn;
                        if (riserNear.TryGetValue(far.Value, out rn))
                            source += "; nearest pipe with a riser: " + kind(rn.Item2) + " " + rn.Item2 + " at " + F0(rn.Item3 * MM) + " mm";
                        Tuple<long, double, long> an;
                        if (anyNear.TryGetValue(far.Value, out an))
                            source += "; nearest element of ANY other CHW network: " + kind(an.Item1) + " " + an.Item1
                                + (Get(vert, an.Item1, false) ? " (VERTICAL)" : "") + " at " + F0(an.Item2 * MM) + " mm from open end of " + an.Item3;
                    }
                }
                if (roots.Count == 0)
                {
                    // Unloaded networks without a source are dropped silently. Loaded ones are
                    // counted as skipped, with a warning and an explanation.
                    if (!loaded) continue;
                    unsolved++;
                    double skipped = comp.Sum(n => Get(loads, n, 0.0));
                    sum.Warnings.Add("network skipped (" + F2(skipped) + " L/s) - FCUs: "
                        + string.Join(", ", comp.Where(fcuAt.ContainsKey).SelectMany(n => fcuAt[n]).Distinct()));
                    netLines.Add("   [skip] network " + SysName(el[comp[0]]) + " (" + comp.Count + " elements, " + F2(skipped)
                        + " L/s of FCUs): no source found - select its riser before running" + WhyLines(comp, fcuAt, allCuts, labOf, kind, el, visIds));
                    continue;
                }
                SolveResult res = FlowCore.Solve(adj, loads, roots);
                // Cut-off networks are left out of reached, so their FCUs later appear as not
                // reaching a riser even though their pipes get values.
                if (!cutOff) reached.UnionWith(comp);
                int loopsHere = res.Loops.Count;
                loopCount += loopsHere;
                // Pipes in the returned chain, and every riser, are counted in riserKept and never
                // written.
                HashSet<long> chain = FlowCore.RiserChain(roots, res.Children, n => Get(isPipe, n, false), n => Get(vert, n, false));
                double netFlow = comp.Sum(n => Get(loads, n, 0.0));
                int fcuConns = comp.Count(n => loads.ContainsKey(n));
                foreach (long id in res.Order)
                {
                    if (!Get(isPipe, id, false)) continue;
                    if (chain.Contains(id) || risers.Contains(id))
                    {
                        riserKept.Add(id);
                        continue;
                    }
                    if (!flow.ContainsKey(id)) writeOrder.Add(id);
                    // The value written for each pipe is the solver's Sub entry. Fittings and
                    // accessories are skipped above, so they are never written.
                    flow[id] = res.Sub[id];
                }
                var pipeSides = comp.Where(n => Get(isPipe, n, false)).Select(n => labOf(n)).ToList();
                int sCount = pipeSides.Count(x => x == "S");
                int rCount = pipeSides.Count(x => x == "R");
                // The network is named by the majority of its pipe labels. A tie with at least one
                // S counts as SUPPLY, for example 4 S and 4 R. With no labels at all its flow goes
                // into neither total.
                string sideName = sCount >= rCount && sCount > 0 ? "SUPPLY" : rCount > 0 ? "RETURN" : "?";
                long first = comp.FirstOrDefault(n => Get(isPipe, n, false));
                if (first == 0) first = comp[0];
                string netName = SysName(el[first]) + " [" + sideName + "]";
                if (sideName == "SUPPLY") sum.TotalS += netFlow;
                else if (sideName == "RETURN") sum.TotalR += netFlow;
                // Networks with no flow, a single root, no loops and no cut-off still add to the
                // totals, but they are not listed or counted.
                if (!(netFlow > 0 || roots.Count > 1 || loopsHere > 0 || cutOff)) continue;
                sum.Networks++;
                if (cutOff)
                {
                    sum.CutOff++;
                    sum.Warnings.Add(netName + " (" + F2(netFlow) + " L/s) not connected to a riser");
                }
                netLines.Add("   " + netName + ": " + comp.Count(n => Get(isPipe, n, false)) + " pipes, " + fcuConns + " FCU connections, total "
                    + F2(netFlow) + " L/s, source = " + source + " (" + roots.Count + " pt)"
                    + (loopsHere > 0 ? ", " + loopsHere + " LOOP(S) - the path is not right here (check these connections)" : "") + why);
                foreach (var loop in res.Loops.Take(5))
                {
                    netLines.Add("        loop closes at " + kind(loop.Item1) + " " + loop.Item1 + " <-> " + kind(loop.Item2) + " " + loop.Item2);
                }
            }
            sum.Unsolved = unsolved;
            sum.Loops = loopCount;
            Say(new string('-', 60));
            Say("Networks:");
            foreach (string line in netLines) Say(line);

            var notReached = new List<string>();
            // Each distinct hit of each used FCU that lies outside every reached network gives one
            // line, so an FCU can contribute up to one line per side.
            foreach (Fcu fcu in used)
            {
                foreach (long hitId in fcu.Hits.Distinct())
                {
                    if (reached.Contains(hitId)) continue;
                    notReached.Add("   " + fcu.Tag + " (id " + Id(fcu.E) + ") "
                        + (labOf(hitId) == "S" ? "SUPPLY" : labOf(hitId) == "R" ? "RETURN" : "?")
                        + " side does not reach a riser (starts at " + kind(hitId) + " " + hitId + ")");
                }
            }
            Say(new string('-', 60));
            Say("FCU flow that does NOT reach a riser: " + (notReached.Count != 0 ? notReached.Count.ToString() : "none - supply and return complete"));
            foreach (string line in notReached) Say(line);
            if (notReached.Count > 0) sum.Warnings.Add(notReached.Count + " FCU side(s) do not reach a riser - see the report");

            Say(new string('-', 60));
            Say("CONNECTIONS TO FIX (connectors more than " + F0(FlowFillSettings.ReportGapMm) + " mm apart): " + fixes.Count);
            foreach (var fix in fixes.OrderByDescending(x => x.Item1)) Say(fix.Item2);

            // write the flow
            int written = 0, dead = 0, noParam = 0, flexWritten = 0, flexNoParam = 0, written2 = 0;
            var failures = new List<string>();
            var kinds = new HashSet<string>();
            var viaBuiltIn = new List<long>();
            var missing = new List<long>();
            var noParam2 = new List<long>();
            var kinds2 = new HashSet<string>();
            foreach (long id in writeOrder)
            {
                // Values at or below 1e-9 L/s count as dead and are left untouched.
                double value = flow[id];
                if (value <= 1e-9)
                {
                    dead++;
                    continue;
                }
                // "Flow MP" is written on its own first. Its absence or failure does not stop the
                // write of ADDITIONAL FLOW below.
                Parameter mp = FindParam(el[id], "Flow MP");
                if (mp == null)
                {
                    noParam2.Add(id);
                }
                else
                {
                    kinds2.Add(ParamKind(mp));
                    string err;
                    try { err = WriteFlow(mp, value, FlowFillSettings.Decimals); }
                    catch (Exception ex) { err = ex.Message.Split('\n')[0]; }
                    if (err != null) failures.Add("pipe " + id + " (Flow MP): " + err);
                    else written2++;
                }
                bool builtIn;
                Parameter target = FindTarget(el[id], "ADDITIONAL FLOW", out builtIn);
                bool flex = CatOf(el[id]) == CAT_FLEX;
                if (target == null)
                {
                    noParam++;
                    missing.Add(id);
                    if (flex) flexNoParam++;
                    continue;
                }
                kinds.Add(ParamKind(target));
                string err2;
                try { err2 = WriteFlow(target, value, FlowFillSettings.Decimals); }
                catch (Exception ex) { err2 = ex.Message.Split('\n')[0]; }
                // A failed write to the built-in parameter counts as missing as well as failed. A
                // failed write to the named parameter only counts as a failure.
                if (err2 != null)
                {
                    if (builtIn)
                    {
                        noParam++;
                        missing.Add(id);
                        if (flex) flexNoParam++;
                    }
                    failures.Add("pipe " + id + (builtIn ? " (built-in)" : "") + ": " + err2);
                }
                else
                {
                    written++;
                    if (flex) flexWritten++;
                    if (builtIn) viaBuiltIn.Add(id);
                }
            }
            sum.Written = written;
            sum.WrittenFlex = flexWritten;
            sum.NoParam = noParam;
            sum.Written2 = written2;
            sum.NoParam2 = noParam2.Count;
            Say(new string('-', 60));
            Say("Written: " + (written - flexWritten) + " pipes + " + flexWritten + " flexible pipes   fittings / valves: never written");
            Say("   parameter 'ADDITIONAL FLOW' type: " + (kinds.Count > 0 ? string.Join(", ", kinds.OrderBy(x => x)) : "-"));
            Say("   'Flow MP': written " + written2 + "   type: " + (kinds2.Count > 0 ? string.Join(", ", kinds2.OrderBy(x => x)) : "-"));
            if (noParam2.Count > 0)
            {
                Say("   no parameter 'Flow MP' on " + noParam2.Count + " pipes: " + string.Join(", ", noParam2.OrderBy(x => x).Take(40)) + (noParam2.Count > 40 ? " ..." : ""));
                sum.Warnings.Add(noParam2.Count + " pipe(s) have no 'Flow MP' - check it is added to Pipes AND Flex Pipes (instance)");
            }
            if (riserKept.Count > 0) Say("   riser pipes left untouched: " + riserKept.Count);
            if (dead > 0) Say("   pipes feeding no FCU (dead ends) left untouched: " + dead);
            if (noParam > 0)
            {
                Say("   skipped (no parameter 'ADDITIONAL FLOW', flow carried on through them): " + (noParam - flexNoParam) + " pipes, "
                    + flexNoParam + " flexible pipes" + (flexNoParam > 0 ? "  <-- add the parameter to the Flex Pipes category" : ""));
            }
            if (viaBuiltIn.Count > 0)
            {
                Say("   written through Revit's built-in Additional Flow (parameter hidden on these): " + viaBuiltIn.Count + " -> " + string.Join(", ", viaBuiltIn.Take(40)));
            }
            if (missing.Count > 0)
            {
                Say("   STILL MISSING the parameter (no value written) - by system:");
                foreach (var grp in missing.GroupBy(n => SysName(el[n])).OrderBy(g => g.Key))
                {
                    Say("      " + grp.Key + ": " + grp.Count() + " -> " + string.Join(", ", grp.OrderBy(x => x)));
                }
                sum.Warnings.Add(missing.Count + " pipe(s) have no 'ADDITIONAL FLOW' - ids in the report");
            }
            if (unsolved > 0) Say("   networks skipped - no source: " + unsolved);
            if (loopCount > 0) Say("   closed loops found: " + loopCount);
            foreach (string fail in failures.Take(10)) Say("   [fail] " + fail);
            if (failures.Count > 0) sum.Warnings.Add(failures.Count + " pipe(s) could not be written - see the report");

            Say(new string('-', 60));
            Say("FCUs:");
            // FCUs are listed by tag in ordinal order, then by id. Any Sides value other than
            // exactly "R+S" is flagged.
            foreach (Fcu fcu in used.OrderBy(r => r.Tag, StringComparer.Ordinal).ThenBy(r => Id(r.E)))
            {
                Say("   " + fcu.Tag.PadRight(10) + " id " + Id(fcu.E).ToString().PadRight(10) + " -> " + F2(fcu.Flow) + " L/s   "
                    + fcu.Sides.PadRight(5) + (fcu.Sides == "R+S" ? "" : "  <-- check (should be R+S)"));
                if (fcu.Sides != "R+S")
                    sum.Warnings.Add(fcu.Tag + " (id " + Id(fcu.E) + ") connected " + fcu.Sides + " - should be R+S");
            }
            if (noTag.Count > 0)
            {
                Say("Equipment without 'IFC TAG' (ignored): " + string.Join(", ", noTag.Take(20).Select(e => Id(e).ToString())));
            }
            foreach (Fcu fcu in unknown)
            {
                Say("[!] " + fcu.Tag + " (id " + Id(fcu.E) + "): IFC TAG not in the schedule -> counted as 0");
                sum.Warnings.Add(fcu.Tag + " (id " + Id(fcu.E) + ") not in the schedule");
            }
            foreach (Fcu fcu in lost)
            {
                Say("[!] " + fcu.Tag + " (id " + Id(fcu.E) + "): not connected to a visible CHW pipe and no free flex found");
                sum.Warnings.Add(fcu.Tag + " (id " + Id(fcu.E) + ") not connected - no flow");
            }
            return sum;
        }

        /// <summary>
        /// One FCU's state through Run: E is the equipment, Tag its IFC text, Flow its table flow
        /// in L/s, Hits the graph ids that get its full flow (duplicates possible), Sides the
        /// sorted joined labels, and Notes the flex choices.
        /// </summary>
        private class Fcu
        {
            public Element E;
            public string Tag;
            public string Name;
            public double Flow;
            public List<long> Hits = new List<long>();
            public string Sides = "";
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Counts and totals from Run, shown in the save dialog. Written and NoParam include flex
        /// pipes, Written2 and NoParam2 concern "Flow MP", and TotalS and TotalR are L/s sums over
        /// supply and return networks.
        /// </summary>
        private class Summary
        {
            public int Written2;
            public int NoParam2;
            public int Fix;
            public int TypesSet;
            public int Written;
            public int WrittenFlex;
            public int Fcus;
            public int Networks;
            public int CutOff;
            public int Loops;
            public int NoParam;
            public int Unsolved;
            public int Joined;
            public int ViaFlex;
            public double TotalS;
            public double TotalR;
            public List<string> Warnings = new List<string>();
        }
    }
}
