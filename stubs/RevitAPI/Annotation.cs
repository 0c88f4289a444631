// Stand-in for the host's API (Autodesk.Revit.DB): tags, text notes, dimensions and detail
// lines. A tag's text is its type's label filled from the tagged element, and its box in the
// view is the type's label box (paper mm) times the view scale around the head. Not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum LeaderEndCondition { Attached, Free }
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum TextNoteLeaderTypes { TNLT_ARC_L, TNLT_ARC_R, TNLT_STRAIGHT_L, TNLT_STRAIGHT_R }
    public enum DimensionStyleType { Linear = 0, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, LinearFixed, AlignmentStationLabel }

    public class LinkElementId
    {
        public LinkElementId(ElementId id) { HostElementId = id; LinkedElementId = ElementId.InvalidElementId; LinkInstanceId = ElementId.InvalidElementId; }
        public LinkElementId(ElementId link, ElementId linked) { LinkInstanceId = link; LinkedElementId = linked; HostElementId = ElementId.InvalidElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
        public override bool Equals(object o) { return o is LinkElementId l && l.HostElementId == HostElementId && l.LinkInstanceId == LinkInstanceId && l.LinkedElementId == LinkedElementId; }
        public override int GetHashCode() { return HostElementId.GetHashCode() ^ LinkInstanceId.GetHashCode() * 31 ^ LinkedElementId.GetHashCode() * 17; }
    }

    /// <summary>What tags and notes share: a head, a box in the view from the type's label box and the scale.</summary>
    public abstract class AnnotationBase : Element
    {
        internal XYZ Head = XYZ.Zero;
        internal View OwnerView { get { return Doc.Get(OwnerViewIdValue) as View; } }
        internal abstract string LabelText();
        internal virtual double[] PaperBox()
        {
            var lb = (Doc.Get(TypeIdValue) as FamilySymbol)?.LabelBox;
            if (lb != null) return lb;
            double w = Math.Max(1, (LabelText() ?? "").Length) * 1.25; // half width: 2.5 mm a character
            return new[] { -w, -1.5, w, 1.5 };
        }
        internal virtual bool Vertical { get { return false; } }
        internal override List<XYZ> BoxPoints()
        {
            var v = OwnerView; if (v == null) return new List<XYZ> { Head };
            double k = v.ScaleValue / Model.MmPerFt;
            var b = PaperBox();
            XYZ r = Vertical ? v.Up : v.Right, u = Vertical ? v.Right.Negate() : v.Up;
            return new List<XYZ> { Head + r * (b[0] * k) + u * (b[1] * k), Head + r * (b[2] * k) + u * (b[1] * k), Head + r * (b[2] * k) + u * (b[3] * k), Head + r * (b[0] * k) + u * (b[3] * k) };
        }
        internal override void Read(JObject o) { Head = Model.Pt(o["head"]) ?? Head; }
        internal override void Write(JObject o) { o["head"] = Model.Arr(Head); }
    }

    public class IndependentTag : AnnotationBase
    {
        internal List<long> Tagged = new List<long>();
        internal long LinkInst = -1;
        internal bool Leader;
        internal LeaderEndCondition EndCond = LeaderEndCondition.Attached;
        internal Dictionary<long, XYZ> Ends = new Dictionary<long, XYZ>(), Elbows = new Dictionary<long, XYZ>();
        internal TagOrientation Orient = TagOrientation.Horizontal;

        public static IndependentTag Create(Document doc, ElementId symbolId, ElementId viewId, Reference r, bool addLeader, TagOrientation o, XYZ head)
        {
            doc.CheckModifiable();
            var sym = doc.GetElement(symbolId) as FamilySymbol;
            if (sym == null) throw new Autodesk.Revit.Exceptions.ArgumentException("symbolId is not a tag type.");
            if (!(doc.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            var t = new IndependentTag { CatId = sym.CatId, TypeIdValue = symbolId.Value, OwnerViewIdValue = viewId.Value, Head = head, Leader = addLeader, Orient = o };
            if (r.LinkId > 0) { t.LinkInst = r.LinkId; t.Tagged.Add(r.LinkedElementId.Value); }
            else t.Tagged.Add(r.ElementId.Value);
            doc.Add(t);
            return t;
        }

        internal Element TaggedElement(long id)
        {
            if (LinkInst > 0) return (Doc.Get(LinkInst) as RevitLinkInstance)?.GetLinkDocument()?.Get(id);
            return Doc.Get(id);
        }

        public XYZ TagHeadPosition { get { return Head; } set { Doc.CheckModifiable(); Head = value; Doc.Touch(this); } }
        public bool HasLeader { get { return Leader; } set { Doc.CheckModifiable(); Leader = value; Doc.Touch(this); } }
        public LeaderEndCondition LeaderEndCondition { get { return EndCond; } set { Doc.CheckModifiable(); EndCond = value; Doc.Touch(this); } }
        public TagOrientation TagOrientation { get { return Orient; } set { Doc.CheckModifiable(); Orient = value; Doc.Touch(this); } }
        public bool IsMulticategoryTag { get { return CatId == (long)BuiltInCategory.OST_MultiCategoryTags; } }
        public string TagText { get { return LabelText(); } }
        internal override bool Vertical { get { return Orient == TagOrientation.Vertical; } }

        internal override string LabelText()
        {
            var e = Tagged.Count > 0 ? TaggedElement(Tagged[0]) : null;
            var label = (Doc.Get(TypeIdValue) as FamilySymbol)?.Label;
            if (e == null) return "";
            if (label == null) return e.Name;
            return Regex.Replace(label, @"\{([^}]+)\}", m =>
            {
                var p = e.LookupParameter(m.Groups[1].Value) ?? (e.Doc.Get(e.TypeIdValue))?.LookupParameter(m.Groups[1].Value);
                return p == null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
            });
        }

        public IList<Reference> GetTaggedReferences()
        {
            return Tagged.Select(id =>
            {
                var e = TaggedElement(id);
                if (e == null) return null;
                var r = new Reference(e);
                return LinkInst > 0 ? r.CreateLinkReference((RevitLinkInstance)Doc.Get(LinkInst)) : r;
            }).Where(r => r != null).ToList();
        }
        public ICollection<ElementId> GetTaggedLocalElementIds()
        {
            return LinkInst > 0 ? new List<ElementId> { new ElementId(LinkInst) } : Tagged.Where(id => Doc.Get(id) != null).Select(id => new ElementId(id)).ToList();
        }
        public ISet<LinkElementId> GetTaggedElementIds()
        {
            return new HashSet<LinkElementId>(Tagged.Select(id => LinkInst > 0 ? new LinkElementId(new ElementId(LinkInst), new ElementId(id)) : new LinkElementId(new ElementId(id))));
        }

        long Key(Reference r) { return LinkInst > 0 ? (r.LinkedElementId.Value > 0 ? r.LinkedElementId.Value : r.ElementId.Value) : r.ElementId.Value; }

        /// <summary>Where an attached leader meets the element: the point of its location nearest the head.</summary>
        XYZ AttachPoint(long id)
        {
            var e = TaggedElement(id); if (e == null) return Head;
            var t = LinkInst > 0 ? ((RevitLinkInstance)Doc.Get(LinkInst)).GetTotalTransform() : Transform.Identity;
            if (e.Location is LocationCurve lc)
            {
                var c = lc.Curve.CreateTransformed(t);
                return c.Evaluate(0.5, true);
            }
            if (e.Location is LocationPoint lp) return t.OfPoint(lp.Point);
            return Head;
        }

        public XYZ GetLeaderEnd(Reference r)
        {
            if (!Leader) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader.");
            long k = Key(r);
            if (EndCond == LeaderEndCondition.Attached) return AttachPoint(k);
            return Ends.TryGetValue(k, out var p) ? p : AttachPoint(k);
        }
        public void SetLeaderEnd(Reference r, XYZ p)
        {
            Doc.CheckModifiable();
            if (!Leader || EndCond != LeaderEndCondition.Free) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Leader ends can be set only on a free leader.");
            Ends[Key(r)] = p; Doc.Touch(this);
        }
        public bool HasLeaderElbow(Reference r) { return Leader && Elbows.ContainsKey(Key(r)); }
        public XYZ GetLeaderElbow(Reference r)
        {
            if (!HasLeaderElbow(r)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader has no elbow.");
            return Elbows[Key(r)];
        }
        public void SetLeaderElbow(Reference r, XYZ p)
        {
            Doc.CheckModifiable();
            if (!Leader) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader.");
            Elbows[Key(r)] = p; Doc.Touch(this);
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            Tagged = o["tagged"]?.Select(x => (long)x).ToList() ?? new List<long>();
            LinkInst = Model.Id(o["link"]);
            Leader = (bool?)o["leader"] ?? false;
            if ((string)o["endCondition"] == "Free") EndCond = LeaderEndCondition.Free;
            if ((string)o["orientation"] == "Vertical") Orient = TagOrientation.Vertical;
            if (o["ends"] is JObject ends) foreach (var p in ends.Properties()) Ends[long.Parse(p.Name)] = Model.Pt(p.Value);
            if (o["elbows"] is JObject els) foreach (var p in els.Properties()) Elbows[long.Parse(p.Name)] = Model.Pt(p.Value);
        }
        internal override void Write(JObject o)
        {
            base.Write(o);
            o["tagged"] = new JArray(Tagged);
            if (LinkInst > 0) o["link"] = LinkInst;
            o["leader"] = Leader; o["endCondition"] = EndCond.ToString(); o["orientation"] = Orient.ToString();
            o["text"] = LabelText();
            o["ends"] = new JObject(Tagged.Where(id => Leader).Select(id => new JProperty(id.ToString(), Model.Arr(EndCond == LeaderEndCondition.Free && Ends.ContainsKey(id) ? Ends[id] : AttachPoint(id)))));
            o["elbows"] = new JObject(Elbows.Select(kv => new JProperty(kv.Key.ToString(), Model.Arr(kv.Value))));
        }
    }

    /// <summary>Room, space and area tags.</summary>
    public class SpatialElementTag : AnnotationBase
    {
        internal bool Leader;
        internal XYZ End, Elbow;
        public XYZ TagHeadPosition { get { return Head; } set { Doc.CheckModifiable(); Head = value; Doc.Touch(this); } }
        public bool HasLeader { get { return Leader; } set { Doc.CheckModifiable(); Leader = value; Doc.Touch(this); } }
        public bool HasElbow { get { return Leader && Elbow != null; } }
        public XYZ LeaderEnd { get { return End ?? Head; } set { Doc.CheckModifiable(); End = value; Doc.Touch(this); } }
        public XYZ LeaderElbow { get { return Elbow ?? Head; } set { Doc.CheckModifiable(); Elbow = value; Doc.Touch(this); } }
        internal override string LabelText() { return Name; }
        internal override void Read(JObject o) { base.Read(o); Leader = (bool?)o["leader"] ?? false; End = Model.Pt(o["end"]); Elbow = Model.Pt(o["elbow"]); }
        internal override void Write(JObject o) { base.Write(o); o["leader"] = Leader; if (End != null) o["end"] = Model.Arr(End); if (Elbow != null) o["elbow"] = Model.Arr(Elbow); }
    }

    public abstract class TextElement : AnnotationBase
    {
        internal string TextValue = "";
        internal HorizontalTextAlignment Align = HorizontalTextAlignment.Left;
        public XYZ Coord { get { return Head; } set { Doc.CheckModifiable(); Head = value; Doc.Touch(this); } }
        public string Text { get { return TextValue; } set { Doc.CheckModifiable(); TextValue = value; Doc.Touch(this); } }
        public HorizontalTextAlignment HorizontalAlignment { get { return Align; } set { Doc.CheckModifiable(); Align = value; Doc.Touch(this); } }
        public XYZ BaseDirection { get { return OwnerView?.Right ?? XYZ.BasisX; } }
        public XYZ UpDirection { get { return OwnerView?.Up ?? XYZ.BasisY; } }
        internal override string LabelText() { return TextValue; }
        internal override double[] PaperBox()
        {
            // The text's insertion point is its top left (left aligned), as the host's.
            double w = Math.Max(1, TextValue.Length) * 2.5;
            return Align == HorizontalTextAlignment.Left ? new[] { 0, -3.5, w, 0 } : Align == HorizontalTextAlignment.Right ? new[] { -w, -3.5, 0, 0 } : new[] { -w / 2, -3.5, w / 2, 0 };
        }
        internal override void Read(JObject o) { base.Read(o); TextValue = (string)o["text"] ?? ""; if (o["align"] != null) Align = (HorizontalTextAlignment)Enum.Parse(typeof(HorizontalTextAlignment), (string)o["align"]); }
        internal override void Write(JObject o) { base.Write(o); o["text"] = TextValue; o["align"] = Align.ToString(); }
    }

    public class Leader
    {
        internal XYZ E, B, A;
        internal Document Doc;
        public XYZ End { get { return E; } set { Doc?.CheckModifiable(); E = value; } }
        public XYZ Elbow { get { return B; } set { Doc?.CheckModifiable(); B = value; } }
        public XYZ Anchor { get { return A; } }
    }

    public class TextNote : TextElement
    {
        internal List<Leader> Leaders = new List<Leader>();
        public IList<Leader> GetLeaders() { return Leaders.ToList(); }
        public Leader AddLeader(TextNoteLeaderTypes t)
        {
            Doc.CheckModifiable();
            var l = new Leader { Doc = Doc, A = Head, B = Head, E = Head - (OwnerView?.Right ?? XYZ.BasisX) * (t == TextNoteLeaderTypes.TNLT_STRAIGHT_R || t == TextNoteLeaderTypes.TNLT_ARC_R ? -1 : 1) };
            Leaders.Add(l); Doc.Touch(this);
            return l;
        }
        public void RemoveLeaders() { Doc.CheckModifiable(); Leaders.Clear(); Doc.Touch(this); }
        internal override void Read(JObject o)
        {
            base.Read(o);
            foreach (JObject l in (o["leaders"] as JArray) ?? new JArray())
                Leaders.Add(new Leader { Doc = Doc, E = Model.Pt(l["end"]), B = Model.Pt(l["elbow"]) ?? Head, A = Head });
        }
        internal override void Write(JObject o)
        {
            base.Write(o);
            o["leaders"] = new JArray(Leaders.Select(l => new JObject { ["end"] = Model.Arr(l.E), ["elbow"] = Model.Arr(l.B) }));
        }
    }

    public class DimensionType : ElementType
    {
        internal DimensionStyleType Style = DimensionStyleType.Linear;
        public DimensionStyleType StyleType { get { return Style; } }
        internal override void Read(JObject o) { base.Read(o); if (o["style"] != null) Style = (DimensionStyleType)Enum.Parse(typeof(DimensionStyleType), (string)o["style"]); }
    }

    public class DimensionSegment
    {
        internal Dimension Dim; internal int Ix;
        internal double Val; internal XYZ Org, TextPos;
        public double? Value { get { return Val; } }
        public string ValueString { get { return Math.Round(Val * Model.MmPerFt).ToString(); } }
        public XYZ Origin { get { return Org; } }
        public XYZ TextPosition { get { return TextPos; } set { Dim.Doc.CheckModifiable(); TextPos = value; Dim.Doc.Touch(Dim); } }
    }

    public class DimensionSegmentArray : IEnumerable
    {
        internal readonly List<DimensionSegment> Items = new List<DimensionSegment>();
        public int Size { get { return Items.Count; } }
        public DimensionSegment get_Item(int i) { return Items[i]; }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    /// <summary>
    /// A linear dimension: the positions of its references along the line (faces and lines
    /// parallel to the measured direction have one each), in order, and the gaps between them.
    /// </summary>
    public class Dimension : Element
    {
        internal Line DimLine;
        internal List<double> Pos = new List<double>();
        internal List<Reference> Refs = new List<Reference>();
        internal XYZ TextPos;
        internal List<DimensionSegment> Segs = new List<DimensionSegment>();

        public Curve Curve { get { return DimLine; } }
        public DimensionType DimensionType { get { return Doc.Get(TypeIdValue) as DimensionType; } }
        public int NumberOfSegments { get { return Segs.Count; } }
        public DimensionSegmentArray Segments { get { var a = new DimensionSegmentArray(); a.Items.AddRange(Segs); return a; } }
        public double? Value { get { return Segs.Count > 0 ? (double?)null : Pos.Count >= 2 ? Pos[Pos.Count - 1] - Pos[0] : 0; } }
        public string ValueString { get { var v = Value; return v == null ? null : Math.Round(v.Value * Model.MmPerFt).ToString(); } }
        public XYZ Origin { get { return At((Pos.First() + Pos.Last()) / 2); } }
        public XYZ TextPosition { get { return TextPos ?? Origin; } set { Doc.CheckModifiable(); TextPos = value; Doc.Touch(this); } }
        public ReferenceArray References { get { var a = new ReferenceArray(); foreach (var r in Refs) a.Append(r); return a; } }
        XYZ At(double s) { return DimLine.Origin + DimLine.Direction * s; }

        internal override List<XYZ> BoxPoints() { return Pos.Count == 0 ? null : new List<XYZ> { At(Pos.First()), At(Pos.Last()) }; }

        /// <summary>A reference's position along the dimension direction, or null where it does not measure along it.</summary>
        internal static double? Measure(Document doc, Reference r, Line l, View v)
        {
            XYZ d = l.Direction;
            var g = r.Geo;
            if (g == null)
            {
                var e = doc.GetElement(r);
                if (e?.Location is LocationCurve lc) g = lc.Curve;
                else if (e?.Location is LocationPoint lp) return (lp.Point - l.Origin).DotProduct(d);
            }
            if (g is PlanarFace f)
            {
                if (Math.Abs(Math.Abs(f.FaceNormal.DotProduct(d)) - 1) > 1e-6) return null;
                return (f.Origin - l.Origin).DotProduct(d);
            }
            if (g is Curve c)
            {
                XYZ cd = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                // Seen in the view: a line parallel to the view direction (a riser) is a point.
                XYZ vd = v?.ViewDirection;
                bool point = vd != null && Math.Abs(Math.Abs(cd.DotProduct(vd)) - 1) < 1e-6;
                if (!point && Math.Abs(cd.DotProduct(d)) > 1e-6) return null;
                return (c.GetEndPoint(0) - l.Origin).DotProduct(d);
            }
            return null;
        }

        internal void Build(Document doc, View v, Line l, ReferenceArray refs)
        {
            DimLine = Line.CreateUnbound(l.GetEndPoint(0), l.GetEndPoint(1) - l.GetEndPoint(0)) as Line;
            var ps = new List<KeyValuePair<double, Reference>>();
            foreach (Reference r in refs)
            {
                var m = Measure(doc, r, l, v);
                if (m == null) throw new Autodesk.Revit.Exceptions.ArgumentException("One of the references does not measure along the line.");
                ps.Add(new KeyValuePair<double, Reference>(m.Value, r));
            }
            ps = ps.OrderBy(p => p.Key).ToList();
            Pos = ps.Select(p => p.Key).ToList(); Refs = ps.Select(p => p.Value).ToList();
            Segs.Clear();
            if (Pos.Count > 2)
                for (int i = 0; i + 1 < Pos.Count; i++)
                    Segs.Add(new DimensionSegment { Dim = this, Ix = i, Val = Pos[i + 1] - Pos[i], Org = At((Pos[i] + Pos[i + 1]) / 2), TextPos = At((Pos[i] + Pos[i + 1]) / 2) });
        }

        internal override void Write(JObject o)
        {
            o["lineOrigin"] = Model.Arr(DimLine.Origin); o["lineDir"] = Model.DirArr(DimLine.Direction);
            o["values"] = Segs.Count > 0 ? new JArray(Segs.Select(s => Math.Round(s.Val * Model.MmPerFt, 3))) : new JArray(Math.Round((Value ?? 0) * Model.MmPerFt, 3));
            o["refs"] = new JArray(Refs.Select(r => new JArray(r.ElementId.Value, r.FaceIndex)));
        }
    }

    /// <summary>A spot elevation or slope: from the model file, its text box is "box" around its "point".</summary>
    public class SpotDimension : Dimension
    {
        internal override List<XYZ> BoxPoints()
        {
            if (!(Loc is LocationPoint lp)) return base.BoxPoints();
            return Solid.BoxCorners(BoxMin ?? new XYZ(-0.5, -0.5, 0), BoxMax ?? new XYZ(0.5, 0.5, 0)).Select(c => lp.P + c).ToList();
        }
        internal override void Write(JObject o) { if (DimLine != null) base.Write(o); }
    }

    public abstract class CurveElement : Element
    {
        public Curve GeometryCurve { get { return (Loc as LocationCurve)?.C; } }
        public GraphicsStyle LineStyle { get; set; }
    }

    public class DetailCurve : CurveElement { }
    public class DetailLine : DetailCurve { }
    public class ModelCurve : CurveElement { }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class Document
    {
        readonly Autodesk.Revit.DB.Document d;
        internal Document(Autodesk.Revit.DB.Document d) { this.d = d; }

        public DetailCurve NewDetailCurve(View v, Curve c)
        {
            var e = new DetailLine { OwnerViewIdValue = v.IdValue, CatId = (long)BuiltInCategory.OST_Lines };
            e.Loc = new LocationCurve { Owner = e, C = c };
            d.Add(e);
            return e;
        }

        public Dimension NewDimension(View v, Line l, ReferenceArray refs) { return NewDimension(v, l, refs, null); }

        public Dimension NewDimension(View v, Line l, ReferenceArray refs, DimensionType t)
        {
            d.CheckModifiable();
            if (refs == null || refs.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs two references.");
            var dim = new Dimension { OwnerViewIdValue = v.IdValue, CatId = (long)BuiltInCategory.OST_Dimensions, TypeIdValue = t?.IdValue ?? d.All().OfType<DimensionType>().Select(x => x.IdValue).FirstOrDefault() };
            dim.Build(d, v, l, refs);
            d.Add(dim);
            return dim;
        }

        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, Level lvl, StructuralType st)
        {
            d.CheckModifiable();
            if (!s.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var fi = new FamilyInstance { CatId = s.CatId, TypeIdValue = s.IdValue, LevelIdValue = lvl?.IdValue ?? -1, StructuralType = st };
            fi.Loc = new LocationPoint { Owner = fi, P = p };
            if (s.Source?["box"] != null) { fi.BoxMin = Model.Pt(s.Source["box"][0]); fi.BoxMax = Model.Pt(s.Source["box"][1]); }
            d.Add(fi);
            // The family's instance parameters, with the values the type gives them.
            if (s.Source?["instanceParams"] is JObject ps) d.Loading = true;
            try { FamilyParams.Add(fi, s); } finally { d.Loading = false; }
            return fi;
        }
    }
}

namespace Autodesk.Revit.DB
{
    internal static class FamilyParams
    {
        /// <summary>Gives an instance the instance parameters its type's family declares ("instanceParams" on the symbol).</summary>
        internal static void Add(FamilyInstance fi, FamilySymbol s)
        {
            if (!(s?.Source?["instanceParams"] is JObject ps)) return;
            foreach (var p in ps.Properties())
            {
                if (fi.Params.Any(x => x.Definition.Name == p.Name)) continue;
                JToken v = p.Value; string unit = null; bool ro = false;
                if (v is JObject spec) { unit = (string)spec["unit"]; ro = (bool?)spec["ro"] ?? false; v = spec["v"]; }
                Parameter par = v.Type == JTokenType.String
                    ? fi.Named(p.Name, StorageType.String, SpecTypeId.String, (string)v, ro)
                    : fi.Named(p.Name, StorageType.Double, SpecTypeId.ForUnitWord(unit), Model.FromUnit((double)v, unit), ro);
                par.FileUnit = unit;
            }
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document d, ElementId id, XYZ v) { Apply(d, id, Transform.CreateTranslation(v)); }
        public static void RotateElement(Document d, ElementId id, Line axis, double angle)
        {
            var e = d.GetElement(id);
            Apply(d, id, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)));
            if (e?.Location is LocationPoint lp && Math.Abs(Math.Abs(axis.Direction.Z) - 1) < 1e-9) lp.Rot += angle * Math.Sign(axis.Direction.Z);
        }

        /// <summary>Moves an element; curve ends joined to its connectors follow, as they stay connected.</summary>
        static void Apply(Document d, ElementId id, Transform t)
        {
            d.CheckModifiable();
            var e = d.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element.");
            e.Moved(t);
            if (e is AnnotationBase a) a.Head = t.OfPoint(a.Head);
            if (e is FlexCurveBase f) f.Pts = f.Pts.Select(t.OfPoint).ToList();
            d.Touch(e);
            foreach (var c in Connector.Of(e))
                foreach (var r in c.Refs)
                    if (r.OwnerElement is MEPCurve m) { m.SetEnd(r.Index, c.Origin); d.Touch(m); }
        }
    }
}
