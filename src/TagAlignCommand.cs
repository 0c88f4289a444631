/*
 * Aligns the selected annotations (independent tags, room/area style spatial tags and text notes
 * that have leaders) into a stack at a point clicked in the active view. The fields hold the
 * document, the view and the view basis, plus the cosine and sine of a stack angle. ToFrame and
 * FromFrame use them to move points between model coordinates and a 2D frame turned by that angle.
 * ExecuteLicensed runs Prepare once to record leader ends, shorten leaders and measure each item's
 * unrotated box, then fixes the angle. After that, each click runs TagAlignCore.Layout, then Apply
 * and Recheck in their own transaction. Everything happens inside one transaction group, which is
 * kept as a single undo step only if at least one click was applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace VelreRel
{
    /// <summary>
    /// Выравнивание тегов и текстовых примечаний с выносками в стопку
    /// у указанной точки.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class TagAlignCommand : IExternalCommand
    {
        /// <summary>
        /// Used as the caption of every dialog and as the name of the transaction group.
        /// </summary>
        private const string Title = "OBNEVAN Tag Align";

        /// <summary>
        /// Set at the start of ExecuteLicensed; every helper below reads these two fields, so none
        /// of them can run before that.
        /// </summary>
        private Document doc;
        private Autodesk.Revit.DB.View view;
        /// <summary>
        /// View origin, right, up and view-direction vectors, copied from the active view before
        /// Prepare runs, because BoxRU and DepthOf already project onto them.
        /// </summary>
        private XYZ _o;
        private XYZ _r;
        private XYZ _u;
        private XYZ _n;
        /// <summary>
        /// Sine of the stack angle, paired with _ca; both are set only after Prepare, from the most
        /// common text angle.
        /// </summary>
        private double _sa;

        // ----- базис вида -----------------------------------------------------

        void ToRU(XYZ p, out double x, out double y)
        {
            // Projects a point onto the view's right and up axes relative to the view origin and
            // drops the depth; with origin at zero, right = X and up = Y, the point (3,4,5) gives
            // x=3, y=4.
            XYZ d = p - _o;
            x = d.DotProduct(_r);
            y = d.DotProduct(_u);
        }

        /// <summary>
        /// Turns view coordinates by minus the stack angle; at 90 degrees (_ca=0, _sa=1) the view
        /// point x=2, y=0 becomes u=0, v=-2.
        /// </summary>
        void ToFrame(XYZ p, out double u, out double v)
        {
            double x, y;
            ToRU(p, out x, out y);
            u = x * _ca + y * _sa;
            v = -x * _sa + y * _ca;
        }

        /// <summary>
        /// Inverse of ToFrame plus an offset w along the view direction; u=0, v=-2 at 90 degrees
        /// gives back x=2, y=0.
        /// </summary>
        XYZ FromFrame(double u, double v, double w)
        {
            double x = u * _ca - v * _sa;
            double y = u * _sa + v * _ca;
            return _o + _r * x + _u * y + _n * w;
        }

        /// <summary>
        /// Signed distance along the view direction; it is stored per item so a moved head keeps
        /// its original depth.
        /// </summary>
        double DepthOf(XYZ p)
        {
            return (p - _o).DotProduct(_n);
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Without a licence the command ends as Cancelled before touching the document.
            if (!ObnevanLicense.EnsureLicensed()) { return Result.Cancelled; }
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { return Result.Cancelled; }
            doc = uidoc.Document;
            view = doc.ActiveView;

            // Stacking needs the model view itself; sheets and schedules are refused before any
            // selection.
            if (view is ViewSheet || view is ViewSchedule || view.ViewType == ViewType.DrawingSheet)
            {
                TaskDialog.Show(Title, "Open the view that holds the tags, not a sheet or a schedule.");
                return Result.Cancelled;
            }

            // ---- выбор: сначала то, что уже выделено, иначе — рамочно ---------
            ICollection<ElementId> own = uidoc.Selection.GetElementIds();
            // Pre-selected elements are kept only if AnnotationFilter accepts them; the others are
            // dropped without a note.
            List<ElementId> ids = own.Where(delegate(ElementId id)
            {
                return new AnnotationFilter().AllowElement(doc.GetElement(id));
            }).ToList();

            // Rectangle/pick selection is used only when nothing suitable was pre-selected; Esc
            // during it cancels the command.
            if (ids.Count == 0)
            {
                try
                {
                    IList<Reference> refs = uidoc.Selection.PickObjects(ObjectType.Element,
                        new AnnotationFilter(),
                        "Select the tags / text notes to align, then press Finish");
                    ids = refs.Select(delegate(Reference r) { return r.ElementId; }).ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }
            // Finishing the pick with nothing chosen also cancels.
            if (ids.Count == 0) { return Result.Cancelled; }

            // The dialog starts from the stored settings, and the edited settings are saved only
            // after OK.
            TagAlignSettings s = TagAlignSettings.Load();
            using (TagAlignForm dlg = new TagAlignForm(s, ids.Count))
            {
                if (dlg.ShowDialog() != DialogResult.OK) { return Result.Cancelled; }
                s = dlg.Result;
            }
            s.Save();

            // ---- единицы -------------------------------------------------------
            int scale = view.Scale;
            // Model feet per printed millimetre at the view scale: scale 100 gives 100/304.8 ≈
            // 0.328 ft; Math.Max keeps a scale below 1 from shrinking it.
            double mm = Math.Max(1, scale) / 304.8;
            // Every spacing from the dialog is turned into model feet here; the minimum landing is
            // fixed at 1.5 printed mm.
            AlignOptions opt = new AlignOptions
            {
                Corner = s.Corner,
                AngleDeg = s.Angle,
                Switch = s.Switch,
                ConstantLanding = s.ConstLanding,
                Landing = s.LandingMm * mm,
                VSpace = s.VSpaceMm * mm,
                Intermittent = s.Intermittent,
                HSpace = s.HSpaceMm * mm,
                MinLanding = 1.5 * mm
            };

            _o = view.Origin;
            _r = view.RightDirection;
            _u = view.UpDirection;
            _n = view.ViewDirection;
            List<string> notes = new List<string>();
            List<AlignTarget> targets = new List<AlignTarget>();
            // Number of clicks committed so far; it gates the one-time leader restore and attach
            // step, and decides whether the group is kept.
            int applied = 0;
            AlignScore sc = default(AlignScore);
            int moved = 0;
            double worstMove = 0;

            // Point picking uses the view's sketch plane; in any view that is not a plan and has
            // none, a temporary plane through the view origin, normal to the view direction, is
            // created and removed after the loop.
            bool needsWorkPlane = !(view is ViewPlan);
            SketchPlane oldSp = null;
            bool madeSp = false;

            using (TransactionGroup grp = new TransactionGroup(doc, Title))
            {
                grp.Start();

                using (Transaction t = new Transaction(doc, "Prepare tags"))
                {
                    t.Start();
                    try
                    {
                        // Prepare edits elements (leaders, rotations, justification), so any
                        // exception rolls back both this transaction and the group, leaving the
                        // model untouched.
                        targets = Prepare(ids, s, mm, notes);
                        if (needsWorkPlane)
                        {
                            oldSp = view.SketchPlane;
                            if (oldSp == null)
                            {
                                doc.ActiveView.SketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin));
                                madeSp = true;
                            }
                        }
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        grp.RollBack();
                        TaskDialog.Show(Title, "Could not prepare the tags:\n" + ex.Message);
                        return Result.Failed;
                    }
                }
                // Every element was filtered out; the notes say why each was dropped.
                if (targets.Count == 0)
                {
                    grp.RollBack();
                    TaskDialog.Show(Title, "Nothing to align.\n\n" + string.Join("\n", notes));
                    return Result.Cancelled;
                }

                // ---- угол ---------------------------------------------------
                // Базис фиксируется по большинству углов выбранных элементов.
                var byAngle = targets
                    .GroupBy(delegate(AlignTarget x) { return Math.Round(x.Angle * 180 / Math.PI, 1); })
                    .OrderByDescending(delegate(IGrouping<double, AlignTarget> g) { return g.Count(); })
                    .ToList();
                // Angles are rounded to 0.1 degree and grouped, and the largest group sets the
                // basis; three items at 0 and one at 90 degrees give a 0-degree stack and a note
                // "0 deg x3, 90 deg x1".
                double ba = byAngle[0].Key * Math.PI / 180;
                _ca = Math.Cos(ba);
                _sa = Math.Sin(ba);
                if (byAngle.Count > 1)
                {
                    notes.Add("The texts are not all at the same angle (" + string.Join(", ", byAngle.Select(
                        delegate(IGrouping<double, AlignTarget> g) { return g.Key.ToString("0.#", CultureInfo.InvariantCulture) + " deg x" + g.Count(); })) +
                        ") - the stack follows " + byAngle[0].Key.ToString("0.#", CultureInfo.InvariantCulture) + " deg");
                }
                // Only the first recorded leader end of each item goes into the layout, even for a
                // text note with several leaders.
                foreach (AlignTarget x in targets)
                {
                    double u, v;
                    ToFrame(x.Ends[0], out u, out v);
                    x.Item.EndU = u;
                    x.Item.EndV = v;
                }
                // Layout fills HeadU, HeadV, ElbowU and ElbowV on these items, and Apply reads
                // them back through each target's Item.
                List<AlignItem> items = targets.Select(delegate(AlignTarget x) { return x.Item; }).ToList();

                // ---- выбор места --------------------------------------------
                ObjectSnapTypes snap = s.NoSnap ? ObjectSnapTypes.None :
                    ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints |
                    ObjectSnapTypes.Intersections | ObjectSnapTypes.Nearest |
                    ObjectSnapTypes.Perpendicular;

                // Each click lays the stack out again from scratch and applies it in its own
                // transaction, so the user can retry until Esc ends the loop.
                while (true)
                {
                    XYZ pick;
                    try
                    {
                        pick = uidoc.Selection.PickPoint(snap,
                            "Click where the dot in the picture goes - click again to retry, Esc to finish");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        // Any other picking failure also ends the loop, keeping whatever clicks
                        // were already applied.
                        TaskDialog.Show(Title, "Could not pick a point in this view:\n" + ex.Message);
                        break;
                    }
                    double pu, pv;
                    // The clicked point is taken into the stack frame; its depth is ignored.
                    ToFrame(pick, out pu, out pv);
                    // Only the score of the last click is kept for the final report.
                    sc = TagAlignCore.Layout(items, pu, pv, opt);

                    using (Transaction t = new Transaction(doc, "Align tags"))
                    {
                        t.Start();
                        foreach (AlignTarget x in targets)
                        {
                            try
                            {
                                // Before the first placement, the tiny leaders made in Prepare are
                                // replaced by leaders to the recorded original ends.
                                if (applied == 0) { RestoreLeader(x); }
                                Apply(x, s);
                            }
                            catch (Exception ex) { notes.Add("id " + x.El.Id + " - " + ex.Message); }
                        }
                        // Tags are switched to Attached only after their first placement; from
                        // then on, Apply's Free check leaves their ends on the element.
                        if (applied == 0 && s.Attached)
                        {
                            foreach (AlignTarget x in targets)
                            {
                                if (x.El is IndependentTag)
                                {
                                    try { ((IndependentTag)x.El).LeaderEndCondition = LeaderEndCondition.Attached; }
                                    catch { }
                                }
                            }
                        }
                        // Regeneration comes before Recheck so that the head positions it reads
                        // are the ones the document actually produced.
                        doc.Regenerate();
                        Recheck(targets, mm, out moved, out worstMove);
                        t.Commit();
                    }
                    // Counted even if some elements failed inside the loop; their errors are only
                    // added to the notes.
                    applied++;
                    uidoc.RefreshActiveView();
                }

                // Временная рабочая плоскость снимается.
                if (madeSp)
                {
                    // The temporary work plane is detached in its own transaction, and an error
                    // while doing so is ignored.
                    using (Transaction t = new Transaction(doc, "Restore work plane"))
                    {
                        t.Start();
                        try { doc.ActiveView.SketchPlane = oldSp; } catch { }
                        t.Commit();
                    }
                }

                // Assimilate turns all transactions into one undo step; with no applied click,
                // even the preparation changes are rolled back.
                if (applied > 0) { grp.Assimilate(); }
                else { grp.RollBack(); }
            }

            // Depending on the setting, the processed elements stay selected or the selection is
            // cleared; failures are ignored.
            try { uidoc.Selection.SetElementIds(s.KeepSel ? targets.Select(delegate(AlignTarget x) { return x.El.Id; }).ToList() : new List<ElementId>()); }
            catch { }

            if (applied > 0)
            {
                if (sc.Hits > 0 || sc.Crossings > 0)
                {
                    notes.Add(string.Format("{0} leader(s) through another tag's text, {1} leader crossing(s) - try another corner or pick point",
                        sc.Hits, sc.Crossings));
                }
                if (sc.Clamped > 0)
                {
                    notes.Add(sc.Clamped + " leader(s) could not keep the angle (element on the text side) - pick further out from the elements");
                }
                if (moved > 0)
                {
                    // worstMove is in feet, so dividing by mm reports printed millimetres.
                    notes.Add(string.Format("Revit moved {0} tag head(s) after placing (up to {1:0.0} mm) - their corners were re-levelled",
                        moved, worstMove / mm));
                }
                if (notes.Count > 0)
                {
                    // The dialog appears only when there is something to report, and at most 20
                    // notes are listed.
                    TaskDialog.Show(Title, targets.Count + " annotation(s) aligned.\n\n" + string.Join("\n", notes.Take(20)));
                }
            }
            return applied > 0 ? Result.Succeeded : Result.Cancelled;
        }

        // ----- доступ к элементу ----------------------------------------------

        static PropertyInfo P(object o, string name) { return o.GetType().GetProperty(name); }

        /// <summary>
        /// Anything that is neither kind of tag is cast to TextNote, so only the three types that
        /// Prepare keeps may reach this.
        /// </summary>
        static XYZ HeadOf(Element e)
        {
            if (e is IndependentTag) { return ((IndependentTag)e).TagHeadPosition; }
            if (e is SpatialElementTag) { return ((SpatialElementTag)e).TagHeadPosition; }
            return ((TextNote)e).Coord;
        }

        /// <summary>
        /// Same type dispatch as HeadOf, for writing the head or text position.
        /// </summary>
        static void SetHead(Element e, XYZ p)
        {
            if (e is IndependentTag) { ((IndependentTag)e).TagHeadPosition = p; }
            else if (e is SpatialElementTag) { ((SpatialElementTag)e).TagHeadPosition = p; }
            else { ((TextNote)e).Coord = p; }
        }

        /// <summary>Габарит записи (без вращения) в базисе вида.</summary>
        bool BoxRU(Element e, XYZ head, out double l, out double b, out double r, out double t)
        {
            // Starts from inverted extremes; when the element has no box in the view, it returns
            // false and the outputs keep these values.
            l = b = double.MaxValue;
            r = t = double.MinValue;
            BoundingBoxXYZ bb = e.get_BoundingBox(view);
            if (bb == null) { return false; }
            double ho, hu;
            ToRU(head, out ho, out hu);

            XYZ min = bb.Min;
            XYZ max = bb.Max;
            // A missing box transform is treated as identity.
            Transform tr = bb.Transform ?? Transform.Identity;
            // Each bit of i picks min or max on one axis (bit 0 X, bit 1 Y, bit 2 Z); i=5 gives
            // max X, min Y, max Z, so all eight corners are visited.
            for (int i = 0; i < 8; i++)
            {
                XYZ c = tr.OfPoint(new XYZ(
                    (i & 1) == 0 ? min.X : max.X,
                    (i & 2) == 0 ? min.Y : max.Y,
                    (i & 4) == 0 ? min.Z : max.Z));
                double o, u;
                ToRU(c, out o, out u);
                // Extents are stored as offsets from the head, so the box still applies after the
                // head is moved.
                o -= ho; u -= hu;
                l = Math.Min(l, o); r = Math.Max(r, o);
                b = Math.Min(b, u); t = Math.Max(t, u);
            }
            return true;
        }

        /// <summary>Осевой габарит прямоугольника, повёрнутого на угол.</summary>
        static double[] RotatedAabb(double[] box, double ang)
        {
            // Rotates the four corners of a box {l,b,r,t} by ang and returns their bounds;
            // {0,0,2,1} at 90 degrees becomes {-1,0,0,2}.
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            List<double> u = new List<double>();
            List<double> v = new List<double>();
            foreach (double[] c in new double[][] { new double[] { box[0], box[1] }, new double[] { box[2], box[1] },
                new double[] { box[2], box[3] }, new double[] { box[0], box[3] } })
            {
                u.Add(c[0] * ca - c[1] * sa);
                v.Add(c[0] * sa + c[1] * ca);
            }
            return new double[] { u.Min(), v.Min(), u.Max(), v.Max() };
        }

        /// <summary>
        /// Короткая временная выноска рядом с головой тега.
        /// </summary>
        void TinyLeader(AlignTarget x, double side, double mm)
        {
            // The elbow is placed 0.2 and the end 0.4 printed mm from the head along the view's
            // right axis, to the right when side is +1.
            XYZ head = HeadOf(x.El);
            XYZ elbow = head + _r * (side * 0.2 * mm);
            XYZ end = head + _r * (side * 0.4 * mm);
            if (x.El is IndependentTag)
            {
                IndependentTag tg = (IndependentTag)x.El;
                tg.SetLeaderEnd(x.Ref, end);
                tg.SetLeaderElbow(x.Ref, elbow);
            }
            else
            {
                SpatialElementTag tg = (SpatialElementTag)x.El;
                tg.LeaderEnd = end;
                tg.LeaderElbow = elbow;
            }
        }

        /// <summary>
        /// Starts at 1 so that, with _sa at 0, the frame equals the plain view basis until the
        /// angle step sets both.
        /// </summary>
        private double _ca = 1;

        /// <summary>
        /// Подготовка: запоминаются концы выносок, выравнивается текст, выноски
        /// убираются или укорачиваются, и габарит каждой записи замеряется
        /// без поворота.
        /// </summary>
        List<AlignTarget> Prepare(List<ElementId> ids, TagAlignSettings s, double mm, List<string> notes)
        {
            // For the UL and LL corners side is +1; otherwise it is -1.
            bool left = s.Corner == "UL" || s.Corner == "LL";
            double side = left ? 1 : -1;

            List<AlignTarget> list = new List<AlignTarget>();
            foreach (ElementId eid in ids)
            {
                Element el = doc.GetElement(eid);
                AlignTarget x = new AlignTarget { El = el };
                try
                {
                    if (el is IndependentTag)
                    {
                        IndependentTag tag = (IndependentTag)el;
                        IList<Reference> refs = tag.GetTaggedReferences();
                        if (refs == null || refs.Count == 0)
                        {
                            notes.Add("tag " + eid + " - tags nothing");
                            continue;
                        }
                        // Only the first tagged reference is used, both for the leader end and for
                        // every later leader call.
                        x.Ref = refs[0];
                        // The leader is switched on and made Free, and the document is
                        // regenerated, so the leader end read next is a real, settable point.
                        if (!tag.HasLeader) { tag.HasLeader = true; }
                        if (tag.LeaderEndCondition != LeaderEndCondition.Free)
                        {
                            tag.LeaderEndCondition = LeaderEndCondition.Free;
                        }
                        doc.Regenerate();
                        x.Ends.Add(tag.GetLeaderEnd(x.Ref));
                        x.IsTag = true;
                    }
                    else if (el is SpatialElementTag)
                    {
                        SpatialElementTag tag = (SpatialElementTag)el;
                        if (!tag.HasLeader) { tag.HasLeader = true; doc.Regenerate(); }
                        x.Ends.Add(tag.LeaderEnd);
                        x.IsTag = true;
                    }
                    else if (el is TextNote)
                    {
                        IList<Leader> leaders = ((TextNote)el).GetLeaders();
                        if (leaders.Count == 0)
                        {
                            notes.Add("text note " + eid + " - has no leader");
                            continue;
                        }
                        // Every leader end of a text note is kept, and Apply rebuilds one leader
                        // per end.
                        foreach (Leader L in leaders) { x.Ends.Add(L.End); }
                    }
                    else { continue; }
                }
                catch (Exception ex)
                {
                    notes.Add("id " + eid + " - " + ex.Message);
                    continue;
                }
                list.Add(x);
            }

            // "left" and "right" are applied as given; any other value except "unchanged"
            // right-justifies for left corners and left-justifies for right corners. Only text
            // notes are affected.
            if (s.Just != "unchanged")
            {
                foreach (AlignTarget x in list)
                {
                    TextNote tn = x.El as TextNote;
                    if (tn != null)
                    {
                        HorizontalTextAlignment h = s.Just == "left" ? HorizontalTextAlignment.Left
                            : (s.Just == "right" ? HorizontalTextAlignment.Right
                            : (left ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left));
                        try { tn.HorizontalAlignment = h; } catch { }
                    }
                }
            }

            // Leaders are removed or shortened so the measured box covers the text itself; when a
            // tag leader cannot be shortened, it is switched off instead.
            foreach (AlignTarget x in list)
            {
                try
                {
                    if (x.El is TextNote) { ((TextNote)x.El).RemoveLeaders(); }
                    else { TinyLeader(x, side, mm); }
                }
                catch
                {
                    try
                    {
                        if (x.El is IndependentTag) { ((IndependentTag)x.El).HasLeader = false; }
                        else if (x.El is SpatialElementTag) { ((SpatialElementTag)x.El).HasLeader = false; }
                    }
                    catch { }
                }
            }
            doc.Regenerate();

            // The loop runs over a copy because items that cannot be measured are removed from the
            // list inside it.
            foreach (AlignTarget x in list.ToList())
            {
                Element el = x.El;
                XYZ head = HeadOf(el);
                x.Depth = DepthOf(head);

                double ang = 0;
                double l, b, r, t;
                bool ok;
                try
                {
                    if (el is TextNote)
                    {
                        TextNote tn = (TextNote)el;
                        XYZ d = tn.BaseDirection;
                        // The text angle is the base direction measured in the view basis
                        // (pointing along up gives π/2). The note is turned flat around an axis
                        // through Coord, measured, then turned back.
                        ang = Math.Atan2(d.DotProduct(_u), d.DotProduct(_r));
                        Line axis = Line.CreateBound(tn.Coord, tn.Coord + _n);
                        if (Math.Abs(ang) > 1e-6)
                        {
                            ElementTransformUtils.RotateElement(doc, el.Id, axis, -ang);
                            doc.Regenerate();
                        }
                        ok = BoxRU(el, tn.Coord, out l, out b, out r, out t);
                        if (Math.Abs(ang) > 1e-6)
                        {
                            ElementTransformUtils.RotateElement(doc, el.Id, axis, ang);
                        }
                    }
                    else
                    {
                        // TagOrientation and RotationAngle are looked up by name; when a property
                        // is missing, the tag is treated as horizontal or unrotated.
                        PropertyInfo ori = P(el, "TagOrientation");
                        PropertyInfo rot = P(el, "RotationAngle");
                        object mode = ori != null ? ori.GetValue(el) : null;
                        double stored = rot != null ? Convert.ToDouble(rot.GetValue(el)) : 0;

                        double l0, b0, r0, t0;
                        bool natOk = BoxRU(el, head, out l0, out b0, out r0, out t0);
                        // Vertical counts as π/2; otherwise any stored nonzero rotation angle is
                        // used.
                        if (mode != null && mode.Equals(TagOrientation.Vertical)) { ang = Math.PI / 2; }
                        else if (Math.Abs(stored) > 1e-6) { ang = stored; }
                        // Rotated tags are switched to Horizontal, measured with a fresh tiny
                        // leader, then given back their mode, their stored angle when needed, and
                        // their original head position.
                        if (Math.Abs(ang) > 1e-6 && ori != null)
                        {
                            ori.SetValue(el, TagOrientation.Horizontal);
                            doc.Regenerate();
                            try { TinyLeader(x, side, mm); doc.Regenerate(); }
                            catch { }
                            ok = BoxRU(el, HeadOf(el), out l, out b, out r, out t);
                            ori.SetValue(el, mode);
                            if (rot != null && !mode.Equals(TagOrientation.Horizontal) && !mode.Equals(TagOrientation.Vertical))
                            {
                                rot.SetValue(el, stored);
                            }
                            doc.Regenerate();
                            SetHead(el, head);
                            // Знак угла выбирается по тому, какой поворот горизонтального
                            // габарита ближе к замеренному в исходной ориентации.
                            if (ok && natOk)
                            {
                                double[] cur = new double[] { l, b, r, t };
                                double[] now = new double[] { l0, b0, r0, t0 };
                                Func<double[], double> gap = delegate(double[] bx)
                                {
                                    return bx.Zip<double, double, double>(now, delegate(double p1, double p2) { return Math.Abs(p1 - p2); }).Sum();
                                };
                                // The sign of ang is chosen by rotating the horizontal box both
                                // ways and keeping the one whose edges, summed as absolute
                                // differences, come closer to the box measured in the original
                                // orientation.
                                if (gap(RotatedAabb(cur, -ang)) < gap(RotatedAabb(cur, ang))) { ang = -ang; }
                            }
                        }
                        else { ok = natOk; l = l0; b = b0; r = r0; t = t0; }
                    }
                }
                catch (Exception ex)
                {
                    notes.Add("id " + el.Id + " - could not measure: " + ex.Message);
                    list.Remove(x);
                    continue;
                }
                // An element with no bounding box in this view is dropped with a note.
                if (!ok) { notes.Add("id " + el.Id + " - no size in this view"); list.Remove(x); continue; }

                // Stored in radians; the angle grouping step converts it to degrees.
                x.Angle = ang;
                x.Item.BoxL = l;
                x.Item.BoxB = b;
                x.Item.BoxR = r;
                x.Item.BoxT = t;
            }
            doc.Regenerate();
            return list;
        }

        /// <summary>
        /// Возвращает выноске тега исходный конец перед первой расстановкой.
        /// </summary>
        static void RestoreLeader(AlignTarget x)
        {
            // Text notes are skipped here because Apply removes and rebuilds all of their leaders
            // anyway.
            if (x.El is IndependentTag)
            {
                IndependentTag tg = (IndependentTag)x.El;
                tg.HasLeader = true;
                tg.LeaderEndCondition = LeaderEndCondition.Free;
                tg.SetLeaderEnd(x.Ref, x.Ends[0]);
            }
            else if (x.El is SpatialElementTag)
            {
                SpatialElementTag tg = (SpatialElementTag)x.El;
                tg.HasLeader = true;
                tg.LeaderEnd = x.Ends[0];
            }
        }

        void Apply(AlignTarget x, TagAlignSettings s)
        {
            AlignItem it = x.Item;
            // Head and elbow come from the layout frame at the item's recorded depth.
            XYZ head = FromFrame(it.HeadU, it.HeadV, x.Depth);
            XYZ elbow = FromFrame(it.ElbowU, it.ElbowV, x.Depth);
            if (x.El is IndependentTag)
            {
                IndependentTag tag = (IndependentTag)x.El;
                tag.TagHeadPosition = head;
                // After the first placement with Attached on, the end stays on the element.
                if (tag.LeaderEndCondition == LeaderEndCondition.Free) tag.SetLeaderEnd(x.Ref, x.Ends[0]);
                tag.SetLeaderElbow(x.Ref, elbow);
            }
            else if (x.El is SpatialElementTag)
            {
                SpatialElementTag tag = (SpatialElementTag)x.El;
                tag.TagHeadPosition = head;
                // Spatial tags always get their original end back.
                tag.LeaderEnd = x.Ends[0];
                tag.LeaderElbow = elbow;
            }
            else
            {
                TextNote tn = (TextNote)x.El;
                // Leaders are rebuilt from the recorded ends after Coord moves. All of them share
                // one elbow, and the leader leaves on the side away from the corner, as the tags'.
                tn.RemoveLeaders();
                tn.Coord = head;
                TextNoteLeaderTypes type = (s.Corner == "UL" || s.Corner == "LL")
                    ? TextNoteLeaderTypes.TNLT_STRAIGHT_R
                    : TextNoteLeaderTypes.TNLT_STRAIGHT_L;
                // One leader per recorded end, each bent at the same elbow.
                foreach (XYZ end in x.Ends)
                {
                    Leader L = tn.AddLeader(type);
                    L.End = end;
                    L.Elbow = elbow;
                }
            }
        }

        /// <summary>
        /// Revit может сдвинуть голову тега после регенерации: голова ставится
        /// повторно, и если сдвиг остаётся больше 0.05 мм, полка выноски
        /// подстраивается под новое положение.
        /// </summary>
        void Recheck(List<AlignTarget> targets, double mm, out int moved, out double worst)
        {
            moved = 0;
            worst = 0;
            bool any = false;
            foreach (AlignTarget x in targets)
            {
                // Text notes are not rechecked.
                if (!x.IsTag) { continue; }
                try
                {
                    AlignItem it = x.Item;
                    double h, v;
                    ToFrame(HeadOf(x.El), out h, out v);
                    // Distance in the frame between the actual and planned head; at scale 100 the
                    // 0.05 mm tolerance is about 0.0164 ft.
                    double d = Math.Sqrt((h - it.HeadU) * (h - it.HeadU) + (v - it.HeadV) * (v - it.HeadV));
                    if (d <= 0.05 * mm) { continue; }
                    // The head is set once more and measured again, and it counts as moved only if
                    // it is still off.
                    SetHead(x.El, FromFrame(it.HeadU, it.HeadV, x.Depth));
                    doc.Regenerate();
                    ToFrame(HeadOf(x.El), out h, out v);
                    d = Math.Sqrt((h - it.HeadU) * (h - it.HeadU) + (v - it.HeadV) * (v - it.HeadV));
                    if (d <= 0.05 * mm) { continue; }
                    moved++;
                    worst = Math.Max(worst, d);
                    // полку ставим на середину записи
                    it.ElbowV = v + (it.BoxB + it.BoxT) * 0.5;
                    // ElbowU is kept; the elbow height follows the actual head v plus the centre
                    // of the box offsets, for example BoxB=-0.5, BoxT=1.5 adds 0.5.
                    XYZ elbow = FromFrame(it.ElbowU, it.ElbowV, x.Depth);
                    if (x.El is IndependentTag)
                    {
                        ((IndependentTag)x.El).SetLeaderElbow(x.Ref, elbow);
                    }
                    else
                    {
                        ((SpatialElementTag)x.El).LeaderElbow = elbow;
                    }
                    any = true;
                }
                catch { }
            }
            // A single regeneration at the end, done only when some elbow was changed.
            if (any) { doc.Regenerate(); }
        }
    }
}
