/*
 * Tracks clashes from an imported clash report against the open Revit model and keeps them in a
 * JSON tracking file. Load parses and merges the report into the shared state St, picks the
 * coordinate frame of the clash points, then resolves each clash's elements in the host or a link,
 * stores a geometry signature and baseline overlap, and snapshots the signatures of all elements
 * in the MepCats categories. Recheck compares current signatures with the stored ones and, for
 * changed or forced clashes, re-measures solid overlap and mesh clearance to mark them resolved or
 * still clashing. Scan searches new overlaps only for elements whose signature differs from the
 * snapshot. Load, Recheck and Scan each write St back through Save.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Control = System.Windows.Forms.Control;

namespace VelreRel
{
    // Clash tracking against the live model: a Navisworks report is merged into the tracking file, and every clash is
    // looked up by element id in the model and its links and rechecked on the real geometry.
    internal class ClashEngine
    {
        /// <summary>
        /// Empty until Load derives it from the report's folder; while it stays empty, Save writes
        /// no tracking file and only saves the settings.
        /// </summary>
        public string StatePath = ""; // current file's tracking JSON
        /// <summary>
        /// DocHash ends the tracking file name after the sanitised title, and DocId must equal a
        /// loaded state's DocId for StateOk to accept that state.
        /// </summary>
        public string DocTitle = "", DocId = "", DocHash = ""; // tracking file name: OBNEVAN_Clash\<Title>_<hash>.json
        /// <summary>
        /// Shared tracking state that every command reads and changes; Load replaces it with the
        /// file on disk only when that file passes StateOk.
        /// </summary>
        public ClashState St;
        /// <summary>
        /// Settings object; Save records StatePath under DocId in S.StatePaths before saving the
        /// settings.
        /// </summary>
        public ClashManagerSettings S;
        /// <summary>
        /// Progress sink for the long loops, a no-op until a caller assigns one.
        /// </summary>
        public Action<string> Status = x => { };
        /// <summary>
        /// One line per clash handled by the last Load, Recheck or Scan; each of them clears it
        /// first.
        /// </summary>
        public List<string> Report = new List<string>();
        /// <summary>
        /// Filled by LinkFor on first use and then kept for the engine's lifetime, keyed by the
        /// lower-cased link id.
        /// </summary>
        private Dictionary<string, RevitLinkInstance> _links;

        /// <summary>
        /// Host document that every lookup, collector and transaction in this class runs against.
        /// </summary>
        public Document Doc;
        /// <summary>
        /// Overlap at or below this volume counts as no overlap in Overlap, Recheck and Scan.
        /// </summary>
        public const double VolEps = 1e-6; // ft3  (about 0.028 cm3)
        /// <summary>
        /// Cubic feet to cubic centimetres (30.48 cubed); used only to format report text.
        /// </summary>
        public const double Ft3ToCm3 = 28316.8466;
        /// <summary>
        /// Triangulation level passed to Face.Triangulate in MeshNear; a coarser mesh raises the
        /// measured error that WithinClearance adds as slack.
        /// </summary>
        private const double ClearLod = 0.8;
        private const double ClearMargin = 0.0016404199475065617; // 0.5 mm in feet
        /// <summary>
        /// Upper bound on triangle pairs WithinClearance will compare; e.g. 700 x 600 triangles
        /// give 420000 pairs, so the answer is null instead of a long pairwise loop.
        /// </summary>
        private const long ClearMaxPairs = 400000L;
        /// <summary>
        /// Categories treated as the host's own elements: they feed the snapshot, the list of
        /// changed elements in Scan, and Scan's host-side intersection search.
        /// </summary>
        public static readonly BuiltInCategory[] MepCats =
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_FabricationContainment,
        };
        /// <summary>
        /// Narrower category set searched inside linked documents during Scan.
        /// </summary>
        public static readonly BuiltInCategory[] LinkCats =
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Columns,
        };
        // sizes that go into the geometry signature
        private static readonly List<BuiltInParameter> SizeParams = new List<BuiltInParameter>
        {
            BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM,
            BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM,
            BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, BuiltInParameter.CURVE_ELEM_LENGTH,
        };
        // holding SHIFT (alone) stops a long loop
        public static bool ShiftStop() { return Control.ModifierKeys == Keys.Shift; }
        // ElementId takes a 64-bit number in newer Revit versions, an int in older ones - build it without a hard reference
        private static ConstructorInfo _idCtor;
        /// <summary>
        /// Finds the constructor once and caches it, preferring the long overload; with the int
        /// overload the id is narrowed by a plain cast before the call.
        /// </summary>
        public static ElementId Eid(long n)
        {
            if (_idCtor == null) _idCtor = typeof(ElementId).GetConstructor(new[] { typeof(long) }) ?? typeof(ElementId).GetConstructor(new[] { typeof(int) });
            Type pt = _idCtor.GetParameters()[0].ParameterType;
            // Invoke needs an argument of exactly the parameter's type, hence the boxed long or
            // the cast int.
            return (ElementId)_idCtor.Invoke(new object[] { pt == typeof(long) ? n : (object)(int)n });
        }
        /// <summary>
        /// Accepts a loaded state only when it exists, has the current format version and belongs
        /// to this document's identity.
        /// </summary>
        public bool StateOk(ClashState s) { return s != null && s.Ver == ClashState.Version && s.DocId == DocId; }
        // tracking file: OBNEVAN_Clash\<model title>_<hash>.json
        public string StateFileFor(string folder)
        {
            // Characters that Windows forbids in file names become underscores; e.g. a title
            // "A/B:C" gives "A_B_C".
            string safe = Regex.Replace(DocTitle, @"[\\/:*?""<>|]", "_");
            return Path.Combine(folder, "OBNEVAN_Clash", safe + "_" + DocHash + ".json");
        }
        /// <summary>
        /// For workshared models the central file name without extension is used, so every local
        /// copy maps to the same tracking file; any exception falls back to the document title.
        /// </summary>
        public static string Title(Document d)
        {
            try { if (d.IsWorkshared) return Path.GetFileNameWithoutExtension(ModelPathUtils.ConvertModelPathToUserVisiblePath(d.GetWorksharingCentralModelPath())); } catch { }
            return d.Title;
        }
        /// <summary>
        /// Lower-cased identity: the central path for workshared models, otherwise the file path,
        /// or the title when the model has never been saved.
        /// </summary>
        public static string Identity(Document d)
        {
            try { if (d.IsWorkshared) return ModelPathUtils.ConvertModelPathToUserVisiblePath(d.GetWorksharingCentralModelPath()).ToLowerInvariant(); } catch { }
            return (string.IsNullOrEmpty(d.PathName) ? d.Title : d.PathName).ToLowerInvariant();
        }
        /// <summary>
        /// Only the first six hex characters of the UTF-8 MD5 are returned, a short tag for file
        /// names rather than a unique key.
        /// </summary>
        public static string Md5(string s)
        {
            using (MD5 m = MD5.Create()) return string.Concat(m.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2"))).Substring(0, 6);
        }
        public void Save()
        {
            // A failed write is only reported through Status; the path is still recorded in the
            // settings and the settings are saved anyway.
            if (!string.IsNullOrEmpty(StatePath)) { try { St.Write(StatePath); } catch (Exception ex) { Status("Could not save the tracking file: " + ex.Message); } S.StatePaths[DocId] = StatePath; }
            S.Save();
        }

        // ---------------- the model ----------------
        private RevitLinkInstance LinkFor(ClashItem it, out string prob)
        {
            // Maps an item's link document name to a loaded link instance: an exact id match
            // first, then a match on the file-name part before " : " that must be unique.
            prob = "";
            if (_links == null)
            {
                _links = new Dictionary<string, RevitLinkInstance>();
                foreach (RevitLinkInstance l in new FilteredElementCollector(Doc).OfClass(typeof(RevitLinkInstance)))
                    _links[ClashData.LinkId(l.Name).ToLowerInvariant()] = l;
            }
            // Lower-cased to match the keys built above.
            string want = it.Doc.ToLowerInvariant();
            RevitLinkInstance li;
            if (_links.TryGetValue(want, out li)) return li;
            // fall back to the file-name part, but only accept a UNIQUE match - a file linked twice can't be told apart
            string fn = want.Split(new[] { " : " }, StringSplitOptions.None)[0].Trim();
            // Example: with two instances keyed "x.rvt : 1" and "x.rvt : 2", a wanted "x.rvt : 3"
            // matches both file-name parts, so null comes back with an ambiguity message.
            List<RevitLinkInstance> hits = _links
                .Where(kv => kv.Key.Split(new[] { " : " }, StringSplitOptions.None)[0].Trim() == fn)
                .Select(kv => kv.Value).ToList();
            if (hits.Count == 1) return hits[0];
            // prob explains the null return: either several candidates or none at all.
            prob = hits.Count > 1 ? "ambiguous link (" + hits.Count + " copies of " + fn + ")" : "link not loaded";
            return null;
        }
        public Element Resolve(ClashItem it, out Transform tf, out RevitLinkInstance li, out string prob)
        {
            // Outputs start cleared so callers can test prob.Length and tf against null on every
            // path.
            tf = null; li = null; prob = "";
            Element e;
            // "H" marks an element of the host model; any other value names a link.
            if (it.Doc == "H")
            {
                // An item without an Id is handled like a deleted element.
                e = it.Id.HasValue ? Doc.GetElement(Eid(it.Id.Value)) : null;
                if (e == null) { prob = "deleted"; return null; }
            }
            else
            {
                li = LinkFor(it, out prob);
                if (li == null) return null;
                Document ld = li.GetLinkDocument();
                // The link instance can exist while its document is unloaded.
                if (ld == null) { prob = "link unloaded"; return null; }
                e = it.Id.HasValue ? ld.GetElement(Eid(it.Id.Value)) : null;
                if (e == null) { prob = "not in link"; return null; }
                // tf maps link coordinates into host coordinates; it stays null for host elements,
                // which WBox and Solids read as no transform.
                tf = li.GetTotalTransform();
            }
            // an id that lands on an element of another category is refused rather than compared
            string nat = "";
            // Reading the category can throw on some elements; an empty name then disables the
            // check below.
            try { nat = (e.Category != null) ? e.Category.Name : ""; } catch { }
            // Refused only when both names are non-empty and differ; e.g. a stored "Pipes" against
            // a found "Walls" gives "ID mismatch (Walls)".
            if (!string.IsNullOrEmpty(it.Cat) && nat.Length > 0 && nat != it.Cat)
            { prob = "ID mismatch (" + nat + ")"; return null; }
            return e;
        }
        /// <summary>
        /// One resolved clash item: E is null when it could not be resolved, and Tf and Li are null
        /// for host elements.
        /// </summary>
        public class Got { public ClashItem It; public Element E; public Transform Tf; public RevitLinkInstance Li; }
        // resolves every item of a clash; prob holds the first problem found
        public List<Got> Check(ClashRec r, out string prob) { prob = ""; List<Got> o = new List<Got>(); foreach (ClashItem it in r.Items) { Transform tf; RevitLinkInstance li; string p; Element e = Resolve(it, out tf, out li, out p); o.Add(new Got { It = it, E = e, Tf = tf, Li = li }); if (p.Length > 0 && prob.Length == 0) prob = it.Disc + " " + it.Id + ": " + p; } return o; }

        // ---------------- geometry signature ----------------
        // box + location + rotation + type + sizes of the element - any edit of the element changes it
        private static long R(double v) { return (long)Math.Round(v * 304.8 * 10.0); } // 0.1 mm - hides residual unit-conversion noise
        /// <summary>
        /// Builds a comma-separated list of integers in 0.1 mm units from box, location, rotation,
        /// type id and sizes; R multiplies feet by 3048, so 1 ft becomes 3048 and a 0.03 mm drift
        /// rounds away.
        /// </summary>
        public static string Sig(Element e)
        {
            List<long> o = new List<long>();
            // With no box or an exception the six box values are simply absent, so signatures can
            // also differ in length.
            try { BoundingBoxXYZ b = e.get_BoundingBox(null); if (b != null) { o.AddRange(new[] { R(b.Min.X), R(b.Min.Y), R(b.Min.Z), R(b.Max.X), R(b.Max.Y), R(b.Max.Z) }); } } catch { }
            try
            {
                LocationCurve lc = e.Location as LocationCurve;
                LocationPoint lp = e.Location as LocationPoint;
                // Curve-based elements add both end points; point-based ones add the point and the
                // rotation in radians scaled by 1e5, i.e. rounded to five decimals.
                if (lc != null) { foreach (XYZ p in new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) }) o.AddRange(new[] { R(p.X), R(p.Y), R(p.Z) }); }
                else if (lp != null) { o.AddRange(new[] { R(lp.Point.X), R(lp.Point.Y), R(lp.Point.Z) }); try { o.Add((long)Math.Round(lp.Rotation * 100000)); } catch { } }
            }
            catch { }
            // The type id is part of the signature, so a type swap with identical geometry still
            // counts as a change.
            try { o.Add(HidePipesCommand.Id(e.GetTypeId())); } catch { }
            // Only size parameters that exist and hold a value are appended; a throw skips just
            // that parameter.
            foreach (BuiltInParameter bp in SizeParams) { try { Parameter p = e.get_Parameter(bp); if (p != null && p.HasValue) o.Add(R(p.AsDouble())); } catch { } }
            // Invariant culture keeps the text identical across machines, since snapshots and
            // records compare it as a plain string.
            return string.Join(",", o.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        // ---------------- overlap (real 3D solids) ----------------
        private static readonly Options Opt = new Options { DetailLevel = ViewDetailLevel.Fine };
        // the element's WORLD-space box, shifted into the host frame when the element lives in a link
        public static BoundingBoxXYZ WBox(Element e, Transform tf)
        {
            // The null view gives the model-space box.
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            if (b == null) return null;
            if (tf == null) return new BoundingBoxXYZ { Min = b.Min, Max = b.Max };
            // All eight corners are transformed and re-enclosed because a rotated link turns the
            // box; e.g. a 2 x 1 ft footprint under a 90 degree link rotation becomes 1 x 2 ft in
            // host axes.
            List<XYZ> pts = new List<XYZ>();
            foreach (double x in new[] { b.Min.X, b.Max.X })
                foreach (double y in new[] { b.Min.Y, b.Max.Y })
                    foreach (double z in new[] { b.Min.Z, b.Max.Z })
                        pts.Add(tf.OfPoint(new XYZ(x, y, z)));
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
        }
        /// <summary>
        /// Axis-by-axis separation test with tol feet of grace; at the default 0.01, boxes 0.005 ft
        /// apart still count as touching.
        /// </summary>
        public static bool BoxesTouch(BoundingBoxXYZ a, BoundingBoxXYZ b, double tol = 0.01)
        {
            if (a.Max.X + tol < b.Min.X || b.Max.X + tol < a.Min.X) return false;
            if (a.Max.Y + tol < b.Min.Y || b.Max.Y + tol < a.Min.Y) return false;
            return !(a.Max.Z + tol < b.Min.Z || b.Max.Z + tol < a.Min.Z);
        }
        // every solid of the element, in the host frame
        public static List<Solid> Solids(Element e, Transform tf)
        {
            List<Solid> outp = new List<Solid>();
            Action<GeometryElement> walk = null; // declared first so the lambda can call itself
            walk = g =>
            {
                foreach (GeometryObject o in g)
                {
                    Solid s = o as Solid;
                    // Solids of about zero volume are dropped; nested instances are walked
                    // recursively through their instance geometry.
                    if (s != null) { if (s.Volume > 1e-9) outp.Add(s); continue; }
                    GeometryInstance gi = o as GeometryInstance;
                    if (gi != null) walk(gi.GetInstanceGeometry());
                }
            };
            // A geometry exception leaves the list empty, which callers read as unknown.
            try { GeometryElement ge = e.get_Geometry(Opt); if (ge != null) walk(ge); } catch { }
            // Link solids are transformed into the host frame; a null or identity transform
            // returns the solids unchanged.
            if (tf != null && !tf.IsIdentity) return outp.Select(s => SolidUtils.CreateTransformed(s, tf)).ToList();
            return outp;
        }
        // total overlapping volume of two elements (ft3). A bounding-box screen runs first: most element pairs never touch,
        // and a solid intersection is expensive.
        public static double? Overlap(Element ea, Transform ta, Element eb, Transform tb, out XYZ cen)
        {
            // cen is the centroid of the first non-empty intersection found, not of the whole
            // overlap.
            cen = null;
            BoundingBoxXYZ ba = WBox(ea, ta), bb = WBox(eb, tb);
            // The box screen can reject only when both boxes exist; a missing box goes straight to
            // the solid test.
            if (ba != null && bb != null && !BoxesTouch(ba, bb, 0.01)) return 0; // can not overlap
            List<Solid> sa = Solids(ea, ta), sb = Solids(eb, tb);
            // No solid on either side yields null, meaning unknown, never zero.
            if (sa.Count == 0 || sb.Count == 0) return null;
            double vol = 0; bool fail = false;
            // Sums the intersections of every solid pair; e.g. two solids each overlapping the
            // other element by 0.5 ft3 give 1.0 ft3.
            foreach (Solid a in sa)
            {
                foreach (Solid b in sb)
                {
                    try
                    {
                        Solid x = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                        if (x != null && x.Volume > 0) { vol += x.Volume; if (cen == null) cen = x.ComputeCentroid(); }
                    }
                    catch { fail = true; }
                }
            }
            // When one pair failed but another overlapped, the partial sum is still returned as
            // the volume.
            if (fail && vol <= VolEps) return null; // a pair the kernel refused leaves the answer unknown unless another pair overlaps
            return vol;
        }

        // ----------------------------------------------------------------
        // Distance from ONE MESH to ANOTHER, in feet, no boolean at all.
        // Point-triangle: Ericson, "Real-Time Collision Detection" 5.1.5 (closest point on a triangle, region by region).
        // Segment-segment: the same book, clamped for parallel and degenerate cases.
        // Triangle-triangle: for two NON-crossing triangles the closest points always lie on a vertex or an edge,
        // never in a face interior, so vertex-triangle and edge-edge pairs are complete.
        // ----------------------------------------------------------------
        private static double Clamp01(double x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }
        /// <summary>
        /// Shortest distance between segments p1-q1 and p2-q2 from the clamped parameters s and t
        /// of their closest points; a and e are squared lengths, and a value at or below 1e-18
        /// treats that segment as a single point.
        /// </summary>
        private static double SegSeg(XYZ p1, XYZ q1, XYZ p2, XYZ q2)
        {
            XYZ d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r);
            double s, t;
            // Both segments degenerate: the distance between their start points.
            if (a <= 1e-18 && e <= 1e-18) { s = t = 0; }
            else if (a <= 1e-18) { s = 0; t = Clamp01(f / e); }
            else
            {
                double c = d1.DotProduct(r);
                if (e <= 1e-18) { s = Clamp01(-c / a); t = 0; }
                else
                {
                    double b = d1.DotProduct(d2), denom = a * e - b * b;
                    // s comes from the 2x2 closest-point equations and t follows from s; if t
                    // leaves 0..1 it is clamped and s recomputed for that end.
                    s = denom > 1e-12 * a * e ? Clamp01((b * f - c * e) / denom) : 0; // parallel -> pick s=0, take t from s
                    t = (b * s + f) / e;
                    if (t < 0) { s = Clamp01(-c / a); t = 0; }
                    else if (t > 1) { s = Clamp01((b - c) / a); t = 1; }
                }
            }
            // Distance between the two closest points p1 + s*d1 and p2 + t*d2.
            return (p1 + d1 * s - (p2 + d2 * t)).GetLength();
        }
        /// <summary>
        /// Distance from p to the triangle by testing the regions of vertices A, B, C, then edges
        /// AB, AC and BC, and finally the face interior through barycentric weights v and w.
        /// </summary>
        private static double PtTri(XYZ p, Tri t)
        {
            XYZ a = t.A, b = t.B, c = t.C, ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.DotProduct(ap), d2 = ac.DotProduct(ap);
            // p lies behind A along both edges, so A is the closest point.
            if (d1 <= 0 && d2 <= 0) return ap.GetLength();
            XYZ bp = p - b; double d3 = ab.DotProduct(bp), d4 = ac.DotProduct(bp);
            if (d3 >= 0 && d4 <= d3) return bp.GetLength();
            double vc = d1 * d4 - d3 * d2;
            // Edge AB region: project p onto AB with parameter d1 / (d1 - d3).
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return (p - (a + ab * (d1 / (d1 - d3)))).GetLength();
            XYZ cp = p - c; double d5 = ab.DotProduct(cp), d6 = ac.DotProduct(cp);
            if (d6 >= 0 && d5 <= d6) return cp.GetLength();
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return (p - (a + ac * (d2 / (d2 - d6)))).GetLength();
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return (p - (b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6)))).GetLength();
            double denom = va + vb + vc;
            // A zero-area triangle has no interior; the nearest of its three edges is used,
            // passing p twice as a zero-length segment.
            if (Math.Abs(denom) < 1e-30) return Math.Min(SegSeg(p, p, a, b), Math.Min(SegSeg(p, p, b, c), SegSeg(p, p, c, a)));
            double v = vb / denom, w = vc / denom;
            // Interior case: the closest point is A + v*AB + w*AC.
            return (p - (a + ab * v + ac * w)).GetLength();
        }
        // Do segment PQ and triangle ABC cross? Moller-Trumbore intersection.
        private static bool SegHitsTri(XYZ p, XYZ q, Tri t)
        {
            // det is near zero when the segment lies parallel to the triangle's plane; u and v are
            // barycentric coordinates of the hit point and w its parameter along the segment, so a
            // hit needs u, v and u + v in range and w within 0..1.
            XYZ d = q - p, e1 = t.B - t.A, e2 = t.C - t.A, h = d.CrossProduct(e2);
            double det = e1.DotProduct(h);
            if (Math.Abs(det) < 1e-20) return false;           // segment parallel to the plane (or degenerate)
            XYZ s = p - t.A;
            double u = s.DotProduct(h) / det; if (u < 0 || u > 1) return false;
            XYZ q2 = s.CrossProduct(e1);
            double v = d.DotProduct(q2) / det; if (v < 0 || u + v > 1) return false;
            double w = e2.DotProduct(q2) / det;                // parameter along the segment - must be inside it
            return w >= 0 && w <= 1;
        }
        // Triangle-triangle distance: 0 when an edge of one pierces the other, otherwise the minimum over all
        // vertex-triangle and edge-edge pairs.
        private static double TriTri(Tri a, Tri b)
        {
            // An edge of either triangle piercing the other means they cross, distance 0.
            XYZ[] ea = { a.A, a.B, a.C }, eb = { b.A, b.B, b.C };
            for (int i = 0; i < 3; i++)
            {
                if (SegHitsTri(ea[i], ea[(i + 1) % 3], b)) return 0;
                if (SegHitsTri(eb[i], eb[(i + 1) % 3], a)) return 0;
            }
            // Otherwise the minimum of six vertex-triangle and nine edge-edge distances.
            double d = double.MaxValue;
            foreach (XYZ v in ea) d = Math.Min(d, PtTri(v, b));
            foreach (XYZ v in eb) d = Math.Min(d, PtTri(v, a));
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    d = Math.Min(d, SegSeg(ea[i], ea[(i + 1) % 3], eb[j], eb[(j + 1) % 3]));
            return d;
        }
        /// <summary>
        /// Lo and Hi cache the triangle's own axis-aligned box for the BoxGap screens.
        /// </summary>
        private struct Tri { public XYZ A, B, C, Lo, Hi; }
        // closest distance between two boxes, 0 when they touch or cross
        private static double BoxGap(XYZ lo1, XYZ hi1, XYZ lo2, XYZ hi2)
        {
            // Each axis gap is the positive separation or 0 when the ranges overlap; e.g. gaps of
            // 3 in X and 4 in Y with overlap in Z give 5.
            double dx = Math.Max(Math.Max(lo2.X - hi1.X, lo1.X - hi2.X), 0), dy = Math.Max(Math.Max(lo2.Y - hi1.Y, lo1.Y - hi2.Y), 0), dz = Math.Max(Math.Max(lo2.Z - hi1.Z, lo1.Z - hi2.Z), 0);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        // every WORLD-space triangle of `sol` whose own box lies within `pad` of `near`; err is the largest
        // distance of a triangle centre from its true face.
        // Returns FALSE when a face could not be tessellated at all - the caller then gives no answer.
        private static bool MeshNear(List<Solid> sol, BoundingBoxXYZ near, double pad, List<Tri> tris, out double err)
        {
            // err grows to the largest centre-to-face distance among the kept triangles only.
            err = 0;
            foreach (Solid s in sol)
            {
                foreach (Face f in s.Faces)
                {
                    Mesh m;
                    // A face that fails to triangulate aborts the whole mesh, because the missing
                    // face could hold the closest point.
                    try { m = f.Triangulate(ClearLod); }
                    catch { return false; }
                    if (m == null) return false;
                    for (int i = 0; i < m.NumTriangles; i++)
                    {
                        MeshTriangle mt = m.get_Triangle(i);
                        XYZ a = mt.get_Vertex(0), b = mt.get_Vertex(1), c = mt.get_Vertex(2);
                        XYZ lo = new XYZ(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z)));
                        XYZ hi = new XYZ(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z)));
                        // Triangles farther than pad from the other element's box can't be within
                        // the tolerance of that element and are skipped.
                        if (BoxGap(lo, hi, near.Min, near.Max) > pad) continue;
                        // Projecting the centroid onto the exact face measures how far the flat
                        // triangle lies from a curved face; a failed projection adds nothing.
                        try { IntersectionResult ir = f.Project((a + b + c) / 3); if (ir != null) err = Math.Max(err, ir.Distance); } catch { }
                        tris.Add(new Tri { A = a, B = b, C = c, Lo = lo, Hi = hi });
                    }
                }
            }
            return true;
        }
        // true = the two elements come closer than tolFt, false = they keep the clearance, null = can not tell
        public static bool? WithinClearance(Element ea, Transform ta, Element eb, Transform tb, double tolFt)
        {
            // A zero or negative tolerance can never be violated.
            if (tolFt <= 0) return false;
            BoundingBoxXYZ ba = WBox(ea, ta), bb = WBox(eb, tb);
            // Without a box the element can't be screened, so the answer is unknown.
            if (ba == null || bb == null) return null;
            // Boxes farther apart than the tolerance plus 1% mean the clearance is kept.
            if (!BoxesTouch(ba, bb, tolFt * 1.01)) return false;
            List<Solid> sa = Solids(ea, ta), sb = Solids(eb, tb);
            if (sa.Count == 0 || sb.Count == 0) return null;
            // Triangles are kept when within tolerance plus 0.05 ft of the other element's box.
            double pad = tolFt + 0.05;
            List<Tri> trisA = new List<Tri>(), trisB = new List<Tri>();
            double errA, errB;
            if (!MeshNear(sa, bb, pad, trisA, out errA) || !MeshNear(sb, ba, pad, trisB, out errB)) return null;
            // Slack covers mesh error on both sides plus 0.5 mm; e.g. errors 0.002 and 0.001 ft
            // give 1.5 x 0.003 + 0.00164 = 0.00614 ft.
            double slack = 1.5 * (errA + errB) + ClearMargin;
            // No triangle near the other box means the clearance is kept, trusted only while slack
            // stays under the 0.05 ft extra pad.
            if (trisA.Count == 0 || trisB.Count == 0) return slack < 0.05 ? (bool?)false : null;
            // The long cast stops the product of two counts from overflowing int.
            if ((long)trisA.Count * trisB.Count > ClearMaxPairs) return null;
            // hitBelow lets the loop stop at the first distance that violates the tolerance even
            // after the slack is added.
            double hitBelow = tolFt - slack, best = double.MaxValue;
            foreach (Tri x in trisA)
            {
                foreach (Tri y in trisB)
                {
                    // A pair whose boxes are no closer than the best distance found can't improve
                    // it.
                    if (BoxGap(x.Lo, x.Hi, y.Lo, y.Hi) >= best) continue;
                    double d = TriTri(x, y);
                    if (d < best)
                    {
                        best = d;
                        if (best < hitBelow) return true;
                    }
                }
            }
            // Final verdict with slack both ways; e.g. tolerance 0.1 and slack 0.01: best 0.085
            // gives true, 0.115 gives false, 0.095 gives null.
            if (best + slack < tolFt) return true;
            if (best - slack >= tolFt) return false;
            return null;
        }

        // ---------------- clash points ----------------
        private static double DistToBox(XYZ p, BoundingBoxXYZ b)
        {
            // Zero inside the box, otherwise the Euclidean distance built from the per-axis
            // overshoot.
            double dx = Math.Max(Math.Max(b.Min.X - p.X, 0), p.X - b.Max.X), dy = Math.Max(Math.Max(b.Min.Y - p.Y, 0), p.Y - b.Max.Y), dz = Math.Max(Math.Max(b.Min.Z - p.Z, 0), p.Z - b.Max.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        private Transform CoordTf(string mode)
        {
            // "shared" applies the inverse of the active project location transform, "shared_t"
            // the transform itself, any other mode identity; DetectCoord chooses between them.
            Transform t = Doc.ActiveProjectLocation.GetTotalTransform();
            if (mode == "shared") return t.Inverse;
            if (mode == "shared_t") return t;
            return Transform.Identity;
        }
        // which frame the report's clash points are in: the one that puts them closest to their host elements
        // (median over up to 25 clashes); "elements" when none fits within 10 ft
        public string DetectCoord(IEnumerable<string> keys)
        {
            // Each candidate frame maps the clash point, and its distance to the box of one
            // resolvable host element is recorded per clash.
            string[] modes = { "internal", "shared", "shared_t" };
            Dictionary<string, List<double>> dist = modes.ToDictionary(m => m, m => new List<double>());
            int n = 0;
            foreach (string k in keys)
            {
                ClashRec r;
                // Clashes without a record or a stored point are skipped.
                if (!St.Records.TryGetValue(k, out r) || r.Pt == null) continue;
                foreach (ClashItem it in r.Items)
                {
                    if (it.Doc != "H") continue;
                    Transform tf; RevitLinkInstance li; string p;
                    Element e = Resolve(it, out tf, out li, out p);
                    if (e == null) continue;
                    BoundingBoxXYZ b = WBox(e, null);
                    if (b == null) continue;
                    XYZ pt = new XYZ(r.Pt[0], r.Pt[1], r.Pt[2]);
                    foreach (string m in modes) dist[m].Add(DistToBox(CoordTf(m).OfPoint(pt), b));
                    n++;
                    // Only the first host item that resolves is sampled for each clash.
                    break;
                }
                // At most 25 clashes contribute samples.
                if (n >= 25) break;
            }
            string best = "elements";
            double bestD = double.MaxValue;
            foreach (KeyValuePair<string, List<double>> kv in dist)
            {
                if (kv.Value.Count == 0) continue;
                kv.Value.Sort();
                // Upper median: with 4 samples the index is 2, the third smallest.
                double med = kv.Value[kv.Value.Count / 2];
                if (med < bestD) { bestD = med; best = kv.Key; }
            }
            // E.g. medians of 12, 3 and 40 ft for internal, shared and shared_t pick "shared";
            // were the best median 12 ft, the result would be "elements".
            return bestD > 10 ? "elements" : best;
        }
        public XYZ Center(ClashRec r, List<Got> got)
        {
            // Points recorded in the internal frame, such as those from Scan, are used as stored.
            if (r.Pt != null && r.PtInternal) return new XYZ(r.Pt[0], r.Pt[1], r.Pt[2]);
            string mode = string.IsNullOrEmpty(St.Coord) ? "elements" : St.Coord;
            // Report points are mapped with the detected frame; with "elements" or no point, the
            // centre of the union of the resolved element boxes is used instead.
            if (r.Pt != null && mode != "elements") return CoordTf(mode).OfPoint(new XYZ(r.Pt[0], r.Pt[1], r.Pt[2]));
            List<BoundingBoxXYZ> boxes = got.Where(g => g.E != null).Select(g => WBox(g.E, g.Tf)).Where(b => b != null).ToList();
            // Null when no element resolved and no usable point exists.
            if (boxes.Count == 0) return null;
            XYZ lo = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
            XYZ hi = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
            return (lo + hi) / 2;
        }

        // ---------------- baseline ----------------
        public FilteredElementCollector MepElements()
        {
            // A fresh collector on every call, element instances only.
            return new FilteredElementCollector(Doc).WherePasses(new ElementMulticategoryFilter(MepCats.ToList())).WhereElementIsNotElementType();
        }
        public int TakeSnapshot()
        {
            // Rebuilt from scratch and keyed by the invariant text of each element id, so deleted
            // elements drop out of the baseline.
            St.Snap.Clear();
            foreach (Element e in MepElements())
                St.Snap[HidePipesCommand.Id(e.Id).ToString(CultureInfo.InvariantCulture)] = Sig(e);
            St.SnapDate = ClashData.Now();
            return St.Snap.Count;
        }
        private static HashSet<long> Connected(Element e)
        {
            // Ids attached through connectors: a MEPCurve's manager first, else a family
            // instance's MEP model; elements with neither give an empty set.
            HashSet<long> o = new HashSet<long>();
            ConnectorManager cm = null;
            try
            {
                MEPCurve mc = e as MEPCurve;
                if (mc != null) cm = mc.ConnectorManager;
                FamilyInstance fi = e as FamilyInstance;
                if (cm == null && fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
            }
            catch { }
            if (cm == null) return o;
            try
            {
                // The element's own id is left out of the reference owners.
                foreach (Connector c in cm.Connectors)
                    foreach (Connector r in c.AllRefs)
                        if (r.Owner != null && r.Owner.Id != e.Id) o.Add(HidePipesCommand.Id(r.Owner.Id));
            }
            catch { }
            return o;
        }
        // the element, its host (for insulation and lining), everything connected to them, and the insulation and lining of all those
        private HashSet<long> Exclusions(Element e)
        {
            // Scan excludes these from its host search so an element does not clash with its host,
            // its joined parts or their insulation and lining.
            HashSet<long> ids = new HashSet<long> { HidePipesCommand.Id(e.Id) };
            List<Element> roots = new List<Element> { e };
            InsulationLiningBase il = e as InsulationLiningBase;
            if (il != null)
            {
                Element host = Doc.GetElement(il.HostElementId);
                if (host != null) { ids.Add(HidePipesCommand.Id(host.Id)); roots.Add(host); }
            }
            foreach (Element r in roots) ids.UnionWith(Connected(r));
            // Iterates a copy because ids grows inside the loop; the ids added here are not
            // visited again.
            foreach (long id in ids.ToList())
            {
                try { foreach (ElementId x in InsulationLiningBase.GetInsulationIds(Doc, Eid(id))) ids.Add(HidePipesCommand.Id(x)); } catch { }
                try { foreach (ElementId x in InsulationLiningBase.GetLiningIds(Doc, Eid(id))) ids.Add(HidePipesCommand.Id(x)); } catch { }
            }
            return ids;
        }
        private static string ShortCat(string c)
        {
            // The first substring match wins, so order matters: "Plumbing Fixtures" gives PL
            // because "plumbing" is tested before "pipe", "Pipe Fittings" gives PI, and an
            // unmatched "Walls" gives "WALL".
            c = c.ToLowerInvariant();
            foreach (string[] m in new[] { new[] { "duct", "DU" }, new[] { "air terminal", "DU" }, new[] { "mechanical", "ME" }, new[] { "sprinkler", "FP" }, new[] { "plumbing", "PL" }, new[] { "pipe", "PI" }, new[] { "cable", "EL" }, new[] { "conduit", "EL" }, new[] { "lighting", "EL" }, new[] { "electrical", "EL" } })
                if (c.Contains(m[0])) return m[1];
            return c.Substring(0, Math.Min(4, c.Length)).ToUpperInvariant();
        }
        /// <summary>
        /// K is the item key used in signature dictionaries and pair keys: "H:&lt;id&gt;" for host
        /// elements, "&lt;link id&gt;:&lt;id&gt;" for linked ones.
        /// </summary>
        private static ClashItem ItemOf(Element e, RevitLinkInstance li)
        {
            string cat = e.Category != null ? e.Category.Name : "";
            string name = "";
            try { name = e.Name; } catch { }
            long id = HidePipesCommand.Id(e.Id);
            if (li == null) return new ClashItem { Id = id, Doc = "H", Disc = ShortCat(cat), Cat = cat, Name = name, K = "H:" + id };
            // Keyed by the link's file name, as the report's path names it ("File.rvt"), so a scan
            // finds the pairs the report already tracks.
            string doc = ClashData.LinkId(li.Name.Split(new[] { " : " }, StringSplitOptions.None)[0]);
            // Two capital letters between "-MDL-" and "-" in the link id become the discipline;
            // without them the discipline is "LNK".
            Match m = Regex.Match(doc, "-MDL-([A-Z]{2})-");
            return new ClashItem { Id = id, Doc = doc, Link = li.Name, Disc = m.Success ? m.Groups[1].Value : "LNK", Cat = cat, Name = name, K = doc + ":" + id };
        }

        // ---------------- commands ----------------
        public string Load(string path)
        {
            Report.Clear();
            List<ClashTest> tests = ClashData.Parse(path);
            if (tests.Count == 0) return "No clash test found in this file.";
            // The tracking path is fixed only by the first load in this session; later loads merge
            // into the same file whatever the report's folder.
            if (string.IsNullOrEmpty(StatePath))
            {
                StatePath = StateFileFor(Path.GetDirectoryName(path));
                ClashState old = ClashState.Read(StatePath);
                if (old != null && !StateOk(old))
                {
                    // a tracking file of another model or version under this name: start a new one beside it
                    StatePath = StatePath.Substring(0, StatePath.Length - 5) + "_" + DateTime.Now.ToString("yyyyMMddHHmm") + ".json";
                    old = null;
                }
                // When no file exists, the current St is kept.
                if (old != null) St = old;
            }
            List<string> lines = new List<string>(), keys = new List<string>();
            // first is true while no round has been recorded yet.
            bool fullRun = false, first = St.Rounds.Count == 0;
            foreach (ClashTest t in tests)
            {
                // Only a test seen before, with no issues from ClashData.Check, offers the
                // full-run question; otherwise full stays false and absent clashes remain open.
                bool known = St.Rounds.Any(r => r.Test == t.Test);
                List<string> issues = ClashData.Check(St, t);
                bool full = false;
                if (known && issues.Count == 0)
                {
                    full = MessageBox.Show(t.Test + "\n\nIs this a FULL new Navisworks run of this test (same selection sets and rules)?\n\nYes = clashes not in this report are closed as 'Resolved (NW)'\nNo  = they stay open and are only flagged 'missing'", "OBNEVAN Clash Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    fullRun |= full;
                }
                int round;
                Dictionary<string, int> cnt = new Dictionary<string, int>();
                // Merge returns record keys that the geometry loop below looks up in St.Records,
                // and fills round and the counts in cnt.
                keys.AddRange(ClashData.Merge(St, t, path, full, out round, cnt));
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}  (round {1}, {2}, tolerance {3:0.###} mm): {4} clashes | new {5}, still {6}, reopened {7}, gone->resolved {8}, missing kept open {9}{10}",
                    t.Test, round, t.Type, ClashData.TolMm(t), t.Clashes.Count, cnt["new"], cnt["still"], cnt["reopened"], cnt["gone"], cnt["absent"], cnt["dup"] > 0 ? ", same-pair duplicates " + cnt["dup"] : ""));
                foreach (string k in issues) lines.Add("   ! " + k + " -> missing clashes NOT closed");
            }
            // After a full run or the very first load, the list of changed element ids is cleared.
            if (fullRun | first) St.Changed.Clear();
            // Frame detection runs again only when none is set or the last result was "elements".
            if (string.IsNullOrEmpty(St.Coord) || St.Coord == "elements") St.Coord = DetectCoord(keys);
            bool stopped = false;
            for (int i = 0; i < keys.Count; i++)
            {
                if (ShiftStop()) { stopped = true; break; }
                if (i % 25 == 0) Status("Reading geometry " + i + " / " + keys.Count + " ...  (hold SHIFT to stop)");
                ClashRec r = St.Records[keys[i]];
                string prob;
                List<Got> got = Check(r, out prob);
                // Every merged clash gets fresh signatures and a fresh baseline volume, which
                // Recheck later compares against.
                r.Sig = new Dictionary<string, string>();
                foreach (Got g in got) if (g.E != null) r.Sig[g.It.K] = Sig(g.E);
                r.Problem = prob;
                r.BaseVol = null;
                // Overlap is measured only when every item resolved, and only between the first
                // two items.
                if (prob.Length == 0) { XYZ cen; r.BaseVol = Overlap(got[0].E, got[0].Tf, got[1].E, got[1].Tf, out cen); }
                Report.Add(r.Test + " | " + r.Name + " | " + r.Items[0].Id + " x " + r.Items[1].Id + " | " + r.Status
                    + (prob.Length > 0 ? " | " + prob : "")
                    + (r.BaseVol.HasValue ? " | overlap " + (r.BaseVol.Value * Ft3ToCm3).ToString("0.0", CultureInfo.InvariantCulture) + " cm3" : ""));
            }
            // The snapshot is taken even when SHIFT stopped the loop.
            int snap = TakeSnapshot();
            Save();
            lines.Add("Coordinates: " + St.Coord + " | baseline of " + snap + " MEP elements saved" + (stopped ? " | STOPPED by SHIFT (rest has no baseline)" : ""));
            lines.Add("Tracking file: " + StatePath);
            return string.Join("\n", lines);
        }
        public string Go(UIDocument uidoc, string key, string viewName, bool useCopy, double halfM)
        {
            ClashRec r;
            if (!St.Records.TryGetValue(key, out r)) return "Clash not found.";
            string prob;
            List<Got> got = Check(r, out prob);
            XYZ c = Center(r, got);
            if (c == null) return "Can not locate this clash (" + (prob.Length > 0 ? prob : "no point") + ").";
            // halfM is a half-size in metres, at least 0.2, converted to feet; e.g. 1.5 m gives
            // about 4.92 ft, a 3 m cube around the clash.
            double h = Math.Max(halfM, 0.2) / 0.3048;
            BoundingBoxXYZ box = new BoundingBoxXYZ { Min = c - new XYZ(h, h, h), Max = c + new XYZ(h, h, h) };
            // The source view is found by exact name among non-template 3D views.
            View3D src = new FilteredElementCollector(Doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == viewName);
            if (src == null) return "Pick a 3D view first.";
            View3D view = src;
            using (Transaction tr = new Transaction(Doc, "OBNEVAN Clash - section box"))
            {
                tr.Start();
                try
                {
                    // Views already carrying the working-copy prefix are edited directly, so a
                    // copy is never duplicated again.
                    if (useCopy && !src.Name.StartsWith("OBNEVAN Clash"))
                    {
                        // one working copy per view and user, so the original keeps its section box
                        string want = Regex.Replace("OBNEVAN Clash - " + src.Name + " - " + Doc.Application.Username, @"[{}\[\]|;<>?`~:\\]", "");
                        // Characters not allowed in view names are stripped before searching, so
                        // an existing copy for this view and user is reused.
                        view = new FilteredElementCollector(Doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == want);
                        if (view == null)
                        {
                            view = Doc.GetElement(src.Duplicate(ViewDuplicateOption.Duplicate)) as View3D;
                            view.Name = want;
                        }
                    }
                    // The section box is set inside the transaction; any exception rolls it back
                    // and returns the message.
                    view.SetSectionBox(box);
                    view.IsSectionBoxActive = true;
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    tr.RollBack();
                    return "Section box failed: " + ex.Message;
                }
            }
            // Setting the active view can throw in some contexts; a view change request is tried
            // then.
            try { if (uidoc.ActiveView.Id != view.Id) uidoc.ActiveView = view; }
            catch { try { uidoc.RequestViewChange(view); } catch { } }
            Select(uidoc, got);
            try
            {
                foreach (UIView uv in uidoc.GetOpenUIViews())
                    if (uv.ViewId == view.Id) uv.ZoomAndCenterRectangle(box.Min, box.Max);
                uidoc.RefreshActiveView();
            }
            catch { }
            return r.Name + "  ->  " + view.Name + (prob.Length > 0 ? "   (" + prob + ")" : "");
        }
        // SetReferences is looked up by name, so versions without it fall back to host element ids
        private static void Select(UIDocument uidoc, List<Got> got)
        {
            // Linked elements need link references, host elements plain references; a failing item
            // is skipped.
            List<Reference> refs = new List<Reference>();
            foreach (Got g in got)
            {
                if (g.E == null) continue;
                try { refs.Add(g.Li == null ? new Reference(g.E) : new Reference(g.E).CreateLinkReference(g.Li)); } catch { }
            }
            try
            {
                MethodInfo m = uidoc.Selection.GetType().GetMethod("SetReferences");
                // Returns once the reflected call succeeds, so the id fallback does not replace
                // that selection.
                if (m != null) { m.Invoke(uidoc.Selection, new object[] { refs }); return; }
            }
            catch { }
            // The fallback selects host elements only; linked items drop out.
            try { uidoc.Selection.SetElementIds(got.Where(g => g.E != null && g.Li == null).Select(g => g.E.Id).ToList()); } catch { }
        }
        /// <summary>
        /// Tests whose type starts with "hard" skip the clearance check.
        /// </summary>
        private static bool IsHard(ClashRec r) { return (r.TType ?? "").ToLowerInvariant().StartsWith("hard"); }
        /// <summary>
        /// Returns one of "resolved", "skip", "same", "unknown" or "still", which Recheck counts.
        /// </summary>
        private string RecheckOne(ClashRec r, bool force, Dictionary<string, string> sigCache)
        {
            string prob;
            List<Got> got = Check(r, out prob);
            if (prob.Length > 0)
            {
                // Only a missing element marks the clash "Resolved?"; other problems such as an
                // unloaded link leave the record untouched.
                if (prob.Contains("deleted") || prob.Contains("not in link"))
                {
                    r.Status = "Resolved?";
                    r.Note = prob + " - confirm in Navisworks";
                    r.Hist.Add(ClashData.Now() + " " + r.Note);
                    return "resolved";
                }
                return "skip";
            }
            Dictionary<string, string> cur = new Dictionary<string, string>();
            foreach (Got g in got)
            {
                string s;
                // sigCache shares signatures across clashes in one Recheck run, since one element
                // can take part in many clashes.
                if (!sigCache.TryGetValue(g.It.K, out s)) { s = Sig(g.E); sigCache[g.It.K] = s; }
                cur[g.It.K] = s;
            }
            // Changed when a host item's id is in St.Changed, no baseline signature exists, or any
            // stored signature is now missing or different.
            bool changed = r.Items.Any(it => it.Doc == "H" && it.Id.HasValue && St.Changed.Contains(it.Id.Value))
                || r.Sig.Count == 0
                || r.Sig.Any(kv => { string s; return !cur.TryGetValue(kv.Key, out s) || s != kv.Value; });
            if (!changed && !force) return "same";
            XYZ cen;
            double? vol = Overlap(got[0].E, got[0].Tf, got[1].E, got[1].Tf, out cen);
            double? before = r.BaseVol;
            // An unknown overlap changes the status only when the geometry changed.
            if (!vol.HasValue)
            {
                if (changed)
                {
                    r.Status = "Modified";
                    r.Note = "changed - geometry can not be tested here, check in Navisworks";
                }
                return "unknown";
            }
            if (vol.Value <= VolEps)
            {
                // Tolerance from millimetres to feet; e.g. 25 mm / 304.8 is about 0.082 ft.
                double tolFt = r.TolMm / 304.8;
                // Hard tests count as clear as soon as nothing overlaps.
                bool? within = IsHard(r) ? false : WithinClearance(got[0].E, got[0].Tf, got[1].E, got[1].Tf, tolFt);
                // A null result counts as not within, falling through to a resolution marked as
                // unsure.
                if (within.GetValueOrDefault())
                {
                    r.Note = "no overlap, but still inside the " + r.TolMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm clearance";
                    if (changed && (r.Status == "Open" || r.Status == "Reopened")) r.Status = "Modified";
                    return "still";
                }
                // Sure only when clearance is known to be kept and the baseline showed real
                // overlap; e.g. a clearance clash with BaseVol 0 becomes "Resolved?".
                bool sure = within == false && before.HasValue && before.Value > VolEps;
                r.Status = sure ? "Resolved" : "Resolved?";
                r.Note = sure ? "auto-verified " + ClashData.Now() + " (no overlap" + (IsHard(r) ? "" : ", clearance kept") + ")" : "probably fixed " + ClashData.Now() + " - confirm with next Navisworks run";
                r.Hist.Add(ClashData.Now() + " " + r.Status + " by OBNEVAN recheck");
                return "resolved";
            }
            // E.g. 30 cm3 now against 120 cm3 before reads "(25% of before)".
            string pct = before.HasValue && before.Value > 0 ? " (" + (100 * vol.Value / before.Value).ToString("0", CultureInfo.InvariantCulture) + "% of before)" : "";
            r.Note = "still overlaps " + (vol.Value * Ft3ToCm3).ToString("0.0", CultureInfo.InvariantCulture) + " cm3" + pct;
            if (changed && (r.Status == "Open" || r.Status == "Reopened")) r.Status = "Modified";
            return "still";
        }
        public string Recheck(bool force, ICollection<string> forced)
        {
            Report.Clear();
            // Only records whose status ClashData.IsOpen accepts are visited.
            List<string> keys = St.Records.Where(kv => ClashData.IsOpen(kv.Value.Status)).Select(kv => kv.Key).ToList();
            Dictionary<string, string> sigCache = new Dictionary<string, string>();
            Dictionary<string, int> cnt = new Dictionary<string, int> { { "resolved", 0 }, { "still", 0 }, { "same", 0 }, { "skip", 0 }, { "unknown", 0 } };
            bool stopped = false;
            for (int i = 0; i < keys.Count; i++)
            {
                if (ShiftStop()) { stopped = true; break; }
                if (i % 25 == 0) Status("Rechecking " + i + " / " + keys.Count + " ...  (hold SHIFT to stop)");
                ClashRec r = St.Records[keys[i]];
                string res;
                // force or a key listed in forced bypasses the unchanged-signature shortcut; an
                // exception counts as "skip" and stores its message in Problem.
                try { res = RecheckOne(r, force || forced.Contains(keys[i]), sigCache); }
                catch (Exception ex) { res = "skip"; r.Problem = ex.Message; }
                cnt[res]++;
                // Clashes left untouched stay out of the report.
                if (res != "same")
                    Report.Add(r.Test + " | " + r.Name + " | " + r.Items[0].Id + " x " + r.Items[1].Id + " | " + res + " -> " + r.Status + " | " + r.Note);
            }
            Save();
            return "Recheck" + (force ? " (all)" : " (changed elements)") + ": " + cnt["resolved"] + " resolved, " + cnt["still"] + " still clashing, "
                + cnt["same"] + " not touched, " + (cnt["skip"] + cnt["unknown"]) + " can't test" + (stopped ? " | STOPPED" : "");
        }
        public string Scan(bool withLinks)
        {
            Report.Clear();
            // The first Scan only records the baseline and returns.
            if (St.Snap.Count == 0)
            {
                TakeSnapshot();
                Save();
                return "No baseline yet - baseline taken now. Edit your model, then press Scan again.";
            }
            // Pair keys of every tracked clash, so a pair already in a report or an earlier scan
            // is not added again.
            HashSet<string> known = new HashSet<string>(St.Records.Values.Select(r => ClashData.PairKey(r.Items)));
            List<Element> changed = new List<Element>();
            foreach (Element e in MepElements())
            {
                long id = HidePipesCommand.Id(e.Id);
                string sig;
                // Changed means listed in St.Changed, missing from the snapshot as a new element,
                // or carrying a different signature.
                if (St.Changed.Contains(id) || !St.Snap.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out sig) || sig != Sig(e)) changed.Add(e);
            }
            // Only links with a loaded document are searched.
            List<RevitLinkInstance> links = withLinks
                ? new FilteredElementCollector(Doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Where(l => l.GetLinkDocument() != null).ToList()
                : new List<RevitLinkInstance>();
            // num continues the numbering of earlier scan records; e.g. with three of them the
            // next clash is named "Scan 4".
            int found = 0, num = St.Records.Values.Count(r => r.Test == "OBNEVAN Scan");
            bool stopped = false;
            for (int k = 0; k < changed.Count; k++)
            {
                if (ShiftStop()) { stopped = true; break; }
                if (k % 10 == 0) Status("Scanning " + k + " / " + changed.Count + " changed elements ...  (hold SHIFT to stop)");
                Element e = changed[k];
                // Elements without solids are skipped.
                List<Solid> sol = Solids(e, null);
                if (sol.Count == 0) continue;
                // Keeps the element from hitting itself, its host, its connected parts and their
                // insulation or lining.
                List<ElementId> excl = Exclusions(e).Select(Eid).ToList();
                List<Tuple<Element, Transform, RevitLinkInstance>> hits = new List<Tuple<Element, Transform, RevitLinkInstance>>();
                foreach (Solid s in sol)
                {
                    try
                    {
                        // Host elements intersecting this solid, minus the exclusions; a collector
                        // error is ignored for this solid only.
                        foreach (Element o in new FilteredElementCollector(Doc).WherePasses(new ElementMulticategoryFilter(MepCats.ToList())).WhereElementIsNotElementType().Excluding(excl).WherePasses(new ElementIntersectsSolidFilter(s)))
                            hits.Add(Tuple.Create(o, (Transform)null, (RevitLinkInstance)null));
                    }
                    catch { }
                    foreach (RevitLinkInstance li in links)
                    {
                        try
                        {
                            Transform tf = li.GetTotalTransform();
                            // The solid is moved into link coordinates with the inverse transform
                            // so the filter runs inside the link document; tf is kept for
                            // measuring the hit in host coordinates.
                            Solid ls = SolidUtils.CreateTransformed(s, tf.Inverse);
                            foreach (Element o in new FilteredElementCollector(li.GetLinkDocument()).WherePasses(new ElementMulticategoryFilter(LinkCats.ToList())).WhereElementIsNotElementType().WherePasses(new ElementIntersectsSolidFilter(ls)))
                                hits.Add(Tuple.Create(o, tf, li));
                        }
                        catch { }
                    }
                }
                // seen drops pairs found again through other solids of the same element.
                HashSet<string> seen = new HashSet<string>();
                foreach (Tuple<Element, Transform, RevitLinkInstance> h in hits)
                {
                    ClashItem a = ItemOf(e, null), b = ItemOf(h.Item1, h.Item3);
                    string pk = ClashData.PairKey(new[] { a, b });
                    if (known.Contains(pk) || seen.Contains(pk)) continue;
                    seen.Add(pk);
                    XYZ cen;
                    double? vol = Overlap(e, null, h.Item1, h.Item2, out cen);
                    // Filter hits must be confirmed by real solid overlap; touching or unknown
                    // results are dropped.
                    if (!vol.HasValue || vol.Value <= VolEps) continue;
                    // Added to known so another changed element meeting the same pair does not add
                    // it again.
                    known.Add(pk);
                    string key = "OBNEVAN Scan|" + pk;
                    num++;
                    // Scan records store the overlap centroid in host internal coordinates,
                    // flagged by PtInternal so Center uses it as stored.
                    St.Records[key] = new ClashRec
                    {
                        Key = key,
                        Test = "OBNEVAN Scan",
                        Status = "New (local)",
                        TType = "Hard (OBNEVAN scan)",
                        TolMm = 0,
                        Name = "Scan " + num,
                        Pt = cen != null ? new[] { cen.X, cen.Y, cen.Z } : null,
                        PtInternal = true,
                        Items = new List<ClashItem> { a, b },
                        BaseVol = vol,
                        Note = "overlap " + (vol.Value * Ft3ToCm3).ToString("0.0", CultureInfo.InvariantCulture) + " cm3",
                        Sig = new Dictionary<string, string> { { a.K, Sig(e) }, { b.K, Sig(h.Item1) } },
                        Hist = new List<string> { ClashData.Now() + " found by OBNEVAN scan" },
                    };
                    Report.Add("NEW | " + a.Text + "  x  " + b.Text);
                    found++;
                }
            }
            Save();
            return "Scan: " + changed.Count + " changed/new elements tested, " + found + " NEW clashes found" + (withLinks ? " (incl. links)" : "") + (stopped ? " | STOPPED" : "");
        }
    }
}
