// Stand-in for the host's API (Autodesk.Revit.DB): ids, elements, categories, parameters and
// units, kept in memory. It is not the host: only the members that src/ calls, doing the work
// plainly so the add-in's commands can compute on a small model (see Model.cs for the file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory c) { Value = (long)c; }
        public ElementId(BuiltInParameter p) { Value = (long)p; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public bool Equals(ElementId o) { return !ReferenceEquals(o, null) && o.Value == Value; }
        public override bool Equals(object o) { return Equals(o as ElementId); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public int CompareTo(ElementId o) { return Value.CompareTo(o.Value); }
        public override string ToString() { return Value.ToString(); }
        public static bool operator ==(ElementId a, ElementId b)
        { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        internal Category(long id) { Id = new ElementId(id); }
        public ElementId Id { get; }
        public string Name { get { return Names.TryGetValue(Id.Value, out var n) ? n : "Category " + Id.Value; } }
        public CategoryType CategoryType
        {
            get { var s = ((BuiltInCategory)Id.Value).ToString(); return s.EndsWith("Tags") || s.Contains("Text") || s.Contains("Dimension") || s.Contains("Lines") || s == "OST_Sheets" || s == "OST_Views" ? CategoryType.Annotation : CategoryType.Model; }
        }
        static readonly Dictionary<long, string> Names = new Dictionary<long, string>
        {
            { -2008044, "Pipes" }, { -2008050, "Flex Pipes" }, { -2008049, "Pipe Fittings" }, { -2008055, "Pipe Accessories" },
            { -2008000, "Ducts" }, { -2008020, "Flex Ducts" }, { -2008010, "Duct Fittings" }, { -2008016, "Duct Accessories" },
            { -2008013, "Air Terminals" }, { -2001140, "Mechanical Equipment" }, { -2001160, "Plumbing Fixtures" },
            { -2008099, "Sprinklers" }, { -2008122, "Pipe Insulations" }, { -2008123, "Duct Insulations" },
            { -2000011, "Walls" }, { -2000100, "Columns" }, { -2001330, "Structural Columns" }, { -2001320, "Structural Framing" },
            { -2000032, "Floors" }, { -2000151, "Generic Models" }, { -2008046, "Pipe Tags" }, { -2008026, "Duct Tags" },
            { -2008014, "Air Terminal Tags" }, { -2008017, "Duct Accessory Tags" }, { -2008021, "Flex Duct Tags" },
            { -2005009, "Mechanical Equipment Tags" }, { -2005022, "Mechanical Equipment Tags" }, { -2008056, "Pipe Accessory Tags" },
            { -2008051, "Flex Pipe Tags" }, { -2008011, "Multi-Category Tags" }, { -2000280, "Text Notes" }, { -2000260, "Dimensions" },
            { -2000051, "Lines" }, { -2003100, "Sheets" }, { -2000279, "Views" }, { -2000240, "Levels" }, { -2001352, "RVT Links" },
            { -2001040, "Electrical Equipment" }, { -2001060, "Electrical Fixtures" }, { -2001120, "Lighting Fixtures" },
            { -2008130, "Cable Trays" }, { -2008126, "Cable Tray Fittings" }, { -2008132, "Conduits" }, { -2008128, "Conduit Fittings" },
            { -2000170, "Curtain Panels" }, { -2000480, "Room Tags" }, { -2003201, "Space Tags" }, { -2005001, "Area Tags" },
            { -2000263, "Spot Elevations" }, { -2000262, "Spot Slopes" }, { -2008043, "Piping Systems" }, { -2008015, "Duct Systems" },
        };
        internal static Category Of(long id) { return id == 0 ? null : new Category(id); }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string id) { TypeId = id; }
        public string TypeId { get; }
        public override bool Equals(object o) { return o is ForgeTypeId f && f.TypeId == TypeId; }
        public override int GetHashCode() { return (TypeId ?? "").GetHashCode(); }
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) { return !(a == b); }
    }

    /// <summary>The unit ids the stand-in converts; factors are display units per internal unit.</summary>
    public static class UnitTypeId
    {
        public static ForgeTypeId LitersPerSecond { get; } = new ForgeTypeId("autodesk.unit.unit:litersPerSecond-1.0.1");
        internal static readonly Dictionary<string, double> Factors = new Dictionary<string, double>
        {
            { "feet", 1 }, { "millimeters", 304.8 }, { "meters", 0.3048 }, { "centimeters", 30.48 }, { "inches", 12 },
            { "cubicFeetPerSecond", 1 }, { "litersPerSecond", 28.316846592 }, { "cubicMetersPerHour", 101.9406477312 },
            { "cubicMetersPerSecond", 0.028316846592 }, { "feetPerSecond", 1 }, { "metersPerSecond", 0.3048 },
            { "general", 1 }, { "fixed", 1 }, { "degrees", 180 / Math.PI }, { "radians", 1 }, { "percentage", 100 },
            { "pascalsPerMeter", 1 / 0.3048 / 0.3048 * 0.3048 }, { "pascals", 1 / 0.3048 },
        };
        internal static ForgeTypeId Of(string shortName) { return new ForgeTypeId("autodesk.unit.unit:" + shortName + "-1.0.1"); }
        internal static string Short(ForgeTypeId u)
        {
            string s = u == null ? "" : u.TypeId ?? "";
            if (s.Contains(":")) s = s.Substring(s.LastIndexOf(':') + 1);
            int dash = s.IndexOf('-');
            return dash <= 0 ? s : s.Substring(0, dash);
        }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId AirFlow { get; } = new ForgeTypeId("autodesk.spec.aec.hvac:airFlow-2.0.0");
        public static ForgeTypeId Flow { get; } = new ForgeTypeId("autodesk.spec.aec.piping:flow-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId String { get; } = new ForgeTypeId("autodesk.spec:text-2.0.0");
        public static ForgeTypeId Int { get; } = new ForgeTypeId("autodesk.spec:int-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Velocity { get; } = new ForgeTypeId("autodesk.spec.aec.hvac:velocity-2.0.0");
        /// <summary>Spec of a model-file unit word ("mm", "L/s", ...), or Number.</summary>
        internal static ForgeTypeId ForUnitWord(string w)
        {
            switch (w)
            {
                case "mm": case "m": case "ft": return Length;
                case "L/s": return Flow;
                case "airL/s": return AirFlow;
                case "m/s": return Velocity;
                case "deg": return Angle;
                default: return Number;
            }
        }
    }

    public static class UnitUtils
    {
        static double Factor(ForgeTypeId unit)
        {
            string s = UnitTypeId.Short(unit);
            if (UnitTypeId.Factors.TryGetValue(s, out double f)) return f;
            throw new ArgumentException("Unit not known: " + (unit == null ? "null" : unit.TypeId));
        }
        public static double ConvertFromInternalUnits(double v, ForgeTypeId unit) { return v * Factor(unit); }
        public static double ConvertToInternalUnits(double v, ForgeTypeId unit) { return v / Factor(unit); }
        public static bool IsMeasurableSpec(ForgeTypeId spec)
        {
            return spec != null && spec.TypeId != null && spec.TypeId.StartsWith("autodesk.spec.aec")
                && spec != SpecTypeId.Number;
        }
    }

    public class FormatOptions
    {
        readonly ForgeTypeId unit;
        internal FormatOptions(ForgeTypeId u) { unit = u; }
        public ForgeTypeId GetUnitTypeId() { return unit; }
    }

    /// <summary>The display units of a model: spec (short name) to unit (short name), set by the model file.</summary>
    public class Units
    {
        internal readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            { "length", "millimeters" }, { "airFlow", "litersPerSecond" }, { "flow", "litersPerSecond" },
            { "velocity", "metersPerSecond" }, { "angle", "degrees" }, { "number", "general" },
        };
        public FormatOptions GetFormatOptions(ForgeTypeId spec)
        {
            string s = UnitTypeId.Short(spec);
            return new FormatOptions(UnitTypeId.Of(Map.TryGetValue(s, out var u) ? u : "general"));
        }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal ForgeTypeId Spec;
        internal Definition(string name, ForgeTypeId spec) { Name = name; Spec = spec; }
        public string Name { get; }
        public ForgeTypeId GetDataType() { return Spec ?? new ForgeTypeId(""); }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId spec, BuiltInParameter bip) : base(name, spec) { BuiltInParameter = bip; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>
    /// A parameter: either a stored value, or (for built-in ones) read and written through the
    /// element's own state by the two delegates.
    /// </summary>
    public class Parameter
    {
        internal Element Owner;
        internal object Stored;
        internal Func<object> Getter;
        internal Action<object> Setter;
        internal bool ReadOnly;
        /// <summary>Unit word the model file wrote the value in (kept for saving).</summary>
        internal string FileUnit;

        internal Parameter(Element owner, Definition def, StorageType st, object value, bool ro = false)
        { Owner = owner; Definition = def; StorageType = st; Stored = value; ReadOnly = ro; }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get { return ReadOnly; } }
        public bool IsShared { get { return !(Definition is InternalDefinition); } }
        public ElementId Id { get { return Definition is InternalDefinition i ? new ElementId((long)i.BuiltInParameter) : new ElementId((long)Definition.Name.GetHashCode()); } }
        internal object Raw { get { return Getter != null ? Getter() : Stored; } }
        public bool HasValue { get { var r = Raw; return r != null && !(r is string s && s.Length == 0 && StorageType != StorageType.String); } }

        public double AsDouble() { var r = Raw; return r is double d ? d : r is int i ? i : r is long l ? l : 0; }
        public int AsInteger() { var r = Raw; return r is int i ? i : r is long l ? (int)l : r is double d ? (int)d : r is bool b ? (b ? 1 : 0) : 0; }
        public string AsString() { var r = Raw; return StorageType == StorageType.String ? r as string : null; }
        public ElementId AsElementId() { var r = Raw; return r as ElementId ?? (r is long l ? new ElementId(l) : ElementId.InvalidElementId); }

        public string AsValueString()
        {
            var r = Raw;
            switch (StorageType)
            {
                case StorageType.String: return r as string;
                case StorageType.Integer: return Owner?.Doc?.IntText(this) ?? AsInteger().ToString();
                case StorageType.ElementId:
                    var id = AsElementId();
                    var e = Owner?.Doc?.GetElement(id);
                    // Family and Type reads "Family: Type" where the type has a family name.
                    if (e is ElementType ft && !string.IsNullOrEmpty(ft.FamilyName) && (Definition as InternalDefinition)?.BuiltInParameter == BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM) return ft.FamilyName + ": " + ft.Name;
                    return e != null ? e.Name : (id.Value < 0 ? "" : id.Value.ToString());
                case StorageType.Double:
                    var spec = Definition.GetDataType();
                    if (!UnitUtils.IsMeasurableSpec(spec)) return AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    var u = (Owner?.Doc?.GetUnits() ?? new Units()).GetFormatOptions(spec).GetUnitTypeId();
                    string sym = UnitSymbol(UnitTypeId.Short(u));
                    return UnitUtils.ConvertFromInternalUnits(AsDouble(), u).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + sym;
            }
            return null;
        }

        static string UnitSymbol(string u)
        {
            switch (u) { case "millimeters": return " mm"; case "meters": return " m"; case "litersPerSecond": return " L/s"; case "metersPerSecond": return " m/s"; case "degrees": return "°"; default: return ""; }
        }

        bool Put(object v)
        {
            if (ReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            Owner?.Doc?.CheckModifiable();
            if (Setter != null) Setter(v); else Stored = v;
            Owner?.Doc?.Touch(Owner);
            return true;
        }
        public bool Set(double v) { if (StorageType != StorageType.Double) return false; return Put(v); }
        public bool Set(int v) { if (StorageType == StorageType.Double) return Put((double)v); if (StorageType != StorageType.Integer) return false; return Put(v); }
        public bool Set(string v) { if (StorageType != StorageType.String) return false; return Put(v ?? ""); }
        public bool Set(ElementId v) { if (StorageType != StorageType.ElementId) return false; return Put(v); }
    }

    public class ParameterSet : IEnumerable
    {
        readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> ps) { items = ps.ToList(); }
        public int Size { get { return items.Count; } }
        public bool IsEmpty { get { return items.Count == 0; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class CategorySet : IEnumerable
    {
        readonly List<Category> items = new List<Category>();
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string m) : base(m) { }
    }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m) : base(m) { } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException(string m) : base(m) { } }
    public class ArgumentOutOfRangeException : ArgumentException { public ArgumentOutOfRangeException(string m) : base(m) { } }
    public class InvalidObjectException : InvalidOperationException { public InvalidObjectException(string m) : base(m) { } }
    public class ModificationForbiddenException : InvalidOperationException { public ModificationForbiddenException(string m) : base(m) { } }
    /// <summary>Thrown by the picks when the user presses Esc (an empty answer queue here).</summary>
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string m) : base(m) { } }
}
