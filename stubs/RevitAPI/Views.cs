// Stand-in for the host's API (Autodesk.Revit.DB): views, sheets and sets. A view knows its
// frame, scale, crop and range, and what it hides; "in view" means inside crop and range (or
// owned by the view). Not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7,
        Report = 8, DraftingView = 10, Legend = 11, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118, CostReport = 119,
        LoadsReport = 120, PresureLossReport = 121, ColumnSchedule = 122, PanelSchedule = 123, Walkthrough = 124, Rendering = 125, SystemsAnalysisReport = 126, Internal = 214
    }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 6, Realistic = 7, FlatColors = 8, RealisticWithEdges = 9 }
    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    public class Color
    {
        public Color(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// This is always true in the stub, unlike the host, where an invalid color reports false.
        /// </summary>
        public bool IsValid { get { return true; } }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int w) { ProjectionLineWeight = w; return this; }
    }

    public class PlanViewRange
    {
        internal readonly Dictionary<PlanViewPlane, double> Offsets = new Dictionary<PlanViewPlane, double>();
        internal long LevelId;
        public double GetOffset(PlanViewPlane p) { return Offsets.TryGetValue(p, out var v) ? v : 0; }
        /// <summary>
        /// The plane argument is ignored and every plane gets the view's own level, unlike the
        /// host, where each plane of the range can name its own level.
        /// </summary>
        public ElementId GetLevelId(PlanViewPlane p) { return new ElementId(LevelId); }
        public void SetOffset(PlanViewPlane p, double v) { Offsets[p] = v; }
    }

    public class ViewCropRegionShapeManager
    {
        readonly View v;
        internal ViewCropRegionShapeManager(View v) { this.v = v; }
        public IList<CurveLoop> GetCropShape()
        {
            var b = v.CropBox; var t = b.Transform;
            var pts = new[] { new XYZ(b.Min.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Max.Y, 0), new XYZ(b.Min.X, b.Max.Y, 0) }.Select(t.OfPoint).ToList();
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Curves.Add(Line.CreateBound(pts[i], pts[(i + 1) % 4]));
            return new List<CurveLoop> { loop };
        }
        /// <summary>
        /// This is always false here, so the crop shape is always the rectangle from CropBox. In
        /// the host it is true once a non-rectangular crop shape has been set.
        /// </summary>
        public bool ShapeSet { get { return false; } }
    }

    public class View : Element
    {
        internal ViewType Kind = ViewType.FloorPlan;
        internal int ScaleValue = 100;
        internal XYZ OriginValue = XYZ.Zero, Right = XYZ.BasisX, Up = XYZ.BasisY, Dir = new XYZ(0, 0, -1);
        internal XYZ CropMin, CropMax;
        internal bool CropActive = true, Template;
        internal long PrimaryId = -1;
        internal DisplayStyle Style = DisplayStyle.HLR;
        internal ViewDetailLevel Detail = ViewDetailLevel.Medium;
        internal HashSet<long> Hidden = new HashSet<long>();
        internal Dictionary<long, OverrideGraphicSettings> Overrides = new Dictionary<long, OverrideGraphicSettings>();
        internal long SketchPlaneId = -1;

        public ViewType ViewType { get { return Kind; } }
        public bool IsTemplate { get { return Template; } }
        public int Scale { get { return ScaleValue; } set { Doc.CheckModifiable(); ScaleValue = value; Doc.Touch(this); } }
        public XYZ Origin { get { return OriginValue; } }
        public XYZ RightDirection { get { return Right; } }
        public XYZ UpDirection { get { return Up; } }
        public XYZ ViewDirection { get { return Dir.Negate(); } }
        public bool CropBoxActive { get { return CropActive; } set { Doc.CheckModifiable(); CropActive = value; Doc.Touch(this); } }
        /// <summary>
        /// This is a plain property with no CheckModifiable call, so it changes outside a
        /// transaction too, unlike the host, which refuses view changes without an open
        /// transaction.
        /// </summary>
        public bool CropBoxVisible { get; set; }
        public Level GenLevel { get { return Doc.Get(LevelIdValue) as Level; } }
        public DisplayStyle DisplayStyle { get { return Style; } set { Doc.CheckModifiable(); Style = value; Doc.Touch(this); } }
        /// <summary>
        /// The setter skips the CheckModifiable check the other setters make, so it works outside a
        /// transaction, unlike the host.
        /// </summary>
        public ViewDetailLevel DetailLevel { get { return Detail; } set { Detail = value; } }
        public SketchPlane SketchPlane { get { return Doc.Get(SketchPlaneId) as SketchPlane; } set { Doc.CheckModifiable(); SketchPlaneId = value == null ? -1 : value.IdValue; } }
        public ElementId GetPrimaryViewId() { return new ElementId(PrimaryId); }

        /// <summary>The view frame: X right, Y up, Z toward the viewer.</summary>
        internal Transform Frame() { return new Transform { Origin = OriginValue, BasisX = Right, BasisY = Up, BasisZ = Dir.Negate() }; }

        public BoundingBoxXYZ CropBox
        {
            get
            {
                return new BoundingBoxXYZ { Transform = Frame(), Min = CropMin ?? new XYZ(-1e4, -1e4, -1e4), Max = CropMax ?? new XYZ(1e4, 1e4, 1e4) };
            }
            set
            {
                Doc.CheckModifiable();
                var inv = Frame().Inverse; var t = value.Transform ?? Transform.Identity;
                var pts = Solid.BoxCorners(value.Min, value.Max).Select(p => inv.OfPoint(t.OfPoint(p))).ToList();
                CropMin = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
                CropMax = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
                Doc.Touch(this);
            }
        }
        public ViewCropRegionShapeManager GetCropRegionShapeManager() { return new ViewCropRegionShapeManager(this); }

        public void HideElements(ICollection<ElementId> ids)
        {
            Doc.CheckModifiable();
            foreach (var id in ids)
            {
                var e = Doc.GetElement(id);
                if (e == null || !e.CanBeHidden(this)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be hidden in this view.");
            }
            foreach (var id in ids) Hidden.Add(id.Value);
            Doc.Touch(this);
        }
        public void UnhideElements(ICollection<ElementId> ids) { Doc.CheckModifiable(); foreach (var id in ids) Hidden.Remove(id.Value); Doc.Touch(this); }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) { Doc.CheckModifiable(); Overrides[id.Value] = o; Doc.Touch(this); }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) { return Overrides.TryGetValue(id.Value, out var o) ? o : new OverrideGraphicSettings(); }

        /// <summary>
        /// No view-specific elements are copied for any option, so Duplicate and WithDetailing give
        /// the same result here. The host copies the detailing for WithDetailing.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption opt)
        {
            Doc.CheckModifiable();
            var v = (View)MemberwiseClone();
            v.Params = new List<Parameter>(); v.Hidden = new HashSet<long>(Hidden); v.Overrides = new Dictionary<long, OverrideGraphicSettings>(Overrides);
            v.Entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
            v.Source = Source == null ? null : (JObject)Source.DeepClone();
            int n = 1; while (Doc.All().OfType<View>().Any(x => x.NameValue == NameValue + " Copy " + n)) n++;
            v.NameValue = NameValue + " Copy " + n;
            if (opt == ViewDuplicateOption.AsDependent) v.PrimaryId = IdValue;
            Doc.Add(v);
            if (v.Source != null) v.Source["id"] = v.IdValue;
            return v.Id;
        }

        /// <summary>Whether a model element shows in this view: inside the crop and the view range, not hidden.</summary>
        internal virtual bool Shows(Element e)
        {
            if (Hidden.Contains(e.IdValue) || e is ElementType || e is View || !e.Alive) return false;
            if (e.OwnerViewIdValue > 0) return e.OwnerViewIdValue == IdValue;
            if (e.CatId == 0 || e is Level) return false;
            var pts = e.BoxPoints();
            if (pts == null || pts.Count == 0) return e is RevitLinkInstance;
            var inv = Frame().Inverse;
            var vp = pts.Select(inv.OfPoint).ToList();
            XYZ mn = new XYZ(vp.Min(p => p.X), vp.Min(p => p.Y), vp.Min(p => p.Z)), mx = new XYZ(vp.Max(p => p.X), vp.Max(p => p.Y), vp.Max(p => p.Z));
            if (CropActive && CropMin != null)
            {
                if (mx.X < CropMin.X || mn.X > CropMax.X || mx.Y < CropMin.Y || mn.Y > CropMax.Y) return false;
                if (!(this is ViewPlan) && (mx.Z < CropMin.Z || mn.Z > CropMax.Z)) return false;
            }
            return InRange(pts);
        }
        internal virtual bool InRange(List<XYZ> pts) { return true; }

        internal override List<XYZ> BoxPoints() { return null; }
        internal override void Read(JObject o)
        {
            if (o["viewType"] != null) Kind = (ViewType)Enum.Parse(typeof(ViewType), (string)o["viewType"]);
            ScaleValue = (int?)o["scale"] ?? ScaleValue;
            OriginValue = Model.Pt(o["origin"]) ?? OriginValue;
            Right = Model.Dir(o["right"]) ?? Right; Up = Model.Dir(o["up"]) ?? Up; Dir = Model.Dir(o["dir"]) ?? Dir;
            if (o["crop"] != null) { CropMin = Model.Pt(o["crop"][0]); CropMax = Model.Pt(o["crop"][1]); if (o["crop"][0].Count() < 3) { CropMin = new XYZ(CropMin.X, CropMin.Y, -1e4); CropMax = new XYZ(CropMax.X, CropMax.Y, 1e4); } }
            CropActive = (bool?)o["cropActive"] ?? CropMin != null;
            Template = (bool?)o["template"] ?? false;
            PrimaryId = Model.Id(o["primary"]);
            if (o["displayStyle"] != null) Style = (DisplayStyle)Enum.Parse(typeof(DisplayStyle), (string)o["displayStyle"]);
            Hidden = new HashSet<long>(o["hidden"]?.Select(x => (long)x) ?? new long[0]);
        }
        internal override void Write(JObject o)
        {
            o["viewType"] = Kind.ToString(); o["scale"] = ScaleValue;
            o["origin"] = Model.Arr(OriginValue); o["right"] = Model.DirArr(Right); o["up"] = Model.DirArr(Up); o["dir"] = Model.DirArr(Dir);
            if (CropMin != null) o["crop"] = new JArray(Model.Arr(CropMin), Model.Arr(CropMax));
            o["cropActive"] = CropActive; o["displayStyle"] = Style.ToString();
            o["hidden"] = new JArray(Hidden.OrderBy(x => x));
            if (Overrides.Count > 0)
                o["overrides"] = new JObject(Overrides.Select(kv => new JProperty(kv.Key.ToString(), new JObject
                {
                    ["color"] = kv.Value.ProjectionLineColor == null ? null : new JArray(kv.Value.ProjectionLineColor.Red, kv.Value.ProjectionLineColor.Green, kv.Value.ProjectionLineColor.Blue),
                    ["weight"] = kv.Value.ProjectionLineWeight
                })));
        }
    }

    public class ViewPlan : View
    {
        internal PlanViewRange Range = new PlanViewRange();
        public PlanViewRange GetViewRange() { var r = new PlanViewRange { LevelId = LevelIdValue }; foreach (var kv in Range.Offsets) r.Offsets[kv.Key] = kv.Value; return r; }
        public void SetViewRange(PlanViewRange r) { Doc.CheckModifiable(); Range = r; }
        /// <summary>Inside the view range: from the bottom (or view depth) to the top plane above the level.</summary>
        internal override bool InRange(List<XYZ> pts)
        {
            double lv = GenLevel?.Elevation ?? 0;
            double top = lv + (Range.Offsets.TryGetValue(PlanViewPlane.TopClipPlane, out var t) ? t : 1e4);
            double bot = lv + (Range.Offsets.TryGetValue(PlanViewPlane.ViewDepthPlane, out var d) ? d : Range.Offsets.TryGetValue(PlanViewPlane.BottomClipPlane, out var b) ? b : -1e4);
            return pts.Max(p => p.Z) >= bot - 1e-9 && pts.Min(p => p.Z) <= top + 1e-9;
        }
        internal override void Read(JObject o)
        {
            base.Read(o);
            if (o["range"] is JObject r)
                foreach (var p in r.Properties())
                    Range.Offsets[(PlanViewPlane)Enum.Parse(typeof(PlanViewPlane), p.Name == "top" ? "TopClipPlane" : p.Name == "cut" ? "CutPlane" : p.Name == "bottom" ? "BottomClipPlane" : p.Name == "depth" ? "ViewDepthPlane" : p.Name)] = Model.Len(p.Value);
        }
        internal override void Write(JObject o)
        {
            base.Write(o);
            var r = new JObject();
            foreach (var kv in Range.Offsets) r[kv.Key == PlanViewPlane.TopClipPlane ? "top" : kv.Key == PlanViewPlane.CutPlane ? "cut" : kv.Key == PlanViewPlane.BottomClipPlane ? "bottom" : kv.Key == PlanViewPlane.ViewDepthPlane ? "depth" : kv.Key.ToString()] = Model.ToMm(kv.Value);
            o["range"] = r;
        }
    }

    public class View3D : View
    {
        internal XYZ SecMin, SecMax;
        internal bool SecActive;
        public View3D() { Kind = ViewType.ThreeD; Dir = new XYZ(-1, 1, -1).Normalize(); Right = new XYZ(1, 1, 0).Normalize(); Up = Right.CrossProduct(Dir).Negate().Normalize(); }
        public bool IsSectionBoxActive { get { return SecActive; } set { Doc.CheckModifiable(); SecActive = value; Doc.Touch(this); } }
        /// <summary>
        /// This is always false, so every View3D here is an orthographic view, while the host also
        /// has perspective 3D views.
        /// </summary>
        public bool IsPerspective { get { return false; } }
        public void SetSectionBox(BoundingBoxXYZ b)
        {
            Doc.CheckModifiable();
            var t = b.Transform ?? Transform.Identity;
            var pts = Solid.BoxCorners(b.Min, b.Max).Select(t.OfPoint).ToList();
            SecMin = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            SecMax = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
            SecActive = true;
            Doc.Touch(this);
        }
        public BoundingBoxXYZ GetSectionBox() { return new BoundingBoxXYZ { Min = SecMin ?? XYZ.Zero, Max = SecMax ?? XYZ.Zero }; }
        internal override bool Shows(Element e)
        {
            if (Hidden.Contains(e.IdValue) || e is ElementType || e is View || !e.Alive) return false;
            if (e.OwnerViewIdValue > 0) return e.OwnerViewIdValue == IdValue;
            var pts = e.BoxPoints();
            if (pts == null || pts.Count == 0 || e.CatId == 0) return false;
            if (!SecActive || SecMin == null) return true;
            return new Outline(SecMin, SecMax).Intersects(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)), 0);
        }
        internal override void Read(JObject o)
        {
            base.Read(o);
            Kind = ViewType.ThreeD;
            if (o["sectionBox"] != null) { SecMin = Model.Pt(o["sectionBox"][0]); SecMax = Model.Pt(o["sectionBox"][1]); SecActive = (bool?)o["sectionBoxActive"] ?? true; }
        }
        internal override void Write(JObject o)
        {
            base.Write(o);
            if (SecMin != null) { o["sectionBox"] = new JArray(Model.Arr(SecMin), Model.Arr(SecMax)); o["sectionBoxActive"] = SecActive; }
        }
    }

    public class ViewSection : View
    {
        public ViewSection() { Kind = ViewType.Section; Dir = XYZ.BasisY; Right = XYZ.BasisX; Up = XYZ.BasisZ; }
    }

    public class ViewDrafting : View { public ViewDrafting() { Kind = ViewType.DraftingView; } }
    public class TableView : View { }
    public class ViewSchedule : TableView { public ViewSchedule() { Kind = ViewType.Schedule; } }

    public class ViewSheet : View
    {
        internal string Number = "";
        internal bool Placeholder;
        internal List<long> Placed = new List<long>();
        public ViewSheet() { Kind = ViewType.DrawingSheet; }
        public string SheetNumber { get { return Number; } set { Doc.CheckModifiable(); Number = value; Doc.Touch(this); } }
        public bool IsPlaceholder { get { return Placeholder; } }
        public ISet<ElementId> GetAllPlacedViews() { return new HashSet<ElementId>(Placed.Select(x => new ElementId(x))); }
        internal override bool Shows(Element e) { return e.OwnerViewIdValue == IdValue && e.Alive; }
        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.SHEET_NUMBER, "Sheet Number", StorageType.String, null, () => Number, v => Number = (string)v);
            Bip(BuiltInParameter.SHEET_NAME, "Sheet Name", StorageType.String, null, () => NameValue, v => NameValue = (string)v);
            // This parameter is read-only here because no setter is given, unlike the host, where
            // a sheet's issue date can be set.
            Bip(BuiltInParameter.SHEET_ISSUE_DATE, "Sheet Issue Date", StorageType.String, null, () => (string)Source?["issueDate"] ?? "");
            Bip(BuiltInParameter.SHEET_CURRENT_REVISION, "Current Revision", StorageType.String, null, () => (string)Source?["revision"] ?? "");
        }
        internal override void Read(JObject o)
        {
            base.Read(o);
            Kind = ViewType.DrawingSheet;
            Number = (string)o["number"] ?? "";
            Placeholder = (bool?)o["placeholder"] ?? false;
            Placed = o["views"]?.Select(x => (long)x).ToList() ?? new List<long>();
        }
        internal override void Write(JObject o) { base.Write(o); o["number"] = Number; o["placeholder"] = Placeholder; o["views"] = new JArray(Placed); }
    }

    public class ViewSet : IEnumerable
    {
        internal readonly List<View> Items = new List<View>();
        public void Insert(View v) { Items.Add(v); }
        public int Size { get { return Items.Count; } }
        public bool IsEmpty { get { return Items.Count == 0; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    /// <summary>A print or publish set: named views and sheets.</summary>
    public class ViewSheetSet : Element
    {
        internal List<long> Members = new List<long>();
        public ViewSet Views
        {
            get { var s = new ViewSet(); foreach (var id in Members) if (Doc.Get(id) is View v) s.Insert(v); return s; }
            // The setter makes no CheckModifiable call, unlike the host, which rejects changes to
            // an element outside a transaction.
            set { Members = value.Items.Select(v => v.IdValue).ToList(); }
        }
        internal override List<XYZ> BoxPoints() { return null; }
        internal override void Read(JObject o) { Members = o["views"]?.Select(x => (long)x).ToList() ?? new List<long>(); }
        internal override void Write(JObject o) { o["views"] = new JArray(Members); }
    }
}
