using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

// Pure algorithm core for the duct tag & flow tools - no Revit, no UI.
namespace VelreRel
{
    // ----- geometry primitives, all plain doubles so the math is testable outside Revit -----
    public class DPoint { public long Owner; public bool Eq; public P3 P; public bool Open; public string Side=""; }

    /// <summary>
    /// A straight duct from A to B along its centreline. Round ducts use R; rectangular ones use HW
    /// as the horizontal half width and HH as the half height.
    /// </summary>
    public class DSeg
    {
        public P3 A, B; public bool Rect; public double R, HW, HH;
        /// <summary>
        /// The widest half size. GapLinks grows its bounding box by this, so a point near any face
        /// is not skipped.
        /// </summary>
        public double MaxHalf { get { return Rect ? Math.Max(HW, HH) : R; } }
        public string Side = "";
    }

    // a link between two components
    // how = conn: an open end meets an open end
    //       body: an open end reaches a duct's body
    public class DLink { public long A, B; public string How; public double D; }

    // the component nearest to a point, its distance and how it was reached (conn / body)
    public class DNear { public long Owner; public double D; public string How; }

    public class DTree
    {
        /// <summary>
        /// A root has no entry here. RootOf maps every node the walk reached to its root.
        /// </summary>
        public Dictionary<long,long> Parent = new Dictionary<long,long>();
        public Dictionary<long,long> RootOf = new Dictionary<long,long>();
        public Dictionary<long,List<long>> Children = new Dictionary<long,List<long>>();
        public List<long> Order = new List<long>();   // BFS order, roots first

        public string L, How;
        public List<long> Comp;
        public List<long> Roots;
        public bool HasParent(long n) { return Parent.ContainsKey(n); }
        public List<Tuple<long,long>> Loops = new List<Tuple<long,long>>();
        public double Total;
    }

    // the fresh air split of one flat's FCUs
    public class FlatResult
    {
        public Dictionary<long,double> Fresh = new Dictionary<long,double>(); // FCU -> L/s
        public double Diff;
        public List<string> Notes = new List<string>();
    }

    public static class DuctFlowCore
    {
        // a kitchen FCU is one whose name ends in K; the name is compared without punctuation.
        public static string Norm(string s) { return Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", ""); }
        /// <summary>
        /// Norm turns null into "", upper-cases, and drops everything but A-Z and 0-9, so "3b-k"
        /// gives key "3B" with kitchen true.
        /// </summary>
        public static Tuple<string,bool> FlatKey(string v)
        {
            string t = Norm(v);
            // Length above 1 keeps a lone "K" as a key of its own instead of an empty kitchen key.
            if (t.Length > 1 && t.EndsWith("K")) return Tuple.Create(t.Substring(0, t.Length - 1), true);
            return Tuple.Create(t, false);
        }
        /// <summary>
        /// In SplitSides a lower number wins a tie between equally voted labels; labels not listed
        /// rank 9.
        /// </summary>
        public static readonly Dictionary<string,int> LabelPriority = new Dictionary<string,int>
            { {"R",0},{"S",1},{"X",2},{"K",3},{"P",4},{"O",5},{"F",6} };

        // natural order: numeric parts compare as numbers, so S2 < S10 < T1
        public static int NatCompare(string a, string b)
        {
            // Splitting with a capturing group keeps the digit runs at the odd indices, e.g. "S10"
            // gives "S", "10", "".
            var pa = Regex.Split(a ?? "", @"(\d+)"); var pb = Regex.Split(b ?? "", @"(\d+)");
            for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
            {
                int c;
                // A digit run too long for a long does not parse and is compared ordinally
                // instead.
                if (i % 2 == 1 && long.TryParse(pa[i], out var na) && long.TryParse(pb[i], out var nb)) c = na.CompareTo(nb);
                else c = string.CompareOrdinal(pa[i], pb[i]);
                if (c != 0) return c;
            }
            // If every shared part is equal, the one with fewer parts comes first.
            return pa.Length.CompareTo(pb.Length);
        }

        // round to the nearest whole step
        public static double RoundStep(double x, double step) { return Math.Floor(x / step + 0.5) * step; }
        /// <summary>
        /// RoundStep sends halves up (12.5 with step 5 gives 15). Here the 1e-9 stops an exact
        /// multiple carrying float error, such as 30/5 landing just above 6, from jumping to the
        /// next step.
        /// </summary>
        public static double CeilStep(double x, double step) { return Math.Ceiling(x / step - 1e-9) * step; }

        // Fresh air for the FCUs of one flat: the kitchen + bath exhaust plus the wanted
        // difference is shared by supply, the kitchen FCU also carries the kitchen exhaust,
        // and every FCU is told whole steps of L/s.
        public static FlatResult FlatFresh(List<Tuple<long,double,bool>> units, double eKit,
            double eBath, double dmin, double dmax, double step)
        {
            var res = new FlatResult();
            if (units.Count == 0) return res;

            double eTot = eKit + eBath;                       // kitchen + bath exhaust
            var kit = units.Where(u => u.Item3).Select(u => u.Item1).ToList();
            if (kit.Count > 1) res.Notes.Add("more than one kitchen FCU (K) - kitchen exhaust given to " + kit[0]);
            long? kitFcu = kit.Count > 0 ? (long?)kit[0] : null;
            if (eKit > 1e-9 && !kitFcu.HasValue)
                res.Notes.Add("(info) kitchen FCU gets no fresh - kitchen exhaust " + eKit.ToString("0.0")
                    + " L/s shared by the other FCU(s) with fresh");

            // with a kitchen FCU the kitchen exhaust is taken out of the shared part
            // and given to that FCU on top of its share
            double need = eTot + (dmin + dmax) / 2 - (kitFcu.HasValue ? eKit : 0);
            // Negative supply counts as zero weight.
            double wsum = units.Sum(u => Math.Max(u.Item2, 0));
            if (wsum <= 1e-9) res.Notes.Add("no supply found on these FCUs - fresh shared equally");

            // E.g. eKit 30, eBath 20, dmin 10, dmax 20 with a kitchen FCU: need = 50 + 15 - 30 =
            // 35 is split by supply, and the kitchen FCU adds 30 on top.
            var ideal = new Dictionary<long,double>();
            foreach (var u in units)
            {
                // With no usable supply every FCU gets need / count.
                double share = need * (wsum > 1e-9 ? Math.Max(u.Item2, 0) / wsum : 1.0 / units.Count);
                ideal[u.Item1] = share + ((kitFcu.HasValue && u.Item1 == kitFcu.Value) ? eKit : 0);
            }

            // each FCU keeps the minimum; steps are added where the share is furthest above
            // the value, and taken where the value is furthest above the share
            var low = ideal.Keys.ToDictionary(k => k, k => step);
            if (kitFcu.HasValue) low[kitFcu.Value] = Math.Max(step, CeilStep(eKit, step)); // smallest step covering it, never 0L/s
            // Each FCU gets at least one step. Values start from the rounded ideal but never below
            // their minimum, so the sum can start above dmax.
            var val = ideal.Keys.ToDictionary(k => k, k => Math.Max(low[k], RoundStep(ideal[k], step)));
            // Supply minus exhaust; the two loops below steer it into dmin..dmax.
            Func<double> tot = () => val.Values.Sum() - eTot;

            // The guard is shared: up to 1000 raises, and lowering stops once 2000 steps have been
            // taken in all.
            int guard = 0;
            while (tot() < dmin - 1e-6 && guard < 1000)
            {
                // Ties go to the ordinally larger id string, so the same FCU is picked on every
                // run.
                var k = val.Keys.OrderByDescending(x => ideal[x] - val[x]).ThenByDescending(x => x.ToString(), StringComparer.Ordinal).First();
                val[k] += step; guard++;
            }
            while (tot() > dmax + 1e-6 && guard < 2000)
            {
                // Only FCUs still a full step above their minimum can give one up. When none can,
                // the difference stays above dmax.
                var can = val.Keys.Where(x => val[x] - step >= low[x] - 1e-9).ToList();
                if (can.Count == 0) break;
                var k = can.OrderByDescending(x => val[x] - ideal[x]).ThenByDescending(x => x.ToString(), StringComparer.Ordinal).First();
                val[k] -= step; guard++;
            }
            res.Diff = tot();
            // Reached when lowering runs out of room above the minimums or the guard runs out.
            if (res.Diff < dmin - 1e-6 || res.Diff > dmax + 1e-6)
                res.Notes.Add("difference " + res.Diff.ToString("0.0") + " L/s is outside " + dmin.ToString("0") + "-" + dmax.ToString("0")
                    + " (minimum " + step.ToString("0") + " L/s per FCU)");
            res.Fresh = val;
            return res;
        }

        // distance from a point to the nearest point of a line segment
        public static double SegDist(P3 p, P3 a, P3 b, out double t)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double len2 = dx * dx + dy * dy + dz * dz;
            // t is the projection of p onto A-B, clamped to 0..1. A zero-length segment measures
            // to A.
            t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy + (p.Z - a.Z) * dz) / len2));
            double qx = a.X + t * dx - p.X, qy = a.Y + t * dy - p.Y, qz = a.Z + t * dz - p.Z;
            return Math.Sqrt(qx * qx + qy * qy + qz * qz);
        }

        // distance from a point to a duct's surface (centreline distance minus its half width)
        public static double SurfaceDist(P3 p, DSeg s)
        {
            double t; double c = SegDist(p, s.A, s.B, out t);
            // A round duct is a tube of radius R around the centreline.
            if (!s.Rect) return Math.Max(0, c - s.R);
            double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y, Lh = Math.Sqrt(dx * dx + dy * dy);
            // A vertical run has no horizontal direction, so the larger half size is used as a
            // radius.
            if (Lh < 1e-9) return Math.Max(0, c - Math.Max(s.HW, s.HH));
            double nx = -dy / Lh, ny = dx / Lh;            // horizontal normals
            double qx = s.A.X + t * (s.B.X - s.A.X), qy = s.A.Y + t * (s.B.Y - s.A.Y), qz = s.A.Z + t * (s.B.Z - s.A.Z);
            double rx = p.X - qx, ry = p.Y - qy, rz = p.Z - qz;
            // Nonzero only past an end, where t was clamped.
            double along = Math.Abs(rx * dx / Lh + ry * dy / Lh);   // along the run
            double side = Math.Max(0, Math.Abs(rx * nx + ry * ny) - s.HW);   // beyond the face
            double up = Math.Max(0, Math.Abs(rz) - s.HH);            // beyond top/bottom face
            // E.g. a point 0.3 to the side of a run with HW 0.2, level with its axis, is 0.1 away.
            return Math.Sqrt(along * along + side * side + up * up);
        }

        // true unless both ends are named and the names differ;
        // an unnamed end never refuses a link on its own
        public static bool SameService(string a, string b) { return a.Length <= 0 || b.Length <= 0 || a == b; }

        // group: owner id -> group number (unknown ids each form their own group)
        public static List<DLink> GapLinks(List<DPoint> points, Dictionary<long,DSeg> segs,
            double tol, Dictionary<long,long> group, Func<string,string,bool> pairOk,
            Func<long,double> tolOf, out List<int> loose)
        {
            // An id outside group gets a distinct negative number of its own, so it forms its own
            // group.
            Func<long,long> gOf = o => { long g; return group != null && group.TryGetValue(o, out g) ? g : (-1000000000L - o); };
            Func<long,double> dt = tolOf ?? (o => tol);
            if (pairOk == null) pairOk = SameService;
            // Cells are tol wide, so any point within tol of P lies in P's cell or one of the 26
            // around it.
            var grid = new Dictionary<Tuple<long,long,long>, List<int>>();
            Func<P3, Tuple<long,long,long>> key = p => Tuple.Create(
                (long)Math.Floor(p.X / tol), (long)Math.Floor(p.Y / tol), (long)Math.Floor(p.Z / tol));
            for (int i = 0; i < points.Count; i++)
            {
                var k = key(points[i].P);
                List<int> l; if (!grid.TryGetValue(k, out l)) { l = new List<int>(); grid[k] = l; }
                l.Add(i);
            }
            var links = new List<DLink>(); var seen = new HashSet<Tuple<long,long>>(); loose = new List<int>();
            for (int i = 0; i < points.Count; i++)
            {
                var P = points[i];
                // Only open ends look for a partner. Closed ends can still be found as partners,
                // at rank 1.
                if (!P.Open) continue;                                   // spoken for already
                long og = gOf(P.Owner);                                  // never join what belongs together
                var k = key(P.P);
                Tuple<int,double,long> best = null;                      // (rank, distance, owner): open end first
                for (long dx = k.Item1 - 1; dx <= k.Item1 + 1; dx++)
                for (long dy = k.Item2 - 1; dy <= k.Item2 + 1; dy++)
                for (long dz = k.Item3 - 1; dz <= k.Item3 + 1; dz++)
                {
                    List<int> l;
                    if (!grid.TryGetValue(Tuple.Create(dx, dy, dz), out l)) continue;
                    foreach (int j in l)
                    {
                        var Q = points[j];
                        if (Q.Owner == P.Owner) continue;
                        if (P.Eq && Q.Eq) continue;                     // two exits on one diffuser never join
                        if (gOf(Q.Owner) == og) continue;
                        if (!P.Eq && !Q.Eq && !pairOk(P.Side, Q.Side)) continue;   // different services never join
                        double d = P.P.Dist(Q.P); if (d > Math.Max(dt(P.Owner), dt(Q.Owner))) continue;
                        // An open partner beats a closed one however much closer the closed one
                        // is.
                        int rank = Q.Open ? 0 : 1;
                        if (best == null || rank < best.Item1 || (rank == best.Item1 && d < best.Item2))
                            best = Tuple.Create(rank, d, Q.Owner);
                    }
                }
                if (best != null)
                {
                    // At most one link per pair of groups; the first open end that finds the pair
                    // decides it.
                    var key2 = Key(og, gOf(best.Item3));
                    if (seen.Add(key2)) links.Add(new DLink { A = P.Owner, B = best.Item3, How = "conn", D = best.Item2 });
                    continue;
                }
                // no end close by - how close do the bodies come?
                long bs = 0; double bd = double.MaxValue;
                foreach (var kv in segs)
                {
                    if (kv.Key == P.Owner) continue;
                    if (gOf(kv.Key) == og) continue;
                    if (!P.Eq && !pairOk(P.Side, kv.Value.Side)) continue;
                    // The box around the duct is grown by tol plus its largest half size. Ducts
                    // whose box misses the point skip the SurfaceDist call.
                    double reach = tol + kv.Value.MaxHalf;
                    var a = kv.Value.A; var b = kv.Value.B; var pp = P.P;
                    if (Math.Min(a.X,b.X) - reach > pp.X || Math.Max(a.X,b.X) + reach < pp.X
                     || Math.Min(a.Y,b.Y) - reach > pp.Y || Math.Max(a.Y,b.Y) + reach < pp.Y
                     || Math.Min(a.Z,b.Z) - reach > pp.Z || Math.Max(a.Z,b.Z) + reach < pp.Z) continue;
                    double dd = SurfaceDist(pp, kv.Value);
                    if (dd > Math.Max(dt(P.Owner), dt(kv.Key))) continue;
                    if (dd < bd) { bd = dd; bs = kv.Key; }
                }
                // bs stays 0 when no body is in reach, and the open end is then listed in loose.
                if (bs != 0)
                {
                    var key3 = Key(og, gOf(bs));
                    if (seen.Add(key3)) links.Add(new DLink { A = P.Owner, B = bs, How = "body", D = bd });
                }
                else loose.Add(i);
            }
            return links;
        }
        static Tuple<long,long> Key(long a, long b) { return a < b ? Tuple.Create(a, b) : Tuple.Create(b, a); }

        // nearest component to a point: open ends first, otherwise the closest duct body
        public static DNear Nearest(P3 p, string side, List<DPoint> points,
            Dictionary<long,DSeg> segs, Func<long,bool> ok)
        {
            // There is no distance limit: the result is null only if every point and duct is
            // filtered out. A body replaces the best only when strictly closer, so an equally near
            // open end wins.
            DNear best = null;
            foreach (var P in points)
            {
                if (P.Eq) continue;                                  // never link to an exit on a diffuser
                if (!ok(P.Owner)) continue;
                if (side.Length > 0 && P.Side.Length > 0 && side != P.Side) continue;
                double d = p.Dist(P.P);
                if (best == null || d < best.D) best = new DNear { Owner = P.Owner, D = d, How = "conn" };
            }
            foreach (var kv in segs)
            {
                if (!ok(kv.Key)) continue;
                if (side.Length > 0 && kv.Value.Side.Length > 0 && side != kv.Value.Side) continue;
                double d = SurfaceDist(p, kv.Value);
                if (best == null || d < best.D) best = new DNear { Owner = kv.Key, D = d, How = "body" };
            }
            return best;
        }

        // the candidate farthest (in links) from the starts, null if none is reachable;
        // of equally far ones the first candidate wins
        public static long? FarEnd(Dictionary<long,HashSet<long>> adj, IEnumerable<long> starts, IEnumerable<long> candidates)
        {
            var dist = new Dictionary<long,int>(); var q = new Queue<long>();
            // A repeated start is counted once; every start is hop 0.
            foreach (var s in starts) if (!dist.ContainsKey(s)) { dist[s] = 0; q.Enqueue(s); }
            while (q.Count > 0)
            {
                var n = q.Dequeue(); HashSet<long> nb;
                if (!adj.TryGetValue(n, out nb)) continue;
                foreach (var m in nb) if (!dist.ContainsKey(m)) { dist[m] = dist[n] + 1; q.Enqueue(m); }
            }
            long? best = null; int bd = -1;
            foreach (var c in candidates)
            {
                int dc;
                // Strict > keeps the first of equally far candidates. Unreachable candidates are
                // skipped.
                if (dist.TryGetValue(c, out dc) && dc > bd)
                    { bd = dc; best = c; }
            }
            return best;
        }

        // labels spread from the labelled nodes to their unlabelled neighbours;
        // a link between two different labels is cut
        public static Dictionary<long,string> SplitSides(Dictionary<long,HashSet<long>> adj, List<long> order,
            Dictionary<long,string> side, out List<Tuple<long,long>> cut)
        {
            var S = new Dictionary<long,string>();
            // Every id in order must be a key of adj, or the loops below throw.
            foreach (long id in order) { string v; if (side.TryGetValue(id, out v) && !string.IsNullOrEmpty(v)) S[id] = v; }
            // the label is decided by the neighbours round by round, not by a single pass
            // in ORDER - so the same links come out marked the same way whatever the order
            while (true)
            {
                // New labels are gathered before being applied, so no node sees a label set in the
                // same round.
                var fixd = new Dictionary<long,string>();
                foreach (long id in order)
                {
                    if (S.ContainsKey(id)) continue;
                    // every labelled neighbour votes once
                    var votes = new Dictionary<string,int>();
                    foreach (long n in adj[id])
                    { string v; if (S.TryGetValue(n, out v) && v.Length > 0) votes[v] = (votes.ContainsKey(v) ? votes[v] : 0) + 1; }
                    if (votes.Count > 0)
                        // most votes first, then label priority, then the label itself
                        fixd[id] = votes.Keys.OrderBy(l => -votes[l])
                            .ThenBy(l => LabelPriority.ContainsKey(l) ? LabelPriority[l] : 9).ThenBy(l => l, StringComparer.Ordinal).First();
                }
                // Stops when no unlabelled node has a labelled neighbour. Nodes with no labelled
                // node in reach stay unlabelled.
                if (fixd.Count == 0) break;
                foreach (var kv in fixd) S[kv.Key] = kv.Value;
            }
            // and whatever touches a member of the OTHER does not get in
            cut = new List<Tuple<long,long>>();
            // The neighbour set is copied, since it is edited inside the loop.
            foreach (long id in order)
                foreach (long n in adj[id].ToList())
                {
                    string a, b; S.TryGetValue(id, out a); S.TryGetValue(n, out b);
                    // Labelled next to unlabelled also counts as different, so such links are cut
                    // too. Removing both directions records each link once, and adj is changed in
                    // place.
                    if ((a ?? "") != (b ?? ""))
                    { adj[id].Remove(n); adj[n].Remove(id); cut.Add(Tuple.Create(id, n)); }
                }
            return S;
        }

        // connected pieces of a graph
        public static List<List<long>> Components(IEnumerable<long> nodes, Dictionary<long,HashSet<long>> adj)
        {
            var seen = new HashSet<long>(); var comps = new List<List<long>>();
            foreach (var id in nodes)
            {
                if (seen.Contains(id)) continue;
                var c = new List<long>(); var q = new Queue<long>();
                q.Enqueue(id); seen.Add(id);
                while (q.Count > 0)
                {
                    var x = q.Dequeue(); c.Add(x);
                    HashSet<long> nb;
                    // A node missing from adj forms a component of its own. Neighbours not listed
                    // in nodes are still pulled in.
                    if (!adj.TryGetValue(x, out nb)) continue;
                    foreach (var m in nb) if (seen.Add(m)) q.Enqueue(m);
                }
                comps.Add(c);
            }
            return comps;
        }

        // BFS tree from the roots; a link left outside the tree is a loop,
        // except a link between two roots
        public static DTree Tree(Dictionary<long,HashSet<long>> adj, List<long> roots)
        {
            var t = new DTree { Roots = roots };
            var seen = new HashSet<long>(roots);
            var rootSet = new HashSet<long>(roots);          // the roots
            foreach (var r in roots) t.RootOf[r] = r;
            var q = new Queue<long>(roots);
            var loops = new HashSet<Tuple<long,long>>();                 // whatever the tree left over: each link once
            while (q.Count > 0)
            {
                var n = q.Dequeue(); t.Order.Add(n);
                HashSet<long> nb;
                if (!adj.TryGetValue(n, out nb)) continue;
                foreach (var m in nb)
                {
                    if (seen.Contains(m))
                    {
                        // A child meets its tree link again from its own side; that link is not a
                        // loop.
                        long p; bool parentIsM = t.Parent.TryGetValue(n, out p) && p == m;
                        long pm; bool mIsParent = t.Parent.TryGetValue(m, out pm) && pm == n;
                        // Each extra link is met from both ends; Key stores it once.
                        if (!parentIsM && !mIsParent                     // not a tree link
                         && !(rootSet.Contains(n) && rootSet.Contains(m)))  // not between two roots
                            loops.Add(Key(n, m));
                        continue;
                    }
                    seen.Add(m); t.Parent[m] = n; t.RootOf[m] = t.RootOf[n]; q.Enqueue(m);
                }
            }
            // Every reached node gets a list, leaves an empty one. Nodes not reachable from the
            // roots are absent from Order and from these maps.
            foreach (var n in t.Order) t.Children[n] = new List<long>();
            foreach (var n in t.Order) { long p; if (t.Parent.TryGetValue(n, out p)) t.Children[p].Add(n); }
            // Sorted so the output does not depend on HashSet order.
            t.Loops = loops.OrderBy(e => e.Item1).ThenBy(e => e.Item2).ToList();
            return t;
        }

        // every node carries its own load plus everything upstream of it
        public static Dictionary<long,double> Accumulate(DTree t, Dictionary<long,double> loads)
        {
            var tot = new Dictionary<long,double>();
            // Loads on nodes outside the tree are ignored.
            foreach (var n in t.Order) { double v; tot[n] = loads.TryGetValue(n, out v) ? v : 0; }
            for (int i = t.Order.Count - 1; i >= 0; i--)   // reverse BFS = children before parents
            {
                long n = t.Order[i]; long p;
                // E.g. root R (0) -> A (10) -> B (5): B stays 5, A becomes 15, R becomes 15.
                if (t.Parent.TryGetValue(n, out p)) tot[p] += tot[n];
            }
            return tot;
        }

        // The vertical ducts reachable from the roots: a vertical duct carries the walk on,
        // a horizontal duct ends it, and any other piece passes it on only if it is a root
        // or has a single child.
        public static HashSet<long> RiserChain(List<long> roots, Dictionary<long,List<long>> children,
                                                  Func<long,bool> isDuct, Func<long,bool> isVert)
        {
            var top = new HashSet<long>();
            var rootSet = new HashSet<long>(roots);
            var st = new Stack<long>(roots);
            while (st.Count > 0)
            {
                var n = st.Pop();
                List<long> kids; children.TryGetValue(n, out kids);
                kids = kids ?? new List<long>();
                if (isDuct(n))
                {
                    // Add returns false for a duct already taken, so no duct is walked twice. A
                    // duct that is not vertical stops the walk.
                    if (isVert(n) && top.Add(n))
                        foreach (var k in kids) st.Push(k);
                }
                else if (rootSet.Contains(n) || kids.Count == 1)     // a root, or a piece with a single child: same run
                    foreach (var k in kids) st.Push(k);
            }
            // Only vertical ducts are returned; the other pieces passed through are not.
            return top;
        }
    }
}
