/*
 * Places label heads with two-segment leaders for a list of tag jobs, keeping clear of fixed text,
 * earlier heads and leaders, point markers and, where asked, model obstacles. Run calls RunPasses,
 * which tries spots close to each anchor, then stacks clustered tags in columns beside their
 * cluster, then pushes any remaining tag through wider searches, a grid scan and finally an
 * unchecked spot. Each accepted candidate goes through Keep, which fills in the job and adds its
 * head to Placed, its leader strips to soft and its segments to LeadSegs, so every later tag sees
 * it. Text given to AddFixedText before Run is avoided like a placed head. Realign can then
 * reorder the rows of the column stacks, and the counting checks read the finished state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreRel
{
    /// <summary>
    /// Run never clears its lists, so a second Run treats the first run's tags as obstacles.
    /// </summary>
    internal class AutoTagEngine
    {
        // Offsets along a run, as fractions of its length from the midpoint.
        private static readonly double[] FRACS_MID = { 0.0, 0.22, -0.22, 0.40, -0.40 };
        /// <summary>
        /// Used for jobs marked Ends, so the aim points start near the two ends of the run and then
        /// move inward; Candidates clamps each fraction to the run's inset range.
        /// </summary>
        private static readonly double[] FRACS_END = { 0.44, -0.44, 0.36, -0.36, 0.26, -0.26 };
        /// <summary>
        /// Number of outward rings PlaceColumn tries around a cluster; it also sizes the obstacle
        /// prefilter box there.
        /// </summary>
        private const int Rings = 10;
        /// <summary>
        /// Column placement handles kinds in this order when grouping by kind; kinds not listed
        /// follow in alphabetical order.
        /// </summary>
        private static readonly string[] KindOrder =
            { "H-drain", "H-pipe", "V-pipe", "equipment", "accessory" };

        private readonly AutoTagOptions o;
        /// <summary>
        /// All lengths are option millimetres scaled to drawing units by Pm.
        /// </summary>
        private readonly double D0, COLGAP, ROWGAP, LINK, MAXLEAD, END_INSET, MINLAND;
        /// <summary>
        /// Half of the gap width. It is the half-width of every leader strip, the half-size of
        /// point markers and the inset used by Shrink.
        /// </summary>
        public readonly double Gap;
        /// <summary>
        /// Eight directions at 45-degree steps for point anchors, and sixteen unit vectors at
        /// 22.5-degree steps for column positions.
        /// </summary>
        private readonly double[] rays = new double[8];
        private readonly V2[] dirs = new V2[16];
        /// <summary>
        /// Lead distances as growing multiples of D0, used by the local layout and by the forced
        /// fallback spot.
        /// </summary>
        private readonly double[] DIST;
        private readonly List<Obs> model;
        /// <summary>
        /// Midpoint of the anchors' x range, set by RunPasses before any column is built.
        /// </summary>
        private double midX;

        /// <summary>
        /// Hard obstacles: fixed text and every kept head. A head may never overlap one of these.
        /// </summary>
        public readonly List<Obs> Placed = new List<Obs>();
        /// <summary>
        /// Leader strips of kept tags; strict checks keep heads off them.
        /// </summary>
        private readonly List<Obs> soft = new List<Obs>();
        public readonly List<Seg> LeadSegs = new List<Seg>();
        private readonly List<Stack> stacks = new List<Stack>();
        private List<Obs> points = new List<Obs>();
        /// <summary>
        /// Jobs that got the last-resort spot without any clash check.
        /// </summary>
        public readonly List<TagJob> Tight = new List<TagJob>();
        /// <summary>
        /// Counters: tags placed locally, tags in columns, columns built, tags reaching the final
        /// pass, tags placed there by the non-strict search, and stacks that Realign changed.
        /// </summary>
        public int Aside, InColumn, Columns, Forced, Touching, Realigned;

        /// <summary>
        /// A kept column: its jobs in row order plus the edge, top and side it was built with, so
        /// Realign can rebuild it with BuildColumn.
        /// </summary>
        private class Stack { public List<TagJob> Jobs; public double Edge, Top; public int Sgn; }

        public AutoTagEngine(AutoTagOptions opt, List<Obs> modelObstacles)
        {
            o = opt;
            model = modelObstacles ?? new List<Obs>();
            D0 = Pm(o.LeadMm); Gap = Pm(o.GapMm) * 0.5; COLGAP = Pm(o.ColGapMm); ROWGAP = Pm(o.RowGapMm);
            LINK = Pm(o.ClusterMm); MAXLEAD = Pm(o.MaxLeadMm);
            END_INSET = Pm(6); MINLAND = Pm(o.MinLandingMm);
            // Example: with D0 = 5 the distances are 5, 8.5, 12.5, 17.5, 25 and 35.
            DIST = new[] { D0, D0 * 1.7, D0 * 2.5, D0 * 3.5, D0 * 5, D0 * 7 };
            for (int a = 0; a < 8; a++) rays[a] = a * Math.PI / 4;
            for (int k = 0; k < 16; k++) dirs[k] = new V2(Math.Cos(k * Math.PI / 8), Math.Sin(k * Math.PI / 8));
        }

        private double Pm(double v) { return v * o.PaperMm; }

        public void AddFixedText(V2[] poly) { Placed.Add(new Obs(poly)); }

        /// <summary>
        /// Bounding boxes are compared first, so the polygon test Geo.Sat only runs for obstacles
        /// whose box overlaps; the first hit ends the search.
        /// </summary>
        private static bool Clashes(V2[] poly, List<Obs> pool)
        {
            Box b = Geo.Aabb(poly);
            foreach (Obs s in pool)
                if (b.Hits(s.B) && Geo.Sat(poly, s.P)) return true;
            return false;
        }
        private static bool Clashes(V2[][] polys, List<Obs> pool)
        {
            foreach (V2[] q in polys) if (Clashes(q, pool)) return true;
            return false;
        }
        /// <summary>
        /// Keeps the obstacles whose cached box overlaps the given box. Callers do this once per
        /// tag or column so the many candidate tests scan short lists.
        /// </summary>
        private static List<Obs> Near(List<Obs> pool, Box box)
        {
            List<Obs> o = new List<Obs>();
            foreach (Obs s in pool) if (s.B.Hits(box)) o.Add(s);
            return o;
        }

        // --- candidates for one tag -------------------------------------
        private List<KeyValuePair<V2, V2>> Candidates(TagJob j, double[] dists)
        {
            // Each candidate = (head position, the point the leader aims at).
            List<KeyValuePair<V2, V2>> list = new List<KeyValuePair<V2, V2>>();
            // A run with length yields candidates along it and offset to either side of it; a
            // zero-length job is treated as a point with radius R.
            double len = j.Length;
            if (len > 1e-6)
            {
                double ux = (j.B.X - j.A.X) / len, uy = (j.B.Y - j.A.Y) / len;
                // (px, py) is the unit normal to the run, pointing left of the direction from A to
                // B.
                double px = -uy, py = ux;
                double[] fr = j.Ends ? FRACS_END : FRACS_MID;
                // hi bounds the fractions so aim points stay an inset away from the ends. Example
                // with END_INSET 6: a run of length 100 gives hi = 0.5 - 0.06 = 0.44; a run of
                // length 8 gives hi = 0.5 - 2/8 = 0.25, so 0.44 and 0.40 both clamp to the quarter
                // points.
                double hi = Math.Max(0, 0.5 - Math.Min(END_INSET, len * 0.25) / len);
                foreach (double d in dists)
                    foreach (double fi in fr)
                    {
                        double f = Math.Max(-hi, Math.Min(hi, fi));
                        double px0 = (j.A.X + j.B.X) * 0.5 + ux * f * len;
                        double py0 = (j.A.Y + j.B.Y) * 0.5 + uy * f * len;
                        // The order is distance, then fraction, then side +1 before -1. TryLocal
                        // stops at the first candidate without crossings, so earlier entries win
                        // ties.
                        foreach (double side in new[] { 1, -1 })
                        {
                            double hx = px0 + px * side * d, hy = py0 + py * side * d;
                            // The head moves further out in x on the side it lies, by half its
                            // width plus MINLAND, so the horizontal part of the leader can reach
                            // the landing length LCand demands. For a horizontal run the normal
                            // has no x part, so both sides move left.
                            double lsgn = px * side > 0 ? 1 : -1;
                            double sx = hx + lsgn * (j.W * 0.5 + MINLAND);
                            list.Add(new KeyValuePair<V2, V2>(new V2(sx, hy), new V2(px0, py0)));
                        }
                    }
            }
            else
            {
                // Example: R = 2, D0 = 5 and Ring = 1 give r0 = 2 + 5 * 2.3 = 13.5. The first
                // distance D0 then uses r0 itself, and 8.5 gives 17.
                double r0 = j.R + D0 * (1 + 1.3 * j.Ring);
                foreach (double d in dists)
                {
                    double r = r0 + d - D0;
                    foreach (double rad in rays)
                    {
                        double hx = j.A.X + Math.Cos(rad) * r, hy = j.A.Y + Math.Sin(rad) * r;
                        double lsgn = Math.Cos(rad) >= 0 ? 1 : -1;
                        double sx = hx + lsgn * (j.W * 0.5 + MINLAND);
                        list.Add(new KeyValuePair<V2, V2>(new V2(sx, hy), j.A));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the L leader: a horizontal segment from the head's near side at its vertical
        /// middle to above or below the foot, then a vertical segment down or up to the foot. Box
        /// offsets are read as left, bottom, right, top relative to the head.
        /// </summary>
        private Cand LCand(TagJob j, V2 head, V2 foot)
        {
            bool right = foot.X >= head.X;
            double[] b = j.Box(right);
            double tyMid = head.Y + (b[1] + b[3]) * 0.5;
            double hook = head.X + (right ? b[2] : b[0]);
            // Returns null when the horizontal part would be shorter than MINLAND on the side
            // facing the foot.
            if ((foot.X - hook) * (right ? 1 : -1) < MINLAND) return null;
            V2 elbow = new V2(hook, tyMid);
            V2 e1 = new V2(foot.X, tyMid);
            Cand c = new Cand();
            c.J = j; c.Head = head; c.Rect = Geo.RectAt(head, b);
            c.Elbow = e1; c.End = foot;
            // Leaders are kept twice: as strips widened by Gap for clash tests, and as bare
            // segments for crossing counts.
            c.Leads = new[] { Geo.SegRect(elbow, e1, Gap), Geo.SegRect(e1, foot, Gap) };
            c.Segs = new[] { new Seg(elbow, e1), new Seg(e1, foot) };
            return c;
        }

        /// <summary>
        /// A box test only: a segment is kept when pt lies within r of its bounding box, which is
        /// looser than a true distance.
        /// </summary>
        private List<Seg> NearSegs(V2 pt, double r)
        {
            List<Seg> outp = new List<Seg>();
            foreach (Seg s in LeadSegs)
            {
                if (Math.Min(s.A.X, s.B.X) - r <= pt.X && pt.X <= Math.Max(s.A.X, s.B.X) + r
                    && Math.Min(s.A.Y, s.B.Y) - r <= pt.Y && pt.Y <= Math.Max(s.A.Y, s.B.Y) + r) outp.Add(s);
            }
            return outp;
        }

        /// <summary>
        /// Tries the distances in the order given and returns at the first distance that has any
        /// accepted candidate, so a nearer spot wins over one with fewer crossings. Heads on placed
        /// text always fail. Strict mode also rejects heads on kept leaders or point markers and
        /// leaders through placed heads, and avoidModel adds model obstacles. Returns null when no
        /// distance works.
        /// </summary>
        private Cand TryLocal(TagJob j, double[] dists, bool strict, bool avoidModel)
        {
            // The region spans the farthest candidate plus the tag size and a 20 mm margin, so
            // every obstacle a candidate could touch is in the prefiltered lists.
            double region = dists.Max() + j.W + j.H + Pm(20);
            Box nb = new Box(Math.Min(j.Anchor.X, Math.Min(j.A.X, j.B.X)) - region,
                Math.Min(j.Anchor.Y, Math.Min(j.A.Y, j.B.Y)) - region,
                Math.Max(j.Anchor.X, Math.Max(j.A.X, j.B.X)) + region,
                Math.Max(j.Anchor.Y, Math.Max(j.A.Y, j.B.Y)) + region);
            List<Obs> pl = Near(Placed, nb), sf = Near(soft, nb), ml = Near(model, nb), pt = Near(points, nb);
            foreach (double d in dists)
            {
                List<Cand> cands = new List<Cand>();
                foreach (KeyValuePair<V2, V2> hv in Candidates(j, new[] { d }))
                {
                    Cand c = LCand(j, hv.Key, hv.Value);
                    if (c == null) continue;
                    if (Clashes(c.Rect, pl)) continue;
                    if (strict && (Clashes(c.Rect, sf) || Clashes(c.Rect, pt))) continue;
                    if (strict && avoidModel && Clashes(c.Rect, ml)) continue;
                    if (strict && Clashes(c.Leads, pl)) continue;
                    cands.Add(c);
                }
                if (cands.Count == 0) continue;
                // Crossings are counted only against leaders whose box lies within twice the
                // distance of the anchor.
                List<Seg> near = NearSegs(j.Anchor, d * 2);
                Cand best = null; int bc = 0;
                foreach (Cand c in cands)
                {
                    int cr = 0;
                    foreach (Seg s in c.Segs)
                        foreach (Seg o in near)
                            if (Geo.Cross(s.A, s.B, o.A, o.B)) cr++;
                    // Keeps the candidate with the fewest crossings; ties go to the earlier one,
                    // and a candidate with none ends the scan.
                    if (best == null || cr < bc) { best = c; bc = cr; }
                    if (cr == 0) break;
                }
                return best;
            }
            return null;
        }

        // --- column layout ----------------------------------------------
        private static List<List<TagJob>> ClusterOf(List<TagJob> items, double link)
        {
            Dictionary<long, List<TagJob>> cells = new Dictionary<long, List<TagJob>>();
            List<long> keys = new List<long>();
            // Puts ix in the high 32 bits and iy in the low 32 bits, so each cell pair gets its
            // own key.
            Func<int, int, long> key = (a, b) => ((long)a << 32) ^ (uint)b;
            Dictionary<long, int[]> coord = new Dictionary<long, int[]>();
            foreach (TagJob j in items)
            {
                int ix = (int)Math.Floor(j.Anchor.X / link), iy = (int)Math.Floor(j.Anchor.Y / link);
                long k = key(ix, iy);
                List<TagJob> bucket;
                if (!cells.TryGetValue(k, out bucket)) { bucket = new List<TagJob>(); cells[k] = bucket; keys.Add(k); coord[k] = new[] { ix, iy }; }
                bucket.Add(j);
            }
            HashSet<long> seen = new HashSet<long>();
            List<List<TagJob>> result = new List<List<TagJob>>();
            // Clusters come out in the order their first cell was met, which follows the input
            // order.
            foreach (long start in keys)
            {
                if (seen.Contains(start)) continue;
                seen.Add(start);
                List<long> stack = new List<long> { start };
                List<TagJob> outp = new List<TagJob>();
                while (stack.Count > 0)
                {
                    long k = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1);
                    outp.AddRange(cells[k]);
                    int[] cp = coord[k];
                    for (int da = -1; da <= 1; da++)
                        for (int db = -1; db <= 1; db++)
                        {
                            long nk = key(cp[0] + da, cp[1] + db);
                            if (cells.ContainsKey(nk) && !seen.Contains(nk)) { seen.Add(nk); stack.Add(nk); }
                        }
                }
                result.Add(outp);
            }
            return result;
        }

        private static List<TagJob> SortedAlongLongSide(List<TagJob> cl)
        {
            double w = cl.Max(j => j.Anchor.X) - cl.Min(j => j.Anchor.X);
            double h = cl.Max(j => j.Anchor.Y) - cl.Min(j => j.Anchor.Y);
            // Sorts along whichever axis the anchors spread more; equal spreads sort by X.
            return (w >= h) ? cl.OrderBy(j => j.Anchor.X).ToList() : cl.OrderBy(j => j.Anchor.Y).ToList();
        }

        /// <summary>
        /// Halves a cluster along its long side until every part has at most RowsPerCol tags.
        /// Example with RowsPerCol 4 and nine tags: 4 and 5, then the 5 splits into 2 and 3.
        /// </summary>
        private List<List<TagJob>> SplitCluster(List<TagJob> cl)
        {
            if (cl.Count <= o.RowsPerCol) return new List<List<TagJob>> { cl };
            List<TagJob> sorted = SortedAlongLongSide(cl);
            int half = sorted.Count / 2;
            List<List<TagJob>> outp = SplitCluster(sorted.GetRange(0, half));
            outp.AddRange(SplitCluster(sorted.GetRange(half, sorted.Count - half)));
            return outp;
        }

        /// <summary>
        /// Picks where on the run a column leader lands. A zero-length job gives its anchor; an
        /// Ends job gives a point 12% in from the end whose x is nearer the edge.
        /// </summary>
        private static V2 AimPoint(TagJob j, double edge, double hy)
        {
            double dx = j.B.X - j.A.X, dy = j.B.Y - j.A.Y;
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return j.Anchor;
            if (j.Ends)
            {
                if (Math.Abs(j.A.X - edge) <= Math.Abs(j.B.X - edge))
                    return new V2(j.A.X + dx * 0.12, j.A.Y + dy * 0.12);
                return new V2(j.B.X - dx * 0.12, j.B.Y - dy * 0.12);
            }
            double t;
            // Otherwise the edge x (for flatter runs) or the row y (for steeper runs) is clamped
            // into the run's range, and t is then kept within 0.12 to 0.88. Example: A = (0,0), B
            // = (100,10), edge 30 gives t = 0.3 and (30, 3); edge -20 clamps to t = 0.12 and gives
            // (12, 1.2).
            if (Math.Abs(dx) >= Math.Abs(dy))
                t = (Math.Min(Math.Max(edge, Math.Min(j.A.X, j.B.X)), Math.Max(j.A.X, j.B.X)) - j.A.X) / dx;
            else
                t = (Math.Min(Math.Max(hy, Math.Min(j.A.Y, j.B.Y)), Math.Max(j.A.Y, j.B.Y)) - j.A.Y) / dy;
            t = Math.Min(0.88, Math.Max(0.12, t));
            return new V2(j.A.X + dx * t, j.A.Y + dy * t);
        }

        /// <summary>
        /// Stacks the heads in the given order downward from top, with their side edge on the edge
        /// line. Each leader runs horizontally from the edge to above the aim point, then
        /// vertically to it. Returns null when any aim point is not far enough beyond the edge, so
        /// the whole column fails.
        /// </summary>
        private List<Cand> BuildColumn(List<TagJob> seq, double edge, int sgn, double top)
        {
            // sgn < 0 puts the heads left of the edge with leaders going right; any other sgn
            // mirrors that.
            double lsgn = sgn < 0 ? 1 : -1;
            List<Cand> outp = new List<Cand>();
            // Example: top 100, ROWGAP 2, heights 4 then 6: the first row is centred at 97 and y
            // falls to 93; the second is centred at 90 and y falls to 85.
            double y = top - ROWGAP * 0.5;
            for (int k = 0; k < seq.Count; k++)
            {
                TagJob jb = seq[k];
                double[] b = jb.Box(lsgn > 0);
                double hh = b[3] - b[1];
                double tyMid = y - hh * 0.5;
                y -= hh + ROWGAP;
                // On the left side the box's right offset meets the edge; otherwise its left
                // offset does.
                double hx = sgn < 0 ? edge - b[2] : edge - b[0];
                double tyb = tyMid - (b[1] + b[3]) * 0.5;
                V2 insp = AimPoint(jb, edge + lsgn * MINLAND, tyMid);
                if ((insp.X - edge) * lsgn < MINLAND * 0.5) return null;
                V2 elbow = new V2(insp.X, tyMid);
                V2 e1 = new V2(edge, tyMid);
                Cand c = new Cand();
                c.J = jb; c.Head = new V2(hx, tyb); c.Rect = Geo.RectAt(new V2(hx, tyb), b);
                c.Elbow = elbow; c.End = insp;
                c.StackEdge = edge; c.StackTop = top; c.StackSgn = sgn;
                c.Leads = new[] { Geo.SegRect(e1, elbow, Gap), Geo.SegRect(elbow, insp, Gap) };
                c.Segs = new[] { new Seg(e1, elbow), new Seg(elbow, insp) };
                outp.Add(c);
            }
            return outp;
        }

        /// <summary>
        /// Tries column positions on rings around the cluster's anchor box in sixteen directions,
        /// and six row orders at each position. Hard conflicts reject a trial, the rest are scored,
        /// and the lowest cost wins. Returns null when no trial passes.
        /// </summary>
        private List<Cand> PlaceColumn(List<TagJob> cl)
        {
            double minx = cl.Min(j => j.Anchor.X), maxx = cl.Max(j => j.Anchor.X);
            double miny = cl.Min(j => j.Anchor.Y), maxy = cl.Max(j => j.Anchor.Y);
            double cx = (minx + maxx) * 0.5, cy = (miny + maxy) * 0.5;
            double hw = (maxx - minx) * 0.5, hh0 = (maxy - miny) * 0.5;
            // cw is the widest tag, and ch is the summed heights plus one ROWGAP per row, which
            // covers the rows BuildColumn stacks.
            double cw = cl.Max(j => j.W), ch = cl.Sum(j => j.H) + cl.Count * ROWGAP;
            double stepx = cw + COLGAP, stepy = cl.Max(j => j.H) + ROWGAP;
            int prefer = (cx <= midX) ? -1 : 1;
            List<Cand> best = null; double bbest = 0;
            List<List<TagJob>> orders = new List<List<TagJob>> {
                cl.OrderBy(q => -q.Anchor.Y).ToList(),
                cl.OrderBy(q => q.Anchor.Y).ToList(),
                cl.OrderBy(q => q.Anchor.X).ToList(),
                cl.OrderBy(q => -q.Anchor.X).ToList(),
            };
            // Reach covers the farthest ring offset plus the column's size and a margin, so the
            // prefiltered lists hold everything a trial column can touch.
            double reach = COLGAP + cw + ch + Rings * Math.Max(stepx, stepy) + Pm(40);
            Box nb = new Box(minx - reach, miny - reach, maxx + reach, maxy + reach);
            // Only nearby obstacles can clash, so pre-filter them once.
            List<Obs> pl = Near(Placed, nb), sf = Near(soft, nb), pt = Near(points, nb), ml = Near(model, nb);
            // Earlier leader segments near the cluster, used for the crossing penalty.
            List<Seg> prev = new List<Seg>();
            foreach (Seg s in LeadSegs)
            {
                Box sb = new Box(Math.Min(s.A.X, s.B.X), Math.Min(s.A.Y, s.B.Y), Math.Max(s.A.X, s.B.X), Math.Max(s.A.Y, s.B.Y));
                if (sb.Hits(nb)) prev.Add(s);
            }
            int foundRing = -1;
            for (int ring = 0; ring < Rings; ring++)
            {
                // After the first ring that gives a valid column, only one more ring is tried.
                // Example: success at ring 2 means ring 3 is tried and ring 4 stops the loop.
                if (foundRing >= 0 && ring > foundRing + 1) break;
                foreach (V2 dir in dirs)
                {
                    // x and y use their own offsets: the cluster's half extent, the gap, half the
                    // column size, and one step per ring.
                    double tx = cx + dir.X * (hw + COLGAP + cw * 0.5 + ring * stepx);
                    double ty = cy + dir.Y * (hh0 + COLGAP + ch * 0.5 + ring * stepy);
                    int sgn = dir.X < 0 ? -1 : (dir.X > 0 ? 1 : prefer);
                    // The edge is the column side facing the cluster, where the leaders start.
                    double edge = tx + (sgn < 0 ? cw * 0.5 : -cw * 0.5);
                    double top = ty + ch * 0.5;
                    // Copies the four fixed orders and adds two that depend on this edge.
                    List<List<TagJob>> pools = new List<List<TagJob>>(orders);
                    pools.Add(cl.OrderBy(q => Math.Abs(q.Anchor.X - edge)).ToList());
                    pools.Add(cl.OrderBy(q => -Math.Abs(q.Anchor.X - edge)).ToList());
                    foreach (List<TagJob> q in pools)
                    {
                        List<Cand> cand = BuildColumn(q, edge, sgn, top);
                        if (cand == null) continue;
                        List<Obs> heads = cand.Select(c => new Obs(c.Rect)).ToList();
                        bool rejected = false;
                        // The column is rejected for a head on placed text or a point marker, or a
                        // leader through another head of the same column.
                        foreach (Cand c in cand) if (Clashes(c.Rect, pl) || Clashes(c.Rect, pt)) { rejected = true; break; }
                        if (!rejected)
                            for (int k = 0; k < cand.Count && !rejected; k++)
                            {
                                List<Obs> others = new List<Obs>();
                                for (int kk = 0; kk < heads.Count; kk++) if (kk != k) others.Add(heads[kk]);
                                if (Clashes(cand[k].Leads, others)) rejected = true;
                            }
                        if (rejected) continue;
                        if (cand.Any(c => Clashes(c.Leads, pl) || Clashes(c.Rect, sf))) continue;
                        // Cost: 2 per ring, 2 per crossing among the column's own segments, a
                        // penalty per crossing of an earlier leader, and a model penalty per head
                        // on a model obstacle.
                        double cost = 2 * ring;
                        List<Seg> allSegs = cand.SelectMany(c => c.Segs).ToList();
                        for (int i = 0; i < allSegs.Count; i++)
                            for (int kk = i + 1; kk < allSegs.Count; kk++)
                                if (Geo.Cross(allSegs[i].A, allSegs[i].B, allSegs[kk].A, allSegs[kk].B)) cost += 2;
                        double globalLen = 0;
                        foreach (Cand c in cand)
                        {
                            // Lead length here is the Manhattan distance from head to anchor, not
                            // the length of the drawn leader.
                            globalLen += Math.Abs(c.Head.X - c.J.Anchor.X) + Math.Abs(c.Head.Y - c.J.Anchor.Y);
                            // Each crossing of an earlier leader adds a penalty.
                            foreach (Seg os in c.Segs)
                                foreach (Seg ts in prev)
                                    if (Geo.Cross(os.A, os.B, ts.A, ts.B)) cost += o.CrossEarlierPenalty;
                        }
                        if (o.ModelPenalty > 0) foreach (Cand c in cand) if (Clashes(c.Rect, ml)) cost += o.ModelPenalty;
                        double avg = globalLen / cand.Count;
                        // Adds 2 per D0 of average lead. Example: D0 5, MAXLEAD 40, average 50 at
                        // ring 1 costs 2 + 20 + 20 * 10 / 40 = 27, before crossings.
                        cost += 8 * avg / (4 * D0);
                        // A column whose average lead exceeds three times MAXLEAD is dropped, as
                        // is one whose longest lead passes the optional factor.
                        if (avg > MAXLEAD * 3) continue;
                        if (o.LongestLeadFactor > 0 && cand.Max(c =>
                            Math.Abs(c.Head.X - c.J.Anchor.X) + Math.Abs(c.Head.Y - c.J.Anchor.Y))
                            > o.LongestLeadFactor * MAXLEAD) continue;
                        if (avg > MAXLEAD) cost += 20 * (avg - MAXLEAD) / MAXLEAD;
                        if (best == null || cost < bbest) { best = cand; bbest = cost; }
                        if (foundRing < 0) foundRing = ring;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Writes the candidate into its job and registers it as an obstacle. The head becomes
        /// hard, the strips soft, and the segments count for crossings. The same Obs objects are
        /// stored on the job so Unkeep can take them out again.
        /// </summary>
        private void Keep(Cand c)
        {
            TagJob j = c.J;
            j.Head = c.Head; j.Elbow = c.Elbow; j.End = c.End; j.Rect = c.Rect;
            j.Segs = c.Segs; j.Leads = c.Leads;
            j.Done = true;
            j.RectObs = new Obs(c.Rect);
            j.LeadObs = c.Leads.Select(l => new Obs(l)).ToArray();
            Placed.Add(j.RectObs);
            soft.AddRange(j.LeadObs);
            LeadSegs.AddRange(c.Segs);
        }

        /// <summary>
        /// Removes the job's obstacles and clears Done, but leaves its placement fields as they
        /// were.
        /// </summary>
        private void Unkeep(TagJob j)
        {
            Placed.Remove(j.RectObs);
            foreach (Obs s in j.LeadObs) soft.Remove(s);
            foreach (Seg s in j.Segs) LeadSegs.Remove(s);
            j.Done = false;
        }

        /// <summary>
        /// Returns how many tags went into columns. When no column fits, a group of more than two
        /// is halved along its long side, up to depth 5, and each half is tried again; other groups
        /// go to left unplaced. Example: eight failing tags become 4 and 4, then 2 and 2 in each
        /// half, then leftovers.
        /// </summary>
        private int PlaceGroup(List<TagJob> cl, int depth, ref int cols, List<TagJob> left)
        {
            List<Cand> res = PlaceColumn(cl);
            if (res != null)
            {
                foreach (Cand c in res) Keep(c);
                stacks.Add(new Stack { Jobs = res.Select(x => x.J).ToList(),
                    Edge = res[0].StackEdge, Top = res[0].StackTop, Sgn = res[0].StackSgn });
                cols++;
                return res.Count;
            }
            if (cl.Count > 2 && depth < 5)
            {
                List<TagJob> sorted = SortedAlongLongSide(cl);
                int half = sorted.Count / 2;
                return PlaceGroup(sorted.GetRange(0, half), depth + 1, ref cols, left)
                     + PlaceGroup(sorted.GetRange(half, sorted.Count - half), depth + 1, ref cols, left);
            }
            left.AddRange(cl);
            return 0;
        }

        // ----------------------------------------------------------------
        public void Run(List<TagJob> live)
        {
            RunPasses(live);
            // One optional realignment sweep.
            if (o.TagAlignPass) Realign();
        }

        private void RunPasses(List<TagJob> live)
        {
            // With no jobs nothing is placed, and Run still calls Realign over any stacks already
            // held.
            if (live.Count == 0) return;
            // Zero-length anchors get a square of side 2 * Gap as an obstacle, so no head covers a
            // point marker.
            points = live.Where(j => j.Length < 1e-6).Select(j =>
                new Obs(new[] { new V2(j.Anchor.X - Gap, j.Anchor.Y - Gap),
                    new V2(j.Anchor.X + Gap, j.Anchor.Y - Gap),
                    new V2(j.Anchor.X + Gap, j.Anchor.Y + Gap),
                    new V2(j.Anchor.X - Gap, j.Anchor.Y + Gap) })).ToList();
            midX = (live.Min(j => j.Anchor.X) + live.Max(j => j.Anchor.X)) * 0.5;
            double zone = Pm(45);
            // Count anchors that cluster together within this plot.
            foreach (TagJob j in live)
            {
                int cnt = 0;
                foreach (TagJob q in live)
                    if (!ReferenceEquals(q, j) && Math.Abs(q.Anchor.X - j.Anchor.X) < zone
                        && Math.Abs(q.Anchor.Y - j.Anchor.Y) < zone) cnt++;
                j.Crowd = cnt;
            }
            // The most crowded tags are placed first, then longer runs.
            List<TagJob> poolLeft = live.OrderBy(j => -j.Crowd).ThenBy(j => -j.Length).ToList();

            // Distances are capped by MAXLEAD, and D0 alone is kept if nothing fits. Example: D0 5
            // and MAXLEAD 12 give 5, 7.5 and 10.
            double[] fixedDist = new[] { 1.0, 1.5, 2.0, 2.8, 3.6, 4.6 }
                .Select(x => D0 * x).Where(d => d <= MAXLEAD).ToArray();
            if (fixedDist.Length == 0) fixedDist = new[] { D0 };
            // "auto" runs the local pass and then columns; "local" uses the uncapped DIST list and
            // skips columns; "columns" skips the local pass. Any other value sends every tag
            // straight to the final pass.
            if (o.Layout == "auto" || o.Layout == "local")
            {
                double[] dists = (o.Layout == "local") ? DIST : fixedDist;
                List<TagJob> outp = new List<TagJob>();
                foreach (TagJob j in poolLeft)
                {
                    // A spot clear of the model is preferred; failing that, heads may sit on model
                    // obstacles.
                    Cand c = TryLocal(j, dists, true, true) ?? TryLocal(j, dists, true, false);
                    if (c == null) outp.Add(j); else { Keep(c); Aside++; }
                }
                poolLeft = outp;
            }

            if (o.Layout == "auto" || o.Layout == "columns")
            {
                List<string> kinds = KindOrder.Where(k => poolLeft.Any(j => j.Kind == k)).ToList();
                foreach (string extra in poolLeft.Select(j => j.Kind).Distinct()
                    .Where(k => !kinds.Contains(k)).OrderBy(k => k)) kinds.Add(extra);
                // Without grouping, one pool "*" holds every remaining tag.
                if (!o.GroupByKind) kinds = new List<string> { "*" };
                List<TagJob> leftOver = new List<TagJob>();
                foreach (string kind in kinds)
                {
                    List<TagJob> pool = poolLeft.Where(j => kind == "*" || j.Kind == kind).ToList();
                    // Largest clusters go first, and within each the largest parts, so big groups
                    // claim space first.
                    foreach (List<TagJob> cl0 in ClusterOf(pool, LINK).OrderBy(g => -g.Count))
                        foreach (List<TagJob> cl in SplitCluster(cl0).OrderBy(g => -g.Count))
                            InColumn += PlaceGroup(cl, 0, ref Columns, leftOver);
                }
                poolLeft = leftOver;
            }

            if (poolLeft.Count == 0) return;
            // The final pass uses a 61 by 61 grid over the anchors' bounds plus a 60 mm margin.
            double gx0 = live.Min(j => j.Anchor.X) - Pm(60), gx1 = live.Max(j => j.Anchor.X) + Pm(60);
            double gy0 = live.Min(j => j.Anchor.Y) - Pm(60), gy1 = live.Max(j => j.Anchor.Y) + Pm(60);
            double stepx = (gx1 - gx0) / 60, stepy = (gy1 - gy0) / 60;
            // These distances go well past MAXLEAD, up to 25 times D0.
            double[] fd = new[] { 1.0, 1.5, 2.0, 2.8, 3.6, 4.6, 6.0, 8.0, 10.0, 13.0, 16.0, 20.0, 25.0 }
                .Select(x => D0 * x).ToArray();
            foreach (TagJob j in poolLeft)
            {
                Cand best = TryLocal(j, fd, true, false);
                if (best == null)
                {
                    List<Tuple<double, V2>> pos = new List<Tuple<double, V2>>();
                    for (int a = 0; a <= 60; a++)
                        for (int b = 0; b <= 60; b++)
                        { V2 g = new V2(gx0 + b * stepx, gy0 + a * stepy);
                          pos.Add(Tuple.Create(Math.Abs(g.X - j.Anchor.X) + Math.Abs(g.Y - j.Anchor.Y), g)); }
                    // Grid points are tried nearest first by Manhattan distance to the anchor,
                    // with ties broken by x then y. Each test uses the full obstacle lists.
                    foreach (Tuple<double, V2> cell in pos.OrderBy(c => c.Item1).ThenBy(c => c.Item2.X).ThenBy(c => c.Item2.Y))
                    {
                        Cand c = LCand(j, cell.Item2, j.Anchor);
                        if (c == null) continue;
                        if (Clashes(c.Rect, Placed) || Clashes(c.Rect, soft) || Clashes(c.Rect, points)) continue;
                        if (Clashes(c.Leads, Placed)) continue;
                        best = c; break;
                    }
                }
                if (best == null)
                {
                    // The non-strict search only keeps heads off placed text, so leaders and heads
                    // may touch other leaders and markers.
                    best = TryLocal(j, fd, false, false);
                    if (best != null) Touching++;
                }
                if (best == null)
                {
                    // Last resort: up and right of the anchor by 10.5 times D0 (plus the tag width
                    // in x), kept without any clash check.
                    V2 g = new V2(j.Anchor.X + j.W + DIST[DIST.Length - 1] * 1.5, j.Anchor.Y + DIST[DIST.Length - 1] * 1.5);
                    best = LCand(j, g, j.Anchor);
                    Tight.Add(j);
                }
                // Forced counts every tag that reached this pass, however it was placed.
                Forced++;
                Keep(best);
            }
        }

        private void Realign()
        {
            // Stacks with fewer than two rows, or with any job no longer placed, are left alone.
            foreach (Stack st in stacks)
            {
                if (st.Jobs.Count < 2) continue;
                if (st.Jobs.Any(j => !j.Done)) continue;
                // Lift the current stack off the plot and rebuild it.
                List<Cand> cur = st.Jobs.Select(j => new Cand
                    { J = j, Head = j.Head, Elbow = j.Elbow, End = j.End, Rect = j.Rect,
                      Leads = j.Leads, Segs = j.Segs }).ToList();
                // The stack is removed before the obstacle lists are built, so trials are not
                // tested against its own heads and leaders.
                foreach (TagJob j in st.Jobs) Unkeep(j);
                // The region is the bounds of the stack's heads, aim points and run ends, padded
                // by the column gap plus 20 mm.
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (Cand c in cur)
                    foreach (V2 q in c.Rect.Concat(new[] { c.End, c.J.A, c.J.B }))
                    { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
                double pad = COLGAP + Pm(20);
                Box nb = new Box(x0 - pad, y0 - pad, x1 + pad, y1 + pad);
                List<Obs> plo = Near(Placed, nb), sfo = Near(soft, nb), pto = Near(points, nb), mlo = Near(model, nb);
                List<Seg> lso = LeadSegs.Where(sg =>
                    new Box(Math.Min(sg.A.X, sg.B.X), Math.Min(sg.A.Y, sg.B.Y),
                            Math.Max(sg.A.X, sg.B.X), Math.Max(sg.A.Y, sg.B.Y)).Hits(nb)).ToList();
                // A head clash rules a trial out; other conflicts and crossings
                // add to its score, and lead length adds a little.
                Func<List<Cand>, double> score = trial =>
                {
                    // A head on placed text or a point marker, or a leader through another head of
                    // the same trial, scores MaxValue.
                    List<Obs> heads = trial.Select(c => new Obs(c.Rect)).ToList();
                    for (int a = 0; a < trial.Count; a++)
                    {
                        if (Clashes(trial[a].Rect, plo) || Clashes(trial[a].Rect, pto)) return double.MaxValue;
                        List<Obs> others = new List<Obs>();
                        for (int kk = 0; kk < heads.Count; kk++) if (kk != a) others.Add(heads[kk]);
                        if (Clashes(trial[a].Leads, others)) return double.MaxValue;
                    }
                    const double CROSS = 3.0;
                    double s = 0;
                    foreach (Cand c in trial)
                    {
                        if (Clashes(c.Leads, plo)) s += 100;
                        if (Clashes(c.Rect, sfo)) s += 100;
                        if (o.ModelPenalty > 0 && Clashes(c.Rect, mlo)) s += o.ModelPenalty;
                        foreach (Seg q in c.Segs)
                        {
                            foreach (Seg o0 in lso) if (Geo.Cross(q.A, q.B, o0.A, o0.B)) s += 1;
                            // Each segment adds its length divided by 1000 D0, a small tie-breaker
                            // between orders that are otherwise equal.
                            s += (Math.Abs(q.B.X - q.A.X) + Math.Abs(q.B.Y - q.A.Y)) / (D0 * 1000);
                        }
                    }
                    // Crossings between segments of different tags in the trial cost 3 each; a
                    // tag's own two segments are not compared.
                    List<Tuple<TagJob, Seg>> ordered = trial.SelectMany(c =>
                        c.Segs.Select(q => Tuple.Create(c.J, q))).ToList();
                    for (int a = 0; a < ordered.Count; a++)
                        for (int kk = a + 1; kk < ordered.Count; kk++)
                            if (!ReferenceEquals(ordered[a].Item1, ordered[kk].Item1)
                                && Geo.Cross(ordered[a].Item2.A, ordered[a].Item2.B,
                                             ordered[kk].Item2.A, ordered[kk].Item2.B)) s += CROSS;
                    return s;
                };
                List<Cand> best = cur;
                // If the current stack itself scores MaxValue, any trial with a finite score
                // replaces it.
                double bestS = score(cur);
                // what the stack looked like before this pass took over
                List<Cand> prev = cur;
                // The stack keeps its edge and top; only the order of its rows varies.
                List<TagJob> jobs = st.Jobs;
                // Pivot for the angle orders: when the aim points sit on average below the top, it
                // is the top minus the summed heights, otherwise the top itself.
                double pickY = jobs.Average(j => j.End.Y) < st.Top
                    ? st.Top - cur.Sum(c => c.J.H) : st.Top;
                List<List<TagJob>> orders = new List<List<TagJob>>
                {
                    jobs.OrderBy(j => j.End.X).ToList(),
                    jobs.OrderBy(j => -j.End.X).ToList(),
                    jobs.OrderBy(j => -j.End.Y).ToList(),
                    jobs.OrderBy(j => j.End.Y).ToList(),
                    jobs.OrderBy(j => Math.Atan2(j.End.Y - pickY, j.End.X - st.Edge)).ToList(),
                    jobs.OrderBy(j => -Math.Atan2(j.End.Y - pickY, j.End.X - st.Edge)).ToList(),
                    jobs.OrderBy(j => Math.Abs(j.End.X - st.Edge)).ToList(),
                    jobs.OrderBy(j => -Math.Abs(j.End.X - st.Edge)).ToList(),
                };
                // The current stack stays unless an order scores strictly better.
                {
                foreach (List<TagJob> pl in orders)
                {
                    List<Cand> trial = BuildColumn(pl, st.Edge, st.Sgn, st.Top);
                    if (trial == null) continue;
                    double s = score(trial);
                    if (s < bestS - 1e-9) { best = trial; bestS = s; }
                }
                foreach (Cand c in best) Keep(c);
                // best still refers to the snapshot unless a trial won, so only changed stacks are
                // counted.
                if (!ReferenceEquals(best, prev)) Realigned++;
                }
            }
        }

        // --- checks ------------------------------------------------------
        public int TextOverlaps(List<TagJob> jobs)
        {
            // Heads are compared by bounding boxes inset by Shrink, so boxes that only touch
            // within the gap are not counted; each overlapping pair counts once.
            List<Obs> obs = jobs.Where(j => j.Done).Select(j => Shrink(j.Rect)).ToList();
            int n = 0;
            for (int a = 0; a < obs.Count; a++)
                for (int b = a + 1; b < obs.Count; b++)
                    if (obs[a].B.Hits(obs[b].B) && Geo.Sat(obs[a].P, obs[b].P)) n++;
            return n;
        }

        public int LeaderTextClashes(List<TagJob> jobs)
        {
            List<TagJob> done = jobs.Where(j => j.Done).ToList();
            List<Obs> obs = done.Select(j => Shrink(j.Rect)).ToList();
            int n = 0;
            for (int a = 0; a < done.Count; a++)
            {
                // Segments become strips of tiny width; each ordered pair of tags counts once when
                // any segment of the first hits the second's shrunk head.
                List<Obs> segs = done[a].Segs.Select(s => new Obs(Geo.SegRect(s.A, s.B, 1e-6))).ToList();
                for (int b = 0; b < done.Count; b++)
                {
                    if (b == a) continue;
                    foreach (Obs s in segs)
                        if (s.B.Hits(obs[b].B) && Geo.Sat(s.P, obs[b].P)) { n++; break; }
                }
            }
            return n;
        }

        private Obs Shrink(V2[] r)
        {
            Box b = Geo.Aabb(r);
            // Inset is Gap, but at most a quarter of the smaller side. Example: a 10 by 4 box with
            // Gap 1.5 is inset by 1.
            double pad = Math.Min(Gap, Math.Min(b.X1 - b.X0, b.Y1 - b.Y0) * 0.25);
            return new Obs(new[] { new V2(b.X0 + pad, b.Y0 + pad), new V2(b.X1 - pad, b.Y0 + pad),
                new V2(b.X1 - pad, b.Y1 - pad), new V2(b.X0 + pad, b.Y1 - pad) });
        }

        /// <summary>
        /// Counts every crossing pair in LeadSegs, including segments that belong to the same tag.
        /// </summary>
        public int Crossings()
        {
            int n = 0;
            for (int a = 0; a < LeadSegs.Count; a++)
                for (int b = a + 1; b < LeadSegs.Count; b++)
                    if (Geo.Cross(LeadSegs[a].A, LeadSegs[a].B, LeadSegs[b].A, LeadSegs[b].B)) n++;
            return n;
        }
    }
}
