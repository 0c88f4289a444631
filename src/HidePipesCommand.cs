// HidePipesCommand.cs - Add-in button 2: "Hide Pipes + Hangers".
//
// Select pipes in the ACTIVE view. The command then also hides the pipe
// FITTINGS, their INSULATION, and the PIPE HANGERS / supports that carry
// the pipe line.
//
// Hangers are found by FAMILY NAME - the form lists the model's own
// family names, ticked ones count as hangers, plus a free keyword box
// for extras. A hanger counts as a supporting hanger only when it sits
// at a selected horizontal pipe.
//
// Risers stay visible: any pipe whose location curve is roughly vertical
// and whose diameter is at or above the riser minimum is never hidden, and
// a fitting that connects ONLY to such risers is kept as well, together
// with the insulation of both.
// "Hide shared" also hides hangers that also carry pipes you did NOT
// select; off, they are kept.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class HidePipesCommand : IExternalCommand
    {
        private const string Title = "Hide Pipes + Hangers";
        /// <summary>
        /// Revit's internal length unit is the foot, so this is feet per millimetre. For example,
        /// 50 mm is 50 / 304.8 = 0.164 ft.
        /// </summary>
        private const double MM = 1.0 / 304.8;

        /// <summary>
        /// Reads the ElementId number through whichever of the Value or IntegerValue properties
        /// exists, so the same build works against an API that exposes either one.
        /// </summary>
        internal static long Id(ElementId id)
        {
            var pv = typeof(ElementId).GetProperty("Value");
            if (pv != null) return Convert.ToInt64(pv.GetValue(id));
            return Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }

        private static readonly BuiltInCategory[] PipeCats = new[] {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_PipeInsulations,
            // flex pipe is its own category
            BuiltInCategory.OST_FlexPipeCurves };

        // hangers are found by FAMILY NAME - the form's family list shows the
        // model's own family names, ticked ones count as hangers.
        internal static readonly string[] HangerWords = { "hanger" };

        /// <summary>
        /// Built-in category ids carry the enum value as their number, so casting the enum to long
        /// matches Id(e.Category.Id).
        /// </summary>
        private static readonly HashSet<long> PipeCatIds =
            new HashSet<long>(PipeCats.Select(c => (long)c));

        private static bool IsPipeCat(Element e)
        {
            try { return e != null && e.Category != null && PipeCatIds.Contains(Id(e.Category.Id)); }
            catch { return false; }
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIApplication uiapp = data.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            if (view == null || view is ViewSheet || view.IsTemplate)
            {
                TaskDialog.Show(Title, "Open the plan / section / 3D view to hide the pipes in.");
                return Result.Cancelled;
            }

            var pipes = new List<Element>();
            int ignored = 0;
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element e = doc.GetElement(id);
                if (IsPipeCat(e)) pipes.Add(e);
                else ignored++;
            }
            // nothing selected: the button starts the pick right away.
            if (pipes.Count == 0)
            {
                try
                {
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element,
                        new PipeFilter(), "Select the pipes and fittings to hide, then Finish"))
                    {
                        Element pe = doc.GetElement(r);
                        if (pe != null) pipes.Add(pe);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                // The pick filter admits only pipe categories, so nothing from the pick is
                // ignored.
                ignored = 0;
                if (pipes.Count == 0) return Result.Cancelled;
            }

            var settings = HidePipesSettings.Load();
            var famNames = ModelFamilyNames(doc);
            using (var form = new HidePipesForm(settings, famNames, view, pipes.Count))
            {
                if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                settings = form.Result;
            }
            settings.Save();
            double tol = settings.TolMm * MM;
            double riserMin = settings.RiserMinMm * MM;

            // hanger test = the ticked model families (exact family-name match)
            // plus the extra words.
            var hang = new HashSet<string>(settings.Families, StringComparer.OrdinalIgnoreCase);
            var hangerWords = settings.ExtraWords();

            var selPipeIds = new HashSet<long>(pipes.OfType<Pipe>().Select(p => Id(p.Id)));
            // riser check uses the DIAMETER parameter (never hide a riser).
            var riserIds = new HashSet<long>(pipes.OfType<Pipe>()
                .Where(p => IsRiser(p, riserMin)).Select(p => Id(p.Id)));
            // fittings hide too, except when they connect ONLY to risers.
            var keepFitId = new HashSet<long>(riserIds);
            foreach (Element f in pipes)
                if (f is FamilyInstance)
                {
                    var ps = ConnectedOwners(f).OfType<Pipe>().Select(p => Id(p.Id)).ToList();
                    // A fitting is kept only if it has at least one connected pipe and every one
                    // of them is a riser. A fitting with no connected pipe is hidden.
                    if (ps.Count > 0 && ps.All(riserIds.Contains)) keepFitId.Add(Id(f.Id));
                }

            var hideIds = new Dictionary<long, ElementId>();
            // the selected elements and their insulation; risers, riser
            // fittings and their insulation stay.
            var pGeo = new List<PipeGeo>();
            foreach (Element e in pipes)
            {
                long eid = Id(e.Id);
                if (keepFitId.Contains(eid)) continue;      // stays visible as a riser fitting
                var il = e as InsulationLiningBase;
                // Insulation that was picked directly stays when its host is a kept riser or riser
                // fitting.
                if (il != null && keepFitId.Contains(Id(il.HostElementId))) continue; // riser insulation stays
                // Keying by the id number means insulation reached both directly and through its
                // host is counted once.
                hideIds[eid] = e.Id;
                // Some selected categories cannot report insulation and throw here. The element
                // itself is still hidden.
                try { foreach (ElementId iid in InsulationLiningBase.GetInsulationIds(doc, e.Id)) hideIds[Id(iid)] = iid; }
                catch { }
                var pipe = e as Pipe;
                if (pipe != null)
                {
                    var g = Geo(pipe);
                    if (g != null) pGeo.Add(g);
                }
            }
            // Taken before hangers are added, so this counts only pipes, fittings and insulation.
            int pipeCount = hideIds.Count;

            int foundHangers = 0;
            var hangerTargets = new List<Element>();    // hangers to hide
            var sharedSkipped = new List<Element>();    // shared supports kept
            // With no horizontal selected pipe, or no family or word to match, the whole-model
            // scan is skipped.
            if (pGeo.Count > 0 && (hang.Count > 0 || hangerWords.Count > 0))
            {
                foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
                {
                    if (!HangerMatch(doc, fi, hang, hangerWords)) continue;
                    // This counts every matching instance in the model, including hangers far from
                    // the selection.
                    foundHangers++;
                    BoundingBoxXYZ hb = fi.get_BoundingBox(null);
                    if (hb == null || !pGeo.Any(g => Supports(hb, g, tol))) continue;
                    // With shared hiding off, a hanger that also supports any unselected
                    // horizontal pipe is kept.
                    if (!settings.HideShared && CarriesOther(doc, hb, selPipeIds, tol)) sharedSkipped.Add(fi);
                    else hangerTargets.Add(fi);
                }
            }

            foreach (Element h in hangerTargets) hideIds[Id(h.Id)] = h.Id;

            // hide only what the view can hide.
            var hideList = new List<ElementId>();
            foreach (ElementId hidId in hideIds.Values)
            {
                Element he = doc.GetElement(hidId);
                // CanBeHidden can throw for some elements. Those elements are left out.
                try { if (he != null && he.CanBeHidden(view)) hideList.Add(hidId); }
                catch { }
            }
            if (hideList.Count == 0)
            {
                TaskDialog.Show(Title, "Nothing to hide - everything selected is a riser, or already hidden.");
                return Result.Cancelled;
            }

            using (var t = new Transaction(doc, "OBNEVAN - Hide pipes + hangers"))
            {
                t.Start();
                view.HideElements(hideList);
                t.Commit();
            }

            // drop the leftover selection.
            try { uidoc.Selection.SetElementIds(new List<ElementId>()); }
            catch { }
            // Started after the hide commits, because the toggle runs its own transactions on
            // later idle calls.
            if (settings.Refresh) ViewStyleToggle.Start(uiapp, view);

            var td = new TaskDialog(Title);
            td.MainInstruction = "Hidden in " + view.Name;
            td.MainContent =
                "Pipes / fittings / insulation hidden: " + pipeCount +
                (ignored > 0 ? "   (other categories ignored: " + ignored + ")" : "") + "\n" +
                "Risers kept visible: " + riserIds.Count + " pipe(s) + " + (keepFitId.Count - riserIds.Count) +
                " fitting(s)   (vertical, " + F(settings.RiserMinMm) + " mm and up)\n" +
                "Hangers hidden: " + hangerTargets.Count + "   (hanger families found in the model: " + foundHangers + ")\n" +
                (sharedSkipped.Count > 0 ? "Shared supports kept (they also carry other pipes): " + sharedSkipped.Count + "\n" : "") +
                (foundHangers == 0 ? "\n! No element of the ticked hanger families - check the family list." : "") +
                "\nCtrl+Z brings them back" + (settings.Refresh ? " (after the 2 view refresh steps)." : ".");
            td.Show();
            return Result.Succeeded;
        }

        private static string F(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        // model-category family names - the form's family list
        internal static List<string> ModelFamilyNames(Document doc)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Family fam in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
            {
                try
                {
                    // Only model-category families are listed, so annotation and tag families
                    // never show as hanger choices.
                    if (fam.FamilyCategory == null || fam.FamilyCategory.CategoryType != CategoryType.Model) continue;
                    set.Add(fam.Name);
                }
                catch { }
            }
            return set.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        private static string TypeName(Document doc, FamilyInstance fi)
        {
            try { Element t = doc.GetElement(fi.GetTypeId()); return t != null ? t.Name : ""; }
            catch { return ""; }
        }
        // hanger = exact family name, or a keyword on family/type name -
        // never searched on shape.
        private static bool HangerMatch(Document doc, FamilyInstance fi, HashSet<string> fams, List<string> words)
        {
            string famn;
            // An instance whose family cannot be read is never treated as a hanger.
            try { famn = fi.Symbol.Family.Name; } catch { return false; }
            if (fams.Contains(famn)) return true;
            if (words.Count == 0) return false;
            string f = famn.ToLowerInvariant();
            string t = TypeName(doc, fi).ToLowerInvariant();
            // A word matches anywhere inside the lower-cased family or type name.
            return words.Any(w => f.Contains(w) || t.Contains(w));
        }

        // ---------- geometry ----------

        private class PipeGeo
        {
            public XYZ A, B;
            public double R, RIns;
            public BoundingBoxXYZ Box;
        }

        private static double Dbl(Element e, BuiltInParameter b)
        {
            // A missing or unset parameter reads as 0. A pipe with a 0 diameter is not a riser
            // unless the minimum is at most 0.5 mm.
            try { Parameter p = e.get_Parameter(b); return p != null && p.HasValue ? p.AsDouble() : 0; }
            catch { return 0; }
        }

        private static bool IsRiser(Pipe p, double riserMin)
        {
            var lc = p.Location as LocationCurve;
            if (lc == null) return false;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            double dz = Math.Abs(b.Z - a.Z), horiz = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // A pipe counts as vertical only if it rises at least 1 mm and drifts sideways no more
            // than 5% of its rise. A 3000 mm rise allows up to 150 mm of horizontal offset.
            if (dz < MM || horiz > 0.05 * dz) return false;
            // Half a millimetre of slack absorbs rounding in the stored diameter. With a 100 mm
            // minimum, a 99.5 mm diameter still counts as a riser.
            return Dbl(p, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM) >= riserMin - 0.5 * MM;
        }

        private static PipeGeo Geo(Pipe p)
        {
            var lc = p.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line)) return null;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            // A horizontal run under 1 mm gives no PipeGeo, so vertical pipes never hold up a
            // hanger.
            if ((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) < MM * MM) return null; // vertical: no body
            double r = Dbl(p, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) / 2.0;
            double ins = Dbl(p, BuiltInParameter.RBS_PIPE_INSULATION_THICKNESS);
            return new PipeGeo { A = a, B = b, R = r, RIns = r + ins, Box = p.get_BoundingBox(null) };
        }

        /// <summary>
        /// Clips the segment a-b to the rectangle in plan, one edge at a time. t0 and t1 come back
        /// as the parameter range of the segment inside the rectangle, from 0 to 1.
        /// </summary>
        private static bool ClipXY(XYZ a, XYZ b, double xmin, double xmax, double ymin, double ymax,
            out double t0, out double t1)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            t0 = 0; t1 = 1;
            double[] p = { -dx, dx, -dy, dy }, q = { a.X - xmin, xmax - a.X, a.Y - ymin, ymax - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // The segment is parallel to this edge. If it starts outside the edge, it can
                // never enter the rectangle.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
                double t = q[i] / p[i];
                if (p[i] < 0) { if (t > t1) return false; t0 = Math.Max(t0, t); }
                else { if (t < t0) return false; t1 = Math.Min(t1, t); }
            }
            return true;
        }

        // A pipe supports a hanger when the hanger's bounding box meets the
        // pipe's box and its footprint, and the bottom of the hanger lies
        // between the insulated and the bare underside of the pipe line
        // (within tol).
        private static bool Supports(BoundingBoxXYZ hb, PipeGeo g, double tol)
        {
            // A cheap box overlap test runs first. When the pipe has no box, the test is skipped
            // and the exact clip below decides alone.
            if (g.Box != null && (g.Box.Max.X < hb.Min.X - tol || g.Box.Min.X > hb.Max.X + tol ||
                g.Box.Max.Y < hb.Min.Y - tol || g.Box.Min.Y > hb.Max.Y + tol ||
                g.Box.Max.Z < hb.Min.Z - tol || g.Box.Min.Z > hb.Max.Z + tol)) return false;
            double t0, t1;
            if (!ClipXY(g.A, g.B, hb.Min.X - tol, hb.Max.X + tol, hb.Min.Y - tol, hb.Max.Y + tol, out t0, out t1)) return false;
            double za = g.A.Z + (g.B.Z - g.A.Z) * t0, zb = g.A.Z + (g.B.Z - g.A.Z) * t1;
            // lo is the lowest insulated underside over the clipped stretch, and hi is the highest
            // bare underside. For a level pipe at z = 10 ft with R = 0.1 and RIns = 0.15, the band
            // runs from 9.85 to 9.9 ft.
            double lo = Math.Min(za, zb) - g.RIns, hi = Math.Max(za, zb) - g.R;
            return lo <= hb.Min.Z + tol && hi >= hb.Min.Z - tol;
        }

        private static bool CarriesOther(Document doc, BoundingBoxXYZ hb, HashSet<long> selPipeIds, double tol)
        {
            // The hanger box is grown by tol so that nearby pipes pass the collector's coarse
            // filter. Supports then does the exact test.
            var sp = new XYZ(tol, tol, tol);
            var ol = new Outline(hb.Min - sp, hb.Max + sp);
            foreach (Pipe p in new FilteredElementCollector(doc).OfClass(typeof(Pipe))
                .WherePasses(new BoundingBoxIntersectsFilter(ol)).Cast<Pipe>())
            {
                // Selected pipes are skipped, so only other pipes make a hanger shared.
                if (selPipeIds.Contains(Id(p.Id))) continue;
                var g = Geo(p);
                if (g != null && Supports(hb, g, tol)) return true;
            }
            return false;
        }

        private static List<Element> ConnectedOwners(Element e)
        {
            var owners = new List<Element>();
            try
            {
                var fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) return owners;
                foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                    foreach (Connector r in c.AllRefs)
                        if (r.Owner != null && Id(r.Owner.Id) != Id(e.Id)) owners.Add(r.Owner);
            }
            catch { }
            return owners;
        }
        private class PipeFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) { return IsPipeCat(e); }
            /// <summary>
            /// Only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }

    } // class

    // the view-refresh toggle: switches the view's display style to
    // wireframe (hidden line if it already is wireframe) and back on the
    // next two idle callbacks; two toggles total.
    internal static class ViewStyleToggle
    {
        private static Autodesk.Revit.DB.Document _doc;
        private static Autodesk.Revit.DB.ElementId _view;
        private static Autodesk.Revit.DB.DisplayStyle _orig;
        private static int _step;
        private static bool _on;
        public static void Start(Autodesk.Revit.UI.UIApplication app, Autodesk.Revit.DB.View v)
        {
            // State is static, so a second start while a toggle is still running is ignored.
            if (_on) return;
            _doc = v.Document; _view = v.Id; _orig = v.DisplayStyle; _step = 0; _on = true;
            app.Idling += OnIdle;
        }
        private static void Stop(Autodesk.Revit.UI.UIApplication app)
        {
            _on = false;
            try { app.Idling -= OnIdle; } catch { }
        }
        private static void OnIdle(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            var app = sender as Autodesk.Revit.UI.UIApplication;
            if (app == null) return;
            try
            {
                var v = (_doc != null && _doc.IsValidObject) ? _doc.GetElement(_view) as Autodesk.Revit.DB.View : null;
                // Stops if the document was closed, the view was deleted, or the document became
                // read-only.
                if (v == null || _doc.IsReadOnly) { Stop(app); return; }
                Autodesk.Revit.DB.DisplayStyle target = _step == 0 ? Autodesk.Revit.DB.DisplayStyle.Wireframe : _orig;
                // An already-wireframe view switches to hidden line instead, so step one always
                // changes the style.
                if (_step == 0 && _orig == Autodesk.Revit.DB.DisplayStyle.Wireframe) target = Autodesk.Revit.DB.DisplayStyle.HLR;
                using (var t = new Autodesk.Revit.DB.Transaction(_doc, "OBNEVAN - refresh view " + (_step + 1) + "/2"))
                {
                    t.Start();
                    v.DisplayStyle = target;
                    t.Commit();
                }
                _step++;
                // Step 0 switches away and step 1 restores the original style. After that the
                // handler unhooks.
                if (_step >= 2) Stop(app);
            }
            catch { Stop(app); }
        }
    }
}
