// Stand-in for the host's API (Autodesk.Revit.DB, .Plumbing, .Mechanical): MEP curves, family
// instances, connectors and systems. Connectors keep what they join; curve ends move with the
// connectors' owners. Not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the host's MEP classes (pipes, ducts, flex runs, fittings and other family
    /// instances with connectors, system types, insulation and links), each read from and written
    /// to JSON. A straight curve's connectors take their origin from its line ends, while an
    /// instance's connectors keep origin and direction in the instance's frame and map them through
    /// its transform. Joins are recorded in both connectors' lists, written as index/id/index
    /// triples, and restored after load by Joins.Read, which also joins free coincident ends of one
    /// domain unless the document sets autoJoin to false.
    /// </summary>
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Reference = 24, Logical = 64, MasterSurface = 37, EndSurface = 17 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum PartType { Undefined, Normal, Elbow, Tee, Cross, Transition, Union, Cap, Wye, TapPerpendicular, TapAdjustable, Offset, MultiPort, PipeFlange, ValveBreaksInto, ValveNormal, SpudPerpendicular }
    public enum FamilyInstanceReferenceType { CenterLeftRight, CenterFrontBack, CenterElevation, Left, Right, Front, Back, Bottom, Top, NotAReference, StrongReference, WeakReference }

    /// <summary>
    /// A connector: at a curve's end (Index 0 or 1, its origin that end) or on a family instance
    /// (its origin and direction kept in the instance's frame).
    /// </summary>
    public class Connector
    {
        internal Element OwnerElement;
        internal int Index;
        internal XYZ LocalOrigin, LocalDir = XYZ.BasisX;
        internal double RadiusValue, WidthValue, HeightValue;
        internal ConnectorProfileType ShapeValue = ConnectorProfileType.Round;
        internal Domain DomainValue = Domain.DomainPiping;
        internal PipeSystemType PipeSys = PipeSystemType.UndefinedSystemType;
        internal DuctSystemType DuctSys = DuctSystemType.UndefinedSystemType;
        internal List<Connector> Refs = new List<Connector>();

        public Element Owner { get { return OwnerElement; } }
        public int Id { get { return Index; } }
        /// <summary>
        /// Every connector reports End in this stub, unlike Revit, where the property gives the
        /// connector's own type, such as Curve for a connector along a curve.
        /// </summary>
        public ConnectorType ConnectorType { get { return ConnectorType.End; } }
        public Domain Domain { get { return DomainValue; } }
        public ConnectorProfileType Shape { get { return ShapeValue; } }
        public bool IsConnected { get { return Refs.Count > 0; } }
        public bool IsConnectedTo(Connector o) { return Refs.Contains(o); }
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); foreach (var r in Refs) s.Insert(r); return s; } }
        public MEPSystem MEPSystem
        {
            get { return (OwnerElement as MEPCurve)?.MEPSystem ?? (OwnerElement as FamilyInstance)?.SystemOf(); }
        }
        public PipeSystemType PipeSystemType
        {
            get
            {
                if (PipeSys != PipeSystemType.UndefinedSystemType) return PipeSys;
                var st = OwnerElement?.Doc?.Get(MEPCurve.SystemTypeOf(OwnerElement)) as PipingSystemType;
                return st != null ? st.SystemClassification : PipeSystemType.UndefinedSystemType;
            }
        }
        public DuctSystemType DuctSystemType { get { return DuctSys; } }

        public double Radius
        {
            get { return OwnerElement is MEPCurve c ? c.Radius() : RadiusValue; }
            set { OwnerElement?.Doc?.CheckModifiable(); if (OwnerElement is MEPCurve c) c.SetRadius(value); else RadiusValue = value; OwnerElement?.Doc?.Touch(OwnerElement); }
        }
        public double Width { get { return OwnerElement is MEPCurve c ? c.W : WidthValue; } set { WidthValue = value; } }
        public double Height { get { return OwnerElement is MEPCurve c ? c.H : HeightValue; } set { HeightValue = value; } }

        public XYZ Origin
        {
            get
            {
                if (OwnerElement is MEPCurve c) return c.End(Index);
                return (OwnerElement as Instance)?.GetTransform().OfPoint(LocalOrigin) ?? LocalOrigin;
            }
            set
            {
                OwnerElement?.Doc?.CheckModifiable();
                if (OwnerElement is MEPCurve c) c.SetEnd(Index, value);
                else if (OwnerElement is Instance i) LocalOrigin = i.GetTransform().Inverse.OfPoint(value);
                OwnerElement?.Doc?.Touch(OwnerElement);
            }
        }

        /// <summary>Frame at the connector: BasisZ points out of the owner.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z;
                if (OwnerElement is FlexCurveBase f) { var p = f.Pts; z = (Index == 0 ? p[0] - p[1] : p[p.Count - 1] - p[p.Count - 2]).Normalize(); }
                else if (OwnerElement is MEPCurve c) { var d = (c.End(1) - c.End(0)).Normalize(); z = Index == 0 ? d.Negate() : d; }
                else z = (OwnerElement as Instance)?.GetTransform().OfVector(LocalDir) ?? LocalDir;
                XYZ x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX;
                return new Transform { Origin = Origin, BasisZ = z, BasisX = x, BasisY = z.CrossProduct(x) };
            }
        }

        public void ConnectTo(Connector o)
        {
            OwnerElement?.Doc?.CheckModifiable();
            if (o == null || o == this || Refs.Contains(o)) return;
            Refs.Add(o); o.Refs.Add(this);
            OwnerElement?.Doc?.Touch(OwnerElement); o.OwnerElement?.Doc?.Touch(o.OwnerElement);
        }
        public void DisconnectFrom(Connector o)
        {
            OwnerElement?.Doc?.CheckModifiable();
            Refs.Remove(o); o.Refs.Remove(this);
            OwnerElement?.Doc?.Touch(OwnerElement); o.OwnerElement?.Doc?.Touch(o.OwnerElement);
        }

        internal static IEnumerable<Connector> Of(Element e)
        {
            if (e is MEPCurve c) return c.Conns;
            if (e is FamilyInstance f) return f.Conns;
            return Enumerable.Empty<Connector>();
        }
    }

    public class ConnectorSet : IEnumerable
    {
        internal readonly List<Connector> Items = new List<Connector>();
        public void Insert(Connector c) { if (!Items.Contains(c)) Items.Add(c); }
        public int Size { get { return Items.Count; } }
        public bool IsEmpty { get { return Items.Count == 0; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class ConnectorManager
    {
        readonly List<Connector> conns;
        internal ConnectorManager(List<Connector> c) { conns = c; }
        public ConnectorSet Connectors { get { var s = new ConnectorSet(); foreach (var c in conns) s.Insert(c); return s; } }
        public ConnectorSet UnusedConnectors { get { var s = new ConnectorSet(); foreach (var c in conns.Where(x => !x.IsConnected)) s.Insert(c); return s; } }
        public Connector Lookup(int index) { return conns.FirstOrDefault(c => c.Index == index); }
    }

    /// <summary>Reads "joins" ([[myIndex, otherId, otherIndex], ...]) and joins coincident free ends.</summary>
    internal static class Joins
    {
        internal static void Read(Element e, JObject o)
        {
            if (o["joins"] is JArray js)
                foreach (JArray j in js)
                {
                    var a = Connector.Of(e).FirstOrDefault(c => c.Index == (int)j[0]);
                    var b = Connector.Of(e.Doc.Get((long)j[1])).FirstOrDefault(c => c.Index == (int)j[2]);
                    if (a != null && b != null && !a.Refs.Contains(b)) { a.Refs.Add(b); b.Refs.Add(a); }
                }
            // Coincident ends join as drawn, unless the file says "autoJoin": false.
            if ((bool?)e.Doc.Extra?["autoJoin"] == false) return;
            foreach (var a in Connector.Of(e))
            {
                if (a.Refs.Count > 0) continue;
                foreach (var other in e.Doc.All())
                {
                    if (other == e) continue;
                    var b = Connector.Of(other).FirstOrDefault(c => c.Refs.Count == 0 && c.DomainValue == a.DomainValue && c.Origin.DistanceTo(a.Origin) < 0.5 / Model.MmPerFt);
                    if (b != null) { a.Refs.Add(b); b.Refs.Add(a); break; }
                }
            }
        }
    }

    public class MEPSystem : Element
    {
        /// <summary>
        /// Adding connectors does nothing in this stub, unlike Revit, where they join the system;
        /// Elements below likewise always comes back empty, unlike Revit, which lists the system's
        /// members.
        /// </summary>
        public void Add(ConnectorSet s) { }
        public ElementSet Elements { get { return new ElementSet(); } }
    }

    public class MEPSystemType : ElementType
    {
        internal string Abbr = "";
        public string Abbreviation { get { return Abbr; } }
        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM, "Abbreviation", StorageType.String, null, () => Abbr, v => Abbr = (string)v);
            Bip(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String, null, () => ClassText);
        }
        internal virtual string ClassText { get { return ""; } }
        internal override void Read(JObject o) { base.Read(o); Abbr = (string)o["abbreviation"] ?? ""; }
        internal override void Write(JObject o) { base.Write(o); o["abbreviation"] = Abbr; }
    }

    public class MEPCurveType : ElementType
    {
        /// <summary>Sizes of the type (feet): nominal, inner, outer.</summary>
        internal List<double[]> Sizes = new List<double[]>();
        internal override void Read(JObject o)
        {
            base.Read(o);
            if (o["sizes"] is JArray a) Sizes = a.Select(x => x is JArray r ? r.Select(Model.Len).ToArray() : new[] { Model.Len(x), Model.Len(x), Model.Len(x) }).ToList();
        }
    }

    /// <summary>Pipes, ducts, cable trays and conduits: a straight run with a connector at each end.</summary>
    public abstract class MEPCurve : Element, IAfterLoad
    {
        internal double D, W, H, Od = -1;
        internal bool Round = true;
        internal long SystemTypeIdValue = -1;
        internal string SystemNameValue;
        internal readonly List<Connector> Conns = new List<Connector>();

        internal MEPCurve()
        {
            Conns.Add(new Connector { OwnerElement = this, Index = 0 });
            Conns.Add(new Connector { OwnerElement = this, Index = 1 });
        }
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(Conns); } }
        public double Diameter { get { return D; } }
        public double Width { get { return W; } }
        public double Height { get { return H; } }
        public MEPSystem MEPSystem
        {
            get
            {
                if (SystemTypeIdValue < 0) return null;
                // Each call builds a new system object with an id derived from the system type
                // rather than one kept in the document, unlike Revit, where the system is an
                // element stored in the model.
                return new MEPSystem { Doc = Doc, IdValue = -SystemTypeIdValue - 10, TypeIdValue = SystemTypeIdValue, NameValue = SystemName(), CatId = CatId };
            }
        }
        internal string SystemName() { return SystemNameValue ?? (Doc.Get(SystemTypeIdValue)?.Name is string n ? n + " 1" : ""); }
        internal double Radius() { return Round ? D / 2 : 0; }
        internal void SetRadius(double r) { D = r * 2; }
        internal virtual XYZ End(int i) { return ((LocationCurve)Loc).C.GetEndPoint(i); }
        /// <summary>The centre line, in the geometry with a reference a dimension can measure from.</summary>
        internal Line CentreLine()
        {
            if (!(Loc is LocationCurve) || End(0).DistanceTo(End(1)) < 1e-9) return null;
            var l = Line.CreateBound(End(0), End(1));
            l.Reference = new Reference(this) { Geo = l };
            return l;
        }
        internal virtual void SetEnd(int i, XYZ p)
        {
            var lc = (LocationCurve)Loc;
            lc.C = i == 0 ? Line.CreateBound(p, lc.C.GetEndPoint(1)) : Line.CreateBound(lc.C.GetEndPoint(0), p);
        }

        internal static long SystemTypeOf(Element e)
        {
            if (e is MEPCurve c) return c.SystemTypeIdValue;
            if (e is FamilyInstance f) return f.SystemTypeIdValue >= 0 ? f.SystemTypeIdValue : f.Conns.SelectMany(x => x.Refs).Select(r => r.OwnerElement).OfType<MEPCurve>().Select(m => m.SystemTypeIdValue).FirstOrDefault(x => x >= 0);
            return -1;
        }

        internal override Solid Body()
        {
            var a = End(0); var b = End(1);
            if (Round) return Solid.Prism(a, b, D / 2, 8, this);
            XYZ d = (b - a).Normalize();
            XYZ x = Math.Abs(d.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(d).Normalize() : XYZ.BasisX;
            XYZ y = d.CrossProduct(x);
            var f = new Transform { Origin = a, BasisX = d, BasisY = x, BasisZ = y };
            return Solid.Box(new XYZ(0, -W / 2, -H / 2), new XYZ(a.DistanceTo(b), W / 2, H / 2), f, this);
        }

        internal double InsulationThickness()
        {
            return Doc.All().OfType<InsulationLiningBase>().Where(i => i.HostIdValue == IdValue && i is PipeInsulation || i.HostIdValue == IdValue && i is DuctInsulation).Sum(i => i.Thick);
        }

        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double, SpecTypeId.Length, () => End(0).DistanceTo(End(1)));
            Bip(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name", StorageType.String, null, () => SystemTypeIdValue < 0 ? "" : SystemName());
            Bip(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String, null, () => (Doc.Get(SystemTypeIdValue) as MEPSystemType)?.ClassText ?? "");
            Bip(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM, "System Abbreviation", StorageType.String, null, () => (Doc.Get(SystemTypeIdValue) as MEPSystemType)?.Abbr ?? "");
        }

        internal override void Read(JObject o)
        {
            if (o["diameter"] != null) { D = Model.Len(o["diameter"]); Round = true; }
            if (o["width"] != null) { W = Model.Len(o["width"]); H = Model.Len(o["height"]); Round = o["diameter"] != null; }
            if (o["od"] != null) Od = Model.Len(o["od"]);
            SystemTypeIdValue = Model.Id(o["system"]);
            SystemNameValue = (string)o["systemName"];
        }
        internal override void Write(JObject o)
        {
            if (Round) { o["diameter"] = Model.ToMm(D); o.Remove("width"); o.Remove("height"); }
            else { o["width"] = Model.ToMm(W); o["height"] = Model.ToMm(H); o.Remove("diameter"); }
            if (SystemTypeIdValue >= 0) o["system"] = SystemTypeIdValue;
            o["joins"] = new JArray(Conns.SelectMany(c => c.Refs.Select(r => new JArray(c.Index, r.OwnerElement.IdValue, r.Index))));
        }
        public virtual void AfterLoad(JObject o) { Joins.Read(this, o); }
    }

    public class ElementSet : IEnumerable
    {
        internal readonly List<Element> Items = new List<Element>();
        public void Insert(Element e) { Items.Add(e); }
        public int Size { get { return Items.Count; } }
        public bool IsEmpty { get { return Items.Count == 0; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class FamilyInstance : Instance, IAfterLoad
    {
        internal readonly List<Connector> Conns = new List<Connector>();
        internal long SystemTypeIdValue = -1;
        internal PartType Part = PartType.Undefined;
        internal long HostIdValue = -1;

        public FamilySymbol Symbol { get { return Doc.Get(TypeIdValue) as FamilySymbol; } }
        public Element Host { get { return Doc.Get(HostIdValue); } }
        public MEPModel MEPModel { get { return Conns.Count == 0 && !(Symbol?.Source?["mep"] != null) ? null : (Part != PartType.Undefined ? new MechanicalFitting(this) : new MEPModel(this)); } }
        public StructuralType StructuralType { get; internal set; }
        public XYZ FacingOrientation { get { return GetTransform().OfVector(XYZ.BasisY); } }
        public XYZ HandOrientation { get { return GetTransform().OfVector(XYZ.BasisX); } }

        internal MEPSystem SystemOf()
        {
            long st = MEPCurve.SystemTypeOf(this);
            return st < 0 ? null : new MEPSystem { Doc = Doc, IdValue = -st - 10, TypeIdValue = st, NameValue = (Doc.Get(st)?.Name ?? "") + " 1" };
        }

        /// <summary>The centre planes of the instance, as references a dimension can measure from.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType t)
        {
            var f = GetTransform();
            XYZ n = t == FamilyInstanceReferenceType.CenterLeftRight ? f.BasisX : t == FamilyInstanceReferenceType.CenterFrontBack ? f.BasisY : t == FamilyInstanceReferenceType.CenterElevation ? f.BasisZ : null;
            if (n == null) return new List<Reference>();
            XYZ c = Body()?.ComputeCentroid() ?? f.Origin;
            var ax = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX; var u = ax.CrossProduct(n).Normalize(); var v = n.CrossProduct(u);
            var face = new PlanarFace(new List<XYZ> { c - u - v, c + u - v, c + u + v, c - u + v }, n);
            return new List<Reference> { new Reference(this) { Geo = face, FaceIndex = 100 + (int)t } };
        }

        internal override void Init()
        {
            base.Init();
            if (Conns.Count > 0 || SystemTypeIdValue >= 0)
            {
                Bip(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name", StorageType.String, null, () => SystemOf()?.Name ?? "");
                Bip(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String, null, () => (Doc.Get(MEPCurve.SystemTypeOf(this)) as MEPSystemType)?.ClassText ?? "");
                Bip(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM, "System Abbreviation", StorageType.String, null, () => (Doc.Get(MEPCurve.SystemTypeOf(this)) as MEPSystemType)?.Abbr ?? "");
                Bip(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, null, () => new ElementId(MEPCurve.SystemTypeOf(this)));
            }
        }

        internal override void OnTypeChanged(ElementType t)
        {
            // A type with its own size ("size" on the symbol) sets the connectors' radius, as a
            // family whose connector size follows its type does.
            var s = (t as FamilySymbol)?.Source?["size"];
            if (s != null) foreach (var c in Conns) if (c.ShapeValue == ConnectorProfileType.Round) c.RadiusValue = Model.Len(s) / 2;
            // A type the host cannot place here ("error" on the symbol) fails the transaction's commit.
            var err = (string)(t as FamilySymbol)?.Source?["error"];
            if (err != null) Failures.Post(Doc, FailureSeverity.Error, err, Id);
        }

        internal override void Read(JObject o)
        {
            SystemTypeIdValue = Model.Id(o["system"]);
            HostIdValue = Model.Id(o["host"]);
            if (o["partType"] != null) Part = (PartType)Enum.Parse(typeof(PartType), (string)o["partType"]);
            if (o["structural"] != null) StructuralType = (StructuralType)Enum.Parse(typeof(StructuralType), (string)o["structural"]);
            if (Loc == null) Loc = new LocationPoint { Owner = this, P = XYZ.Zero };
            var inv = GetTransform().Inverse;
            int i = 0;
            foreach (JObject c in (o["connectors"] as JArray) ?? new JArray())
            {
                var k = new Connector { OwnerElement = this, Index = i++ };
                k.LocalOrigin = inv.OfPoint(Model.Pt(c["at"]) ?? GetTransform().Origin);
                k.LocalDir = inv.OfVector(Model.Dir(c["dir"]) ?? XYZ.BasisX).Normalize();
                if (c["d"] != null) k.RadiusValue = Model.Len(c["d"]) / 2;
                if (c["w"] != null) { k.ShapeValue = ConnectorProfileType.Rectangular; k.WidthValue = Model.Len(c["w"]); k.HeightValue = Model.Len(c["h"]); }
                if ((string)c["domain"] == "hvac") k.DomainValue = Domain.DomainHvac;
                if (c["pipeSystem"] != null) k.PipeSys = (PipeSystemType)Enum.Parse(typeof(PipeSystemType), (string)c["pipeSystem"]);
                if (c["ductSystem"] != null) k.DuctSys = (DuctSystemType)Enum.Parse(typeof(DuctSystemType), (string)c["ductSystem"]);
                Conns.Add(k);
            }
            if (Part == PartType.Undefined && Symbol?.Source?["partType"] != null) Part = (PartType)Enum.Parse(typeof(PartType), (string)Symbol.Source["partType"]);
        }

        internal override void Write(JObject o)
        {
            if (SystemTypeIdValue >= 0) o["system"] = SystemTypeIdValue;
            var arr = new JArray();
            foreach (var c in Conns)
            {
                var j = new JObject { ["at"] = Model.Arr(c.Origin), ["dir"] = Model.DirArr(GetTransform().OfVector(c.LocalDir)) };
                if (c.ShapeValue == ConnectorProfileType.Rectangular) { j["w"] = Model.ToMm(c.WidthValue); j["h"] = Model.ToMm(c.HeightValue); }
                else j["d"] = Model.ToMm(c.RadiusValue * 2);
                if (c.DomainValue == Domain.DomainHvac) j["domain"] = "hvac";
                if (c.PipeSys != PipeSystemType.UndefinedSystemType) j["pipeSystem"] = c.PipeSys.ToString();
                if (c.DuctSys != DuctSystemType.UndefinedSystemType) j["ductSystem"] = c.DuctSys.ToString();
                arr.Add(j);
            }
            if (Conns.Count > 0) o["connectors"] = arr;
            o["joins"] = new JArray(Conns.SelectMany(c => c.Refs.Select(r => new JArray(c.Index, r.OwnerElement.IdValue, r.Index))));
        }

        public void AfterLoad(JObject o) { Joins.Read(this, o); }
    }

    public class MEPModel
    {
        internal readonly FamilyInstance Inst;
        internal MEPModel(FamilyInstance i) { Inst = i; }
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(Inst.Conns); } }
    }

    public abstract class InsulationLiningBase : Element
    {
        internal long HostIdValue = -1;
        internal double Thick;
        public ElementId HostElementId { get { return new ElementId(HostIdValue); } }
        public double Thickness { get { return Thick; } }
        public static ICollection<ElementId> GetInsulationIds(Document d, ElementId host)
        {
            return d.All().Where(e => (e is PipeInsulation || e is DuctInsulation) && ((InsulationLiningBase)e).HostIdValue == host.Value).Select(e => e.Id).ToList();
        }
        public static ICollection<ElementId> GetLiningIds(Document d, ElementId host)
        {
            return d.All().OfType<DuctLining>().Where(e => e.HostIdValue == host.Value).Select(e => e.Id).ToList();
        }
        internal override List<XYZ> BoxPoints() { return d().Get(HostIdValue)?.BoxPoints(); }
        Document d() { return Doc; }
        internal override void Read(JObject o) { HostIdValue = Model.Id(o["host"]); Thick = Model.Len(o["thickness"]); }
        internal override void Write(JObject o) { o["host"] = HostIdValue; o["thickness"] = Model.ToMm(Thick); }
    }

    public class DuctLining : InsulationLiningBase { }

    /// <summary>A linked model placed by a transform; its document is the model file it names.</summary>
    public class RevitLinkInstance : Instance
    {
        internal string FileName;
        internal Document LinkDoc;
        internal Transform T = Transform.Identity;
        public Document GetLinkDocument() { return LinkDoc; }
        public override Transform GetTransform() { return T; }
        public override Transform GetTotalTransform() { return T; }
        internal override List<XYZ> BoxPoints() { return null; }
        internal override void Read(JObject o)
        {
            FileName = (string)o["file"];
            T = Transform.CreateRotation(XYZ.BasisZ, ((double?)o["linkRotation"] ?? 0) * Math.PI / 180);
            T.Origin = Model.Pt(o["origin"]) ?? XYZ.Zero;
        }
    }

    public class RevitLinkType : ElementType { }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Plumbing
{
    using Autodesk.Revit.DB;

    public enum PipeSystemType
    {
        UndefinedSystemType = 0, SupplyHydronic = 7, ReturnHydronic = 8, DomesticHotWater = 17, DomesticColdWater = 18,
        Sanitary = 16, Vent = 19, Storm = 20, OtherPipe = 21, FireProtectWet = 23, FireProtectDry = 24, FireProtectPreaction = 25, FireProtectOther = 26, Fitting = 27, Global = 28,
    }

    public class Pipe : MEPCurve
    {
        internal PipeType PipeTypeElement { get { return Doc.Get(TypeIdValue) as PipeType; } }
        internal double OuterDiameter()
        {
            var s = PipeTypeElement?.Sizes.FirstOrDefault(x => Math.Abs(x[0] - D) < 1e-6);
            return s != null ? s[2] : Od > 0 ? Od : D;
        }
        internal double InnerDiameter()
        {
            var s = PipeTypeElement?.Sizes.FirstOrDefault(x => Math.Abs(x[0] - D) < 1e-6);
            return s != null ? s[1] : D;
        }
        /// <summary>Sets the nominal size, snapped to the nearest size of the pipe's type where it lists sizes.</summary>
        internal void SetDiameter(double d)
        {
            var sizes = PipeTypeElement?.Sizes;
            D = sizes != null && sizes.Count > 0 ? sizes.OrderBy(s => Math.Abs(s[0] - d)).First()[0] : d;
            Od = -1;
        }
        public new double Diameter { get { return D; } }
        public PipingSystemType PipingSystemTypeElement { get { return Doc.Get(SystemTypeIdValue) as PipingSystemType; } }

        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", StorageType.Double, SpecTypeId.Length, () => D, v => SetDiameter((double)v));
            Bip(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, "Outside Diameter", StorageType.Double, SpecTypeId.Length, () => OuterDiameter());
            Bip(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, "Inside Diameter", StorageType.Double, SpecTypeId.Length, () => InnerDiameter());
            Bip(BuiltInParameter.RBS_PIPE_INSULATION_THICKNESS, "Insulation Thickness", StorageType.Double, SpecTypeId.Length, () => InsulationThickness());
            Bip(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, null, () => new ElementId(SystemTypeIdValue), v => SystemTypeIdValue = ((ElementId)v).Value);
            Bip(BuiltInParameter.RBS_CALCULATED_SIZE, "Size", StorageType.String, null, () => Math.Round(D * Model.MmPerFt) + " mm");
            Bip(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter", StorageType.Double, SpecTypeId.Length, () => D, v => SetDiameter((double)v));
        }
    }

    public class PipeType : MEPCurveType { }
    public class FlexPipeType : MEPCurveType { }

    public class PipingSystemType : MEPSystemType
    {
        internal PipeSystemType Cls = PipeSystemType.OtherPipe;
        public PipeSystemType SystemClassification { get { return Cls; } }
        internal override string ClassText { get { return Label(Cls); } }
        internal static string Label(PipeSystemType c)
        {
            switch (c)
            {
                case PipeSystemType.SupplyHydronic: return "Hydronic Supply";
                case PipeSystemType.ReturnHydronic: return "Hydronic Return";
                case PipeSystemType.DomesticColdWater: return "Domestic Cold Water";
                case PipeSystemType.DomesticHotWater: return "Domestic Hot Water";
                case PipeSystemType.Sanitary: return "Sanitary";
                case PipeSystemType.Vent: return "Vent";
                case PipeSystemType.Storm: return "Storm";
                default: return "Other";
            }
        }
        internal override void Read(JObject o) { base.Read(o); if (o["classification"] != null) Cls = (PipeSystemType)Enum.Parse(typeof(PipeSystemType), (string)o["classification"]); }
        internal override void Write(JObject o) { base.Write(o); o["classification"] = Cls.ToString(); }
    }

    public class PipeInsulation : InsulationLiningBase { }

    /// <summary>A flexible pipe or duct: a polyline with a connector at each end.</summary>
    public class FlexPipe : FlexCurveBase
    {
        public IList<XYZ> Points { get { return Pts.ToList(); } set { Doc.CheckModifiable(); Pts = value.ToList(); Doc.Touch(this); } }
        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", StorageType.Double, SpecTypeId.Length, () => D, v => D = (double)v);
            Bip(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, null, () => new ElementId(SystemTypeIdValue), v => SystemTypeIdValue = ((ElementId)v).Value);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    using Autodesk.Revit.DB;

    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, OtherAir = 4, Fitting = 5, Global = 6 }

    public class Duct : MEPCurve
    {
        internal double Flow;
        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter", StorageType.Double, SpecTypeId.Length, () => D, v => D = (double)v);
            Bip(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width", StorageType.Double, SpecTypeId.Length, () => W, v => W = (double)v);
            Bip(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height", StorageType.Double, SpecTypeId.Length, () => H, v => H = (double)v);
            Bip(BuiltInParameter.RBS_DUCT_FLOW_PARAM, "Flow", StorageType.Double, SpecTypeId.AirFlow, () => Flow);
            Bip(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, null, () => new ElementId(SystemTypeIdValue), v => SystemTypeIdValue = ((ElementId)v).Value);
            Bip(BuiltInParameter.RBS_CALCULATED_SIZE, "Size", StorageType.String, null,
                () => Round ? Math.Round(D * Model.MmPerFt) + "ø" : Math.Round(W * Model.MmPerFt) + "x" + Math.Round(H * Model.MmPerFt));
        }
        internal override void Read(JObject o) { base.Read(o); Flow = Model.FromUnit((double?)o["flow"] ?? 0, "L/s"); foreach (var c in Conns) c.DomainValue = Domain.DomainHvac; }
    }

    public class DuctType : MEPCurveType { }
    public class FlexDuctType : MEPCurveType { }

    public class MechanicalSystemType : MEPSystemType
    {
        internal DuctSystemType Cls = DuctSystemType.OtherAir;
        public DuctSystemType SystemClassification { get { return Cls; } }
        internal override string ClassText { get { return Cls == DuctSystemType.SupplyAir ? "Supply Air" : Cls == DuctSystemType.ReturnAir ? "Return Air" : Cls == DuctSystemType.ExhaustAir ? "Exhaust Air" : "Other Air"; } }
        internal override void Read(JObject o) { base.Read(o); if (o["classification"] != null) Cls = (DuctSystemType)Enum.Parse(typeof(DuctSystemType), (string)o["classification"]); }
        internal override void Write(JObject o) { base.Write(o); o["classification"] = Cls.ToString(); }
    }

    public class DuctInsulation : InsulationLiningBase { }

    public class FlexDuct : FlexCurveBase
    {
        public IList<XYZ> Points { get { return Pts.ToList(); } }
        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter", StorageType.Double, SpecTypeId.Length, () => D, v => D = (double)v);
            Bip(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, null, () => new ElementId(SystemTypeIdValue), v => SystemTypeIdValue = ((ElementId)v).Value);
        }
        internal override void Read(JObject o) { base.Read(o); foreach (var c in Conns) c.DomainValue = Domain.DomainHvac; }
    }

    /// <summary>A fitting's MEP model: its part type (elbow, tee, transition ...) from the instance or its symbol.</summary>
    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(FamilyInstance i) : base(i) { }
        public PartType PartType { get { return Inst.Part; } }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>What FlexPipe and FlexDuct share: points, a size, a system and two end connectors.</summary>
    public abstract class FlexCurveBase : MEPCurve
    {
        internal List<XYZ> Pts = new List<XYZ>();
        internal override XYZ End(int i) { return i == 0 ? Pts[0] : Pts[Pts.Count - 1]; }
        internal override void SetEnd(int i, XYZ p) { Pts[i == 0 ? 0 : Pts.Count - 1] = p; }
        internal override Solid Body() { return null; }
        internal override List<XYZ> BoxPoints() { return Pts.ToList(); }
        internal override void Init()
        {
            base.Init();
            Bip(BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double, SpecTypeId.Length, () => Enumerable.Range(1, Math.Max(0, Pts.Count - 1)).Sum(i => Pts[i].DistanceTo(Pts[i - 1])));
        }
        internal override void Read(JObject o)
        {
            base.Read(o);
            Pts = ((JArray)o["points"] ?? new JArray()).Select(Model.Pt).ToList();
            if (Loc == null && Pts.Count >= 2) Loc = new LocationCurve { Owner = this, C = Line.CreateBound(Pts[0], Pts[Pts.Count - 1]) };
        }
        internal override void Write(JObject o)
        {
            o["points"] = new JArray(Pts.Select(Model.Arr));
            base.Write(o);
        }
    }
}
