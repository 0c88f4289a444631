using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreRel
{
    /// <summary>
    /// One annotation in the stack frame (feet; u along the text, v up). In: the leader end and
    /// the text box relative to the head. Out: where Layout puts the head and the leader elbow.
    /// </summary>
    public class AlignItem
    {
        public double EndU, EndV;
        public double BoxL, BoxB, BoxR, BoxT;
        public double HeadU, HeadV, ElbowU, ElbowV;
    }

    /// <summary>The stack rules, lengths in feet.</summary>
    public class AlignOptions
    {
        public string Corner = "UL";            // the stack's corner that goes on the picked point
        public double AngleDeg = 90;            // the elbow-to-end leg's angle to the text line
        public bool Switch;                     // line the texts up on the corner's side instead of the leader side
        public bool ConstantLanding;            // every landing Landing long, the leg then goes straight to its end
        public bool Intermittent;               // every other row steps out by HSpace
        public double Landing, VSpace, HSpace, MinLanding;
    }

    /// <summary>
    /// Lays a stack of texts out at a picked point. The texts sit in rows one box height plus
    /// VSpace apart, the chosen corner of the stack on the pick. Leaders leave the texts on the
    /// side away from the corner's side (right for UL / LL, left for UR / LR), as the command's
    /// leader stubs and its "auto" justification do: a landing at the text's mid-height out to
    /// the elbow, then a leg to the leader end at AngleDeg to the text line. The rows are ordered
    /// so that the leaders cross each other and the other texts as little as possible.
    /// </summary>
    public static class TagAlignCore
    {
        private const double Eps = 1e-9;

        public static AlignScore Layout(List<AlignItem> items, double pickU, double pickV, AlignOptions opt)
        {
            if (items == null || items.Count == 0) return default(AlignScore);
            string c = (opt.Corner ?? "UL").ToUpperInvariant();
            int side = c == "UR" || c == "LR" ? -1 : 1;
            bool down = !c.StartsWith("L");          // upper corners: the rows hang down from the pick
            double totalH = items.Sum(x => x.BoxT - x.BoxB) + (items.Count - 1) * opt.VSpace;
            double top = down ? pickV : pickV + totalH, mid = top - totalH / 2;

            // First guess, top to bottom: ends above the stack's middle, nearest first, then the
            // ends below it, farthest first; so the L-shaped leaders nest. Then neighbours swap
            // while that lowers the score.
            var order = items.OrderBy(x => x.EndV > mid ? 0 : 1)
                             .ThenBy(x => (x.EndV > mid ? 1 : -1) * side * x.EndU).ToList();
            AlignScore best = Place(order, side, down, top, pickU, opt);
            for (int pass = 0; pass < order.Count * order.Count; pass++)
            {
                bool better = false;
                for (int i = 0; i + 1 < order.Count; i++)
                {
                    Swap(order, i);
                    AlignScore s = Place(order, side, down, top, pickU, opt);
                    if (Less(s, best)) { best = s; better = true; }
                    else Swap(order, i);
                }
                if (!better) break;
            }
            return Place(order, side, down, top, pickU, opt);
        }

        private static void Swap(List<AlignItem> l, int i) { var t = l[i]; l[i] = l[i + 1]; l[i + 1] = t; }

        private static bool Less(AlignScore a, AlignScore b)
        {
            if (a.Crossings + a.Hits != b.Crossings + b.Hits) return a.Crossings + a.Hits < b.Crossings + b.Hits;
            if (a.Clamped != b.Clamped) return a.Clamped < b.Clamped;
            return a.Length < b.Length - Eps;
        }

        // Puts the rows (top to bottom) in place and scores the leaders. x = side * u runs from
        // the corner's side of the stack outward, toward the leader side.
        private static AlignScore Place(List<AlignItem> rows, int side, bool down, double top, double pickU, AlignOptions opt)
        {
            int n = rows.Count;
            double x0 = side * pickU;
            // Row index counted from the pick, for the intermittent step.
            Func<int, double> shift = j => opt.Intermittent && (down ? j : n - 1 - j) % 2 == 1 ? opt.HSpace : 0;
            // Leader edges lined up on the leader side, the widest row reaching back to the pick;
            // or with Switch the texts lined up on the pick's side.
            double edge = x0 + Enumerable.Range(0, n).Max(j => rows[j].BoxR - rows[j].BoxL - shift(j));
            double tan = Math.Tan(Math.Max(0, Math.Min(90, opt.AngleDeg)) * Math.PI / 180);

            var sc = new AlignScore();
            var paths = new List<double[][]>();
            double y = top;
            for (int j = 0; j < n; j++)
            {
                AlignItem it = rows[j];
                double w = it.BoxR - it.BoxL;
                double xe = opt.Switch ? x0 + shift(j) + w : edge + shift(j);
                it.HeadU = side * xe - (side > 0 ? it.BoxR : it.BoxL);
                it.HeadV = y - it.BoxT;
                it.ElbowV = it.HeadV + (it.BoxB + it.BoxT) / 2;
                y -= it.BoxT - it.BoxB + opt.VSpace;

                double xEnd = side * it.EndU, dv = Math.Abs(it.EndV - it.ElbowV);
                double xMin = xe + opt.MinLanding, xb;
                if (opt.ConstantLanding)
                {
                    xb = xe + Math.Max(opt.Landing, opt.MinLanding);
                    // The leg goes straight to its end; one that turns back under the text counts.
                    if (xEnd < xb - Eps) sc.Clamped++;
                }
                else
                {
                    // The elbow where the leg keeps the angle; never nearer the text than
                    // MinLanding (the element is on the text side, or too close).
                    xb = tan > Eps ? xEnd - dv / tan : (dv < Eps ? xEnd : double.NegativeInfinity);
                    if (xb < xMin - Eps) { xb = xMin; sc.Clamped++; }
                }
                it.ElbowU = side * xb;
                double eu = side * xe;
                paths.Add(new[] { new[] { eu, it.ElbowV, it.ElbowU, it.ElbowV }, new[] { it.ElbowU, it.ElbowV, it.EndU, it.EndV } });
                sc.Length += Math.Abs(it.ElbowU - eu) + Math.Sqrt(Sq(it.EndU - it.ElbowU) + Sq(it.EndV - it.ElbowV));
            }

            for (int a = 0; a < n; a++)
                for (int b = 0; b < n; b++)
                {
                    if (a == b) continue;
                    AlignItem o = rows[b];
                    double[] box = { o.HeadU + o.BoxL, o.HeadV + o.BoxB, o.HeadU + o.BoxR, o.HeadV + o.BoxT };
                    if (paths[a].Any(s => ThroughBox(s, box))) sc.Hits++;
                    if (b > a && paths[a].Any(s => paths[b].Any(t => Cross(s, t)))) sc.Crossings++;
                }
            return sc;
        }

        private static double Sq(double v) { return v * v; }

        // Whether the segment runs through the inside of the box (touching its edge does not count).
        private static bool ThroughBox(double[] s, double[] r)
        {
            double t0 = 0, t1 = 1, dx = s[2] - s[0], dy = s[3] - s[1];
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { s[0] - r[0] - Eps, r[2] - s[0] - Eps, s[1] - r[1] - Eps, r[3] - s[1] - Eps };
            for (int i = 0; i < 4; i++)
            {
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] <= 0) return false; continue; }
                double t = q[i] / p[i];
                if (p[i] < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
                if (t0 >= t1) return false;
            }
            return true;
        }

        // Whether two segments cross at a point inside both (sharing an end does not count).
        private static bool Cross(double[] a, double[] b)
        {
            double d1 = Turn(a, b[0], b[1]), d2 = Turn(a, b[2], b[3]);
            double d3 = Turn(b, a[0], a[1]), d4 = Turn(b, a[2], a[3]);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        private static double Turn(double[] s, double x, double y)
        {
            double v = (s[2] - s[0]) * (y - s[1]) - (s[3] - s[1]) * (x - s[0]);
            return Math.Abs(v) < 1e-12 ? 0 : v;
        }
    }
}
