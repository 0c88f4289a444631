// Stand-in for the host's API: the model file that Application.OpenDocumentFile reads and
// Document.SaveAs writes. Not a host format: a small flat JSON file.
//
// {
//   "title": "Sample", "units": { "length": "millimeters", "flow": "litersPerSecond" },
//   "activeView": 10, "selection": [100, 101], "dwgSetups": ["Setup 1"],
//   "elements": [
//     { "id": 1, "class": "Level", "name": "L1", "elevation": 0 },
//     { "id": 10, "class": "ViewPlan", "name": "Plan", "level": 1, "scale": 100, ... },
//     { "id": 20, "class": "FamilySymbol", "cat": "OST_PipeTags", "family": "Pipe Tag", "name": "Std",
//       "label": "{Diameter}", "labelBox": [-5, -1.5, 5, 1.5] },
//     { "id": 100, "class": "Pipe", "type": 30, "level": 1, "line": [[0,0,3000],[6000,0,3000]],
//       "diameter": 50, "system": 40, "params": { "Mark": "", "FLOW": { "v": 0.5, "unit": "L/s" } } }
//   ]
// }
//
// Lengths and points are millimetres; angles degrees. Each element has "id", "class" (a type of
// this stand-in, default "Element") and may have "cat" (a BuiltInCategory name or number), "name",
// "type", "level", "view" (owner view), "point" + "rotation", "line", "box" ([[min],[max]] around
// its point), "params". Plain parameter values are stored as given (numbers as doubles, strings as
// text, booleans as 0/1); an object { "v": value, "unit": "mm"|"m"|"L/s"|"airL/s"|"m/s"|"deg",
// "ro": true, "int": true, "id": true } sets the unit the value is written in, a read-only flag
// or an integer or element-id value. Kind-specific keys are read by each kind (see its Read).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class Model
    {
        internal const double MmPerFt = 304.8;
        internal static double Len(JToken t) { return t == null || t.Type == JTokenType.Null ? 0 : (double)t / MmPerFt; }
        internal static double ToMm(double ft) { return Math.Round(ft * MmPerFt, 6); }
        internal static XYZ Pt(JToken t) { if (t == null) return null; var a = (JArray)t; return new XYZ(Len(a[0]), Len(a[1]), a.Count > 2 ? Len(a[2]) : 0); }
        internal static JArray Arr(XYZ p) { return new JArray(ToMm(p.X), ToMm(p.Y), ToMm(p.Z)); }
        internal static XYZ Dir(JToken t) { if (t == null) return null; var a = (JArray)t; return new XYZ((double)a[0], (double)a[1], (double)a[2]); }
        internal static JArray DirArr(XYZ p) { return new JArray(p.X, p.Y, p.Z); }
        internal static long Id(JToken t) { return t == null || t.Type == JTokenType.Null ? -1 : (long)t; }

        static readonly Dictionary<string, Type> Kinds = typeof(Element).Assembly.GetTypes()
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract).ToDictionary(t => t.Name, t => t);

        internal static long Cat(JToken t)
        {
            if (t == null) return 0;
            if (t.Type == JTokenType.Integer) return (long)t;
            return (long)(BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)t);
        }

        internal static Document Load(string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            var d = FromJson(root);
            d.Path = Path.GetFullPath(path);
            if (root["title"] == null) d.TitleValue = Path.GetFileNameWithoutExtension(path);
            // Links open their own model file, relative to this one.
            foreach (var l in d.All().OfType<RevitLinkInstance>())
                if (!string.IsNullOrEmpty(l.FileName))
                {
                    string f = Path.Combine(Path.GetDirectoryName(d.Path), l.FileName);
                    if (File.Exists(f)) { l.LinkDoc = Load(f); l.LinkDoc.Linked = true; }
                }
            return d;
        }

        internal static Document FromJson(JObject root)
        {
            var d = new Document { Loading = true };
            d.TitleValue = (string)root["title"] ?? "Model";
            if (root["units"] is JObject u) foreach (var p in u.Properties()) d.UnitsValue.Map[p.Name] = (string)p.Value;
            d.ActiveViewId = Id(root["activeView"]);
            d.Selection = root["selection"]?.Select(x => (long)x).ToList() ?? new List<long>();
            d.DwgSetups = root["dwgSetups"]?.Select(x => (string)x).ToList() ?? new List<string>();
            d.Extra = root;
            var list = new List<KeyValuePair<Element, JObject>>();
            foreach (JObject o in (JArray)root["elements"] ?? new JArray())
            {
                string kind = (string)o["class"] ?? "Element";
                if (!Kinds.TryGetValue(kind, out var t)) throw new InvalidDataException("Unknown element class '" + kind + "'.");
                var e = (Element)Activator.CreateInstance(t, true);
                e.Doc = d; e.IdValue = (long)o["id"]; e.Source = o;
                d.Elements[e.IdValue] = e;
                d.NextId = Math.Max(d.NextId, e.IdValue + 1);
                list.Add(new KeyValuePair<Element, JObject>(e, o));
            }
            foreach (var kv in list) ReadBase(kv.Key, kv.Value);
            foreach (var kv in list) kv.Key.Read(kv.Value);
            foreach (var kv in list) kv.Key.Init();
            foreach (var kv in list) ReadParams(kv.Key, kv.Value["params"] as JObject);
            foreach (var kv in list) (kv.Key as IAfterLoad)?.AfterLoad(kv.Value);
            d.Loading = false;
            return d;
        }

        /// <summary>Adds one element read as from the model file, with a fresh id (StandIn.Draw).</summary>
        internal static Element AddElement(Document d, JObject o)
        {
            string kind = (string)o["class"] ?? "Element";
            if (!Kinds.TryGetValue(kind, out var t)) throw new InvalidDataException("Unknown element class '" + kind + "'.");
            var e = (Element)Activator.CreateInstance(t, true);
            e.Doc = d; e.Source = o;
            ReadBase(e, o);
            e.Read(o);
            d.Add(e);
            o["id"] = e.IdValue;
            ReadParams(e, o["params"] as JObject);
            (e as IAfterLoad)?.AfterLoad(o);
            return e;
        }

        static void ReadBase(Element e, JObject o)
        {
            e.CatId = Cat(o["cat"]);
            if (e.CatId == 0) e.CatId = DefaultCat(e);
            e.NameValue = (string)o["name"] ?? "";
            e.TypeIdValue = Id(o["type"]);
            e.LevelIdValue = Id(o["level"]);
            e.OwnerViewIdValue = Id(o["view"]);
            if (o["point"] != null) e.Loc = new LocationPoint { Owner = e, P = Pt(o["point"]), Rot = ((double?)o["rotation"] ?? 0) * Math.PI / 180 };
            else if (o["line"] != null) e.Loc = new LocationCurve { Owner = e, C = Line.CreateBound(Pt(o["line"][0]), Pt(o["line"][1])) };
            if (o["box"] != null) { e.BoxMin = Pt(o["box"][0]); e.BoxMax = Pt(o["box"][1]); }
        }

        internal static long DefaultCat(Element e)
        {
            switch (e.GetType().Name)
            {
                case "Pipe": return (long)BuiltInCategory.OST_PipeCurves;
                case "FlexPipe": return (long)BuiltInCategory.OST_FlexPipeCurves;
                case "Duct": return (long)BuiltInCategory.OST_DuctCurves;
                case "FlexDuct": return (long)BuiltInCategory.OST_FlexDuctCurves;
                case "Wall": return (long)BuiltInCategory.OST_Walls;
                case "Floor": return (long)BuiltInCategory.OST_Floors;
                case "Level": return (long)BuiltInCategory.OST_Levels;
                case "TextNote": return (long)BuiltInCategory.OST_TextNotes;
                case "Dimension": return (long)BuiltInCategory.OST_Dimensions;
                case "SpotDimension": return (long)BuiltInCategory.OST_SpotElevations;
                case "DetailCurve": return (long)BuiltInCategory.OST_Lines;
                case "PipeInsulation": return (long)BuiltInCategory.OST_PipeInsulations;
                case "DuctInsulation": return (long)BuiltInCategory.OST_DuctInsulations;
                case "ViewSheet": return (long)BuiltInCategory.OST_Sheets;
                case "RevitLinkInstance": return (long)BuiltInCategory.OST_RvtLinks;
                case "PipingSystemType": return (long)BuiltInCategory.OST_PipingSystem;
                case "MechanicalSystemType": return (long)BuiltInCategory.OST_DuctSystem;
            }
            return e is View ? (long)BuiltInCategory.OST_Views : 0;
        }

        static void ReadParams(Element e, JObject ps)
        {
            if (ps == null) return;
            foreach (var p in ps.Properties())
            {
                JToken v = p.Value; string unit = null; bool ro = false, isInt = false, isId = false;
                if (v is JObject spec)
                {
                    unit = (string)spec["unit"]; ro = (bool?)spec["ro"] ?? false; isInt = (bool?)spec["int"] ?? false; isId = (bool?)spec["id"] ?? false;
                    v = spec["v"];
                }
                Parameter par;
                if (isId) par = e.Named(p.Name, StorageType.ElementId, null, new ElementId((long)v), ro);
                else if (isInt || v.Type == JTokenType.Boolean) par = e.Named(p.Name, StorageType.Integer, SpecTypeId.Int, v.Type == JTokenType.Boolean ? ((bool)v ? 1 : 0) : (int)v, ro);
                else if (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) par = e.Named(p.Name, StorageType.Double, SpecTypeId.ForUnitWord(unit), FromUnit((double)v, unit), ro);
                else par = e.Named(p.Name, StorageType.String, SpecTypeId.String, (string)v ?? "", ro);
                par.FileUnit = unit;
            }
        }

        internal static double FromUnit(double v, string unit)
        {
            switch (unit)
            {
                case "mm": return v / MmPerFt;
                case "m": return v / 0.3048;
                case "L/s": case "airL/s": return v / 28.316846592;
                case "m/s": return v / 0.3048;
                case "deg": return v * Math.PI / 180;
                default: return v;
            }
        }

        internal static void Save(Document d, string path)
        {
            var root = new JObject
            {
                ["title"] = d.TitleValue,
                ["units"] = JObject.FromObject(d.UnitsValue.Map),
                ["activeView"] = d.ActiveViewId,
                ["selection"] = new JArray(d.Selection),
            };
            if (d.DwgSetups.Count > 0) root["dwgSetups"] = new JArray(d.DwgSetups);
            var arr = new JArray();
            foreach (var e in d.All().OrderBy(x => x.IdValue)) arr.Add(ToJson(e));
            root["elements"] = arr;
            File.WriteAllText(path, root.ToString());
        }

        static JObject ToJson(Element e)
        {
            var o = e.Source != null ? (JObject)e.Source.DeepClone() : new JObject();
            o["id"] = e.IdValue;
            o["class"] = e.GetType().Name;
            if (e.CatId != 0) o["cat"] = Enum.IsDefined(typeof(BuiltInCategory), (BuiltInCategory)e.CatId) ? (JToken)((BuiltInCategory)e.CatId).ToString() : e.CatId;
            o["name"] = e.NameValue;
            if (e.TypeIdValue > 0) o["type"] = e.TypeIdValue; else o.Remove("type");
            if (e.LevelIdValue > 0) o["level"] = e.LevelIdValue;
            if (e.OwnerViewIdValue > 0) o["view"] = e.OwnerViewIdValue;
            if (e.Loc is LocationPoint lp) { o["point"] = Arr(lp.P); o["rotation"] = Math.Round(lp.Rot * 180 / Math.PI, 9); }
            if (e.Loc is LocationCurve lc) o["line"] = new JArray(Arr(lc.C.GetEndPoint(0)), Arr(lc.C.GetEndPoint(1)));
            e.Write(o);
            var ps = new JObject();
            foreach (var p in e.Params.Where(x => !(x.Definition is InternalDefinition)))
            {
                JToken v;
                switch (p.StorageType)
                {
                    case StorageType.Double: v = p.FileUnit == null ? p.AsDouble() : p.AsDouble() / FromUnit(1, p.FileUnit); break;
                    case StorageType.Integer: v = p.AsInteger(); break;
                    case StorageType.ElementId: v = p.AsElementId().Value; break;
                    default: v = p.AsString() ?? ""; break;
                }
                if (p.FileUnit != null || p.ReadOnly || p.StorageType == StorageType.Integer || p.StorageType == StorageType.ElementId)
                {
                    var spec = new JObject { ["v"] = v };
                    if (p.FileUnit != null) spec["unit"] = p.FileUnit;
                    if (p.ReadOnly) spec["ro"] = true;
                    if (p.StorageType == StorageType.Integer) spec["int"] = true;
                    if (p.StorageType == StorageType.ElementId) spec["id"] = true;
                    v = spec;
                }
                ps[p.Definition.Name] = v;
            }
            if (ps.Count > 0) o["params"] = ps; else o.Remove("params");
            return o;
        }
    }

    /// <summary>Kinds that join up with other elements once the whole file is read (connectors, hosts).</summary>
    internal interface IAfterLoad { void AfterLoad(JObject o); }
}
