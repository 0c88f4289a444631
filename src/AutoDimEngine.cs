/*
 * Creates Revit dimension chains for the pipes of one plan or section view per RunView call,
 * measuring each group of pipes against the nearest wall or structural faces. RunView calls Setup
 * to fix the screen axes, crop, heights and scale sizes, groups pipes by their overlapping grown
 * boxes and picks a main direction per group. For each direction it gathers faces (GatherFaces,
 * WallsFor), finds an offset for the line (Place), tests references on the pipes (SolvePipes) and
 * lets DoChain build the dimension, falling back to a thread built reference by reference and then
 * to detail lines. Pipes seen end-on are clustered and each cluster is chained to one wall. Every
 * placed dimension joins the shared obstacle and dimension lists, so later chains avoid earlier
 * ones; texts are moved only at the end, and the output carries an extensible-storage mark so
 * ClearOld can delete it on the next run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace VelreRel
{
    // Dimensions the pipes of a view: per group of near pipes a chain in
    // each direction, from the nearest wall face (structural first) through
    // the pipe references to the wall on the other side; risers and pipes
    // seen end-on get their own chains. The dimension line is placed clear
    // of other pipes and dimensions, the texts are moved clear afterwards,
    // and what the tool makes carries its mark so a later run removes it.
    internal class AutoDimEngine
    {
        /// <summary>
        /// Revit works in feet, so multiplying a millimetre value by MM gives feet: 1000 * MM is
        /// about 3.28 ft.
        /// </summary>
        const double MM = 1.0 / 304.8;
        readonly Document doc;
        readonly UIDocument uidoc;
        readonly AutoDimSettings S;
        readonly List<string> report;
        readonly List<ElementId> picked;
        readonly DimensionType dimType;
        readonly List<double> riserDias;
        /// <summary>
        /// Derived once from the settings in the constructor: GAP, MAXD and MARGIN in feet, COS_TOL
        /// and COS_SK as cosines so that direction tests compare an absolute dot product against
        /// them, and ANG_TOL kept in degrees for the angle scoring in RunView.
        /// </summary>
        readonly double GAP, MAXD, MARGIN, COS_TOL, COS_SK, ANG_TOL;

        /// <summary>
        /// The report and picked lists are stored, not copied, so every Say line lands in the
        /// caller's list, and a non-empty picked list limits RunView to those pipes.
        /// </summary>
        internal AutoDimEngine(Document d, UIDocument ui, AutoDimSettings s,
            List<string> rep, List<ElementId> pk)
        {
            doc = d; uidoc = ui; S = s; report = rep; picked = pk;
            GAP = s.GapMm * MM; MAXD = s.MaxDistMm * MM;
            MARGIN = s.StrMarginMm * MM; ANG_TOL = s.AngTol;
            COS_TOL = Math.Cos(s.AngTol * Math.PI / 180);
            COS_SK = Math.Cos(s.SkewTol * Math.PI / 180);
            // Riser diameters are parsed with the invariant culture; entries that do not parse or
            // are not positive are dropped, so "50", "abc", "0" yields just 50.
            riserDias = s.Risers.Select(x => { double v;
                return double.TryParse(x, NumberStyles.Any,
                    CultureInfo.InvariantCulture, out v) ? v : -1; })
                .Where(x => x > 0).ToList();
            // The named dimension type is looked up among linear types only; when the name is
            // empty or not found dimType stays null and Mk uses the overload without a type.
            if (!string.IsNullOrEmpty(s.DimType))
                dimType = new FilteredElementCollector(d)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>().FirstOrDefault(t => {
                        // Reading StyleType can throw for some types; such a type is treated as no
                        // match.
                        try { return t.StyleType == DimensionStyleType.Linear
                              && t.Name == s.DimType; }
                        catch { return false; } });
        }
        /// <summary>
        /// Every report line goes through here; a null message is stored as an empty line.
        /// </summary>
        void Say(string s) { report.Add(s ?? ""); }
        static long Id(ElementId i) { return HidePipesCommand.Id(i); }
        /// <summary>
        /// True only when Shift is the sole modifier held; RunView polls it between groups and
        /// riser clusters to stop early.
        /// </summary>
        static bool Shift()
        {
            try { return System.Windows.Forms.Control.ModifierKeys == Keys.Shift; }
            catch { return false; }
        }

        /// <summary>
        /// Totals over every RunView call made on this engine; the per-view counts are added to
        /// them at the end of RunView.
        /// </summary>
        public int ViewsDone, DimsMade, OnLines, Failed, OldRemoved;
        public bool Stopped;
        /// <summary>
        /// AUTO DIM PARTS (AutoDimPartsEngine): one chain across each bundle, near its column or at
        /// its middle; faces ranked column, structural wall, wall; pieces shorter than MinLen (feet)
        /// left out.
        /// </summary>
        internal bool Parts;
        /// <summary>
        /// RunView drops pipes whose length in the view plane is below this value in feet; at its
        /// default of 0 nothing is dropped.
        /// </summary>
        internal double MinLen;

        /// <summary>
        /// Per-view state below is (re)set by Setup at the start of every RunView, so values from a
        /// previous view never carry over.
        /// </summary>
        Autodesk.Revit.DB.View view;
        bool isSection;
        XYZ FR, FU, FN;          // screen right, screen up, toward viewer
        List<double[]> crop;     // crop outline, screen plane
        string cropSrc = "";
        List<Obst> obst = new List<Obst>();
        List<double[]> curWalls = new List<double[]>();
        List<DimRec> dims = new List<DimRec>();
        List<Detail> details = new List<Detail>();
        HashSet<long> visible = new HashSet<long>();
        /// <summary>
        /// Heights along the viewer axis FN: ZC the cut, ZTOP and ZBOT the range a beam face must
        /// reach, ZLINE the depth at which dimension and detail lines are drawn. In a plan FN is
        /// world Z, so these are elevations.
        /// </summary>
        double ZC, ZTOP, ZBOT, ZLINE;
        /// <summary>
        /// Sizes set in Setup in proportion to the view scale: H is the text unit, BAND the
        /// half-width of the strip a dimension line occupies, and START, STEP, SPAN the offsets
        /// Place tries.
        /// </summary>
        double H, BAND, START, STEP, SPAN;
        const double EPS = 1.0 / 304.8;

        // ---------- screen-plane helpers ----------
        XYZ ToF(XYZ p) { return new XYZ(p.DotProduct(FR), p.DotProduct(FU), p.DotProduct(FN)); }
        XYZ ToW(XYZ f) { return FR * f.X + FU * f.Y + FN * f.Z; }
        /// <summary>
        /// Coordinate of p along the in-plane unit direction A, ignoring Z; used throughout to turn
        /// screen points into chain positions (along A) and offsets (along B).
        /// </summary>
        static double Proj(XYZ p, XYZ A) { return p.X * A.X + p.Y * A.Y; }
        // point at (a along A, b along B, height z)
        static XYZ Pab(XYZ A, XYZ B, double a, double b, double z = 0)
        { return A * a + B * b + new XYZ(0, 0, z); }
        /// <summary>
        /// Builds a world point from chain coordinates: a along A, b along B, at depth z, which for
        /// drawn lines is ZLINE.
        /// </summary>
        XYZ Wpt(XYZ A, XYZ B, double a, double b, double z)
        { return ToW(Pab(A, B, a, b, z)); }

        /// <summary>
        /// Returns the crop outline as a polygon in screen XY, or null when cropping is off or
        /// cannot be read, in which case InCrop accepts every point.
        /// </summary>
        List<double[]> BuildCrop()
        {
            // An exception while reading the crop flag also yields null, so the whole view counts
            // as inside.
            try { if (!view.CropBoxActive) { cropSrc = "crop off"; return null; } }
            catch { return null; }
            try {
                var cs = view.GetCropRegionShapeManager().GetCropShape();
                if (cs != null && cs.Count > 0) {
                    var pts = new List<double[]>();
                    // Only the first curve loop of the crop shape is used; each curve is
                    // tessellated so arcs become polylines.
                    foreach (Curve c in cs[0])
                        foreach (XYZ p in c.Tessellate()) {
                            var f = ToF(p); pts.Add(new[] { f.X, f.Y }); }
                    if (pts.Count >= 3) { cropSrc = "crop shape"; return pts; }
                }
            } catch { }
            // Fallback when the crop shape is unavailable or has fewer than three points: the four
            // corners of the crop box, taken at its Max.Z and transformed into world before
            // projection.
            cropSrc = "crop box";
            var bb = view.CropBox;
            var cor = new List<double[]>();
            foreach (var c in new[] { new[] { bb.Min.X, bb.Min.Y }, new[] { bb.Max.X, bb.Min.Y },
                new[] { bb.Max.X, bb.Max.Y }, new[] { bb.Min.X, bb.Max.Y } })
            { var f = ToF(bb.Transform.OfPoint(new XYZ(c[0], c[1], bb.Max.Z))); cor.Add(new[] { f.X, f.Y }); }
            return cor;
        }
        /// <summary>
        /// Even-odd ray test: each polygon edge crossed by a ray from the point toward +x toggles
        /// the result. For the square (0,0)-(1,1) and the point (0.5,0.5) only the edge at x=1 is
        /// crossed, so it is inside; horizontal edges fail the first test, which also keeps the
        /// division from being by zero.
        /// </summary>
        bool InCrop(double x, double y)
        {
            if (crop == null) return true;
            bool ins = false; int n = crop.Count;
            for (int i = 0, j = n - 1; i < n; j = i++) {
                double xi = crop[i][0], yi = crop[i][1], xj = crop[j][0], yj = crop[j][1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) ins = !ins;
            }
            return ins;
        }
        bool InCropAB(XYZ A, XYZ B, double a, double b)
        { var p = Pab(A, B, a, b); return InCrop(p.X, p.Y); }
        /// <summary>
        /// Samples eleven points from s to e inclusive; the segment counts as in the crop when any
        /// sample is inside.
        /// </summary>
        bool CurveInCrop(XYZ s, XYZ e)
        {
            for (int i = 0; i <= 10; i++) {
                double t = i / 10.0;
                if (InCrop(s.X + (e.X - s.X) * t, s.Y + (e.Y - s.Y) * t)) return true;
            }
            return false;
        }

        // ---------- geometry of host or link ----------
        static IEnumerable<Solid> Solids(GeometryElement geo)
        {
            foreach (var o in geo) {
                var s = o as Solid;
                if (s != null) { if (s.Faces.Size > 0) yield return s; continue; }
                var gi = o as GeometryInstance;
                if (gi == null) continue;
                GeometryElement sub = null;
                try { sub = gi.GetInstanceGeometry(); } catch { }
                if (sub == null) continue;
                foreach (var x in Solids(sub)) yield return x;
            }
        }
        // planar faces in host coordinates: normal, origin,
        // outline points, reference. Keyed by source element.
        readonly Dictionary<string, List<Tuple<XYZ, XYZ, List<XYZ>, Reference>>> faceCache
            = new Dictionary<string, List<Tuple<XYZ, XYZ, List<XYZ>, Reference>>>();
        /// <summary>
        /// Planar faces of one element in host coordinates, cached under "link id|element id" (or
        /// "host|id") for the engine's lifetime, so several groups and views share one geometry
        /// read. Faces without a reference are skipped because they cannot be dimensioned.
        /// </summary>
        List<Tuple<XYZ, XYZ, List<XYZ>, Reference>> RawFaces(string key,
            Element el, Transform tf)
        {
            List<Tuple<XYZ, XYZ, List<XYZ>, Reference>> hit;
            if (faceCache.TryGetValue(key, out hit)) return hit;
            hit = new List<Tuple<XYZ, XYZ, List<XYZ>, Reference>>();
            GeometryElement geo = null;
            // Geometry comes from gopt, which is not tied to a view, so the cached faces do not
            // depend on which view first asked for them.
            try { geo = el.get_Geometry(gopt); } catch { }
            if (geo != null)
                foreach (var sol in Solids(geo))
                    foreach (Face f0 in sol.Faces) {
                        try {
                            var f = f0 as PlanarFace;
                            if (f == null || f.Reference == null) continue;
                            var pts = new List<XYZ>();
                            foreach (EdgeArray lp in f.EdgeLoops)
                                foreach (Edge ed in lp)
                                    foreach (XYZ p in ed.Tessellate())
                                        pts.Add(tf.OfPoint(p));
                            if (pts.Count == 0) continue;
                            // The stored origin is the face evaluated at the centre of its UV
                            // bounding box; FindWalls uses only its coordinate along the face
                            // normal.
                            var bb = f.GetBoundingBox();
                            var o = f.Evaluate(new UV((bb.Min.U + bb.Max.U) / 2,
                                (bb.Min.V + bb.Max.V) / 2));
                            hit.Add(Tuple.Create(tf.OfVector(f.FaceNormal),
                                tf.OfPoint(o), pts, f.Reference));
                        } catch { }
                    }
            // An element with no usable faces is cached as an empty list so it is not read again.
            faceCache[key] = hit;
            return hit;
        }
        /// <summary>
        /// Category id as a number, or 0 when the element has no category or reading it throws.
        /// </summary>
        static long CatId(Element e)
        { try { return e.Category == null ? 0 : Id(e.Category.Id); } catch { return 0; } }
        // structural: framing and columns always, floors and walls by
        // their Structural parameter, everything in a structural link
        static void Kind(Element el, bool linkSe, out bool st, out bool beam)
        {
            // linkSe seeds the result, so every element of a structural link is structural;
            // framing also sets beam, and floors return before the wall test.
            long cid = CatId(el);
            st = linkSe; beam = false;
            if (cid == (long)BuiltInCategory.OST_StructuralFraming) { st = true; beam = true; return; }
            if (cid == (long)BuiltInCategory.OST_StructuralColumns) { st = true; return; }
            try {
                if (cid == (long)BuiltInCategory.OST_Floors) {
                    var p = el.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                    if (p != null && p.AsInteger() == 1) st = true; return; }
                if (el is Wall) {
                    var p = el.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                    if (p != null && p.AsInteger() == 1) st = true; }
            } catch { }
        }
        /// <summary>
        /// Finds planar faces seen edge-on near a screen rectangle. The rectangle, extended 30 ft
        /// either way in depth around ZC, becomes eight world corners; each source maps them
        /// through its inverse transform so the bounding-box filter works in that document's own
        /// coordinates.
        /// </summary>
        List<VFace> GatherFaces(double xmin, double ymin, double xmax, double ymax)
        {
            var faces = new List<VFace>();
            var corners = new List<XYZ>();
            foreach (double x in new[] { xmin, xmax })
                foreach (double y in new[] { ymin, ymax })
                    foreach (double z in new[] { ZC - 30, ZC + 30 })
                        corners.Add(ToW(new XYZ(x, y, z)));
            foreach (var src in sources) {
                var inv = src.T.Inverse;
                var h = corners.Select(q => inv.OfPoint(q)).ToList();
                var box = new Outline(new XYZ(h.Min(p => p.X), h.Min(p => p.Y), h.Min(p => p.Z)),
                    new XYZ(h.Max(p => p.X), h.Max(p => p.Y), h.Max(p => p.Z)));
                var bf = new BoundingBoxIntersectsFilter(box);
                var els = new List<Element>();
                try {
                    // Walls are collected by class, the other categories through faceCats; a
                    // source whose queries throw is skipped as a whole.
                    els.AddRange(new FilteredElementCollector(src.Doc).OfClass(typeof(Wall)).WherePasses(bf).ToElements());
                    els.AddRange(new FilteredElementCollector(src.Doc).WherePasses(
                        new ElementMulticategoryFilter(faceCats)).WhereElementIsNotElementType()
                        .WherePasses(bf).ToElements());
                } catch { continue; }
                string lbl = src.Link != null ? Id(src.Link.Id).ToString() : "host";
                foreach (var el in els) {
                    bool st, beam;
                    Kind(el, src.IsSe, out st, out beam);
                    string cat = "?"; try { cat = el.Category.Name; } catch { }
                    string info = cat + " " + Id(el.Id) + (src.Link == null ? ""
                        : " in " + Trunc(src.Link.Name.Split(':')[0].Trim(), 30));
                    foreach (var r in RawFaces(lbl + "|" + Id(el.Id), el, src.T)) {
                        var n = ToF(r.Item1);
                        // Only faces whose normal lies in the screen plane are kept, i.e. faces
                        // seen edge-on, which are the ones a linear dimension can measure to.
                        if (Math.Abs(n.Z) > 0.01) continue;
                        faces.Add(new VFace { N = n, O = ToF(r.Item2),
                            Pts = r.Item3.Select(ToF).ToList(), Ref = r.Item4,
                            Link = src.Link, St = st, Beam = beam, Info = info,
                            Rank = CatId(el) == (long)BuiltInCategory.OST_StructuralColumns ? 2 : el is Wall ? (st ? 1 : 0) : -1 });
                    }
                }
            }
            return faces;
        }
        /// <summary>
        /// Cuts s to at most n characters.
        /// </summary>
        static string Trunc(string s, int n) { return s.Length <= n ? s : s.Substring(0, n); }

        // the nearest face on each side within reach, facing the pipes and
        // overlapping them across; a structural face wins over an
        // architectural one. Beams count when they lie in the view range,
        // other faces (with useZ) when they reach the cut height.
        void FindWalls(List<VFace> faces, XYZ A, XYZ B, double cmin, double cmax,
                       double olo, double ohi, bool useZ, out Ent lo, out Ent hi)
        {
            Ent loS = null, loA = null, hiS = null, hiA = null;
            foreach (var f in faces) {
                // d is the cosine between the face normal and the chain direction; below 0.9999
                // the face is off by more than about 0.8 degrees and is ignored.
                double d = f.N.X * A.X + f.N.Y * A.Y;
                if (Math.Abs(d) < 0.9999) continue;
                double c = Proj(f.O, A);
                // Faces are placed relative to the pipe span [cmin, cmax] along A; one between the
                // pipes is neither a start nor an end face.
                string side = c < cmin ? "lo" : c > cmax ? "hi" : "in";
                if (side == "in") continue;
                double gap = side == "lo" ? cmin - c : c - cmax;
                if (gap > MAXD) continue;
                // A face below the pipes must face +A and one above them -A, so only the face side
                // turned toward the pipes counts.
                if (side == "lo" && d < 0) continue;
                if (side == "hi" && d > 0) continue;
                // Structural faces get MARGIN of extra reach across, so a column or beam slightly
                // beside the pipe band along B still qualifies.
                double m = f.St ? MARGIN : 0;
                double lop = f.Pts.Min(p => Proj(p, B));
                double hip = f.Pts.Max(p => Proj(p, B));
                if (hip < olo - m || lop > ohi + m) continue;
                if (!f.Pts.Any(p => InCrop(p.X, p.Y))) continue;
                double z0 = f.Pts.Min(p => p.Z), z1 = f.Pts.Max(p => p.Z);
                // Beams only need to overlap the view range ZBOT..ZTOP; other faces, when useZ is
                // set, must span the cut height ZC, both with 0.05 ft slack.
                if (f.Beam) { if (z1 < ZBOT - 0.05 || z0 > ZTOP + 0.05) continue; }
                else if (useZ && !(z0 - 0.05 <= ZC && ZC <= z1 + 0.05)) continue;
                var ne = new Ent { C = c, IsWall = true, WRef = f.Ref,
                    Link = f.Link, Struct = f.St, Info = f.Info,
                    Dist = (int)Math.Round(gap / MM), BLo = lop, BHi = hip, Rank = f.Rank };
                // Nearest face per side kept separately for structural and architectural: the
                // largest c below the pipes, the smallest above.
                if (side == "lo") { if (f.St) { if (loS == null || c > loS.C) loS = ne; }
                    else { if (loA == null || c > loA.C) loA = ne; } }
                else { if (f.St) { if (hiS == null || c < hiS.C) hiS = ne; }
                    else { if (hiA == null || c < hiA.C) hiA = ne; } }
            }
            // A structural face wins even when an architectural one is nearer: with pipes at c
            // 10..12, a wall at 9.5 and a structural face at 8.5, lo is the face at 8.5.
            lo = loS ?? loA; hi = hiS ?? hiA;
        }
        // faces at the cut height first; where a side is missing or not
        // structural, a search at any height fills it in or puts a
        // structural face in its place
        void WallsFor(List<VFace> faces, XYZ A, XYZ B, double cmin, double cmax,
                      double olo, double ohi, out Ent lo, out Ent hi)
        {
            // Parts mode: ranks 2, 1, 0 are tried in that order, each at the cut height and then
            // at any height, and the first face found per side is kept, so a column face at any
            // height beats a structural wall at the cut height.
            if (Parts) {
                // per side: a structural column face, else a structural wall, else a wall; each
                // at the cut height first, then at any height
                lo = hi = null;
                foreach (int rank in new[] { 2, 1, 0 })
                    foreach (bool useZ in new[] { true, false }) {
                        Ent l2, h2;
                        FindWalls(faces.Where(f => f.Rank == rank).ToList(), A, B, cmin, cmax, olo, ohi, useZ, out l2, out h2);
                        lo = lo ?? l2; hi = hi ?? h2;
                    }
                return;
            }
            FindWalls(faces, A, B, cmin, cmax, olo, ohi, true, out lo, out hi);
            // A second search ignoring height replaces a side only when it is empty, or when it
            // was architectural and the new face is structural; otherwise the cut-height result
            // stays.
            if (lo == null || hi == null || !lo.Struct || !hi.Struct) {
                Ent lo2, hi2;
                FindWalls(faces, A, B, cmin, cmax, olo, ohi, false, out lo2, out hi2);
                if (lo == null || (!lo.Struct && lo2 != null && lo2.Struct)) lo = lo2 ?? lo;
                if (hi == null || (!hi.Struct && hi2 != null && hi2.Struct)) hi = hi2 ?? hi;
            }
        }
        /// <summary>
        /// A face from a linked model must be turned into a link reference to be dimensioned in the
        /// host; a failure returns null and callers leave that face out.
        /// </summary>
        static Reference WallRef(Ent w)
        {
            if (w == null) return null;
            if (w.Link == null) return w.WRef;
            try { return w.WRef.CreateLinkReference(w.Link); }
            catch { return null; }
        }

        // ---------- obstacles: everything the texts cannot sit on ----------
        Obst BoxObst(string kind, BoundingBoxXYZ bb)
        {
            var xs = new List<double>(); var ys = new List<double>();
            var T = bb.Transform;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z }) {
                        var p = new XYZ(x, y, z);
                        if (T != null && !T.IsIdentity) p = T.OfPoint(p);
                        var f = ToF(p); xs.Add(f.X); ys.Add(f.Y);
                    }
            return Rect(kind, xs.Min(), ys.Min(), xs.Max(), ys.Max(), null);
        }
        /// <summary>
        /// Axis-aligned rectangle with corners in order (x0,y0), (x1,y0), (x1,y1), (x0,y1); dir is
        /// null for such boxes.
        /// </summary>
        static Obst Rect(string kind, double x0, double y0, double x1, double y1, double[] dir)
        {
            return new Obst { Kind = kind, Dir = dir,
                X = new[] { x0, x1, x1, x0 }, Y = new[] { y0, y0, y1, y1 } };
        }
        /// <summary>
        /// Rectangle given in chain coordinates (a along A, b along B) converted corner by corner
        /// to screen XY, so it can lie at any angle.
        /// </summary>
        Obst RectAB(string kind, XYZ A, XYZ B, double a0, double a1, double b0, double b1, double[] dir)
        {
            var r = new Obst { Kind = kind, Dir = dir };
            var pts = new[] { new[] { a0, b0 }, new[] { a1, b0 }, new[] { a1, b1 }, new[] { a0, b1 } };
            for (int i = 0; i < 4; i++) {
                var p = Pab(A, B, pts[i][0], pts[i][1]);
                r.X[i] = p.X; r.Y[i] = p.Y;
            }
            return r;
        }
        /// <summary>
        /// Adds the view bounding box of an element as an obstacle; elements without a box, or
        /// whose box cannot be read, add nothing.
        /// </summary>
        void AddBB(Element el, string kind)
        {
            try { var bb = el.get_BoundingBox(view); if (bb != null) obst.Add(BoxObst(kind, bb)); }
            catch { }
        }
        /// <summary>
        /// Fills obst with tags, text notes, fittings, accessories and pipes of the view; kinds
        /// "tag" and "ann" block dimension texts, "pipe", "riser" and "fit" block dimension lines.
        /// </summary>
        void BuildObstacles()
        {
            // tags and texts in the view
            foreach (IndependentTag t in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()) {
                bool ld = false;
                try { ld = t.HasLeader; } catch { }
                if (!ld) { AddBB(t, "tag"); continue; }
                // a tag whose leader runs off to the pipe: take the leader
                // off in a transaction of its own that goes away, so the
                // box is the head alone
                BoundingBoxXYZ hb = null;
                // Removing the leader happens in a subtransaction that is always rolled back in
                // finally, so the tag is never changed; this needs the open transaction RunView
                // starts before calling.
                using (var sub = new SubTransaction(doc)) {
                    try { sub.Start(); t.HasLeader = false; doc.Regenerate();
                          hb = t.get_BoundingBox(view); } catch { hb = null; }
                    finally { try { sub.RollBack(); } catch { } }
                }
                if (hb != null) obst.Add(BoxObst("tag", hb));
                else {
                    // no box: an estimate around the head
                    try {
                        var h = ToF(t.TagHeadPosition);
                        var sd = (t.TagText ?? " ").Replace("\r", "").Split('\n');
                        // Estimated box when no box came back: a half-width of the longest text
                        // line times H plus H, and a half-height of 0.9 H per text line.
                        double hw = sd.Max(x => x.Length) * H + H;
                        double hh = sd.Length * 1.8 * H / 2;
                        obst.Add(Rect("tag", h.X - hw, h.Y - hh, h.X + hw, h.Y + hh, null));
                    } catch { }
                }
            }
            foreach (Element t in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(TextNote))) AddBB(t, "ann");
            // pipe fittings and accessories
            foreach (var bic in new[] { BuiltInCategory.OST_PipeFitting,
                                        BuiltInCategory.OST_PipeAccessory })
                foreach (var e in new FilteredElementCollector(doc, view.Id)
                    .OfCategory(bic).WhereElementIsNotElementType())
                    AddBB(e, "fit");
            // other pipes: the dimension must not sit on them (in the band)
            foreach (Pipe p in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Pipe)).Cast<Pipe>()) {
                var lc = p.Location as LocationCurve; var l = lc != null ? lc.Curve as Line : null;
                if (l == null) continue;
                var a = ToF(l.GetEndPoint(0)); var b = ToF(l.GetEndPoint(1));
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                double rr = p.Diameter / 2;
                // A pipe shorter than 5 mm on screen is seen end-on and becomes a square as wide
                // as its diameter.
                if (len < 5 * MM) { obst.Add(Rect("riser", a.X - rr, a.Y - rr, a.X + rr, a.Y + rr, null)); continue; }
                dx /= len; dy /= len;
                // Other pipes become rectangles along their axis, one radius each side, with their
                // direction stored so Collisions can ignore pipes that only cross the line.
                double nx = -dy * rr, ny = dx * rr;
                obst.Add(new Obst { Kind = "pipe", Dir = new[] { dx, dy },
                    X = new[] { a.X + nx, b.X + nx, b.X - nx, a.X - nx },
                    Y = new[] { a.Y + ny, b.Y + ny, b.Y - ny, a.Y - ny } });
            }
        }
        // faces running along the dimension at the cut height: the
        // dimension line must not sit on them
        void BuildCurWalls(List<VFace> faces, XYZ A, XYZ B)
        {
            curWalls.Clear();
            foreach (var f in faces) {
                if (Math.Abs(f.N.X * B.X + f.N.Y * B.Y) < 0.9999) continue;
                double z0 = f.Pts.Min(p => p.Z), z1 = f.Pts.Max(p => p.Z);
                if (z0 - 0.05 > ZC || ZC > z1 + 0.05) continue;
                curWalls.Add(new[] { Proj(f.O, B), f.Pts.Min(p => Proj(p, A)), f.Pts.Max(p => Proj(p, A)) });
            }
        }
        /// <summary>
        /// Counts what a dimension line at offset p over [a0, a1] would sit on: parallel faces and
        /// obstacle rectangles whose projections overlap the strip p ± BAND.
        /// </summary>
        int Collisions(XYZ A, XYZ B, double a0, double a1, double p)
        {
            int c = 0;
            foreach (var w in curWalls)
                if (!(w[2] < a0 || w[1] > a1) && p - BAND <= w[0] && w[0] <= p + BAND) c++;
            foreach (var o in obst) {
                // Pipes and earlier dimension lines count only when within about 11 degrees of
                // parallel to A (|cos| at least 0.98); crossing ones are skipped.
                if ((o.Kind == "pipe" || o.Kind == "dimline")
                    && Math.Abs(o.Dir[0] * A.X + o.Dir[1] * A.Y) < 0.98) continue;
                double oa0 = double.MaxValue, oa1 = double.MinValue, op0 = double.MaxValue, op1 = double.MinValue;
                for (int i = 0; i < 4; i++) {
                    double pa = o.X[i] * A.X + o.Y[i] * A.Y;
                    double pb = o.X[i] * B.X + o.Y[i] * B.Y;
                    oa0 = Math.Min(oa0, pa); oa1 = Math.Max(oa1, pa);
                    op0 = Math.Min(op0, pb); op1 = Math.Max(op1, pb);
                }
                if (oa1 < a0 || oa0 > a1 || op1 < p - BAND || op0 > p + BAND) continue;
                c++;
            }
            return c;
        }
        // offsets out from the pipes, preferred side first, inside the crop
        // first: the first clear one, else the one with fewest hits
        double Place(XYZ A, XYZ B, double a0, double a1, double parLo, double parHi, bool prefHigh)
        {
            int[] sides = prefHigh ? new[] { 1, -1 } : new[] { -1, 1 };
            // START, STEP and SPAN all scale with the view, so (SPAN - START) / STEP is 37 at any
            // scale, giving up to 38 offsets per side.
            int n = (int)((SPAN - START) / STEP) + 1;
            for (int inCrop = 1; inCrop >= 0; inCrop--) {
                double best = 0; int bestCol = int.MaxValue;
                foreach (int s in sides) {
                    // Offsets on the high side start from parHi upward and on the low side from
                    // parLo downward, so the line always clears the pipes it runs beside.
                    double par = s > 0 ? parHi : parLo;
                    for (int k = 0; k < n; k++) {
                        double p = par + s * (START + k * STEP);
                        // In the first pass both ends of the line must lie in the crop; the second
                        // pass drops that test and so always keeps a best offset, leaving the
                        // final return only for when no offset is tried.
                        if (inCrop == 1 && (!InCropAB(A, B, a0, p) || !InCropAB(A, B, a1, p))) continue;
                        int col = Collisions(A, B, a0, a1, p);
                        // The first offset with no collision wins at once, so the preferred side
                        // and smaller offsets are favoured.
                        if (col == 0) return p;
                        if (col < bestCol) { bestCol = col; best = p; }
                    }
                }
                if (bestCol != int.MaxValue) return best;
            }
            return prefHigh ? parHi + START : parLo - START;
        }

        // the text boxes of a dimension: one per segment
        List<TextBox> TextBoxes(Dimension d, XYZ A, XYZ B)
        {
            var res = new List<TextBox>();
            try {
                if (d.NumberOfSegments > 0) {
                    foreach (DimensionSegment sg in d.Segments) {
                        if (!sg.Value.HasValue || sg.TextPosition == null) continue;
                        var f = ToF(sg.TextPosition);
                        // Width from the digit count of the value in mm: 1250 mm has 4 digits,
                        // giving (4 * 0.75 + 0.6) * H = 3.6 H; height is 1.3 H.
                        double w = (Math.Round(sg.Value.Value / MM)
                            .ToString(CultureInfo.InvariantCulture).Length * 0.75 + 0.6) * H;
                        res.Add(new TextBox { Obj = sg, A = Proj(f, A), B = Proj(f, B),
                            W = w, Hh = 1.3 * H, Z = f.Z });
                    }
                } else if (d.Value.HasValue && d.TextPosition != null) {
                    var f = ToF(d.TextPosition);
                    double w = (Math.Round(d.Value.Value / MM)
                        .ToString(CultureInfo.InvariantCulture).Length * 0.75 + 0.6) * H;
                    res.Add(new TextBox { Obj = d, A = Proj(f, A), B = Proj(f, B),
                        W = w, Hh = 1.3 * H, Z = f.Z });
                }
            } catch { }
            return res;
        }
        // a placed dimension is an obstacle for everything after it:
        // its line, and its texts
        void RegisterDim(Dimension d, XYZ A, XYZ B, double a0, double a1, double p, bool fix)
        {
            // fix marks a dimension whose texts must not be moved; RegisterExisting passes true,
            // DoChain false.
            dims.Add(new DimRec { Dim = d, A = A, B = B, P = p, A0 = a0, A1 = a1, Fixed = fix });
            obst.Add(RectAB("dimline", A, B, a0, a1, p - BAND, p + BAND, new[] { A.X, A.Y }));
            foreach (var t0 in TextBoxes(d, A, B))
                obst.Add(RectAB("dimtxt", A, B, t0.A - t0.W / 2, t0.A + t0.W / 2,
                    t0.B - t0.Hh / 2, t0.B + t0.Hh / 2, null));
        }
        // ---------- keep the texts clear ----------
        static bool Overlap(double[] ca, double[] cb, double a0, double a1, double b0, double b1)
        {
            if (ca.Max() < a0 || ca.Min() > a1 || cb.Max() < b0 || cb.Min() > b1) return false;
            return true;
        }
        /// <summary>
        /// True when a text box of width w and height h at (a, b) overlaps a tag or text note, the
        /// line of any other dimension (own skipped), or any text of any dimension other than self.
        /// </summary>
        bool BoxHits(XYZ A, XYZ B, double a, double b, double w, double h, int own, TextBox self)
        {
            double a0 = a - w / 2, a1 = a + w / 2, b0 = b - h / 2, b1 = b + h / 2;
            foreach (var o in obst) {
                if (o.Kind != "tag" && o.Kind != "ann") continue;   // tags and texts; dimensions below
                var ca = new double[4]; var cb = new double[4];
                for (int i = 0; i < 4; i++) {
                    ca[i] = o.X[i] * A.X + o.Y[i] * A.Y;
                    cb[i] = o.X[i] * B.X + o.Y[i] * B.Y;
                }
                if (Overlap(ca, cb, a0, a1, b0, b1)) return true;
            }
            for (int i = 0; i < dims.Count; i++) {
                var D = dims[i];
                if (i != own) {
                    var la = Pab(D.A, D.B, D.A0, D.P); var lb = Pab(D.A, D.B, D.A1, D.P);
                    if (Overlap(new[] { Proj(la, A), Proj(lb, A) }, new[] { Proj(la, B), Proj(lb, B) }, a0, a1, b0, b1)) return true;
                }
                // Uses the Texts lists that FixTexts refreshes before its loop, including those of
                // hand-made dimensions.
                foreach (var t in D.Texts) {
                    if (ReferenceEquals(t, self)) continue;
                    var o = RectAB("x", D.A, D.B, t.A - t.W / 2, t.A + t.W / 2, t.B - t.Hh / 2, t.B + t.Hh / 2, null);
                    var ca = new double[4]; var cb = new double[4];
                    for (int j = 0; j < 4; j++) {
                        ca[j] = o.X[j] * A.X + o.Y[j] * A.Y;
                        cb[j] = o.X[j] * B.X + o.Y[j] * B.Y;
                    }
                    if (Overlap(ca, cb, a0, a1, b0, b1)) return true;
                }
            }
            return false;
        }
        // a text that hits something goes to the first free spot near its line
        int FixTexts()
        {
            int moved = 0;
            // Boxes are read again for every dimension, user ones included, so the texts Revit
            // actually placed take part.
            foreach (var D in dims) D.Texts = TextBoxes(D.Dim, D.A, D.B);
            for (int di = 0; di < dims.Count; di++) {
                var D = dims[di];
                if (D.Fixed) continue;
                foreach (var t in D.Texts) {
                    if (!BoxHits(D.A, D.B, t.A, t.B, t.W, t.Hh, di, t)) continue;
                    // The text's side of the line decides the direction of the first candidates:
                    // away from the line on that same side.
                    int side = t.B >= D.P ? 1 : -1;
                    var nearA = D.Texts.Where(u => !ReferenceEquals(u, t))
                        .OrderBy(u => Math.Abs(u.A - t.A)).Select(u => u.A).ToList();
                    var cands = new List<double[]>();
                    // Candidate order: up to 3 steps of 1.4 H outward, then above the two nearest
                    // sibling texts, then shifted sideways by a text width plus 0.5 H, and last
                    // across the line in steps of 1.0 H.
                    for (int k = 1; k <= 3; k++) cands.Add(new[] { t.A, t.B + side * 1.4 * H * k });
                    foreach (double na in nearA.Take(2))
                        for (int k = 1; k <= 2; k++) cands.Add(new[] { na, t.B + side * 1.4 * H * k });
                    for (int k = 1; k <= 2; k++)
                        foreach (int s in new[] { 1, -1 }) cands.Add(new[] { t.A + s * (t.W + 0.5 * H), t.B + side * 1.4 * H * k });
                    for (int k = 1; k <= 2; k++) {
                        cands.Add(new[] { t.A, D.P - side * 1.0 * H * k });
                        foreach (int s in new[] { 1, -1 }) cands.Add(new[] { t.A + s * (t.W + 0.5 * H), D.P - side * 1.0 * H * k });
                    }
                    // A candidate must be free and inside the crop; when none is, the first
                    // candidate is used anyway.
                    var best = cands.FirstOrDefault(c => !BoxHits(D.A, D.B, c[0], c[1], t.W, t.Hh, di, t)
                        && InCropAB(D.A, D.B, c[0], c[1])) ?? cands[0];
                    try {
                        // The text keeps its depth Z so it stays in the plane Revit put it in.
                        var p = Wpt(D.A, D.B, best[0], best[1], t.Z);
                        var sg = t.Obj as DimensionSegment;
                        if (sg != null) sg.TextPosition = p; else ((Dimension)t.Obj).TextPosition = p;
                        // The stored box is updated, so texts handled later test against the new
                        // position.
                        t.A = best[0]; t.B = best[1]; moved++;
                    } catch { }
                }
            }
            return moved;
        }

        // face geometry: fine detail with references; the pipe lines are
        // tried in several geometry modes (geoModes)
        static readonly Options gopt = new Options { ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine };
        List<KeyValuePair<string, Options>> geoModes
            = new List<KeyValuePair<string, Options>>();
        List<BuiltInCategory> faceCats;
        /// <summary>
        /// With a view, the options take that view's settings; without one, the given detail level
        /// is used. References are always computed and hidden objects included on request.
        /// </summary>
        static Options MkOpt(Autodesk.Revit.DB.View v, bool nonvis, ViewDetailLevel? dl)
        {
            Options o = new Options { ComputeReferences = true,
                IncludeNonVisibleObjects = nonvis };
            if (v != null) o.View = v; else if (dl.HasValue) o.DetailLevel = dl.Value;
            return o;
        }
        /// <summary>
        /// Name of a geometry object's graphics style, or an empty string when it has none or
        /// reading fails.
        /// </summary>
        string StyleName(GeometryObject g)
        {
            try { var s = doc.GetElement(g.GraphicsStyleId) as GraphicsStyle;
                return s != null ? s.Name : ""; } catch { return ""; }
        }
        /// <summary>
        /// Per-view counts, reset in Setup and added to the totals at the end of RunView.
        /// </summary>
        int viewDims, viewLines, viewFailed;
        List<Src> sources = new List<Src>();

        // ---------- candidate references of a pipe ----------
        List<Cand> GeoCands(Element pipe, Line crv)
        {
            var cs = new List<Cand>();
            var clone = crv.Clone() as Line; clone.MakeUnbound();
            var dir = crv.Direction;
            foreach (var mode in geoModes) {
                GeometryElement geo = null;
                try { geo = pipe.get_Geometry(mode.Value); } catch { }
                if (geo == null) continue;
                var keep = new List<Tuple<int, Cand>>();
                foreach (GeometryObject o in geo) {
                    var l = o as Line; if (l == null) continue;
                    // A parallel line without a reference cannot be dimensioned and is skipped, as
                    // is one off parallel by more than |cos| 0.99999.
                    if (l.Reference == null || Math.Abs(l.Direction.DotProduct(dir)) < 0.99999) continue;
                    try { if (clone.Project(l.Evaluate(0.5, true)).Distance >= 2 * MM) continue; }
                    catch { continue; }
                    string st = StyleName(o);
                    // Within one mode, lines of the "Center Line" style are sorted before the
                    // others.
                    keep.Add(Tuple.Create(st == "Center Line" ? 0 : 1,
                        new Cand { Label = mode.Key + "/" + st, Ref = l.Reference }));
                }
                // centre lines first
                cs.AddRange(keep.OrderBy(x => x.Item1).Select(x => x.Item2));
            }
            return cs;
        }
        /// <summary>
        /// References of fittings connected to the pipe: their centre left/right or front/back
        /// plane, taken only where that axis is parallel to A and the fitting origin lies within 3
        /// mm of the pipe's chain coordinate c.
        /// </summary>
        List<Cand> FitCands(Element pipe, XYZ A, double c)
        {
            var cs = new List<Cand>();
            ConnectorManager mgr = null;
            try { mgr = ((MEPCurve)pipe).ConnectorManager; } catch { }
            if (mgr == null) return cs;
            foreach (Connector con in mgr.Connectors) {
                IEnumerable<Connector> peers;
                try { peers = con.AllRefs.Cast<Connector>().ToList(); } catch { continue; }
                foreach (var p2 in peers) {
                    var fi = p2.Owner as FamilyInstance;
                    if (fi == null || fi.Id == pipe.Id) continue;
                    Transform tf;
                    try { tf = fi.GetTransform(); } catch { continue; }
                    var axes = new[] { Tuple.Create("LR", FamilyInstanceReferenceType.CenterLeftRight, tf.BasisX),
                        Tuple.Create("FB", FamilyInstanceReferenceType.CenterFrontBack, tf.BasisY) };
                    foreach (var ax in axes) {
                        var w = ToF(ax.Item3);
                        if (Math.Abs(w.X * A.X + w.Y * A.Y) < 0.999) continue;
                        if (Math.Abs(Proj(ToF(tf.Origin), A) - c) > 3 * MM) continue;
                        try {
                            foreach (Reference r in fi.GetReferences(ax.Item2))
                                cs.Add(new Cand { Label = "fitting-" + ax.Item1, Ref = r });
                        } catch { }
                    }
                }
            }
            return cs;
        }

        // read back: the values the dimension reports
        static List<double> Values(Dimension d)
        {
            var vs = new List<double>();
            if (d.NumberOfSegments == 0) {
                if (d.Value.HasValue) vs.Add(d.Value.Value); else vs.Add(-1);
            }
            else foreach (DimensionSegment sg in d.Segments)
                vs.Add(sg.Value.GetValueOrDefault(-1));
            return vs;
        }
        /// <summary>
        /// Creates a dimension in a subtransaction and keeps it only if every value is above 1e-6
        /// and, when cs is given, the sorted segment values match the sorted gaps between the
        /// expected positions within 3 mm; otherwise it rolls back, stores the first line of the
        /// message in mkFail and returns null.
        /// </summary>
        Dimension Mk(Line line, List<Reference> refs, List<double> cs)
        {
            var ra = new ReferenceArray();
            foreach (var r in refs) ra.Append(r);
            using (var sub = new SubTransaction(doc)) {
                sub.Start();
                try {
                    var nd = dimType != null ? doc.Create.NewDimension(view, line, ra, dimType)
                        : doc.Create.NewDimension(view, line, ra);
                    doc.Regenerate();
                    if (nd == null) throw new Exception("null");
                    var vs = Values(nd);
                    if (vs.Any(x => x <= 1e-6)) throw new Exception("invalid ref (value -1)");
                    if (cs != null) {
                        var exp = new List<double>();
                        // Example: cs = 0, 1.0, 1.5 gives expected gaps 1.0 and 0.5, sorted 0.5,
                        // 1.0; a reference on a pipe edge instead of its centre shifts a value
                        // beyond 3 mm and fails as "not centre".
                        for (int i = 0; i + 1 < cs.Count; i++) exp.Add(Math.Abs(cs[i + 1] - cs[i]));
                        exp.Sort(); vs.Sort();
                        if (vs.Count != exp.Count || vs.Where((g, i) => Math.Abs(g - exp[i]) > 3 * MM).Any())
                            throw new Exception("not centre");
                    }
                    sub.Commit();
                    return nd;
                } catch (Exception ex) {
                    mkFail = (ex.Message ?? "").Split('\n')[0]; sub.RollBack(); return null;
                }
            }
        }
        string mkFail = "";
        /// <summary>
        /// Line from a0 to a1 at offset p and depth ZLINE; a span under 1 mm is extended to 10 mm
        /// so Line.CreateBound gets a valid length.
        /// </summary>
        Line LineAt(XYZ A, XYZ B, double a0, double a1, double p)
        {
            if (Math.Abs(a1 - a0) < MM) a1 = a0 + 10 * MM;
            return Line.CreateBound(Wpt(A, B, a0, p, ZLINE), Wpt(A, B, a1, p, ZLINE));
        }
        /// <summary>
        /// Sorts the pairs by chain position so the line runs from the first to the last reference
        /// and cs is in order for Mk's check.
        /// </summary>
        Dimension MkPairs(XYZ A, XYZ B, double p, List<Pair> prs)
        {
            prs = prs.OrderBy(x => x.E.C).ToList();
            return Mk(LineAt(A, B, prs[0].E.C, prs[prs.Count - 1].E.C, p),
                prs.Select(x => x.R).ToList(), prs.Select(x => x.E.C).ToList());
        }
        // a detail line across the dimension direction at c, from b0 to b1;
        // its reference can be dimensioned where the element's cannot
        Tuple<DetailCurve, Reference> NewDetail(XYZ A, XYZ B, double c,
            double b0, double b1)
        {
            var dc = doc.Create.NewDetailCurve(view, Line.CreateBound(
                Wpt(A, B, c, b0, ZLINE), Wpt(A, B, c, b1, ZLINE)));
            doc.Regenerate();
            return Tuple.Create(dc, dc.GeometryCurve.Reference);
        }
        // two detail lines on a pipe: a short one at the point farthest from
        // the dimension line and a longer one at its middle; a skew pipe
        // gets both at its mid point
        List<Cand> DetailRefs(XYZ A, XYZ B, Ent it, double p)
        {
            // Only the first element of the entry is used for the extent along B.
            var l = it.Alts[0].Value;
            var s = ToF(l.GetEndPoint(0)); var e = ToF(l.GetEndPoint(1));
            double lo = Math.Min(Proj(s, B), Proj(e, B));
            double hi = Math.Max(Proj(s, B), Proj(e, B));
            double c1, cL;
            if (it.Skew) c1 = cL = it.PtB;
            else if (hi - lo > 1e-6) {
                double m = (lo + hi) / 2;
                cL = m;
                // The short line goes to whichever of the middle, 30 mm in from the low end, or 30
                // mm in from the high end lies farthest from the offset p; a pipe with no extent
                // along B uses its only coordinate.
                c1 = new[] { m, Math.Min(lo + 30 * MM, hi), Math.Max(hi - 30 * MM, lo) }
                    .OrderByDescending(x => Math.Abs(x - p)).First();
            } else c1 = cL = lo;
            var cs = new List<Cand>();
            // Half-lengths 10 mm and 100 mm; each line is recorded in details so DoChain can
            // delete whatever the final dimension does not use.
            foreach (var t in new[] { Tuple.Create("detail", c1, 10 * MM),
                                      Tuple.Create("detail-long", cL, 100 * MM) }) {
                try {
                    var dr = NewDetail(A, B, it.C, t.Item2 - t.Item3, t.Item2 + t.Item3);
                    if (dr.Item2 == null) { doc.Delete(dr.Item1.Id); continue; }
                    details.Add(new Detail { E = it, Dc = dr.Item1, R = dr.Item2 });
                    cs.Add(new Cand { Label = t.Item1, Ref = dr.Item2 });
                } catch (Exception ex) { mkFail = "detail line: " + ex.Message; }
            }
            return cs;
        }

        // a pipe entry is visible when one of its elements is shown in the view
        bool Visible(Ent it)
        {
            return it.Alts.Any(a => visible.Contains(Id(a.Key.Id)));
        }
        /// <summary>
        /// Picks a working reference per pipe by test-dimensioning it against an anchor: first the
        /// walls, then every pipe already resolved. Each test dimension is created and deleted
        /// again.
        /// </summary>
        void SolvePipes(XYZ A, XYZ B, double p, Ent lo, Ent hi, List<Ent> pipes)
        {
            var pool = new List<Tuple<double, Reference>>();
            foreach (var w in new[] { lo, hi }) {
                var r = WallRef(w);
                if (r != null) pool.Add(Tuple.Create(w.C, r));
            }
            // each pipe's candidate references: its own geometry lines and
            // the centre planes of the fittings on it
            foreach (var it in pipes) {
                it.Cands.Clear();
                // Skew pipes get no candidates here; only detail lines in DoChain can measure
                // them.
                if (it.Skew) continue;
                foreach (var pa in it.Alts) {
                    it.Cands.AddRange(GeoCands(pa.Key, pa.Value));
                    it.Cands.AddRange(FitCands(pa.Key, A, it.C));
                }
                it.Chosen = null;
            }
            // Builds a two-reference dimension from anchor position ac to the pipe; because Mk
            // checks the gap against the chain positions, only a reference on the pipe's centre
            // passes. Failure messages are counted in Why.
            Func<double, Reference, Ent, Reference, bool> canDim = (ac, ar, it, r) => {
                var test = new List<Pair> { new Pair(new Ent { C = ac }, ar), new Pair(it, r) };
                var td = MkPairs(A, B, p, test);
                if (td == null) { it.Why[mkFail] = it.Why.TryGetValue(mkFail, out int k) ? k + 1 : 1; return false; }
                doc.Delete(td.Id); return true;
            };
            // Two passes, so a pipe that found no anchor in the first pass can use one added by a
            // pipe later in the list.
            for (int pass = 0; pass < 2; pass++)
            foreach (var it in pipes) {
                if (it.Chosen != null) continue;
                foreach (var w in pool.ToList()) {
                    // Anchors within 1 mm of the pipe are skipped, since the segment would be near
                    // zero and Mk rejects values at or below 1e-6.
                    if (Math.Abs(w.Item1 - it.C) < MM) continue;
                    foreach (var cd in it.Cands)
                        if (canDim(w.Item1, w.Item2, it, cd.Ref)) {
                            it.Chosen = cd;
                            pool.Add(Tuple.Create(it.C, cd.Ref));   // a resolved pipe anchors the next
                            break;
                        }
                    if (it.Chosen != null) break;
                }
            }
            // no pipe reached an anchor: try the first two pipes against
            // each other
            if (!pipes.Any(x => x.Chosen != null) && pipes.Count >= 2) {
                var p0 = pipes[0]; var p1 = pipes[1];
                foreach (var c0 in p0.Cands) {
                    foreach (var c1 in p1.Cands)
                        if (canDim(p0.C, c0.Ref, p1, c1.Ref)) {
                            p0.Chosen = c0; p1.Chosen = c1; break; }
                    if (p0.Chosen != null) break;
                }
            }
            // a pipe nobody measures and the view does not show is hidden
            foreach (var it in pipes)
                if (it.Chosen == null && !Visible(it)) it.Hidden = true;
        }
        /// <summary>
        /// Builds one chain: places the line, resolves the pipes, tries the full chain, then a
        /// thread, then detail lines, and registers the result as an obstacle.
        /// </summary>
        void DoChain(string label, XYZ A, XYZ B, Ent lo0, Ent hi0, List<Ent> pipes0,
                     List<VFace> faces, double parLo, double parHi, bool prefHigh)
        {
            var raw = new List<Ent>();
            if (lo0 != null) raw.Add(lo0);
            raw.AddRange(pipes0);
            if (hi0 != null) raw.Add(hi0);
            // A chain needs at least one pipe and at least two references in all, counting walls.
            if (pipes0.Count == 0 || raw.Count < 2)
            {
                Say(label + ": skipped (only " + raw.Count + " reference)");
                return;
            }
            BuildCurWalls(faces, A, B);
            // The offset is chosen over the full span from the first to the last entry, before
            // crop filtering.
            double p = Place(A, B, raw[0].C, raw[raw.Count - 1].C, parLo, parHi, prefHigh);
            // Entries whose point on the chosen line is outside the crop are dropped; a wall
            // dropped here is no longer an end of the chain.
            var chain = raw.Where(it => InCropAB(A, B, it.C, p)).ToList();   // only what lies inside the crop
            int outs = raw.Count - chain.Count;
            var pipes = chain.Where(x => !x.IsWall).ToList();
            var lo = chain.Contains(lo0) ? lo0 : null;
            var hi = chain.Contains(hi0) ? hi0 : null;
            if (pipes.Count == 0) { Say(label + ": all references outside the view crop"); return; }
            SolvePipes(A, B, p, lo, hi, pipes);
            // the chain: walls at the ends, the resolved pipes between
            var seq = new List<Ent>();
            if (lo != null) seq.Add(lo);
            seq.AddRange(pipes.Where(x => x.Chosen != null));
            if (hi != null) seq.Add(hi);
            var pairs = new List<Pair>();
            foreach (var it in seq) {
                // A wall in a link whose reference cannot be made is left out of the pairs.
                var r = it.IsWall ? WallRef(it) : it.Chosen.Ref;
                if (r != null) pairs.Add(new Pair(it, r));
            }
            Dimension nd = null;
            var used = new List<Pair>();      // the pairs that became the dimension
            // The full chain is tried first; used keeps the pairs that made the dimension, for the
            // reports and for detail-line cleanup.
            if (pairs.Count >= 2) { nd = MkPairs(A, B, p, pairs); if (nd != null) used = pairs; }
            // the full chain failed: build a thread reference by reference,
            // starting from both walls, from each wall alone, or from none;
            // keep the one with the most pipes, then the most references
            if (nd == null && pairs.Count >= 2) {
                var wallEnts = new List<Ent>();
                foreach (var ww in new[] { lo, hi })
                    if (ww != null && WallRef(ww) != null) wallEnts.Add(ww);
                // structural first, then the nearest
                wallEnts = wallEnts.OrderBy(w => w.Struct ? 0 : 1).ThenBy(w => w.Dist).ToList();
                // Only pipes with candidate references can join a thread.
                var ents = pipes.Where(x => x.Cands.Count > 0).ToList();
                Func<List<Ent>, List<Pair>> thread = startWalls => {
                    var th = new List<Pair>();
                    // The thread grows from its first seed wall, or from the first pipe when no
                    // wall is given, adding pipes in order of distance from it; extra seed walls
                    // are tried last.
                    double baseC = startWalls.Count > 0 ? startWalls[0].C
                        : (ents.Count > 0 ? ents[0].C : 0);
                    if (startWalls.Count > 0)
                        th.Add(new Pair(startWalls[0], WallRef(startWalls[0])));
                    foreach (var it in ents.OrderBy(x => Math.Abs(x.C - baseC))
                              .Concat(startWalls.Skip(1)).ToList()) {
                        var rs = new List<Reference>();
                        if (it.IsWall) rs.Add(WallRef(it));
                        else {
                            // The chosen reference is tried first, then the other candidates; the
                            // first that keeps the growing dimension valid is kept.
                            if (it.Chosen != null) rs.Add(it.Chosen.Ref);
                            rs.AddRange(it.Cands.Where(c => it.Chosen == null
                                || !ReferenceEquals(c, it.Chosen)).Select(c => c.Ref));
                        }
                        foreach (var r in rs) {
                            var trial = new List<Pair>(th) { new Pair(it, r) };
                            // The first reference of a thread cannot be tested alone and is
                            // accepted as it is.
                            if (trial.Count < 2) { th = trial; break; }
                            var td = MkPairs(A, B, p, trial);
                            if (td != null) { doc.Delete(td.Id); th = trial; break; }
                        }
                    }
                    return th;
                };
                List<Pair> bestSet = null; int bestPipes = -1, bestLen = -1;
                // Seeds: both walls together, each wall alone, then none. The thread with the most
                // pipes wins and, among equals, the one with the most references, so a 5-reference
                // thread from both walls beats a 4-reference one from one wall with the same
                // pipes.
                foreach (var seeds in new List<List<Ent>>(
                    new List<List<Ent>> { wallEnts }.Concat(wallEnts.Select(w => new List<Ent> { w })
                    .Concat(new[] { new List<Ent>() }))))
                {
                    var th = thread(seeds);
                    int np = th.Count(x => !x.E.IsWall);
                    if (th.Count >= 2 && np > 0 && (np > bestPipes
                        || (np == bestPipes && th.Count > bestLen))) {
                        bestSet = th; bestPipes = np; bestLen = th.Count;
                    }
                }
                if (bestSet != null) { nd = MkPairs(A, B, p, bestSet); if (nd != null) used = bestSet; }
            }
            // visible pipes left out: detail lines across every visible pipe
            // and short ones on the walls; when that dimension works it
            // replaces the one above, else its lines go again
            bool detailUsed = false;
            // Visible, unhidden pipes that the dimension so far does not contain.
            var leftSolo = pipes.Where(x => !used.Any(u => u.E == x) && !x.Hidden && Visible(x)).ToList();
            if (leftSolo.Count > 0) {
                var sp = new List<Pair>();
                var dr = new List<DetailCurve>();
                foreach (var w in new[] { lo, hi }) if (w != null) {
                    // Wall detail line: on a face more than 40 mm across, at p clamped to 15 mm
                    // inside its ends; otherwise at its middle. A face from 0 to 304.8 mm with p
                    // beyond it gets the line at 289.8 mm.
                    var cw = w.BHi - w.BLo > 40 * MM ? Math.Min(Math.Max(p, w.BLo + 15 * MM), w.BHi - 15 * MM)
                        : (w.BLo + w.BHi) / 2;
                    try {
                        var t = NewDetail(A, B, w.C, cw - 10 * MM, cw + 10 * MM);
                        dr.Add(t.Item1);
                        sp.Add(new Pair(w, t.Item2) { W = t.Item1 });
                    } catch { }
                }
                foreach (var it in pipes)
                    if (!it.Hidden && Visible(it)) {
                        var dc = DetailRefs(A, B, it, p);
                        // Only the short detail line of each pipe is used in the dimension.
                        if (dc.Count > 0) sp.Add(new Pair(it, dc[0].Ref));
                    }
                var nd2 = sp.Count >= 2 ? MkPairs(A, B, p, sp) : null;
                if (nd2 != null) {
                    // A working detail dimension replaces the one found before, even when that one
                    // already existed.
                    if (nd != null) try { doc.Delete(nd.Id); } catch { }
                    nd = nd2;
                    used = sp.OrderBy(x => x.E.C).ToList();
                    detailUsed = true;
                    // wall lines are kept as details of their own
                    foreach (var x in sp)
                        if (!x.E.IsWall) x.E.Chosen = new Cand { Label = "detail", Ref = x.R };
                        else details.Add(new Detail { E = x.E, Dc = x.W, R = x.R });
                }
                else foreach (var dc in dr) try { doc.Delete(dc.Id); } catch { }
            }
            var refs = nd != null ? used.Select(u => u.R).ToList() : new List<Reference>();
            // Deletes the detail lines of this chain's pipes and walls that the final dimension
            // does not reference; lines of other chains stay.
            foreach (var dt in details.ToList())
                if ((pipes.Any(x => ReferenceEquals(x, dt.E) || x == dt.E)
                     || dt.E == lo || dt.E == hi) && !refs.Any(u => ReferenceEquals(u, dt.R)))
                { try { doc.Delete(dt.Dc.Id); } catch { }
                  details.Remove(dt); }
            // With no dimension the chain is reported with the last Mk failure and counted as
            // failed.
            if (nd == null) { Say(label + ": FAILED - no dimension Revit accepts (" + mkFail + ")");
                viewFailed++; return; }
            // in chain order
            used = used.OrderBy(x => x.E.C).ToList();
            // Registered over the extent of the references used, in chain order, so later chains
            // and the text pass avoid it.
            RegisterDim(nd, A, B, used[0].E.C, used[used.Count - 1].E.C, p, false);
            viewDims++;
            if (detailUsed) viewLines++;
            int pn = used.Count(x => !x.E.IsWall);
            Func<Ent, string> faceKind = w => w == null ? "-" : (w.Struct ? "STR" : "ARCH");
            string line = label + ": " + pn + " pipe(s), faces " + faceKind(lo) + " / " + faceKind(hi)
                + "   id " + Id(nd.Id) + "   values " + string.Join(" ",
                    Values(nd).Select(v => (Math.Round(v / MM).ToString(CultureInfo.InvariantCulture))));
            // Detail lines are separate elements, which the report notes as not following moved
            // pipes.
            if (detailUsed) line += "   ON DRAWING LINES (will not follow if the pipes move)";
            if (outs > 0) line += "   | " + outs + " outside crop removed";
            int hid = pipes.Count(x => x.Hidden);
            if (hid > 0) line += "   | " + hid + " hidden pipe(s) skipped";
            Say(line);
            foreach (var it in new[] { lo, hi }) if (it != null)
                Say("      face: " + (it.Struct ? "STR " : "ARCH ") + it.Info + ", "
                    + it.Dist + " mm");
            // what was left out
            foreach (var it in pipes.Where(x => !used.Any(u => u.E == x)))
                Say("      not in it: pipe " + string.Join(",", it.Alts.Select(a => Id(a.Key.Id)))
                    + (it.Hidden ? " (hidden in view)" : ""));
        }
        /// <summary>
        /// Turns pipes (element, line, point) into chain entries sorted by coordinate along A; a
        /// pipe within 5 mm of an entry's first member joins it. For C = 0, 3, 7, 12 mm the entries
        /// start at 0 (with 3) and 7 (with 12).
        /// </summary>
        List<Ent> MakeEntries(IEnumerable<Tuple<Element, Line, XYZ>> objs, XYZ A)
        {
            var raw = objs.Select(o => new { C = Proj(o.Item3, A), E = o.Item1, L = o.Item2 })
                .OrderBy(x => x.C).ToList();
            var byC = new List<Ent>();
            foreach (var r in raw) {
                if (byC.Count == 0 || r.C - byC[byC.Count - 1].C > 5 * MM) {
                    var e = new Ent { C = r.C };
                    e.Alts.Add(new KeyValuePair<Element, Line>(r.E, r.L));
                    byC.Add(e);
                } else byC[byC.Count - 1].Alts.Add(new KeyValuePair<Element, Line>(r.E, r.L));
            }
            return byC;
        }

        // ---------- groups of overlapping boxes ----------
        static List<List<int>> UnionGroups(List<double[]> boxes)
        {
            int n = boxes.Count; var parent = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            find = i => { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; };
            for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++) {
                var a = boxes[i]; var b = boxes[j];
                if (a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3])
                    parent[find(i)] = find(j);
            }
            // GroupBy keeps the order in which group roots first appear, so group order follows
            // the first member's index.
            return Enumerable.Range(0, n).GroupBy(find).Select(g => g.ToList()).ToList();
        }

        // ---------- the tool's mark ----------
        const string MarkTool = "DimViews";
        /// <summary>
        /// Identifies the mark schema; Lookup reuses it when the document already contains it.
        /// </summary>
        static readonly Guid MarkGuid = new Guid("8b7f1d3e-2c4a-4f6b-9a1e-5d3c7b9e0a21");
        Schema schema;
        /// <summary>
        /// Cached per engine; null when lookup and creation fail, so Mark then writes nothing and
        /// IsMarked always answers false.
        /// </summary>
        Schema MarkSchema()
        {
            if (schema != null) return schema;
            try {
                schema = Schema.Lookup(MarkGuid);
                if (schema == null) {
                    var sb = new SchemaBuilder(MarkGuid);
                    sb.SetReadAccessLevel(AccessLevel.Public);
                    sb.SetWriteAccessLevel(AccessLevel.Public);
                    sb.SetSchemaName("OBNEVAN_DimViews");      // <= 63 characters
                    sb.AddSimpleField("Tool", typeof(string));
                    schema = sb.Finish();
                }
            } catch { schema = null; }
            return schema;
        }
        void Mark(Element e)
        {
            var s = MarkSchema(); if (s == null) return;
            try {
                // Stores the Tool field; IsMarked checks only that a valid entity of this schema
                // exists, not the stored value.
                var en = new Entity(s); en.Set(s.GetField("Tool"), MarkTool);
                e.SetEntity(en);
            } catch { }
        }
        bool IsMarked(Element e)
        {
            var s = MarkSchema(); if (s == null) return false;
            try { var en = e.GetEntity(s); return en != null && en.IsValid(); }
            catch { return false; }
        }
        // only what carries the tool's mark is removed; hand-placed
        // dimensions and lines stay
        void ClearOld()
        {
            // Runs inside RunView's transaction before anything is placed; OldRemoved counts
            // dimensions only, drawing lines are just reported.
            int removed = 0, cleared = 0;
            foreach (var d in new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Dimension)).ToElements()) {
                if (!IsMarked(d)) continue;
                try { doc.Delete(d.Id); removed++; } catch { }
            }
            // the drawing lines left in the view
            foreach (var e in new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(CurveElement)).ToElements()) {
                if (!IsMarked(e)) continue;
                try { doc.Delete(e.Id); cleared++; } catch { }
            }
            if (removed + cleared > 0) Say("   old AUTO DIM output removed: "
                + removed + " dimension(s), " + cleared + " drawing line(s)");
            OldRemoved += removed;
        }
        // the dimensions still in the view are the user's: they stay,
        // their texts are not moved, and they are obstacles for the new ones
        void RegisterExisting()
        {
            // Every dimension still in the view after ClearOld is registered with fix set, so its
            // line and texts block new dimensions and its texts are never moved.
            int n = 0;
            foreach (Dimension d in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Dimension)).Cast<Dimension>()) {
                try {
                    var ln = d.Curve as Line; if (ln == null) continue;
                    // A is the dimension line's direction in the screen plane, B perpendicular to
                    // it; a line pointing along the viewer axis is skipped.
                    var du = ToF(ln.Direction); double m = Math.Sqrt(du.X * du.X + du.Y * du.Y);
                    if (m < 1e-6) continue;
                    var A = new XYZ(du.X / m, du.Y / m, 0);
                    var B = new XYZ(-A.Y, A.X, 0);
                    var vals = new List<double>();
                    double p;
                    if (d.NumberOfSegments > 0) {
                        foreach (DimensionSegment seg in d.Segments) {
                            // Extent from each segment's origin plus or minus half its value: an
                            // origin at A-coordinate 5 with value 2 covers 4 to 6.
                            var mid = Proj(ToF(seg.Origin), A);
                            var g = seg.Value.GetValueOrDefault();
                            vals.Add(mid - g / 2); vals.Add(mid + g / 2);
                        }
                        // The offset of the line is taken from the first segment's origin along B.
                        p = Proj(ToF(d.Segments.Cast<DimensionSegment>().First().Origin), B);
                    } else {
                        double mid = Proj(ToF(d.Origin), A), g = d.Value.GetValueOrDefault();
                        vals.Add(mid - g / 2); vals.Add(mid + g / 2);
                        p = Proj(ToF(d.Origin), B);
                    }
                    RegisterDim(d, A, B, vals.Min(), vals.Max(), p, true);
                    n++;
                } catch { }
            }
            if (n > 0) Say("   hand-made dimensions kept as obstacles: " + n);
        }

        // ---------- view plane ----------
        double? ViewZ(PlanViewPlane plane)
        {
            try {
                var vr = ((ViewPlan)view).GetViewRange();
                var level = doc.GetElement(vr.GetLevelId(plane)) as Level;
                if (level == null) return null;
                return level.ProjectElevation + vr.GetOffset(plane);
            } catch { return null; }
        }
        /// <summary>
        /// Resets all per-view state and derives the screen frame, crop, visible pipes, scale
        /// sizes, geometry modes, face categories, model sources and heights for view v.
        /// </summary>
        void Setup(Autodesk.Revit.DB.View v)
        {
            view = v;
            isSection = !(v is ViewPlan);
            // A section uses the view's right, up and view directions; a plan uses the world axes.
            if (isSection) { FR = v.RightDirection.Normalize();
                FU = v.UpDirection.Normalize(); FN = v.ViewDirection.Normalize(); }
            else { FR = XYZ.BasisX; FU = XYZ.BasisY; FN = XYZ.BasisZ; }
            crop = BuildCrop();
            obst = new List<Obst>(); curWalls = new List<double[]>();
            dims = new List<DimRec>(); details = new List<Detail>();
            visible = new HashSet<long>(new FilteredElementCollector(doc, v.Id)
                .OfClass(typeof(Pipe)).ToElementIds().Select(Id));
            double sc = Math.Max(1, v.Scale);
            // At scale 50: H is about 0.41 ft, BAND about 0.62, START about 0.49, STEP about 0.16
            // and SPAN about 6.56 ft.
            H = sc / 121.92; BAND = 1.5 * H; START = sc / 101.6; STEP = sc / 304.8; SPAN = sc / 7.62;
            // Geometry modes in the order GeoCands tries them: the view with and without hidden
            // objects, then fine, medium and coarse detail.
            geoModes = new List<KeyValuePair<string, Options>> {
                new KeyValuePair<string, Options>("view+hidden", MkOpt(v, true, null)),
                new KeyValuePair<string, Options>("view", MkOpt(v, false, null)),
                new KeyValuePair<string, Options>("fine", MkOpt(null, true, ViewDetailLevel.Fine)),
                new KeyValuePair<string, Options>("medium", MkOpt(null, true, ViewDetailLevel.Medium)),
                new KeyValuePair<string, Options>("coarse", MkOpt(null, true, ViewDetailLevel.Coarse)),
            };
            // Walls are collected separately by class in GatherFaces, so they are not listed here.
            faceCats = new List<BuiltInCategory> {
                BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralFraming
            };
            // floors give faces in a section only
            if (isSection) faceCats.Add(BuiltInCategory.OST_Floors);
            // The host model always comes first, with the identity transform.
            sources = new List<Src> { new Src { Doc = doc, T = Transform.Identity, Link = null, IsSe = false } };
            foreach (var li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()) {
                var ld = li.GetLinkDocument(); if (ld == null) continue;
                // Links hidden in the view are skipped; when that cannot be read the link is kept.
                try { if (li.IsHidden(v)) continue; } catch { }
                var nm = (li.Name ?? "").ToUpperInvariant();
                // A link counts as structural when its name, in upper case, contains "-SE-",
                // "STRUCT" or "_SE_".
                bool se = nm.Contains("-SE-") || nm.Contains("STRUCT") || nm.Contains("_SE_");
                sources.Add(new Src { Doc = ld, T = li.GetTotalTransform(), Link = li, IsSe = se });
            }
            // In a section the cut depth is the view origin's depth and the beam range is only
            // 0.01 ft each way, so beams must cross the section plane.
            if (isSection) { ZC = v.Origin.DotProduct(FN); ZTOP = ZC + 0.01; ZBOT = ZC - 0.01; ZLINE = ZC; }
            else {
                double genelev = 0;
                try { genelev = ((ViewPlan)v).GenLevel.ProjectElevation; } catch { }
                // In a plan, missing planes fall back to 4 ft above the level for the cut, 10 ft
                // above the cut for the top and 10 ft below it for the bottom; ZLINE starts at the
                // level and ProbePlane refines it.
                ZC = ViewZ(PlanViewPlane.CutPlane) ?? (genelev + 4);
                ZTOP = ViewZ(PlanViewPlane.TopClipPlane) ?? (ZC + 10);
                ZBOT = ViewZ(PlanViewPlane.ViewDepthPlane) ?? ViewZ(PlanViewPlane.BottomClipPlane) ?? (ZC - 10);
                ZLINE = genelev;
            }
            viewDims = viewLines = viewFailed = 0;
        }
        // the height a detail line really gets in this view, off a test line
        void ProbePlane()
        {
            try {
                double x0 = crop != null ? crop[0][0] : 0, y0 = crop != null ? crop[0][1] : 0;
                var dc = doc.Create.NewDetailCurve(view, Line.CreateBound(
                    ToW(new XYZ(x0, y0, ZLINE)), ToW(new XYZ(x0 + 1, y0, ZLINE))));
                doc.Regenerate();
                ZLINE = ToF(dc.GeometryCurve.GetEndPoint(0)).Z;
                doc.Delete(dc.Id);
            } catch { }
        }

        /// <summary>
        /// True when the element or any element up to two connector hops away is in ids, so a pipe
        /// joined to a tagged pipe through one fitting counts.
        /// </summary>
        static bool Touches(Element el, HashSet<long> ids)
        {
            if (ids.Contains(Id(el.Id))) return true;
            var seen = new HashSet<long> { Id(el.Id) };
            var front = new List<Element> { el };
            for (int depth = 0; depth < 2; depth++) {
                var nxt = new List<Element>();
                foreach (var f in front) {
                    ConnectorManager mgr = null;
                    try { mgr = f is MEPCurve ? ((MEPCurve)f).ConnectorManager
                            : (f as FamilyInstance)?.MEPModel?.ConnectorManager; }
                    catch { }
                    if (mgr == null) continue;
                    foreach (Connector c in mgr.Connectors) {
                        try { foreach (Connector peer in c.AllRefs) {
                            var e = peer.Owner; if (e == null) continue;
                            long pid = Id(e.Id);
                            if (ids.Contains(pid)) return true;
                            if (seen.Add(pid)) nxt.Add(e);
                        } } catch { }
                    }
                }
                front = nxt;
            }
            return false;
        }
        /// <summary>
        /// Dimensions one view in one transaction and adds its counts to the engine totals.
        /// </summary>
        public void RunView(Autodesk.Revit.DB.View v)
        {
            Setup(v);
            Say("== " + (isSection ? "SECTION" : "PLAN") + ": " + v.Name + "  (1:" + v.Scale + ")");
            var tagged = new HashSet<long>();
            List<Pipe> pipesInView;
            // With a pick the tags are not read, so tagged stays empty and no group is filtered
            // out.
            if (picked.Count > 0) {
                // the picked pipes only
                pipesInView = picked.Select(i => doc.GetElement(i) as Pipe)
                    .Where(x => x != null).ToList();
            } else {
                foreach (IndependentTag t in new FilteredElementCollector(doc, v.Id)
                            .OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                    try {
                        foreach (ElementId tid in t.GetTaggedLocalElementIds())
                            if (doc.GetElement(tid) is Pipe) tagged.Add(Id(tid));
                    } catch { }
                pipesInView = new FilteredElementCollector(doc, v.Id)
                    .OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            }
            var P = new List<PipeRec>(); var RIS = new List<RiserRec>();
            foreach (var p in pipesInView) {
                var lc = p.Location as LocationCurve; var l = lc != null ? lc.Curve as Line : null;
                if (l == null) continue;
                var s = ToF(l.GetEndPoint(0)); var e = ToF(l.GetEndPoint(1));
                // length in the view plane; a short one is seen end-on
                double dx = e.X - s.X, dy = e.Y - s.Y, len = Math.Sqrt(dx * dx + dy * dy);
                // Under 5 mm of screen length the pipe is seen end-on: in a section every such
                // pipe counts, in a plan only those whose diameter is within 3 of a configured
                // riser diameter, and only when inside the crop.
                if (len < 5 * MM) { double dia = AutoDimCommand.DiaMm(p);
                    // end-on: every pipe in a section, in a plan only the
                    // riser diameters of the settings
                    if ((isSection || riserDias.Any(d => Math.Abs(dia - d) <= 3))
                        && InCrop(s.X, s.Y))
                        RIS.Add(new RiserRec { El = p, Crv = l, Pt = s,
                            R = p.Diameter / 2, Dia = dia }); continue; }
                if (len < MinLen) continue;   // parts: a piece shorter than the limit is left out
                // A pipe counts when any of its sampled points lies in the crop.
                if (CurveInCrop(s, e)) P.Add(new PipeRec { El = p, Crv = l, Sf = s, Ef = e,
                    Dx = dx / len, Dy = dy / len, L = len,
                    Ang = (Math.Atan2(dy, dx) * 180 / Math.PI % 90 + 90) % 90 });
            }
            // pipes whose boxes, grown by the gap, overlap form one group
            var groups = UnionGroups(P.Select(q => new[] {
                Math.Min(q.Sf.X, q.Ef.X) - GAP / 2, Math.Min(q.Sf.Y, q.Ef.Y) - GAP / 2,
                Math.Max(q.Sf.X, q.Ef.X) + GAP / 2, Math.Max(q.Sf.Y, q.Ef.Y) + GAP / 2 }).ToList())
                .Select(g => g.Select(i => P[i]).ToList()).ToList();
            // with tags in the view, only the groups that reach a tagged pipe
            if (tagged.Count > 0) groups = groups.Where(g => g.Any(q => Touches(q.El, tagged))).ToList();
            Say("   pipes along the view " + P.Count + " in " + groups.Count
                + " group(s)   seen end-on " + RIS.Count + "   (" + cropSrc + ")");
            // Views with nothing to dimension still count as done but open no transaction.
            if (groups.Count == 0 && RIS.Count == 0) { Say("   nothing to dimension"); ViewsDone++; return; }

            using (var t = new Transaction(doc, "OBNEVAN AUTO DIM - " + v.Name)) {
                // FailLog drops warnings, and failures are cleared after a rollback.
                var fo = t.GetFailureHandlingOptions();
                fo.SetFailuresPreprocessor(new FailLog());
                fo.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fo);
                t.Start();
                // Old marked output goes first so it is not kept as an obstacle; ProbePlane must
                // run before anything uses ZLINE.
                ClearOld();
                ProbePlane();
                BuildObstacles();             // before anything is placed - so the
                RegisterExisting();           // placed dims and texts obstruct the rest

                // Centre and axes of each group, used later to orient nearby risers.
                var spans = new List<Tuple<double, double, XYZ, XYZ>>();
                string hv = isSection ? "H" : "X", vv = isSection ? "V" : "Y";
                int gi = 0;
                foreach (var g in groups) {
                    gi++;
                    if (Shift()) { Stopped = true; break; }
                    // main direction of the group: the angle with the most
                    // pipe length within the tolerance; pipes across are
                    // dimensioned in the other direction
                    double ang = 0;
                    // In a section the axes stay the screen axes.
                    if (!isSection) {
                        double best = -1;
                        foreach (var it in g) {
                            double score = g.Where(j => Math.Min(Math.Abs(it.Ang - j.Ang),
                                90 - Math.Abs(it.Ang - j.Ang)) <= ANG_TOL).Sum(j => j.L);
                            if (score > best) { best = score; ang = it.Ang; }
                        }
                    }
                    double rad = ang * Math.PI / 180;
                    var U = new XYZ(Math.Cos(rad), Math.Sin(rad), 0);
                    var V = new XYZ(-Math.Sin(rad), Math.Cos(rad), 0);
                    // runU run along U and ps along V within COS_TOL; the rest are skew when
                    // within the looser COS_SK of one axis, and otherwise belong to no chain.
                    var runU = g.Where(it => Math.Abs(it.Dx * U.X + it.Dy * U.Y) >= COS_TOL).ToList();
                    var ps = g.Where(it => !runU.Contains(it) && Math.Abs(it.Dx * V.X + it.Dy * V.Y) >= COS_TOL).ToList();
                    var skU = new List<PipeRec>(); var skV = new List<PipeRec>();
                    foreach (var it in g) {
                        if (runU.Contains(it) || ps.Contains(it)) continue;
                        if (Math.Abs(it.Dx * U.X + it.Dy * U.Y) >= COS_SK) skU.Add(it);
                        else if (Math.Abs(it.Dx * V.X + it.Dy * V.Y) >= COS_SK) skV.Add(it);
                    }
                    // a skew pipe's reference point is its middle
                    foreach (var it in skU.Concat(skV))
                        it.Mid = new XYZ((it.Sf.X + it.Ef.X) / 2, (it.Sf.Y + it.Ef.Y) / 2, it.Sf.Z);
                    // Screen extent of the group's end points along U and V, and a world-axis box
                    // grown by MAXD for the face search.
                    var po = g.SelectMany(q => new[] { q.Sf, q.Ef }).ToList();
                    double uMin = po.Min(q => Proj(q, U)), uMax = po.Max(q => Proj(q, U));
                    double vMin = po.Min(q => Proj(q, V)), vMax = po.Max(q => Proj(q, V));
                    spans.Add(Tuple.Create(po.Average(q => q.X), po.Average(q => q.Y), U, V));
                    var gf = GatherFaces(po.Min(q => q.X) - MAXD, po.Min(q => q.Y) - MAXD,
                        po.Max(q => q.X) + MAXD, po.Max(q => q.Y) + MAXD);
                    // Direction 0 dimensions along U and measures the pipes running along V plus
                    // the skew ones near V; direction 1 the reverse. The line prefers the high
                    // side only in direction 0.
                    for (int dir = 0; dir < 2; dir++) {
                        bool du = (dir == 0);
                        if (Parts && du) continue;   // parts: only the chain across the bundle
                        XYZ A = du ? U : V, B = du ? V : U;
                        var cand = (du ? ps : runU).Concat(du ? skV : skU).ToList();
                        var entries = MakeEntries(cand.Select(it => Tuple.Create<Element, Line, XYZ>(it.El, it.Crv, it.Mid ?? it.Sf)), A);
                        // An entry holding a single skew pipe is flagged Skew, with its middle's
                        // coordinate along B for DetailRefs.
                        foreach (var en in entries)
                            if (en.Alts.Count == 1) {
                                var pr = cand.FirstOrDefault(m => m.Mid != null && m.El.Id == en.Alts[0].Key.Id);
                                if (pr != null) { en.Skew = true; en.PtB = Proj(pr.Mid, B); }
                            }
                        // Without entries the walls are sought around the group's extent along A.
                        double plo = entries.Count > 0 ? entries[0].C : (du ? uMin : vMin);
                        double phi = entries.Count > 0 ? entries[entries.Count - 1].C : (du ? uMax : vMax);
                        Ent lo, hi; WallsFor(gf, A, B, plo, phi, du ? vMin : uMin, du ? vMax : uMax, out lo, out hi);
                        // Offsets start beyond the pipes running along the line, so it does not
                        // sit on them.
                        var psb = (du ? runU : ps).SelectMany(q => new[] { Proj(q.Sf, B), Proj(q.Ef, B) }).ToList();
                        double parLo = psb.Count > 0 ? psb.Min() : (du ? vMin : uMin);   // no pipes along:
                        double parHi = psb.Count > 0 ? psb.Max() : (du ? vMax : uMax);   // the group's extent
                        if (Parts) {
                            // across the bundle: beside the column it starts from, else at its
                            // middle; Place then looks for the clearest spot from there
                            var col = new[] { lo, hi }.FirstOrDefault(w => w != null && w.Rank == 2);
                            // Parts mode: the line sits at the middle of a column face clamped
                            // into the group's U range, else at the middle of that range, and
                            // Place searches outward from there.
                            parLo = parHi = col != null ? Math.Max(uMin, Math.Min(uMax, (col.BLo + col.BHi) / 2)) : (uMin + uMax) / 2;
                        }
                        DoChain("   Group " + gi + " " + (du ? hv : vv),
                            A, B, lo, hi, entries, gf, parLo, parHi, du);
                    }
                }
                // risers: near ones grouped, one point per position, each
                // dimensioned to one wall
                if (RIS.Count > 0 && !Stopped) {
                    // 0 for a riser that spans the cut height, otherwise the distance from the cut
                    // to its nearer end.
                    Func<RiserRec, double> zscore = q => {
                        double z0 = ToF(q.Crv.GetEndPoint(0)).Z, z1 = ToF(q.Crv.GetEndPoint(1)).Z;
                        double zlo = Math.Min(z0, z1), zhi = Math.Max(z0, z1);
                        return (zlo - 1e-6 <= ZC && ZC <= zhi + 1e-6) ? 0 : Math.Min(Math.Abs(ZC - zlo), Math.Abs(ZC - zhi));
                    };
                    // Risers within GAP of each other form one cluster, like the pipe groups.
                    var rb = RIS.Select(r => new[] { r.Pt.X - GAP / 2, r.Pt.Y - GAP / 2,
                        r.Pt.X + GAP / 2, r.Pt.Y + GAP / 2 }).ToList();
                    int ri = 0;
                    foreach (var mem in UnionGroups(rb)) {
                        ri++;
                        if (Shift()) { Stopped = true; break; }
                        var raw = mem.Select(i => RIS[i]).ToList();
                        // overlapping risers form one point
                        var yb = raw.Select(r => new[] { r.Pt.X - r.R, r.Pt.Y - r.R,
                            r.Pt.X + r.R, r.Pt.Y + r.R }).ToList();
                        var pts = new List<Tuple<RiserRec, List<RiserRec>>>();
                        foreach (var mem2 in UnionGroups(yb)) {
                            var grp = mem2.Select(i => raw[i]).ToList();
                            var near = new List<List<RiserRec>>();
                            foreach (var q in grp) {
                                var same = near.FirstOrDefault(a => Math.Sqrt(Math.Pow(q.Pt.X - a[0].Pt.X, 2)
                                    + Math.Pow(q.Pt.Y - a[0].Pt.Y, 2)) <= 5 * MM);
                                if (same != null) same.Add(q); else near.Add(new List<RiserRec> { q });
                            }
                            // The position whose closest riser lies nearest the cut is kept;
                            // visible risers are preferred and sorted by zscore, and the first
                            // stands for the point.
                            var best = near.OrderBy(a => a.Min(zscore)).First();
                            // the ones the view shows win; nearest to the cut first
                            var vis = best.Where(q => visible.Contains(Id(q.El.Id))).ToList();
                            if (vis.Count == 0) vis = best;
                            vis = vis.OrderBy(zscore).ToList();
                            pts.Add(Tuple.Create(vis[0], vis));
                        }
                        double rcx = pts.Average(r => r.Item1.Pt.X), rcy = pts.Average(r => r.Item1.Pt.Y);
                        XYZ U, V;
                        // A plan uses the axes of the nearest pipe group, or the view's right
                        // direction when there are none; a section uses the screen axes.
                        if (spans.Count > 0 && !isSection) {
                            // the directions of the nearest pipe group
                            var best = spans.OrderBy(f => (f.Item1 - rcx) * (f.Item1 - rcx)
                                + (f.Item2 - rcy) * (f.Item2 - rcy)).First();
                            U = best.Item3; V = best.Item4;
                        } else if (isSection) { U = XYZ.BasisX; V = XYZ.BasisY; }
                        else {
                            var right = ToF(v.RightDirection);
                            U = new XYZ(right.X, right.Y, 0).Normalize(); V = new XYZ(-U.Y, U.X, 0);
                        }
                        double maxr = pts.Max(r => r.Item1.R);
                        var rf = GatherFaces(pts.Min(r => r.Item1.Pt.X) - MAXD,
                            pts.Min(r => r.Item1.Pt.Y) - MAXD, pts.Max(r => r.Item1.Pt.X) + MAXD,
                            pts.Max(r => r.Item1.Pt.Y) + MAXD);
                        string lab = isSection ? "Pipes end-on" : "Risers";
                        for (int du = 0; du < 2; du++) {
                            bool ud = (du == 0);
                            XYZ A = ud ? U : V, B = ud ? V : U;
                            // Every riser of a point uses the representative's position, so they
                            // merge into one entry with several elements.
                            var entries = MakeEntries(pts.SelectMany(r => r.Item2.Select(q => Tuple.Create<Element, Line, XYZ>(q.El, q.Crv, r.Item1.Pt))), A);
                            var rbv = pts.Select(r => Proj(r.Item1.Pt, B)).ToList();
                            Ent lo, hi; WallsFor(rf, A, B, entries[0].C, entries[entries.Count - 1].C,
                                rbv.Min() - maxr, rbv.Max() + maxr, out lo, out hi);
                            // Only one wall is kept: the nearest structural one when there is any,
                            // else the nearest; the other side is dropped so the chain runs from
                            // that wall through the risers.
                            var two = new List<Ent> { lo, hi }.Where(w => w != null).ToList();
                            if (two.Count > 0) {
                                // one wall only: a structural one if there is,
                                // the nearest
                                var stru = two.Where(w => w.Struct).ToList();
                                var keep = (stru.Count > 0 ? stru : two).OrderBy(w => w.Dist).First();
                                if (keep == lo) hi = null; else lo = null;
                            }
                            DoChain("   " + lab + " " + ri + " " + (ud ? hv : vv)
                                + " (" + pts.Count + ")", A, B, lo, hi, entries, rf,
                                rbv.Min() - maxr, rbv.Max() + maxr, ud);
                        }
                    }
                }
                // ---------- restyling ----------
                // detail lines drawn on pipes are shown white; every detail
                // line the tool made carries its mark
                foreach (var dd in details) {
                    if (!dd.E.IsWall) {
                        try {
                            var og = new OverrideGraphicSettings();
                            og.SetProjectionLineColor(new Autodesk.Revit.DB.Color(255, 255, 255));
                            og.SetProjectionLineWeight(1);
                            view.SetElementOverrides(dd.Dc.Id, og);
                        } catch { }
                    }
                    Mark(dd.Dc);          // the Clear button knows it is the tool's
                }
                // the tool's own dimensions get the mark, so the next run
                // or Clear can remove them
                foreach (var dd in dims) if (!dd.Fixed) Mark(dd.Dim);
                int moved = 0;
                // The text pass runs after every chain and riser is placed, so each text is
                // checked against all of them; an exception there skips moving but still commits.
                try { moved = FixTexts(); } catch { }
                if (moved > 0) Say("   texts moved to stay clear: " + moved);
                t.Commit();
            }

            Say("   dimensions " + viewDims
                + (viewLines > 0 ? "   on drawing lines " + viewLines : "")
                + (viewFailed > 0 ? "   failed " + viewFailed : ""));
            Say("");
            // Totals are added even when the run was stopped with Shift.
            ViewsDone++; DimsMade += viewDims; OnLines += viewLines; Failed += viewFailed;
        }

        // ---------- records ----------
        class Obst { public string Kind; public double[] Dir;
            public double[] X = new double[4]; public double[] Y = new double[4]; }
        /// <summary>
        /// A model to search for faces: the host or a link, with the transform from its coordinates
        /// to the host and whether its name marks it as structural.
        /// </summary>
        class Src { public Document Doc; public Transform T; public RevitLinkInstance Link; public bool IsSe; }
        /// <summary>
        /// A face in screen coordinates: N normal, O a point on it, Pts outline points, with its
        /// reference, its link and whether it is structural or a beam.
        /// </summary>
        class VFace { public XYZ N, O; public List<XYZ> Pts; public Reference Ref;
            public RevitLinkInstance Link; public bool St, Beam; public string Info;
            /// <summary>For AUTO DIM PARTS: 2 structural column, 1 structural wall, 0 wall, -1 other.</summary>
            public int Rank; }
        /// <summary>
        /// A reference tried for a pipe, labelled by where it came from.
        /// </summary>
        class Cand { public string Label; public Reference Ref; }
        /// <summary>
        /// One position in a chain, at C along A: either a wall face (IsWall, WRef, its extent
        /// BLo..BHi across and Dist in mm to the pipes) or one or more pipes merged within 5 mm
        /// (Alts), with their candidates, the chosen one and failure counts in Why.
        /// </summary>
        class Ent
        {
            public double C; public bool IsWall; public Reference WRef;
            public RevitLinkInstance Link; public bool Struct; public string Info;
            public int Dist, Rank; public double BLo, BHi;
            public bool Skew, Hidden; public double PtB;
            public Cand Chosen;
            public List<KeyValuePair<Element, Line>> Alts = new List<KeyValuePair<Element, Line>>();
            public List<Cand> Cands = new List<Cand>();
            public Dictionary<string, int> Why = new Dictionary<string, int>();
        }
        /// <summary>
        /// An entry with the reference used for it; W holds the detail curve when the reference is
        /// a line drawn on a wall.
        /// </summary>
        class Pair
        {
            public Ent E; public Reference R; public DetailCurve W;
            public Pair(Ent e, Reference r) { E = e; R = r; }
        }
        /// <summary>
        /// A placed or existing dimension in chain coordinates: line offset P over A0..A1, Texts
        /// refreshed by the text pass, Fixed for hand-made ones.
        /// </summary>
        class DimRec { public Dimension Dim; public XYZ A, B; public double P, A0, A1; public bool Fixed;
            public List<TextBox> Texts = new List<TextBox>(); }
        /// <summary>
        /// Obj is the DimensionSegment or Dimension whose text it stands for; A and B give the
        /// centre, W and Hh the size, Z the depth.
        /// </summary>
        class TextBox { public object Obj; public double A, B, W, Hh, Z; }
        /// <summary>
        /// A detail line drawn for an entry, with the reference a dimension can use.
        /// </summary>
        class Detail { public Ent E; public DetailCurve Dc; public Reference R; }
        /// <summary>
        /// A pipe running in the view plane: screen end points, unit direction, length, folded
        /// angle, and Mid set only for skew pipes.
        /// </summary>
        class PipeRec { public Pipe El; public Line Crv; public XYZ Sf, Ef;
            public double Dx, Dy, L, Ang; public XYZ Mid; }
        /// <summary>
        /// A pipe seen end-on: its screen point, radius and diameter.
        /// </summary>
        class RiserRec { public Pipe El; public Line Crv; public XYZ Pt; public double R, Dia; }
        // warnings are dropped so the transaction runs through
        class FailLog : IFailuresPreprocessor
        {
            /// <summary>
            /// Only warnings are deleted; errors stay and Continue lets Revit handle them as usual.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor m in fa.GetFailureMessages())
                    try { if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m); }
                    catch { }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
