/*
 * Builds a pipe flow network from plain points, segments and integer ids, and stores the settings
 * for a pipe-hiding tool. Tag text is normalized and matched against a table of known FCU flows.
 * GapLinks and Nearest pair open connector points with nearby connectors or pipe bodies. The
 * adjacency maps are then walked in several ways: SplitSides prunes them in place by side label,
 * Components and FarEnd walk them, and Solve turns them into a rooted tree whose subtree loads are
 * summed upward. The Children map that Solve returns is the shape RiserChain walks, and the
 * settings round-trip through a key=value text file under the user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelreRel
{
    public struct P3
    {
        public double X, Y, Z;
        public P3(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Straight-line Euclidean distance over all three axes.
        /// </summary>
        public double Dist(P3 o)
        {
            double a = X - o.X, b = Y - o.Y, c = Z - o.Z;
            return Math.Sqrt(a * a + b * b + c * c);
        }
    }

    /// <summary>
    /// Stateless helpers; the only shared data are the readonly tables below, which callers must
    /// not modify.
    /// </summary>
    public static class FlowCore
    {
        // 已知頂出水量(L/s)的 FCU
        public static readonly Tuple<string, double>[] FcuFlow = new[] {
            T("FCU-A", 0.18), T("FCU-B", 0.20), T("FCU-C", 0.24), T("FCU-D", 0.29), T("FCU-E", 0.31),
            T("FCU-F", 0.34), T("FCU-G", 0.37), T("FCU-H", 0.39), T("FCU-J", 0.44), T("FCU-K", 0.47),
            T("FCU-M", 0.16), T("FCU-N", 0.23), T("FCU-P", 0.25), T("FCU-Q", 0.31), T("FCU-R", 0.34),
            T("FCU-S", 0.42), T("FCU-T", 0.45), T("FCU-U", 0.45), T("FCU-V", 0.48), T("FCU-W", 0.52),
            T("FCU-X", 0.61), T("FCU-Y", 0.77), T("FCU-Z", 0.85), T("FCU-AA", 0.91), T("FCU-AB", 0.93),
            T("FCU-AC", 1.04),
        };

        public static readonly string[] NotInUse = { "FCU-L" };
        public static readonly string[] IgnoreTags = { "FPB" };

        private static Tuple<string, double> T(string n, double f) { return Tuple.Create(n, f); }

        // ---- 標記文字比對 ----
        public static string Norm(string s)
        {
            // Uppercases, then drops every character outside A–Z and 0–9, including spaces, dashes
            // and non-ASCII letters; null becomes "". For example "fcu-aa" becomes "FCUAA".
            return Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        }

        /// <summary>
        /// Keys are normalized names and values are the original tuples; if two names normalize to
        /// the same key, the later entry wins.
        /// </summary>
        public static Dictionary<string, Tuple<string, double>> BuildTable()
        {
            var d = new Dictionary<string, Tuple<string, double>>();
            foreach (var r in FcuFlow) d[Norm(r.Item1)] = r;
            return d;
        }

        // 找標記對應的 FCU；"FCU-AV (CON.A)" 這類附註也要認得
        public static string MatchTag(string tag, Dictionary<string, Tuple<string, double>> table)
        {
            // The result is the normalized table key, not the original name, so callers look up
            // flows with it in the same table.
            string t = Norm(tag);
            if (t.Length == 0) return null;
            if (table.ContainsKey(t)) return t;
            // An annotation after the name ("FCU-AV (CON.A)", "FCU-B/CON") is cut off first, so
            // its letters cannot touch the key once Norm has dropped the brackets.
            string head = Norm(Regex.Split(tag, @"[(\[{/,;]")[0]);
            // If the tag starts with a separator the head is empty, so the full normalized text is
            // kept for the substring search.
            if (head.Length > 0) t = head;
            // 優先採用字母較長者（AA 勝於 A），避免短代號先吃掉長代號
            foreach (string key in table.Keys.OrderByDescending(x => x.Length).ThenBy(x => x, StringComparer.Ordinal))
            {
                // Every occurrence of a key is tried, not just the first. For "FCU-AV (CON.A)" the
                // head is "FCUAV"; the key "FCUA" occurs at 0 but is followed by the letter V, so
                // it is rejected and the result is null.
                int idx = t.IndexOf(key, StringComparison.Ordinal);
                while (idx >= 0)
                {
                    // Only letters count as boundaries, so digits may touch a key: "FCU-A2" gives
                    // "FCUA2", which matches "FCUA", while "XFCU-A" gives "XFCUA" and is rejected
                    // because X precedes the key.
                    bool left = idx > 0 && char.IsLetter(t[idx - 1]);
                    int e = idx + key.Length;
                    bool right = e < t.Length && char.IsLetter(t[e]);
                    if (!left && !right) return key;
                    idx = t.IndexOf(key, idx + 1, StringComparison.Ordinal);
                }
            }
            return null;
        }

        // ---- 幾何 ----
        public static double SegDist(P3 p, P3 a, P3 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double L2 = dx * dx + dy * dy + dz * dz;
            // t is the projection of p onto the segment, as a fraction of its length. A segment
            // shorter than about 1e-6 is treated as the point a.
            double t = L2 < 1e-12 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy + (p.Z - a.Z) * dz) / L2;
            // Clamping to [0,1] measures to the nearest endpoint when the projection falls outside
            // the segment. With a=(0,0,0) and b=(2,0,0), p=(1,1,0) gives t=0.5 and distance 1,
            // while p=(3,1,0) gives t=1.5, clamped to 1, and distance √2.
            if (t < 0) t = 0; if (t > 1) t = 1;
            double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y, ez = a.Z + t * dz - p.Z;
            return Math.Sqrt(ex * ex + ey * ey + ez * ez);
        }

        // ---- 兩者是否分屬不同側群 ----
        private static bool OtherSide(string s1, string s2)
        {
            // An empty side on either part means it is not separated, so "A" against "" counts as
            // the same side and only "A" against "B" returns true.
            return !string.IsNullOrEmpty(s1) && !string.IsNullOrEmpty(s2) && s1 != s2;
        }

        private static Tuple<long, long> Pair(long a, long b)
        {
            // Ordering the two ids lets (a,b) and (b,a) collapse into one entry in a HashSet,
            // since Tuple compares by value.
            return a < b ? Tuple.Create(a, b) : Tuple.Create(b, a);
        }

        // ---- 間隙銜接候選 ----
        public static List<GapLink> GapLinks(List<CPoint> points, Dictionary<long, CSeg> segs, double tol,
                                             Dictionary<long, long> group, out List<int> loose)
        {
            // Owners missing from group, or all owners when group is null, form a group of their
            // own.
            Func<long, long> gOf = o => { long cp; return group != null && group.TryGetValue(o, out cp) ? cp : o; };
            // The cell width equals tol, so any point within tol of another lies in its own cell
            // or one of the 26 neighbors. For example, with tol=50, x=120 falls in cell 2 and
            // x=-10 in cell -1.
            Func<P3, Tuple<long, long, long>> cell = p => Tuple.Create((long)Math.Floor(p.X / tol), (long)Math.Floor(p.Y / tol), (long)Math.Floor(p.Z / tol));

            var grid = new Dictionary<Tuple<long, long, long>, List<int>>();
            for (int i = 0; i < points.Count; i++)
            {
                var k = cell(points[i].P);
                List<int> bucket;
                if (!grid.TryGetValue(k, out bucket)) { bucket = new List<int>(); grid[k] = bucket; }
                bucket.Add(i);
            }

            var links = new List<GapLink>();
            var made = new HashSet<Tuple<long, long>>();
            loose = new List<int>();

            for (int i = 0; i < points.Count; i++)
            {
                var pi = points[i];
                // Only open points look for a link; closed points serve only as targets.
                if (!pi.Open) continue;
                long gi = gOf(pi.Owner);
                var k0 = cell(pi.P);
                int bestRank = 9; double bestLen = 0; long bestOwner = 0; bool got = false;

                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            List<int> bucket;
                            if (!grid.TryGetValue(Tuple.Create(k0.Item1 + dx, k0.Item2 + dy, k0.Item3 + dz), out bucket)) continue;
                            foreach (int j in bucket)
                            {
                                var pj = points[j];
                                if (pj.Owner == pi.Owner) continue;
                                if (pi.Fcu && pj.Fcu) continue;
                                // Points whose owners share a group are never linked to each
                                // other, so a group cannot close a loop onto itself.
                                if (gOf(pj.Owner) == gi) continue;                      // 自身封閉管（同會屬集合）
                                // The side check is skipped when either point is an FCU, so
                                // terminals can attach across side groups.
                                if (!pi.Fcu && !pj.Fcu && OtherSide(pi.Side, pj.Side)) continue;
                                double d = pi.P.Dist(pj.P);
                                if (d > tol) continue;
                                // Rank outranks distance: an open target 40 away beats a closed
                                // one 10 away, and distance only decides between targets of the
                                // same rank.
                                int rank = pj.Open ? 0 : 1;                             // 優先接到有開著的口
                                if (!got || rank < bestRank || (rank == bestRank && d < bestLen))
                                {
                                    got = true; bestRank = rank; bestLen = d; bestOwner = pj.Owner;
                                }
                            }
                        }

                if (got)
                {
                    // Links are deduplicated per group pair, so a second open point joining the
                    // same two groups adds nothing. The stored link still names the actual owners
                    // and not the groups.
                    if (made.Add(Pair(gi, gOf(bestOwner))))
                        links.Add(new GapLink { A = pi.Owner, B = bestOwner, How = "conn", D = bestLen });
                    continue;
                }

                // The pipe-body search runs only when no connector lies within tol.
                bool gotB = false; long bestBid = 0; double bestBd = 0;
                foreach (var kv in segs)
                {
                    long bid = kv.Key; var s = kv.Value;
                    if (bid == pi.Owner) continue;
                    if (gOf(bid) == gi) continue;
                    if (!pi.Fcu && OtherSide(pi.Side, s.Side)) continue;
                    var A = s.A; var B = s.B;
                    // A segment's bounding box, widened by tol, is a cheap prefilter: if the point
                    // lies outside that box on any axis, the segment cannot be within tol, and the
                    // exact SegDist is skipped.
                    if (Math.Min(A.X, B.X) - tol > pi.P.X || Math.Max(A.X, B.X) + tol < pi.P.X ||
                        Math.Min(A.Y, B.Y) - tol > pi.P.Y || Math.Max(A.Y, B.Y) + tol < pi.P.Y ||
                        Math.Min(A.Z, B.Z) - tol > pi.P.Z || Math.Max(A.Z, B.Z) + tol < pi.P.Z) continue;
                    double d = SegDist(pi.P, A, B);
                    if (d <= tol && (!gotB || d < bestBd)) { gotB = true; bestBid = bid; bestBd = d; }
                }

                if (gotB)
                {
                    if (made.Add(Pair(gi, gOf(bestBid))))
                        links.Add(new GapLink { A = pi.Owner, B = bestBid, How = "body", D = bestBd });
                    continue;
                }

                // Indices of open points that found neither a connector nor a body within tol.
                loose.Add(i);
            }
            return links;
        }

        // ---- 找離某點最近的管（接頭或管身）----
        public static NearHit Nearest(P3 p, string side, List<CPoint> points, Dictionary<long, CSeg> segs, Func<long, bool> ok)
        {
            // There is no distance limit here. The result is the closest connector or pipe body
            // that passes ok and the side test, or null when nothing passes. FCU connectors are
            // skipped.
            NearHit best = null;
            foreach (var c in points)
            {
                if (c.Fcu || !ok(c.Owner)) continue;
                if (OtherSide(side, c.Side)) continue;                 // 兩套分開的圖面（同區重複安裝）別互相吸附
                double d = p.Dist(c.P);
                if (best == null || d < best.D) best = new NearHit { Owner = c.Owner, D = d, How = "conn" };
            }
            foreach (var kv in segs)
            {
                if (!ok(kv.Key) || OtherSide(side, kv.Value.Side)) continue;
                double d = SegDist(p, kv.Value.A, kv.Value.B);
                // The comparison is strict, so on a tie the earlier connector is kept and a body
                // must be strictly closer to replace it.
                if (best == null || d < best.D) best = new NearHit { Owner = kv.Key, D = d, How = "body" };
            }
            return best;
        }

        // ---- 量到離起點最遠的候選端 ----
        public static long? FarEnd(Dictionary<long, HashSet<long>> adj, IEnumerable<long> starts, IEnumerable<long> candidates)
        {
            // A breadth-first search from every start at once gives each reachable node its hop
            // count from the nearest start.
            var dist = new Dictionary<long, int>();
            var q = new Queue<long>();
            foreach (var s in starts)
            {
                if (dist.ContainsKey(s)) continue;
                dist[s] = 0; q.Enqueue(s);
            }
            while (q.Count > 0)
            {
                long u = q.Dequeue(); HashSet<long> ns;
                if (!adj.TryGetValue(u, out ns)) continue;
                foreach (long v in ns)
                {
                    if (dist.ContainsKey(v)) continue;
                    dist[v] = dist[u] + 1; q.Enqueue(v);
                }
            }
            long? best = null; int bd = -1;
            foreach (var c in candidates)
            {
                int d;
                // Unreachable candidates are skipped, and ties keep the first candidate
                // enumerated. The result is null when no candidate is reachable.
                if (dist.TryGetValue(c, out d) && d > bd) { bd = d; best = c; }
            }
            return best;
        }

        // ---- 依側群標記擴散，切斷不同側群之間的連線 ----
        public static Dictionary<long, string> SplitSides(Dictionary<long, HashSet<long>> adj,
                                                          Dictionary<long, string> side,
                                                          out List<Tuple<long, long>> cut)
        {
            // Only adjacency keys that carry a non-empty side become seeds.
            var lab = new Dictionary<long, string>();
            foreach (long u in adj.Keys)
            {
                string sd;
                if (side.TryGetValue(u, out sd) && !string.IsNullOrEmpty(sd)) lab[u] = sd;
            }
            // Seeds and neighbors are visited in ascending id order, so a node between two sides
            // takes the label of whichever side reaches it first, and the result is repeatable.
            // With 1 labeled A and 9 labeled B on the chain 1–5–9, node 5 gets A and the edge 5–9
            // is cut.
            var q = new Queue<long>(lab.Keys.OrderBy(x => x));
            while (q.Count > 0)
            {
                long u = q.Dequeue(); HashSet<long> ns;
                if (!adj.TryGetValue(u, out ns)) continue;
                foreach (long v in ns.OrderBy(x => x))
                {
                    if (lab.ContainsKey(v)) continue;
                    lab[v] = lab[u]; q.Enqueue(v);
                }
            }
            cut = new List<Tuple<long, long>>();
            // The ToList snapshots allow edges to be removed while looping. Removing both
            // directions means each undirected edge is reported once in cut.
            foreach (long u in adj.Keys.ToList())
                foreach (long v in adj[u].ToList())
                {
                    string a, b;
                    lab.TryGetValue(u, out a); lab.TryGetValue(v, out b);
                    // Nodes no seed reached compare as "" == "", so edges inside unlabeled parts
                    // are kept.
                    if ((a ?? "") == (b ?? "")) continue;
                    adj[u].Remove(v);
                    if (adj.ContainsKey(v)) adj[v].Remove(u);
                    cut.Add(Tuple.Create(u, v));
                }
            return lab;
        }

        // ---- 連通分量 ----
        public static List<List<long>> Components(IEnumerable<long> nodes, Dictionary<long, HashSet<long>> adj)
        {
            var seen = new HashSet<long>();
            var comps = new List<List<long>>();
            foreach (long start in nodes)
            {
                // Each node lands in exactly one component. Nodes reached through adj but absent
                // from nodes are still included, and a node with no adjacency becomes a component
                // of its own.
                if (!seen.Add(start)) continue;
                var comp = new List<long>();
                var q = new Queue<long>();
                q.Enqueue(start);
                while (q.Count > 0)
                {
                    long u = q.Dequeue(); comp.Add(u);
                    HashSet<long> ns;
                    if (adj.TryGetValue(u, out ns))
                        foreach (long v in ns)
                            if (seen.Add(v)) q.Enqueue(v);
                }
                comps.Add(comp);
            }
            return comps;
        }

        // ---- 流量系統求解 ----
        public static SolveResult Solve(Dictionary<long, HashSet<long>> adj,
                                        Dictionary<long, double> loads,
                                        List<long> roots)
        {
            var r = new SolveResult();
            var isRoot = new HashSet<long>(roots);
            // All roots are marked seen before the search, so no root can become another root's
            // child.
            var seen = new HashSet<long>(roots);
            var q = new Queue<long>();
            foreach (long s in roots) q.Enqueue(s);
            var loops = new HashSet<Tuple<long, long>>();

            while (q.Count > 0)
            {
                long u = q.Dequeue(); r.Order.Add(u);
                HashSet<long> ns;
                if (!adj.TryGetValue(u, out ns)) continue;
                foreach (long v in ns.OrderBy(x => x))
                {
                    if (seen.Contains(v))
                    {
                        long pu;
                        // With symmetric adjacency each tree edge is seen again from the child, so
                        // edges to a node's own parent or child are not loops. Root-to-root edges
                        // are ignored as well, and every other revisit is recorded once as a
                        // normalized pair and left out of the tree.
                        bool skip = r.Parent.TryGetValue(u, out pu) && pu == v;
                        long pv;
                        bool skip2 = r.Parent.TryGetValue(v, out pv) && pv == u;
                        bool viaRoot = isRoot.Contains(u) && isRoot.Contains(v);
                        if (!skip && !skip2 && !viaRoot) loops.Add(Pair(u, v));
                        continue;
                    }
                    seen.Add(v); r.Parent[v] = u; q.Enqueue(v);
                }
            }

            foreach (long u in r.Order)
            {
                double load;
                // Nodes without a load contribute 0. Nodes not reachable from any root appear in
                // none of the outputs.
                r.Sub[u] = loads.TryGetValue(u, out load) ? load : 0;
                r.Children[u] = new List<long>();
            }
            // Walking the breadth-first order backwards handles every child before its parent.
            // With R–a(0.2)–b(0.3) and a–c(0.18), this gives b=0.3, c=0.18, a=0.68 and R=0.68.
            for (int i = r.Order.Count - 1; i >= 0; i--)
            {
                long u = r.Order[i];
                long pu;
                if (r.Parent.TryGetValue(u, out pu)) r.Sub[pu] += r.Sub[u];
            }
            foreach (long v in r.Order)
            {
                long p;
                // Children lists follow breadth-first order, so they end up sorted by discovery.
                if (r.Parent.TryGetValue(v, out p)) r.Children[p].Add(v);
            }
            r.Loops = loops.OrderBy(t => t.Item1).ThenBy(t => t.Item2).ToList();
            return r;
        }

        // ---- 立管鏈：從起點沿子樹往下，收集連續的縱向管 ----
        public static HashSet<long> RiserChain(List<long> roots, Dictionary<long, List<long>> children,
                                               Func<long, bool> isPipe, Func<long, bool> isVert)
        {
            var chain = new HashSet<long>();
            var isRoot = new HashSet<long>(roots);
            // This is a depth-first walk. A pipe joins the chain only if it is vertical, and only
            // then are its children explored, so the first horizontal pipe ends that branch.
            var stack = new Stack<long>(roots);
            while (stack.Count > 0)
            {
                long id = stack.Pop();
                List<long> kids;
                children.TryGetValue(id, out kids);
                kids = kids ?? new List<long>();
                if (isPipe(id))
                {
                    // 沿縱向走到第一條橫向管就停
                    if (isVert(id) && chain.Add(id))
                        foreach (long c in kids) stack.Push(c);
                }
                else if (isRoot.Contains(id) || kids.Count == 1)
                {
                    // 起點是配件（閥/水表）或接頭中繼：往下找第一條立管
                    foreach (long c in kids) stack.Push(c);
                }
            }
            return chain;
        }
    }

    // ---- 純資料類別（無 Revit 物件）----
    public class CPoint
    {
        public long Owner;        // 擁有這個接頭的元件
        public bool Fcu;          // FCU 接頭 → 流量終點
        public P3 P;
        public bool Open;         // 接頭未連接
        public string Side = "";  // 圖面標記的側群（留空 = 不分側）
    }

    public class CSeg
    {
        public P3 A, B;           // 管線端點
        public string Side = "";
    }

    public class GapLink
    {
        /// <summary>
        /// A is the owner of the open point that sought the link, B is the connector or pipe-body
        /// owner it reached, and D is the gap length.
        /// </summary>
        public long A, B;
        public string How;     // conn / body
        public double D;
    }

    public class NearHit
    {
        public long Owner;
        public double D;
        public string How;     // conn / body
    }

    public class SolveResult
    {
        public Dictionary<long, double> Sub = new Dictionary<long, double>();   // 子樹流量（L/s）
        public Dictionary<long, long> Parent = new Dictionary<long, long>();
        public Dictionary<long, List<long>> Children = new Dictionary<long, List<long>>();
        public List<long> Order = new List<long>();                           // BFS 順序（根在前）
        /// <summary>
        /// Pairs hold the smaller id first and are sorted by the first id, then the second.
        /// </summary>
        public List<Tuple<long, long>> Loops = new List<Tuple<long, long>>(); // 未歸上游的環（已斷開）
    }

    // ---- 隱藏管線工具設定 ----
    public class HidePipesSettings
    {
        /// <summary>
        /// Load seeds one default family; a families line in the file replaces the whole list
        /// rather than adding to it.
        /// </summary>
        public List<string> Families = new List<string>();
        public string Extra = "";
        /// <summary>
        /// Distances are in millimetres; a value that fails to parse falls back to these defaults.
        /// </summary>
        public double TolMm = 50;
        public double RiserMinMm = 100;
        public bool Refresh = true;
        public bool HideShared;

        private static string FilePath
        {
            get
            {
                // Reading the path creates the folder if it is missing, so both Load and Save can
                // use it directly.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "hidepipes_settings.txt");
            }
        }

        private static double Num(string v, double d)
        {
            double x;
            // NumberStyles.Any with the invariant culture accepts thousands separators, so "1,000"
            // reads as 1000. Text that fails to parse, such as "abc", keeps the current value d.
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        public static HidePipesSettings Load()
        {
            var s = new HidePipesSettings();
            s.Families.Add("TB_Hanger_Round_Clevis");
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped. Splitting at the first
                    // '=' lets values contain '='.
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    // Unknown keys are ignored, and a repeated key takes its last value.
                    switch (k)
                    {
                        case "families": s.Families = v.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); break;
                        case "extra": s.Extra = v; break;
                        case "tol": s.TolMm = Num(v, s.TolMm); break;
                        case "riser": s.RiserMinMm = Num(v, s.RiserMinMm); break;
                        // Only the exact text "1" means true; anything else, including "true",
                        // means false.
                        case "shared": s.HideShared = v == "1"; break;
                        case "refresh": s.Refresh = v == "1"; break;
                    }
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                // The keys and separators mirror what Load parses, so a saved file reads back to
                // the same values.
                File.WriteAllLines(FilePath, new[] {
                    "families=" + string.Join("|", Families),
                    "extra=" + Extra,
                    "tol=" + TolMm.ToString(CultureInfo.InvariantCulture),
                    "riser=" + RiserMinMm.ToString(CultureInfo.InvariantCulture),
                    "shared=" + (HideShared ? "1" : "0"),
                    "refresh=" + (Refresh ? "1" : "0")
                });
            }
            catch { }
        }

        /// <summary>
        /// Splits on commas and semicolons, trims and lowercases each word, and drops empty ones,
        /// so " Duct; ,Sleeve" becomes ["duct", "sleeve"].
        /// </summary>
        public List<string> ExtraWords() { return (Extra ?? "").Split(new[] { ',', ';' }).Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToList(); }
    }
}
