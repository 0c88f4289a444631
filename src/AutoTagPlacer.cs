/*
 * Supplies the 2D geometry used to place tags: points, axis-aligned boxes, segments and convex
 * outlines. Geo computes bounding boxes, runs separating-axis overlap tests between convex
 * polygons, builds rectangles placed at a point, thickens segments into four-corner polygons and
 * tests whether two segments properly cross. Obs stores its bounding box once, at construction, so
 * the cheap Box.Hits check is available alongside the exact Sat test. TagJob holds per-element
 * state, AutoTagOptions holds tuning values with defaults, and Cand holds one candidate placement.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    internal struct V2
    {
        public double X, Y;

        public V2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>A rectangle as four numbers: left, bottom, right, top.</summary>
    internal struct Box
    {
        public double X0, Y0, X1, Y1;

        public Box(double x0, double y0, double x1, double y1)
        {
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
        }

        /// <summary>
        /// Intervals are closed, so boxes that only share an edge count as hitting. For example, x
        /// ranges 0 to 1 and 1 to 2 give 1 &lt; 1 false, so Hits returns true, whereas Sat treats
        /// such touching as clear.
        /// </summary>
        public bool Hits(Box o) { return !(X1 < o.X0 || o.X1 < X0 || Y1 < o.Y0 || o.Y1 < Y0); }
    }

    /// <summary>A line segment from A to B.</summary>
    internal struct Seg
    {
        public V2 A, B;
        public Seg(V2 a, V2 b) { A = a; B = b; }
    }

    /// <summary>A convex outline together with its bounding box.</summary>
    internal class Obs
    {
        /// <summary>
        /// Computed from P once. P holds the same array that was passed in, so changing its points
        /// later leaves B stale.
        /// </summary>
        public readonly Box B;
        public readonly V2[] P;

        public Obs(V2[] p)
        {
            P = p;
            B = Geo.Aabb(p);
        }
    }

    internal static class Geo
    {
        public static double Hypot(double x, double y) { return Math.Sqrt(x * x + y * y); }

        /// <summary>
        /// An empty array gives an inverted box with min at double.MaxValue and max at
        /// double.MinValue, which Hits never reports as overlapping anything.
        /// </summary>
        public static Box Aabb(V2[] p)
        {
            double a = double.MaxValue, b = double.MaxValue, c = double.MinValue, d = double.MinValue;
            foreach (V2 q in p)
            {
                if (q.X < a) a = q.X;
                if (q.X > c) c = q.X;
                if (q.Y < b) b = q.Y;
                if (q.Y > d) d = q.Y;
            }
            return new Box(a, b, c, d);
        }

        /// <summary>
        /// Projects both polygons onto the unit normal of each edge of src and returns true at the
        /// first axis where the projections do not overlap by more than 1e-9. Edges shorter than
        /// 1e-12 are skipped. Example: projections 0 to 1 and 1 to 2 give 1 &lt; 1 + 1e-9, so they
        /// are separated.
        /// </summary>
        private static bool Separates(V2[] src, V2[] p1, V2[] p2)
        {
            int n = src.Length;
            for (int i = 0; i < n; i++)
            {
                double ex = src[(i + 1) % n].X - src[i].X, ey = src[(i + 1) % n].Y - src[i].Y, len = Hypot(ex, ey);
                if (len < 1e-12) continue;
                double nx = -ey / len, ny = ex / len, a1 = double.MaxValue, b1 = double.MinValue,
                    a2 = double.MaxValue, b2 = double.MinValue;
                foreach (V2 v in p1)
                {
                    double d = v.X * nx + v.Y * ny;
                    if (d < a1) a1 = d;
                    if (d > b1) b1 = d;
                }
                foreach (V2 v in p2)
                {
                    double d = v.X * nx + v.Y * ny;
                    if (d < a2) a2 = d;
                    if (d > b2) b2 = d;
                }
                if (b1 < a2 + 1e-9 || b2 < a1 + 1e-9) return true;
            }
            return false;
        }

        /// <summary>
        /// Separating-axis test between two convex shapes. Two shapes that only touch
        /// along an edge count as clear.
        /// </summary>
        public static bool Sat(V2[] p1, V2[] p2)
        {
            // Returns true when the shapes overlap. For convex polygons the edge normals of both
            // shapes are enough candidate axes.
            return !Separates(p1, p1, p2) && !Separates(p2, p1, p2);
        }

        /// <summary>The four corners of box b placed at h, counter-clockwise.</summary>
        public static V2[] RectAt(V2 h, double[] b)
        {
            // b holds offsets from h in the order left, bottom, right, top.
            return new[]
            {
                new V2(h.X + b[0], h.Y + b[1]),
                new V2(h.X + b[2], h.Y + b[1]),
                new V2(h.X + b[2], h.Y + b[3]),
                new V2(h.X + b[0], h.Y + b[3]),
            };
        }

        /// <summary>
        /// Corners of a band of half-width w along a to b, not extended past either end. Example: a
        /// (0,0), b (10,0), w 1 gives (0,1), (10,1), (10,-1), (0,-1). A segment shorter than 1e-9
        /// becomes a square of side 2w centred on a.
        /// </summary>
        public static V2[] SegRect(V2 a, V2 b, double w)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Hypot(dx, dy);
            if (len < 1e-9)
                return new[] { new V2(a.X - w, a.Y - w), new V2(a.X + w, a.Y - w), new V2(a.X + w, a.Y + w), new V2(a.X - w, a.Y + w) };
            double nx = -dy / len * w, ny = dx / len * w;
            return new[] { new V2(a.X + nx, a.Y + ny), new V2(b.X + nx, b.Y + ny), new V2(b.X - nx, b.Y - ny), new V2(a.X - nx, a.Y - ny) };
        }

        public static bool Cross(V2 p1, V2 p2, V2 p3, V2 p4)
        {
            // d1 and d2 give the sides of p1 and p2 relative to line p3 to p4, and d3 and d4 give
            // the sides of p3 and p4 relative to line p1 to p2.
            double d1 = Cr(p3, p4, p1), d2 = Cr(p3, p4, p2), d3 = Cr(p1, p2, p3), d4 = Cr(p1, p2, p4);
            // A zero side is no crossing, so segments in line or only touching (as the two legs
            // of one leader do at its elbow) never cross.
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        /// <summary>
        /// The z component of the cross product of (a - o) and (b - o); it is positive when b lies
        /// counter-clockwise of the direction o to a.
        /// </summary>
        private static double Cr(V2 o, V2 a, V2 b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }

    /// <summary>One element, to be tagged.</summary>
    internal class TagJob
    {
        public string Kind;
        public V2 A, B;              // the element
        public V2 Anchor;
        public bool Ends;
        public double R;
        public int Ring;
        public double RelL, RelB, RelR, RelT;
        public int Crowd;
        public bool Done;
        public V2 Head, Elbow, End;
        public double[] BoxRight, BoxLeft;
        public V2[] Rect;
        public Seg[] Segs;
        public V2[][] Leads;
        internal Obs RectObs;
        internal Obs[] LeadObs;
        public object Payload;
        public string Why = "";

        /// <summary>
        /// W and H are the extents of the Rel bounds; Length is the distance from A to B.
        /// </summary>
        public double W { get { return RelR - RelL; } }
        public double H { get { return RelT - RelB; } }
        public double Length { get { return Geo.Hypot(B.X - A.X, B.Y - A.Y); } }

        /// <summary>The tag's own rectangle on one side of its elbow.</summary>
        public double[] Box(bool landRight) { return (landRight ? BoxRight : BoxLeft) ?? new[] { RelL, RelB, RelR, RelT }; }
    }

    /// <summary>
    /// Fields without an initializer start at 0 or false. The Layout default matches the first code
    /// offered by the setup dialog.
    /// </summary>
    internal class AutoTagOptions
    {
        public double PaperMm;
        public double ModelPenalty;
        public bool TagAlignPass;
        public string Layout = "columns";
        public double LeadMm = 10;
        public double GapMm = 2;
        public double ColGapMm = 14;
        public double RowGapMm = 2.5;
        public double ClusterMm = 30;
        public double MaxLeadMm = 150;
        public double MinLandingMm = 3;
        public int RowsPerCol = 12;
        public bool GroupByKind = true;
        public double LongestLeadFactor;
        public double CrossEarlierPenalty = 1;
    }

    /// <summary>One candidate placement for a tag and its leader.</summary>
    internal class Cand
    {
        public TagJob J;
        public V2 Head, Elbow, End;
        public V2[] Rect;
        public V2[][] Leads;
        public Seg[] Segs;
        public double StackEdge;
        public double StackTop;
        public int StackSgn;
    }
}
