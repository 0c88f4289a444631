// Stand-in for the host's API (Autodesk.Revit.DB): the category and parameter enums the add-in
// names, and collectors with filters that really filter the in-memory model. Not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_PipeCurves = -2008044, OST_FlexPipeCurves = -2008050, OST_PipeFitting = -2008049, OST_PipeAccessory = -2008055,
        OST_DuctCurves = -2008000, OST_FlexDuctCurves = -2008020, OST_DuctFitting = -2008010, OST_DuctAccessory = -2008016,
        OST_DuctTerminal = -2008013, OST_MechanicalEquipment = -2001140, OST_PlumbingFixtures = -2001160, OST_Sprinklers = -2008099,
        OST_PipeInsulations = -2008122, OST_DuctInsulations = -2008123, OST_Walls = -2000011, OST_Columns = -2000100,
        OST_StructuralColumns = -2001330, OST_StructuralFraming = -2001320, OST_Floors = -2000032, OST_GenericModel = -2000151,
        OST_PipeTags = -2008046, OST_DuctTags = -2008026, OST_DuctTerminalTags = -2008014, OST_DuctAccessoryTags = -2008017,
        OST_FlexDuctTags = -2008021, OST_FlexPipeTags = -2008051, OST_PipeAccessoryTags = -2008056, OST_MechanicalEquipmentTags = -2005020,
        OST_MultiCategoryTags = -2008011, OST_TextNotes = -2000280, OST_Dimensions = -2000260, OST_Lines = -2000051,
        OST_Sheets = -2003100, OST_Views = -2000279, OST_Levels = -2000240, OST_RvtLinks = -2001352,
        OST_ElectricalEquipment = -2001040, OST_ElectricalFixtures = -2001060, OST_LightingFixtures = -2001120,
        OST_CableTray = -2008130, OST_CableTrayFitting = -2008126, OST_Conduit = -2008132, OST_ConduitFitting = -2008128,
        OST_CurtainWallPanels = -2000170, OST_RoomTags = -2000480, OST_MEPSpaceTags = -2003201, OST_AreaTags = -2005001,
        OST_SpotElevations = -2000263, OST_SpotSlopes = -2000262, OST_PipingSystem = -2008043, OST_DuctSystem = -2008015,
        OST_ElectricalCircuit = -2008037, OST_FabricationContainment = -2008215, OST_FabricationDuctwork = -2008193,
        OST_FabricationHangers = -2008203, OST_FabricationPipework = -2008208,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1004005, ELEM_FAMILY_AND_TYPE_PARAM = -1002052, ELEM_TYPE_PARAM = -1002051, SYMBOL_NAME_PARAM = -1002002,
        FLOOR_PARAM_IS_STRUCTURAL = -1001111, WALL_STRUCTURAL_SIGNIFICANT = -1001103,
        RBS_CABLETRAY_WIDTH_PARAM = -1140156, RBS_CONDUIT_DIAMETER_PARAM = -1140162, RBS_CALCULATED_SIZE = -1140301,
        RBS_CURVE_DIAMETER_PARAM = -1140228, RBS_CURVE_HEIGHT_PARAM = -1140232, RBS_CURVE_WIDTH_PARAM = -1140233,
        RBS_DUCT_FLOW_PARAM = -1140302, RBS_DUCT_PIPE_SYSTEM_ABBREVIATION_PARAM = -1140335, RBS_DUCT_SYSTEM_TYPE_PARAM = -1140325,
        RBS_PIPE_DIAMETER_PARAM = -1140225, RBS_PIPE_INNER_DIAM_PARAM = -1140226, RBS_PIPE_OUTER_DIAMETER = -1140238,
        RBS_PIPE_INSULATION_THICKNESS = -1150431, RBS_PIPING_SYSTEM_TYPE_PARAM = -1140334, RBS_START_LEVEL_PARAM = -1140307,
        RBS_SYSTEM_ABBREVIATION_PARAM = -1140311, RBS_SYSTEM_CLASSIFICATION_PARAM = -1140310, RBS_SYSTEM_NAME_PARAM = -1140313,
        SHEET_CURRENT_REVISION = -1007410, SHEET_ISSUE_DATE = -1007401, SHEET_NAME = -1007400, SHEET_NUMBER = -1007402,
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
        public bool PassesFilter(Element e) { return Passes(e); }
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type t;
        public ElementClassFilter(Type t) { this.t = t; }
        internal override bool Passes(Element e) { return t.IsInstanceOfType(e); }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly long c;
        public ElementCategoryFilter(BuiltInCategory c) { this.c = (long)c; }
        public ElementCategoryFilter(ElementId c) { this.c = c.Value; }
        internal override bool Passes(Element e) { return e.CatId == c; }
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<long> cs;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> c) { cs = new HashSet<long>(c.Select(x => (long)x)); }
        public ElementMulticategoryFilter(ICollection<ElementId> c) { cs = new HashSet<long>(c.Select(x => x.Value)); }
        internal override bool Passes(Element e) { return cs.Contains(e.CatId); }
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        readonly bool inverted;
        public ElementIsElementTypeFilter(bool inverted = false) { this.inverted = inverted; }
        internal override bool Passes(Element e) { return (e is ElementType) != inverted; }
    }

    public class FamilyInstanceFilter : ElementFilter
    {
        readonly long sym;
        /// <summary>
        /// The document argument is ignored and the symbol id is never checked, whereas Revit
        /// throws an ArgumentException when symbolId is not a family symbol of that document.
        /// </summary>
        public FamilyInstanceFilter(Document d, ElementId symbolId) { sym = symbolId.Value; }
        internal override bool Passes(Element e) { return e is FamilyInstance && e.TypeIdValue == sym; }
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline o; readonly double tol;
        public BoundingBoxIntersectsFilter(Outline o) { this.o = o; }
        public BoundingBoxIntersectsFilter(Outline o, double tolerance) { this.o = o; tol = tolerance; }
        internal override bool Passes(Element e)
        {
            var b = e.get_BoundingBox(null);
            return b != null && o.Intersects(b.Min, b.Max, tol);
        }
    }

    public class ElementIntersectsSolidFilter : ElementFilter
    {
        readonly Solid s;
        public ElementIntersectsSolidFilter(Solid s) { this.s = s; }
        internal override bool Passes(Element e)
        {
            var b = e.Body();
            if (b == null) return false;
            var r = BooleanOperationsUtils.ExecuteBooleanOperation(b, s, BooleanOperationsType.Intersect);
            return r.Volume > 1e-9;
        }
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly ElementFilter a, b;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { this.a = a; this.b = b; }
        internal override bool Passes(Element e) { return a.Passes(e) || b.Passes(e); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> q;

        /// <summary>
        /// With no filter applied, this stub still yields every element of the document, unlike
        /// Revit, which throws an InvalidOperationException when a collector without any filter is
        /// iterated or its elements are extracted.
        /// </summary>
        public FilteredElementCollector(Document d) { q = d.All(); }
        /// <summary>The elements that show in a view: inside its crop and range, or owned by it.</summary>
        public FilteredElementCollector(Document d, ElementId viewId)
        {
            var v = d.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            q = d.All().Where(v.Shows);
        }
        /// <summary>The elements of a linked model that show in a host view, through the link's transform.</summary>
        public FilteredElementCollector(Document host, ElementId viewId, ElementId linkId)
        {
            var v = host.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            var link = host.GetElement(linkId) as RevitLinkInstance ?? throw new Autodesk.Revit.Exceptions.ArgumentException("linkId is not a link.");
            var ld = link.GetLinkDocument();
            if (ld == null || v.Hidden.Contains(linkId.Value)) { q = Enumerable.Empty<Element>(); return; }
            var t = link.GetTotalTransform();
            q = ld.All().Where(e => !(e is ElementType) && !(e is View) && e.CatId != 0 && e.OwnerViewIdValue < 0 && InHost(v, e, t));
        }
        static bool InHost(View v, Element e, Transform t)
        {
            var pts = e.BoxPoints();
            if (pts == null || pts.Count == 0) return false;
            var moved = pts.Select(t.OfPoint).ToList();
            var s = new PointsElement(moved) { Doc = v.Doc, CatId = e.CatId, IdValue = -99 };
            return v.Shows(s);
        }
        class PointsElement : Element
        {
            readonly List<XYZ> pts;
            internal PointsElement(List<XYZ> p) { pts = p; }
            internal override List<XYZ> BoxPoints() { return pts; }
        }

        public FilteredElementCollector OfClass(Type t) { var f = new ElementClassFilter(t); q = q.Where(f.Passes); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory c) { long v = (long)c; q = q.Where(e => e.CatId == v); return this; }
        public FilteredElementCollector OfCategoryId(ElementId c) { long v = c.Value; q = q.Where(e => e.CatId == v); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { q = q.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { q = q.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter f) { q = q.Where(f.Passes); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            var s = new HashSet<long>(ids.Select(i => i.Value));
            q = q.Where(e => !s.Contains(e.IdValue));
            return this;
        }
        public IList<Element> ToElements() { return q.ToList(); }
        public ICollection<ElementId> ToElementIds() { return q.Select(e => e.Id).ToList(); }
        public Element FirstElement() { return q.FirstOrDefault(); }
        public ElementId FirstElementId() { return q.FirstOrDefault()?.Id ?? ElementId.InvalidElementId; }
        public int GetElementCount() { return q.Count(); }
        public IEnumerator<Element> GetEnumerator() { return q.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
