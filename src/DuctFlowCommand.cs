/*
 * Computes duct airflows for the active plan view of a Revit model and writes them into named
 * parameters inside one transaction that the user saves or undoes at the end. Execute leads to
 * Run, which gathers the visible duct elements, gives each a service from its system words, links
 * them into a graph through connectors, hidden fittings and small gaps, and builds source-rooted
 * trees per service. Grille flows are summed up those trees: supply toward FCUs, exhaust and
 * pressurized air toward risers, return as FCU supply minus fresh air, and fresh air per flat from
 * the exhaust totals. Steps append lines to the shared report list, which is written to a text
 * file, and the Summary counts feed the save dialog. The doc and view fields are set once per
 * command, before any helper that reads parameters or collects elements runs.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace VelreRel
{
    /// <summary>
    /// Manual transaction mode lets ExecuteLicensed open, commit or roll back its own transaction,
    /// so every parameter change of a run is held in one undoable step.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DuctFlowCommand : IExternalCommand
    {
        // ===================================================================
        // DU AUTO FLOW
        //
        // Reads the ducts on the active plan view, splits them by service
        // (supply / return / fresh / exhaust), works the flow out per FCU
        // and riser, writes it back, copies the grille flow to the other
        // flow parameters, and reports the fresh air per flat.
        // ===================================================================

        private const string Title = "DU AUTO FLOW";
        /// <summary>
        /// Dividing a millimetre value by it gives feet, as the gap limits do; multiplying a length
        /// in feet gives millimetres for the report, e.g. 0.1 ft × 304.8 = 30.48 mm.
        /// </summary>
        private const double MM = 304.8; // internal length (ft) -> mm
        /// <summary>
        /// Service codes in the order the report lists them; LName gives the word for each code,
        /// and LN falls back to "?" for any code it does not know, including the empty code of
        /// elements without a system.
        /// </summary>
        private static readonly string[] AllL = { "S", "R", "F", "X", "K", "P", "O", "?" };
        /// <summary>
        /// Services whose networks look for a riser root first; their grilles are read from the
        /// grille flow parameter like supply grilles, and that flow is also copied to the other
        /// target parameters.
        /// </summary>
        private static readonly string[] RiserL = { "X", "K", "O", "P" };
        private static readonly Dictionary<string, string> LName = new Dictionary<string, string>
        {
            { "S", "supply" }, { "R", "return" }, { "F", "fresh" }, { "X", "toilet exhaust" },
            { "K", "kitchen exhaust" }, { "P", "pressurized air" }, { "O", "other" }, { "?", "service not identified" },
        };
        /// <summary>
        /// The two system parameters whose texts LabelOf joins with " | " before it looks for
        /// service words; SysName reads the same two in the same order for names in the report.
        /// </summary>
        private static readonly BuiltInParameter[] NameBips =
        {
            BuiltInParameter.RBS_SYSTEM_NAME_PARAM, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
        };

        // everything one run works out, so the dialog and the report tell the same story
        private class Summary
        {
            /// <summary>
            /// Counts of elements actually written: Ducts, Flex and Grilles come from the
            /// write-back tallies, Ducts being the total minus flex and terminals for the first
            /// target parameter.
            /// </summary>
            public int Ducts;
            public int Flex;
            public int Grilles;
            public int Flats;
            /// <summary>
            /// Joined, CutOff and Unrooted count networks handled while building trees; Ignored
            /// counts FCUs without a flat; MissingParam and Errors count write-back problems.
            /// </summary>
            public int Joined, CutOff, Unrooted, Ignored, MissingParam, Errors;
            public int Empty, Copied;
            /// <summary>
            /// Litres-per-second totals for the dialog: Supply summed over FCUs that are not
            /// ignored, Fresh summed over all flats that got a result.
            /// </summary>
            public double Supply, Fresh;
            /// <summary>
            /// The dialog shows only the first eight of these; flat and FCU warnings also appear in
            /// full in the report.
            /// </summary>
            public List<string> Warnings = new List<string>();
        }
        /// <summary>
        /// Report lines collected during a run; Say stores a null as an empty string, and
        /// WriteReport joins the list with new lines.
        /// </summary>
        private readonly List<string> report = new List<string>();
        private void Say(string s) { report.Add(s ?? ""); }

        /// <summary>
        /// LabelOf results per element id; a null result cannot be told apart from a missing key in
        /// a dictionary lookup, so null results are kept in labNull instead.
        /// </summary>
        private readonly Dictionary<long, string> labCache = new Dictionary<long, string>();
        private readonly HashSet<long> labNull = new HashSet<long>();
        /// <summary>
        /// Display unit per spec TypeId, filled by DispUnit so the project units are asked only
        /// once per spec.
        /// </summary>
        private readonly Dictionary<string, ForgeTypeId> unitCache = new Dictionary<string, ForgeTypeId>();
        /// <summary>
        /// Each "kind" or "spec in unit" text met while reading grille flows, printed once in the
        /// report to show how values were interpreted.
        /// </summary>
        private readonly HashSet<string> readUnits = new HashSet<string>();
        /// <summary>
        /// Set at the start of ExecuteLicensed; the helpers that look up types, units or visible
        /// elements read these fields, so they must be set before Run.
        /// </summary>
        private Document doc;
        private View view;

        /// <summary>
        /// Invariant culture keeps a point as decimal separator whatever the machine locale, e.g.
        /// F1(12.345) gives "12.3" and F0(29.6) gives "30".
        /// </summary>
        private static string F0(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }
        private static string F1(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
        private static string LN(string l) { string n; return l != null && LName.TryGetValue(l, out n) ? n : "?"; }

        // ElementId.Value (Int64) in newer Revit and IntegerValue before it
        private static long Id(ElementId id)
        {
            // The property is found at run time rather than compiled against, so one assembly
            // works whichever of the two the loaded API exposes; both results are widened to long.
            PropertyInfo pi = typeof(ElementId).GetProperty("Value");
            return pi != null ? Convert.ToInt64(pi.GetValue(id)) : Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }
        private static long Id(Element e) { return Id(e.Id); }

        // ----------------------------------------------------------- categories
        private static readonly long CAT_DUCT = -2008000, CAT_FLEX = -2008020, CAT_FIT = -2008010,
                                     CAT_ACC = -2008016, CAT_TERM = -2008013;

        /// <summary>
        /// Elements with no category, or whose category cannot be read, get 0 and so match none of
        /// the category constants.
        /// </summary>
        private static long CatOf(Element e) { try { return e.Category != null ? Id(e.Category.Id) : 0; } catch { return 0; } }
        /// <summary>
        /// Categories that make up a duct network; an unused neighbour in one of these is what
        /// marks a network as leaving the view.
        /// </summary>
        private static bool IsNetCat(long c) { return c == CAT_DUCT || c == CAT_FLEX || c == CAT_FIT || c == CAT_ACC || c == CAT_TERM; }
        /// <summary>
        /// Only ducts and flex ducts receive calculated flows in general; terminals are written
        /// only for return trees.
        /// </summary>
        private static bool IsWriteCat(long c) { return c == CAT_DUCT || c == CAT_FLEX; }
        private static string CatTxt(long c)
        {
            if (c == CAT_DUCT) return "duct"; if (c == CAT_FLEX) return "flex"; if (c == CAT_FIT) return "fitting";
            if (c == CAT_ACC) return "accessory"; if (c == CAT_TERM) return "terminal"; return "?";
        }

        /// <summary>
        /// Collects the HVAC-domain connectors of a duct curve or of a family instance with an MEP
        /// model; other elements, or any API exception, give an empty or partial list instead of
        /// stopping the run.
        /// </summary>
        private static List<Connector> Conns(Element e)
        {
            List<Connector> r = new List<Connector>();
            ConnectorManager m = null;
            try
            {
                if (e is MEPCurve) m = ((MEPCurve)e).ConnectorManager;
                else if (e is FamilyInstance && ((FamilyInstance)e).MEPModel != null) m = ((FamilyInstance)e).MEPModel.ConnectorManager;
            }
            catch { }
            if (m == null) return r;
            try { foreach (Connector c in m.Connectors) { try { if (c.Domain == Domain.DomainHvac) r.Add(c); } catch { } } } catch { }
            return r;
        }

        /// <summary>
        /// Lists the elements joined at a connector: an unconnected connector gives an empty list,
        /// Reference-type connectors are skipped, and the connector's own owner is dropped so a
        /// node never links to itself.
        /// </summary>
        private static List<Element> Refs(Connector c)
        {
            List<Element> r = new List<Element>();
            try
            {
                if (!c.IsConnected) return r;
                long me = Id(c.Owner);
                foreach (Connector o in c.AllRefs)
                {
                    try
                    {
                        if (o.ConnectorType == ConnectorType.Reference) continue;
                        Element x = o.Owner;
                        if (x != null && Id(x) != me) r.Add(x);
                    }
                    catch { }
                }
            }
            catch { }
            return r;
        }

        // ------------------------------------------------------------- parameters
        private static string PStr(Parameter p)
        {
            // Prefers the formatted value with units and falls back to the raw string; the result
            // is never null, so callers can test Length directly.
            if (p == null) return "";
            string s = null; try { s = p.AsValueString(); } catch { }
            if (string.IsNullOrEmpty(s)) { try { s = p.AsString(); } catch { } }
            return s ?? "";
        }

        private static string PText(Element e, BuiltInParameter b)
        {
            // Upper-cased so the word lists match whatever the case in the model; any failure
            // reads as an empty string.
            try { return PStr(e.get_Parameter(b)).ToUpperInvariant(); } catch { return ""; }
        }

        private static bool HasWord(string t, string w)
        {
            // Words of three characters or fewer must equal a whole token of the text split on
            // non-alphanumerics, longer words match anywhere. Example: in "SUPPLY AIR 1" the word
            // "SA" finds only the tokens SUPPLY, AIR and 1 and fails, while "SUPPLY" matches as a
            // substring.
            return w.Length <= 03 ? Regex.Split(t, "[^A-Z0-9]+").Contains(w) : t.Contains(w);
        }

        private static string SysName(Element e)
        {
            // Returns the first non-empty of system name and system type, upper-cased, or "?" when
            // both are empty; used for report labels and grouping, not for deciding the service.
            foreach (BuiltInParameter b in new[] { BuiltInParameter.RBS_SYSTEM_NAME_PARAM, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM })
            {
                string s = PText(e, b);
                if (s.Length > 0) return s;
            }
            return "?";
        }

        // The service of an element from its system words: null = excluded or
        // unknown system, "" = no system at all.
        private string LabelOf(Element e)
        {
            long id = Id(e);
            string lab;
            // Both caches are checked first, so each element's parameters are parsed once per
            // command run.
            if (labCache.TryGetValue(id, out lab)) return lab;
            if (labNull.Contains(id)) return null;

            // Example of the joined text: "SUPPLY AIR 1 | SUPPLY AIR", so a word found in either
            // name counts.
            string names = string.Join(" | ", NameBips.Select(b => PText(e, b)));
            lab = null;
            // An exclusion word anywhere leaves lab null, so the element is skipped even if it
            // also carries a service word.
            if (!DuAutoFlowSettings.Exclude.Any(w => HasWord(names, w)))
            {
                // Groups are tried in this fixed order and the first with a matching word wins, so
                // a name holding both a kitchen word and a toilet word becomes K, and a name with
                // EXHAUST becomes O only when no P, K, F or X word matched.
                foreach (Tuple<string, string[]> g in new[]
                {
                    Tuple.Create("P", DuAutoFlowSettings.Press), Tuple.Create("K", DuAutoFlowSettings.Kitchen),
                    Tuple.Create("F", DuAutoFlowSettings.Fresh), Tuple.Create("X", DuAutoFlowSettings.Toilet),
                    Tuple.Create("O", new string[] { "EXHAUST" }), Tuple.Create("R", DuAutoFlowSettings.Return),
                    Tuple.Create("S", DuAutoFlowSettings.Supply),
                })
                {
                    if (g.Item2.Any(w => HasWord(names, w))) { lab = g.Item1; break; }
                }
                if (lab == null)
                {
                    // Used only when no name word matched: the system classification decides
                    // between other exhaust, return and supply.
                    string cls = PText(e, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                    if (cls.Contains("EXHAUST")) lab = "O";
                    else if (cls.Contains("RETURN")) lab = "R";
                    else if (cls.Contains("SUPPLY")) lab = "S";
                    else if (names.Split('|').All(x => { string t = x.Trim(); return t == "" || t == "NONE" || t == "UNDEFINED"; })) lab = "";
                }
            }
            // Example: a recognised element goes into labCache with its code, while an excluded
            // one goes into labNull and later returns null straight from the second check.
            if (lab == null) labNull.Add(id); else labCache[id] = lab;
            return lab;
        }

        // ------------------------------------------------------------- geometry
        private static bool Curve(Element e, out XYZ a, out XYZ b)
        {
            // Both points stay null and the result is false for elements not placed by a location
            // curve, such as fittings and terminals.
            a = b = null;
            try
            {
                LocationCurve lc = e.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return false;
                a = lc.Curve.GetEndPoint(0);
                b = lc.Curve.GetEndPoint(1);
                return true;
            }
            catch { return false; }
        }

        private static bool IsVertical(Element e)
        {
            XYZ a, b;
            if (!Curve(e, out a, out b)) return false;
            XYZ d = b - a;
            // A zero-length curve is never vertical; otherwise the unit direction must have |Z|
            // above 0.9, which is within about 25.8 degrees of the vertical axis.
            return d.GetLength() > 1e-06 && Math.Abs(d.Normalize().Z) > 0.9;
        }

        private static double CurveLen(Element e)
        {
            // Length in internal feet, or 0 when the element has no location curve.
            try { LocationCurve lc = e.Location as LocationCurve; return lc != null ? lc.Curve.Length : 0; } catch { return 0; }
        }

        private static P3 P(XYZ x) { return new P3(x.X, x.Y, x.Z); }

        private static double PD(Element e, BuiltInParameter b)
        {
            // A missing or empty parameter gives 0, which MakeSeg reads as "no such size".
            try { Parameter p = e.get_Parameter(b); return p != null && p.HasValue ? p.AsDouble() : 0; } catch { return 0; }
        }

        // a round duct keeps its radius; a vertical rectangular one is taken
        // as round on its smaller side
        private static DSeg MakeSeg(Element e, bool vert, string side)
        {
            XYZ a, b;
            // Elements without a location curve give no segment, so the geometry step only records
            // their connector points.
            if (!Curve(e, out a, out b)) return null;
            DSeg s = new DSeg { A = P(a), B = P(b), Side = side };
            double dia = PD(e, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            // A positive diameter wins over width and height.
            if (dia > 0) { s.R = dia / 2; return s; }
            double w = PD(e, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            double h = PD(e, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            // With neither width nor height the segment keeps only its end points and side,
            // without any radius or half sizes.
            if (w <= 0 && h <= 0) return s;
            // Example: a vertical 400 × 200 mm duct gets R equal to 100 mm, stored in feet.
            if (vert) { s.R = Math.Min(w, h) / 2; return s; }
            // A horizontal rectangular duct keeps half its width and half its height instead of a
            // radius.
            s.Rect = true; s.HW = w / 2; s.HH = h / 2;
            return s;
        }

        // ------------------------------------------------------ named parameters
        private static Parameter FindParam(Element e, string name)
        {
            // Exact lookup first; if that fails, each parameter name is compared after
            // DuctFlowCore.Norm, so a name that differs only in what Norm removes still matches.
            // Returns null when neither finds it.
            Parameter p = null;
            try { p = e.LookupParameter(name); } catch { }
            if (p != null) return p;
            string n = DuctFlowCore.Norm(name);
            try { foreach (Parameter x in e.Parameters) if (DuctFlowCore.Norm(x.Definition.Name) == n) return x; } catch { }
            return null;
        }

        private string ReadText(Element e, string name)
        {
            Element ty = null;
            // The element's type is searched second, so an instance value always wins over a type
            // value.
            try { ty = doc.GetElement(e.GetTypeId()); } catch { }
            foreach (Element x in new[] { e, ty })
            {
                if (x == null) continue;
                Parameter p = FindParam(x, name);
                if (p == null) continue;
                // Text parameters give their raw string and other kinds their formatted value;
                // blank results are passed over so the type can still supply one.
                string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return null;
        }

        private static string ParamKind(Parameter p)
        {
            // Doubles split into "measurable" when their spec has units and "number" otherwise;
            // text parameters give "text", integers and element ids "other", and WriteFlow refuses
            // "other".
            if (p.StorageType == StorageType.Double)
            {
                try { if (UnitUtils.IsMeasurableSpec(p.Definition.GetDataType())) return "measurable"; } catch { }
                return "number";
            }
            if (p.StorageType == StorageType.String) return "text";
            return "other";
        }

        // the unit the project displays this parameter's spec in
        private ForgeTypeId DispUnit(Parameter p)
        {
            try
            {
                // The cache key is the spec's TypeId, and the unit comes from the project's format
                // options for that spec; null means the unit could not be found, and callers then
                // fall back to litres per second.
                ForgeTypeId spec = p.Definition.GetDataType();
                ForgeTypeId u;
                if (!unitCache.TryGetValue(spec.TypeId, out u))
                {
                    u = doc.GetUnits().GetFormatOptions(spec).GetUnitTypeId();
                    unitCache[spec.TypeId] = u;
                }
                return u;
            }
            catch { return null; }
        }

        private static string Short(string typeId)
        {
            // Keeps the part after the last colon and before the first dash, e.g. "x:y-z" shortens
            // to "y"; a dash in the first position keeps the whole remainder.
            string s = typeId ?? "?";
            if (s.Contains(":")) s = s.Substring(s.LastIndexOf(':') + 1);
            int dash = s.IndexOf('-');
            return dash <= 0 ? s : s.Substring(0, dash);
        }

        private string UnitInfo(Parameter p)
        {
            string kind = ParamKind(p);
            // Non-measurable parameters are described by their kind alone; measurable ones as
            // "spec in unit" with both names shortened.
            if (kind != "measurable") return kind;
            string spec = "?";
            try { spec = Short(p.Definition.GetDataType().TypeId); } catch { }
            ForgeTypeId u = DispUnit(p);
            return spec + " in " + (u != null ? Short(u.TypeId) : "?");
        }

        // null = written, otherwise the reason it was not
        private string WriteFlow(Parameter p, double v, int dec)
        {
            // Returns a reason instead of throwing for read-only and unsupported parameters;
            // exceptions from Set are still caught by the callers.
            if (p.IsReadOnly) return "read-only";
            string kind = ParamKind(p);
            // Rounding happens before any conversion, e.g. 123.456 with dec 1 becomes 123.5.
            v = Math.Round(v, dec);
            if (kind == "measurable")
            {
                // A measurable value is taken to be in the project display unit, with litres per
                // second as the fallback unit, and converted to internal units before Set.
                try { p.Set(UnitUtils.ConvertToInternalUnits(v, DispUnit(p) ?? UnitTypeId.LitersPerSecond)); return null; }
                catch (Exception ex) { return "not a flow unit: " + ex.Message.Split('\n')[0]; }
            }
            if (kind == "number") { p.Set(v); return null; }
            // Example: 85 with dec 1 is stored as the text "85.0".
            if (kind == "text") { p.Set(v.ToString("F" + dec, CultureInfo.InvariantCulture)); return null; }
            return "parameter type not supported (Integer / ElementId)";
        }

        // the flow in L/s (or the display unit), from the element or its type
        private double? ReadFlow(Element e, string name, out string why)
        {
            // Uses the first of instance and type that has the parameter at all, even when that
            // one is empty, so an empty instance value hides a filled type value.
            why = null;
            Element ty = null;
            try { ty = doc.GetElement(e.GetTypeId()); } catch { }
            Parameter p = null;
            foreach (Element x in new[] { e, ty })
            {
                if (x == null) continue;
                p = FindParam(x, name);
                if (p != null) break;
            }
            if (p == null) { why = "no parameter"; return null; }
            if (p.StorageType == StorageType.String)
            {
                // Only the first number in the text is taken, e.g. "120 L/s" gives 120 and a text
                // without digits counts as empty.
                Match m = Regex.Match(p.AsString() ?? "", @"[-+]?\d+(\.\d+)?");
                if (!m.Success) { why = "empty"; return null; }
                return double.Parse(m.Value, CultureInfo.InvariantCulture);
            }
            // Integer values are returned as they are, without unit conversion or logging.
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            if (p.StorageType != StorageType.Double) { why = "no parameter"; return null; }
            try { if (!p.HasValue) { why = "empty"; return null; } } catch { }
            double raw = p.AsDouble();
            // Logged before the kind check so the report shows every kind that was read,
            // measurable or not.
            readUnits.Add(UnitInfo(p));
            if (ParamKind(p) != "measurable") return raw;
            ForgeTypeId u = DispUnit(p);
            // Measurable values come back in the project display unit; the fallback in the catch
            // treats the raw value as cubic feet per second.
            try { return UnitUtils.ConvertFromInternalUnits(raw, u ?? UnitTypeId.LitersPerSecond); }
            catch { return raw * 28.316846592; } // ft3/s -> L/s
        }

        private string FamType(Element e)
        {
            try
            {
                // The combined family-and-type text is used first; the type element's family and
                // type names are the fallback, and "?" is returned when both fail.
                string s = PStr(e.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM));
                if (s.Length > 0) return s;
            }
            catch { }
            try
            {
                ElementType t = doc.GetElement(e.GetTypeId()) as ElementType;
                if (t != null) return t.FamilyName + " : " + t.Name;
            }
            catch { }
            return "?";
        }

        private static void AddTo(Dictionary<long, double> d, long k, double v)
        {
            // Adds v to the value at k, starting from 0 when k is absent; used to spread flows
            // over several receivers.
            double o; d[k] = (d.TryGetValue(k, out o) ? o : 0.0) + v;
        }

        // ---------------------------------------------------------------------------- main
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Returns Cancelled without touching the model when ObnevanLicense.EnsureLicensed
            // returns false.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // With no active document the command fails with a message instead of a dialog.
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            doc = uidoc.Document;
            view = doc.ActiveView;
            // Only plan views are accepted, since every element list in Run is collected from the
            // active view.
            if (!(view is ViewPlan))
            {
                TaskDialog.Show(Title, "Open a PLAN view first.\nActive view: " + view.Name);
                return Result.Cancelled;
            }

            // Elements selected before the command runs are traced in the report; if the selection
            // cannot be read, there are simply no traces.
            List<ElementId> traceIds = new List<ElementId>();
            try { traceIds.AddRange(uidoc.Selection.GetElementIds()); } catch { }

            using (Transaction tx = new Transaction(doc, Title))
            {
                Summary S;
                try
                {
                    // Run writes parameters, so it must come after Start; everything it changes
                    // stays pending until the user answers the save dialog.
                    tx.Start();
                    S = Run(traceIds);
                }
                catch (Exception ex)
                {
                    // On any exception the pending changes are rolled back, and the report
                    // gathered so far is still written with the STOPPED line at its end.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    Say("STOPPED: " + ex.Message);
                    string r = WriteReport();
                    TaskDialog.Show(Title, "Stopped: " + ex.Message + (r.Length > 0 ? "\n\nReport: " + r : ""));
                    return Result.Failed;
                }

                // The report is written before the dialog so the "Open the full report" link can
                // show it while the transaction is still open.
                string rpt = WriteReport();
                bool save = AskSave(S, rpt);
                // Commit or rollback happens only after the dialog returns, so the model is
                // unchanged if the user does not choose Save.
                if (save) tx.Commit(); else tx.RollBack();
                Say("");
                Say(save ? "RESULT: SAVED" : "RESULT: CANCELLED - nothing was changed");
                // The outcome lines are appended and the same file is rewritten with the full
                // report; if the first write failed, rpt is empty and a new timestamped file is
                // tried.
                WriteReport(rpt);
                return save ? Result.Succeeded : Result.Cancelled;
            }
        }

        // The before / after choice comes AFTER the run, because the run is
        // what discovers the issues - a warning only counts once it is known.
        // Cancel and Escape both roll the transaction back.
        private bool AskSave(Summary s, string rpt)
        {
            // Loops until the user picks something other than opening the report, so viewing the
            // file returns to the same dialog.
            for (;;)
            {
                StringBuilder b = new StringBuilder();
                b.AppendLine("View: " + view.Name);
                b.AppendLine("Written: " + s.Ducts + " ducts + " + s.Flex + " flex + " + s.Grilles + " return grilles");
                b.AppendLine("Supply / exhaust grilles: FLOW DU copied to the other flow parameter(s) on " + s.Copied);
                b.AppendLine("Supply to FCUs: " + F1(s.Supply) + " L/s     Fresh: " + F1(s.Fresh) + " L/s in " + s.Flats + " flat(s)");
                if (s.Joined > 0) b.AppendLine("Cut-off exhaust / fresh pieces joined: " + s.Joined);
                if (s.CutOff > 0) b.AppendLine("Networks NOT reaching a riser (filled from open end): " + s.CutOff);
                if (s.Unrooted > 0) b.AppendLine("Networks reaching no FCU / riser (not written): " + s.Unrooted);
                if (s.Ignored > 0) b.AppendLine("FCUs without FLAT NUMBER (ignored): " + s.Ignored);
                if (s.Empty > 0) b.AppendLine("Grilles with FLOW DU empty / missing: " + s.Empty);
                if (s.MissingParam > 0) b.AppendLine("Elements missing a target parameter: " + s.MissingParam);
                if (s.Errors > 0) b.AppendLine("Could not write: " + s.Errors + " (see the report)");
                // Only the first eight warnings fit in the dialog.
                foreach (string w in s.Warnings.Take(8)) b.AppendLine("! " + w);

                TaskDialog td = new TaskDialog(Title);
                td.MainInstruction = "Flow calculated - save it to the model?";
                td.MainContent = b.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the values in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                // The report link is offered only when the report file was written.
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;
                TaskDialogResult r = td.Show();
                // Only the Save link returns true; Cancel, Escape and closing the dialog all
                // return false.
                if (r != TaskDialogResult.CommandLink3) return r == TaskDialogResult.CommandLink1;
                // Opening the report in Notepad does not block; if it cannot start, the dialog
                // simply reappears.
                try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
            }
        }

        private string WriteReport(string path = null)
        {
            try
            {
                // Without a path a new file named by the current time to the second is created
                // under the roaming application data folder; with a path, that file is
                // overwritten.
                if (string.IsNullOrEmpty(path))
                {
                    string d = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "DuAutoFlow");
                    System.IO.Directory.CreateDirectory(d);
                    path = System.IO.Path.Combine(d, "DuAutoFlow_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // Written as UTF-8 with a byte order mark; any failure, including creating the
                // folder, returns an empty string instead of the path.
                System.IO.File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        // ================================================================== a run
        //
        // Returns the summary; throws on anything it refuses to continue with.
        // The caller rolls back, so a thrown run leaves the model untouched.
        private Summary Run(List<ElementId> traceIds)
        {
            Summary S = new Summary();
            // Fixed names: grille flow is read from flowName, and the flat is read from flatParam
            // on FCUs and on toilet and kitchen exhaust grilles.
            string flowName = "FLOW DU";
            string flatParam = "FLAT NUMBER";
            string[] targets = DuAutoFlowSettings.Targets;
            // Distances in millimetres: ductGap and flexGap bridge unconnected ends, joinMm joins
            // cut-off riser-service and fresh pieces, and rfJoinMm finds return-to-fresh
            // junctions. Example: 30 mm is 30 / 304.8 ≈ 0.098 ft.
            double ductGapMm = 30, flexGapMm = 50, joinMm = 50, rfJoinMm = 30;
            // Example: a vertical duct 4 ft long is 4 × 304.8 = 1219 mm, more than 1000, so it
            // counts as a riser.
            double riserMinMm = 1000;
            // Passed unchanged to DuctFlowCore.FlatFresh and printed in the FLATS heading.
            double freshMin = 50, freshMax = 70, freshStep = 5;

            Say("DU AUTO FLOW   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("View: " + view.Name);
            Say("Writes: " + string.Join(", ", targets) + "   flat parameter: " + flatParam + "   grille flow: " + flowName);
            Say("   SUPPLY       words: " + string.Join(", ", DuAutoFlowSettings.Supply));
            Say("   RETURN       words: " + string.Join(", ", DuAutoFlowSettings.Return));
            Say("   FRESH        words: " + string.Join(", ", DuAutoFlowSettings.Fresh));
            Say("   EXHAUST      words: " + string.Join(", ", DuAutoFlowSettings.Toilet));
            Say("   KITCHEN EXH  words: " + string.Join(", ", DuAutoFlowSettings.Kitchen));
            Say("   PRESSURIZ    words: " + string.Join(", ", DuAutoFlowSettings.Press));
            Say("   OTHER EXH    = any other system with EXHAUST in its name or classification (filled to the riser, not counted in the flats)");

            // ---------------------------------------------------------- gather
            List<Element> vis = new List<Element>();
            // Only elements the active view shows are collected; visIds later tells hidden
            // neighbours apart from visible ones.
            vis.AddRange(Visible(BuiltInCategory.OST_DuctCurves));
            vis.AddRange(Visible(BuiltInCategory.OST_FlexDuctCurves));
            vis.AddRange(Visible(BuiltInCategory.OST_DuctFitting));
            vis.AddRange(Visible(BuiltInCategory.OST_DuctAccessory));
            vis.AddRange(Visible(BuiltInCategory.OST_DuctTerminal));
            HashSet<long> visIds = new HashSet<long>(vis.Select(delegate (Element e) { return Id(e); }));

            Dictionary<long, Element> el = new Dictionary<long, Element>();
            List<long> order = new List<long>();
            Dictionary<long, string> preferred = new Dictionary<long, string>();
            Dictionary<string, int> skipSystems = new Dictionary<string, int>();
            // Elements with a null service are counted per system name for the report and left
            // out; the rest keep the collection order in order, which fixes the order of queues,
            // trees and report lines.
            foreach (Element e in vis)
            {
                string found = LabelOf(e);
                if (found == null)
                {
                    string sys = SysName(e);
                    skipSystems[sys] = skipSystems.ContainsKey(sys) ? skipSystems[sys] + 1 : 1;
                    continue;
                }
                long id = Id(e);
                // An element collected twice is kept once.
                if (el.ContainsKey(id)) continue;
                el[id] = e; order.Add(id); preferred[id] = found;
            }
            // Throwing here makes ExecuteLicensed roll back and show the reason.
            if (el.Count == 0) throw new Exception("no ducts in this view match the system words");

            Dictionary<long, long> cat = new Dictionary<long, long>();
            Dictionary<long, bool> vert = new Dictionary<long, bool>();
            foreach (long k in order)
            {
                cat[k] = CatOf(el[k]);
                // Only duct curves can be vertical; flex ducts, fittings and terminals are always
                // false.
                vert[k] = cat[k] == CAT_DUCT && IsVertical(el[k]);
            }
            // Risers are the vertical ducts longer than riserMinMm; they later serve as tree roots
            // and are never written.
            HashSet<long> risers = new HashSet<long>(order.Where(delegate (long k) { return vert[k] && CurveLen(el[k]) * MM > riserMinMm; }));

            // Undirected links between used element ids; every id passed to AddLink must already
            // have an entry here, or the lookup throws.
            Dictionary<long, HashSet<long>> adj = new Dictionary<long, HashSet<long>>();
            foreach (long k in order) adj[k] = new HashSet<long>();

            // A duct is added when a neighbour of a network category stays unused because it is
            // hidden; vBoundary holds those where either side is vertical.
            HashSet<long> boundary = new HashSet<long>();    // ducts that face an open side
            HashSet<long> vBoundary = new HashSet<long>();

            // --------------------------------------------- walk through fittings
            // Fittings / dampers hidden in the view are taken in when a small
            // group of them joins two or more used elements.
            HashSet<long> hidden = new HashSet<long>();
            HashSet<long> rejected = new HashSet<long>();
            // Breadth-first search from a hidden fitting or accessory over further hidden,
            // labelled fittings and accessories; parts gathers the group and touches the used
            // elements it borders. Expansion stops once the group exceeds six parts, so a long
            // hidden run comes back oversized and is rejected.
            Func<Element, Tuple<Dictionary<long, Element>, HashSet<long>>> hiddenGroup = delegate (Element o)
            {
                Dictionary<long, Element> parts = new Dictionary<long, Element> { { Id(o), o } };
                HashSet<long> touches = new HashSet<long>();
                Queue<Element> qe = new Queue<Element>();
                qe.Enqueue(o);
                // The size is checked before each dequeue, so one step can push the group past
                // six; the caller tests Count <= 6 again.
                while (qe.Count > 0 && parts.Count <= 6)
                {
                    foreach (Connector c in Conns(qe.Dequeue()))
                    {
                        foreach (Element f in Refs(c))
                        {
                            long g = Id(f);
                            if (el.ContainsKey(g)) touches.Add(g);
                            else if (!parts.ContainsKey(g) && !visIds.Contains(g)
                                && (CatOf(f) == CAT_FIT || CatOf(f) == CAT_ACC) && LabelOf(f) != null)
                            {
                                parts[g] = f;
                                qe.Enqueue(f);
                            }
                        }
                    }
                }
                return Tuple.Create(parts, touches);
            };

            // Starts with every used element and grows as hidden groups are taken in, so their own
            // connectors are walked as well.
            Queue<long> queue = new Queue<long>(order);
            while (queue.Count > 0)
            {
                long nd = queue.Dequeue();
                foreach (Connector c in Conns(el[nd]))
                {
                    foreach (Element o in Refs(c))
                    {
                        long k = Id(o);
                        long oc = CatOf(o);

                        // A hidden, labelled fitting or accessory not yet judged is tested as a
                        // group; accepted parts become ordinary nodes before the link check below,
                        // so this same connection is linked at once.
                        if (!el.ContainsKey(k) && !rejected.Contains(k) && !visIds.Contains(k)
                            && (oc == CAT_FIT || oc == CAT_ACC) && LabelOf(o) != null)
                        {
                            Tuple<Dictionary<long, Element>, HashSet<long>> grp = hiddenGroup(o);
                            // Example: a hidden elbow and damper between two visible ducts form a
                            // group of 2 parts touching 2 used elements and are taken in; a hidden
                            // group touching only one used element is rejected.
                            if (grp.Item1.Count <= 6 && grp.Item2.Count >= 2)
                            {
                                foreach (KeyValuePair<long, Element> part in grp.Item1)
                                {
                                    // Accepted parts get their own label, category and empty link
                                    // set, are never vertical, and are queued so their connectors
                                    // are walked later in this loop.
                                    el[part.Key] = part.Value; order.Add(part.Key); preferred[part.Key] = LabelOf(part.Value);
                                    cat[part.Key] = CatOf(part.Value); vert[part.Key] = false;
                                    adj[part.Key] = new HashSet<long>();
                                    hidden.Add(part.Key);
                                    queue.Enqueue(part.Key);
                                }
                            }
                            else rejected.UnionWith(grp.Item1.Keys);
                        }

                        if (el.ContainsKey(k))
                            AddLink(adj, nd, k);
                        else if (!hidden.Contains(nd) && IsNetCat(oc) && !visIds.Contains(k) && LabelOf(o) != null)
                        {
                            boundary.Add(nd);                   // the network leaves the view here
                            // Read as vert[nd] || (oc == CAT_DUCT && IsVertical(o)): either the
                            // node or the hidden neighbour duct must be vertical.
                            if (vert[nd] || oc == CAT_DUCT && IsVertical(o)) vBoundary.Add(nd);
                        }
                    }
                }
            }
            // Counted after the walk, so taken-in hidden accessories are included.
            int accessories = order.Count(delegate (long k) { return cat[k] == CAT_ACC; });

            // --------------------------------------------------------- equipment
            Dictionary<long, Element> equip = new Dictionary<long, Element>();
            // Visible mechanical equipment, each a possible FCU or source; eqLinks lists the used
            // elements its connectors touch, possibly with repeats that are removed with Distinct
            // later.
            foreach (Element x in Visible(BuiltInCategory.OST_MechanicalEquipment)) equip[Id(x)] = x;
            Dictionary<long, List<long>> eqLinks = equip.Keys.ToDictionary(q => q, q => new List<long>());
            foreach (KeyValuePair<long, Element> eq in equip)
                foreach (Connector c in Conns(eq.Value))
                    foreach (Element x in Refs(c))
                        if (el.ContainsKey(Id(x))) eqLinks[eq.Key].Add(Id(x));

            // --------------------------------------------------------- sides split
            List<Tuple<long, long>> cutLinks;
            // lab holds each node's service after DuctFlowCore.SplitSides, starting from the
            // preferred labels; cutLinks receives the links SplitSides reports as cut, used below
            // for return/fresh junctions and the mixed-link report.
            Dictionary<long, string> lab = DuctFlowCore.SplitSides(adj, order, preferred, out cutLinks);
            // Nodes SplitSides left without a label read as the empty service.
            Func<long, string> labOf = delegate (long n) { return Get(lab, n, ""); };

            // --------------------------------------------------------- gaps
            Dictionary<long, long> compOf = new Dictionary<long, long>();
            long compNo = 0;
            // Each connected piece gets a number, passed to GapLinks with the points.
            foreach (List<long> piece in DuctFlowCore.Components(order, adj))
            {
                foreach (long n in piece) compOf[n] = compNo;
                compNo++;
            }
            // Builds one point per connector of each node, open when unconnected, plus a segment
            // for each duct with a location curve. With withEq, open equipment connectors are
            // added with the negative equipment id as owner and no side, which is how gap links to
            // equipment are recognised.
            Func<IEnumerable<long>, bool, Tuple<List<DPoint>, Dictionary<long, DSeg>>> geometry = delegate (IEnumerable<long> nodes, bool withEq)
            {
                List<DPoint> points = new List<DPoint>();
                Dictionary<long, DSeg> segments = new Dictionary<long, DSeg>();
                foreach (long n in nodes)
                {
                    string side = labOf(n);
                    foreach (Connector c in Conns(el[n]))
                    {
                        try { points.Add(new DPoint { Owner = n, Eq = false, P = P(c.Origin), Open = !c.IsConnected, Side = side }); } catch { }
                    }
                    if (cat[n] == CAT_DUCT)
                    {
                        DSeg sg = MakeSeg(el[n], vert[n], side);
                        if (sg != null) segments[n] = sg;
                    }
                }
                if (withEq)
                {
                    foreach (KeyValuePair<long, Element> eq in equip)
                        foreach (Connector c in Conns(eq.Value))
                        {
                            try { if (!c.IsConnected) points.Add(new DPoint { Owner = -eq.Key, Eq = true, P = P(c.Origin), Open = true, Side = "" }); } catch { }
                        }
                }
                return Tuple.Create(points, segments);
            };
            // Geometry for all nodes with equipment is built once and reused by the gap search,
            // the joins, whereEnds and the traces.
            Tuple<List<DPoint>, Dictionary<long, DSeg>> geo = geometry(order, true);
            List<DPoint> pts = geo.Item1;
            Dictionary<long, DSeg> segs = geo.Item2;
            // Example: 30 mm gives about 0.098 ft and 50 mm about 0.164 ft; the 0.01 mm floor
            // keeps a limit above zero.
            double tDuct = Math.Max(ductGapMm, 0.01) / MM;
            double tFlex = Math.Max(flexGapMm, 0.01) / MM;
            List<int> openIdx;
            // The larger limit bounds the search, and the per-owner function gives flex owners the
            // flex limit and every other owner, including equipment with negative ids, the duct
            // limit. openIdx receives indexes into pts of open points.
            List<DLink> gaps = DuctFlowCore.GapLinks(pts, segs, Math.Max(tDuct, tFlex), compOf, null,
                delegate (long o) { return o > 0 && Get(cat, o, 0L) == CAT_FLEX ? tFlex : tDuct; }, out openIdx);

            Dictionary<long, P3> openEnd = new Dictionary<long, P3>();
            // Only the first open point of each element is kept; equipment points are left out.
            foreach (int i in openIdx)
                if (!pts[i].Eq && !openEnd.ContainsKey(pts[i].Owner)) openEnd[pts[i].Owner] = pts[i].P;

            List<string> gapLines = new List<string>();
            foreach (DLink g in gaps)
            {
                string txt;
                // A negative end is equipment: the duct is added to that FCU's links instead of
                // the graph.
                if (g.A < 0 || g.B < 0)
                {
                    long eqNode = g.A < 0 ? g.A : g.B;
                    long other = g.A < 0 ? g.B : g.A;
                    eqLinks[-eqNode].Add(other);
                    txt = "equipment " + (-eqNode) + " -> " + CatTxt(cat[other]) + " " + other;
                }
                else
                {
                    // Bridged gaps between elements become ordinary links, so trees and components
                    // see them.
                    AddLink(adj, g.A, g.B);
                    txt = CatTxt(cat[g.A]) + " " + g.A + " -> " + CatTxt(cat[g.B]) + " " + g.B;
                }
                gapLines.Add("   " + g.How.PadRight(4) + " " + txt + "  (" + F1(g.D * MM) + " mm)");
            }
            List<Tuple<long, long>> moreCut;
            // Sides are split again now that gaps add links, starting from the current labels; the
            // results overwrite lab and the newly cut links are added to the rest.
            foreach (KeyValuePair<long, string> kv in DuctFlowCore.SplitSides(adj, order, new Dictionary<long, string>(lab), out moreCut))
                lab[kv.Key] = kv.Value;
            cutLinks.AddRange(moreCut);

            // Counts per service after both splits, for the first report line.
            Dictionary<string, int> cnt = new Dictionary<string, int>();
            foreach (long k in order)
            {
                string l = labOf(k);
                cnt[l] = (cnt.ContainsKey(l) ? cnt[l] : 0) + 1;
            }
            Say("Visible duct elements: " + vis.Count + "  -> "
                + string.Join(", ", AllL.Select(l => LN(l) + " " + (cnt.ContainsKey(l) ? cnt[l] : 0)))
                + "   no service: " + (cnt.ContainsKey("") ? cnt[""] : 0));
            Say("Dampers / accessories walked through: " + accessories + "   (hidden in the view but walked through: " + hidden.Count + " parts)");
            // At most the twelve most frequent ignored system names are listed.
            if (skipSystems.Count > 0)
                Say("   other systems ignored: " + string.Join(", ", skipSystems.OrderByDescending(x => x.Value).Take(12).Select(x => x.Key + " (" + x.Value + ")")));
            Say("Risers (vertical duct > " + F0(riserMinMm) + " mm): " + risers.Count
                + "   ducts leaving the view vertically: " + vBoundary.Count(n => !risers.Contains(n)));
            Say("Gaps bridged (duct <= " + F0(ductGapMm) + " mm, flex <= " + F0(flexGapMm) + " mm, same service): " + gapLines.Count);
            foreach (string line in gapLines.Take(30)) Say(line);
            if (gapLines.Count > 30) Say("   ... " + (gapLines.Count - 30) + " more");

            // --------------------------------------------- return / fresh junctions
            List<Tuple<long, long, string, double>> junc = new List<Tuple<long, long, string, double>>();
            HashSet<Tuple<long, long>> jseen = new HashSet<Tuple<long, long>>();
            Action<long, long, string, double> addJunction = delegate (long r, long f, string how, double d)
            {
                if (jseen.Add(Tuple.Create(r, f))) junc.Add(Tuple.Create(r, f, how, d));
            };
            List<Tuple<long, long>> mixed = new List<Tuple<long, long>>();
            foreach (Tuple<long, long> cl in cutLinks)
            {
                string u = labOf(cl.Item1), v = labOf(cl.Item2);
                // Return-to-fresh cut links become junctions at distance 0; other service pairs
                // are listed once as mixed, whichever way round they came.
                if (u == "R" && v == "F" || u == "F" && v == "R")
                    addJunction(u == "R" ? cl.Item1 : cl.Item2, u == "R" ? cl.Item2 : cl.Item1, "connected", 0);
                else if (!mixed.Any(x => x.Item1 == cl.Item2 && x.Item2 == cl.Item1))
                    mixed.Add(cl);
            }
            // Return and fresh nodes only, numbered by their own connected pieces for the junction
            // search.
            List<long> rfNodes = order.Where(k => labOf(k) == "R" || labOf(k) == "F").ToList();
            Dictionary<long, long> rfComp = new Dictionary<long, long>();
            long rfNo = 0;
            foreach (List<long> piece in DuctFlowCore.Components(rfNodes, adj))
            {
                foreach (long n in piece) rfComp[n] = rfNo;
                rfNo++;
            }
            Tuple<List<DPoint>, Dictionary<long, DSeg>> rfGeo = geometry(rfNodes, false);
            List<int> rfOpen;
            // The predicate lets only return-to-fresh pairs link, no per-owner limit is given, and
            // rfJoinMm bounds the distance; each junction is stored with the return node first.
            foreach (DLink g in DuctFlowCore.GapLinks(rfGeo.Item1, rfGeo.Item2, Math.Max(rfJoinMm, 0.01) / MM, rfComp,
                (x, y) => x == "R" && y == "F" || x == "F" && y == "R", null, out rfOpen))
            {
                if (labOf(g.A) == "R") addJunction(g.A, g.B, g.How, g.D * MM);
                else addJunction(g.B, g.A, g.How, g.D * MM);
            }
            if (mixed.Count > 0)
            {
                Say("Links cut between different services: " + mixed.Count);
                foreach (Tuple<long, long> m in mixed.Take(10))
                    Say("   " + CatTxt(cat[m.Item1]) + " " + m.Item1 + " (" + LN(labOf(m.Item1)) + ") <-> "
                        + CatTxt(cat[m.Item2]) + " " + m.Item2 + " (" + LN(labOf(m.Item2)) + ")");
            }

            // --------------------------------------------------------- FCUs
            Dictionary<long, List<long>> nodeEq = new Dictionary<long, List<long>>();
            Dictionary<long, HashSet<string>> eqSides = new Dictionary<long, HashSet<string>>();
            foreach (KeyValuePair<long, List<long>> eq in eqLinks)
            {
                foreach (long n in eq.Value.Distinct())
                {
                    List<long> list;
                    if (!nodeEq.TryGetValue(n, out list)) { list = new List<long>(); nodeEq[n] = list; }
                    list.Add(eq.Key);
                }
                eqSides[eq.Key] = new HashSet<string>(eq.Value.Select(labOf));
            }
            // For each service code, the nodes of that service that touch equipment; these become
            // equip roots.
            Dictionary<string, HashSet<long>> eqNodes = AllL.ToDictionary(l => l, l => new HashSet<long>(nodeEq.Keys.Where(n => labOf(n) == l)));
            Dictionary<long, Tuple<string, string, bool>> eqFlat = new Dictionary<long, Tuple<string, string, bool>>();
            foreach (KeyValuePair<long, Element> eq in equip)
            {
                // The flat is kept only when its normalised text is non-empty, as raw text, key
                // from FlatKey and the bool from FlatKey.
                string flat = ReadText(eq.Value, flatParam);
                if (!string.IsNullOrEmpty(flat) && DuctFlowCore.Norm(flat).Length > 0)
                {
                    Tuple<string, bool> key = DuctFlowCore.FlatKey(flat);
                    eqFlat[eq.Key] = Tuple.Create(flat, key.Item1, key.Item2);
                }
            }
            // FCUs without a flat that touch supply, return or fresh are ignored: their trees are
            // built but not written, and they get no fresh or return share.
            HashSet<long> ignored = new HashSet<long>(equip.Keys.Where(q => !eqFlat.ContainsKey(q) && eqSides[q].Overlaps(new[] { "S", "R", "F" })));
            Dictionary<long, int> ignCount = ignored.ToDictionary(q => q, q => 0);
            // True only when the root touches equipment and all of it is ignored; a root shared
            // with one FCU that has a flat is still written.
            Func<long, bool> ignRoot = delegate (long r)
            {
                List<long> list;
                return nodeEq.TryGetValue(r, out list) && list.Count > 0 && list.All(q => ignored.Contains(q));
            };
            // Fresh nodes on equipment that touches no supply or return; they root fresh trees,
            // and their links are not counted as fresh branches of an FCU.
            HashSet<long> freshRoots = new HashSet<long>(eqNodes["F"].Where(n => !nodeEq[n].Any(q => eqSides[q].Overlaps(new[] { "S", "R" }))));

            // --------------------------------------------------------- terminals
            Dictionary<long, double> termFlow = new Dictionary<long, double>();
            List<long> noParam = new List<long>();
            List<long> emptyParam = new List<long>();
            List<long> zeroFlow = new List<long>();
            foreach (long k in order)
            {
                if (cat[k] != CAT_TERM) continue;
                string l = labOf(k);
                // Return, fresh and unlabelled terminals get 0 here; return grilles get their flow
                // from the FCU balance below.
                if (l != "S" && !RiserL.Contains(l)) { termFlow[k] = 0; continue; }
                string why;
                double? f = ReadFlow(el[k], flowName, out why);
                if (!f.HasValue)
                {
                    (why == "no parameter" ? noParam : emptyParam).Add(k);
                    termFlow[k] = 0;
                }
                else
                {
                    if (f.Value <= 1e-09) zeroFlow.Add(k);
                    termFlow[k] = f.Value;
                }
            }
            S.Empty = noParam.Count + emptyParam.Count;

            // flows holds the last value stored per element by apply; flowOrder keeps the order
            // each was first stored, which is the write order.
            Dictionary<long, double> flows = new Dictionary<long, double>();
            List<long> flowOrder = new List<long>();
            HashSet<long> riserSkip = new HashSet<long>();
            List<string> unrooted = new List<string>();
            Dictionary<string, List<string>> svcLines = new Dictionary<string, List<string>>();
            List<string> joinLines = new List<string>();
            List<DTree> allTrees = new List<DTree>();

            // where an unrooted network ends, for the report
            Func<List<long>, string, Dictionary<long, double>, string> whereEnds = delegate (List<long> comp, string L, Dictionary<long, double> loads)
            {
                HashSet<long> cs = new HashSet<long>(comp);
                List<long> starts = comp.Where(n => Get(loads, n, 0.0) > 0).ToList();
                if (starts.Count == 0) starts = comp.Where(n => cat[n] == CAT_TERM).ToList();
                if (starts.Count == 0) starts = comp.Take(1).ToList();
                List<long> ends = comp.Where(n => openEnd.ContainsKey(n)).ToList();
                long? fe = DuctFlowCore.FarEnd(adj, starts, ends);
                if (!fe.HasValue) return "no open end found (closed piece) - first element " + comp[0];
                P3 p = openEnd[fe.Value];
                string s = "ends at open " + CatTxt(cat[fe.Value]) + " " + fe.Value + " (x " + F0(p.X * MM) + ", y " + F0(p.Y * MM) + " mm)";
                DNear near = DuctFlowCore.Nearest(p, L, pts, segs, x => x > 0 && el.ContainsKey(x) && !cs.Contains(x));
                if (near != null)
                    s += "; nearest other " + LN(L) + ": " + CatTxt(cat[near.Owner]) + " " + near.Owner + " at " + F0(near.D * MM) + " mm";
                List<long> others = ends.Where(n => n != fe.Value).Take(5).ToList();
                if (others.Count > 0) s += "; other open ends: " + string.Join(", ", others);
                return s;
            };

            // one tree per network of a service, rooted at the first source kind found
            Func<string, Dictionary<long, double>, string[], HashSet<long>, List<DTree>> buildTrees = delegate (string L, Dictionary<long, double> loads, string[] pref, HashSet<long> rootNodes)
            {
                List<DTree> result = new List<DTree>();
                List<long> nodes = order.Where(n => labOf(n) == L).ToList();
                Func<List<long>, Tuple<List<long>, string>> findRoots = delegate (List<long> comp)
                {
                    foreach (string how in pref)
                    {
                        List<long> r;
                        // "equip" takes the given root nodes, "riser" the risers and vertical
                        // boundary ducts, and any other kind the boundary ducts.
                        if (how == "equip") r = comp.Where(n => rootNodes.Contains(n)).ToList();
                        else if (how == "riser") r = comp.Where(n => risers.Contains(n) || vBoundary.Contains(n)).ToList();
                        else r = comp.Where(n => boundary.Contains(n)).ToList();
                        if (r.Count > 0) return Tuple.Create(r, how);
                    }
                    return Tuple.Create(new List<long>(), (string)null);
                };
                Func<List<long>, bool> hasLoad = comp => comp.Any(n => Get(loads, n, 0.0) > 1e-09 || cat[n] == CAT_TERM);
                // Riser services and fresh air may join cut-off pieces and fall back to an open
                // end; supply and return may not.
                bool toRiser = RiserL.Contains(L) || L == "F";
                List<List<long>> comps = DuctFlowCore.Components(nodes, adj);

                // cut-off pieces are joined to the nearest rooted network of the same service
                if (toRiser && joinMm > 0)
                {
                    Dictionary<long, int> cid = new Dictionary<long, int>();
                    HashSet<int> rooted = new HashSet<int>();
                    for (int i = 0; i < comps.Count; i++)
                    {
                        foreach (long n in comps[i]) cid[n] = i;
                        if (findRoots(comps[i]).Item1.Count > 0) rooted.Add(i);
                    }
                    bool joined = false;
                    for (int i = 0; i < comps.Count; i++)
                    {
                        // Only unrooted pieces with a load or a terminal look for a partner, from
                        // each open end to the nearest same-service element in a piece that was
                        // rooted before this loop.
                        if (rooted.Contains(i) || !hasLoad(comps[i])) continue;
                        long from = 0;
                        DNear best = null;
                        foreach (long n in comps[i])
                        {
                            if (!openEnd.ContainsKey(n)) continue;
                            DNear near = DuctFlowCore.Nearest(openEnd[n], L, pts, segs, x => x > 0 && cid.ContainsKey(x) && rooted.Contains(cid[x]));
                            if (near != null && (best == null || near.D < best.D)) { best = near; from = n; }
                        }
                        // Example: an open end 40 mm from a rooted piece is linked, one 60 mm away
                        // is not.
                        if (best != null && best.D * MM <= joinMm)
                        {
                            AddLink(adj, from, best.Owner);
                            joined = true;
                            P3 p = openEnd[from];
                            joinLines.Add("   [" + LN(L) + "] " + SysName(el[from]) + " joined: " + CatTxt(cat[from]) + " " + from + " -> "
                                + CatTxt(cat[best.Owner]) + " " + best.Owner + " of " + SysName(el[best.Owner]) + " (" + best.How + ", "
                                + F0(best.D * MM) + " mm) at x " + F0(p.X * MM) + ", y " + F0(p.Y * MM) + " mm");
                        }
                    }
                    // Pieces are rebuilt only when a link was added, so joined pieces now find the
                    // rooted piece's roots.
                    if (joined) comps = DuctFlowCore.Components(nodes, adj);
                }

                foreach (List<long> comp in comps)
                {
                    double total = comp.Sum(n => Get(loads, n, 0.0));
                    int terms = comp.Count(n => cat[n] == CAT_TERM);
                    Tuple<List<long>, string> rt = findRoots(comp);
                    List<long> roots = rt.Item1;
                    string how = rt.Item2;
                    // FarEnd searches from the loaded nodes toward open ends that carry no load;
                    // the end it returns becomes the only root, so flow is summed toward that end.
                    if (roots.Count == 0 && toRiser && hasLoad(comp))
                    {
                        List<long> loaded = comp.Where(n => Get(loads, n, 0.0) > 1e-09 || cat[n] == CAT_TERM).ToList();
                        HashSet<long> ls = new HashSet<long>(loaded);
                        long? far = DuctFlowCore.FarEnd(adj, loaded, comp.Where(n => openEnd.ContainsKey(n) && !ls.Contains(n)));
                        if (far.HasValue)
                        {
                            roots = new List<long> { far.Value };
                            how = "open";
                            // S.CutOff counts these over all services in the run.
                            S.CutOff++;
                            unrooted.Add("   [" + LN(L) + "] " + SysName(el[comp[0]]) + ": " + terms + " terminals, " + F1(total)
                                + " L/s - reaches no riser, FILLED from its open end (riser does NOT get it): " + whereEnds(comp, L, loads));
                        }
                    }
                    // Pieces with neither load nor terminals and no root are dropped silently.
                    if (roots.Count == 0)
                    {
                        if (total > 1e-09 || terms > 0)
                        {
                            S.Unrooted++;
                            unrooted.Add("   [" + LN(L) + "] " + SysName(el[comp[0]]) + ": " + terms + " terminals, " + F1(total) + " L/s, "
                                + comp.Count + " elements - reaches no " + (L == "S" || L == "R" ? "FCU" : "riser") + ": " + whereEnds(comp, L, loads));
                        }
                    }
                    else
                    {
                        // The tree keeps its service, root kind, piece and load total for apply
                        // and the traces.
                        DTree t = DuctFlowCore.Tree(adj, roots);
                        t.L = L;
                        t.How = how;
                        t.Comp = comp;
                        t.Total = total;
                        result.Add(t);
                        allTrees.Add(t);
                    }
                }
                return result;
            };

            // stores the summed flows of a tree for writing; risers are left alone
            Action<DTree, Dictionary<long, double>, bool> apply = delegate (DTree t, Dictionary<long, double> sub, bool withTerminals)
            {
                // Only riser-rooted trees have a chain; RiserChain gets the write-category and
                // vertical tests.
                HashSet<long> chain = t.How == "riser"
                    ? DuctFlowCore.RiserChain(t.Roots, t.Children, n => IsWriteCat(cat[n]), n => vert[n])
                    : new HashSet<long>();
                int written = 0;
                foreach (long h in t.Order)
                {
                    if (!IsWriteCat(cat[h]) && !(withTerminals && cat[h] == CAT_TERM)) continue;
                    // Elements under a root whose FCUs are all ignored are counted against those
                    // FCUs instead of stored.
                    if (t.How == "equip" && ignRoot(t.RootOf[h]))
                    {
                        foreach (long q in nodeEq[t.RootOf[h]]) ignCount[q] = Get(ignCount, q, 0) + 1;
                        continue;
                    }
                    // Riser elements are recorded in riserSkip and keep their existing values.
                    if (chain.Contains(h) || risers.Contains(h)) { riserSkip.Add(h); continue; }
                    double v = sub[h];
                    // A later tree can overwrite a stored value; the write order stays that of the
                    // first store.
                    if (!flows.ContainsKey(h)) flowOrder.Add(h);
                    flows[h] = v;
                    if (v > 1e-09) written++;
                }
                string src = t.How == "equip" ? "FCU" : t.How == "riser" ? "riser"
                    : t.How == "edge" ? "WARNING: horizontal duct leaving the view" : "WARNING: NOT connected - filled from its open end";
                List<string> lines;
                if (!svcLines.TryGetValue(t.L, out lines)) { lines = new List<string>(); svcLines[t.L] = lines; }
                // The line's total is the sum of the root subtotals, and written counts only
                // values above zero.
                lines.Add("   " + SysName(el[t.Comp[0]]) + ": " + written + " written, total " + F1(t.Roots.Sum(r => sub[r]))
                    + " L/s, source = " + src + " (" + t.Roots.Count + " pt)"
                    + (t.Loops.Count > 0 ? ", " + t.Loops.Count + " LOOP(S) - values on the loop not reliable" : ""));
            };

            // --------------------------------------------------------- supply
            Dictionary<long, double> supplyLoads = termFlow.Where(kv => labOf(kv.Key) == "S").ToDictionary(kv => kv.Key, kv => kv.Value);
            Dictionary<long, double> eqSupply = new Dictionary<long, double>();
            foreach (DTree t in buildTrees("S", supplyLoads, new[] { "equip", "riser", "edge" }, eqNodes["S"]))
            {
                Dictionary<long, double> acc = DuctFlowCore.Accumulate(t, supplyLoads);
                apply(t, acc, false);
                if (t.How != "equip") continue;
                // Only FCU-rooted trees feed eqSupply; a root shared by several FCUs splits its
                // subtotal equally, e.g. 300 L/s on a root touching two FCUs gives 150 each.
                foreach (long r in t.Roots)
                {
                    List<long> eqs;
                    if (nodeEq.TryGetValue(r, out eqs))
                        foreach (long q in eqs) AddTo(eqSupply, q, acc[r] / eqs.Count);
                }
            }

            // --------------------------------------------------------- riser services
            // A branch ending without a terminal takes its flow from the last duct.
            List<string> lastDuctLines = new List<string>();
            List<string> deadLines = new List<string>();
            foreach (string svc in RiserL)
            {
                Dictionary<long, double> svcLoads = termFlow.Where(kv => labOf(kv.Key) == svc).ToDictionary(kv => kv.Key, kv => kv.Value);
                foreach (DTree t in buildTrees(svc, svcLoads, new[] { "riser", "equip", "edge" }, eqNodes[svc]))
                {
                    // Number of terminals at or below each node, from loads of 1 per terminal.
                    Dictionary<long, double> nterm = DuctFlowCore.Accumulate(t, t.Order.Where(n => cat[n] == CAT_TERM).ToDictionary(n => n, n => 1.0));
                    double rootTerms = t.Roots.Sum(r => nterm[r]);
                    foreach (long leaf in t.Order.ToList())
                    {
                        // Leaves that are not terminals are walked up to the first duct or flex;
                        // that duct stands in for a missing grille.
                        if (t.Children[leaf].Count > 0 || cat[leaf] == CAT_TERM) continue;
                        long w = leaf;
                        bool reached = true;
                        while (!IsWriteCat(cat[w]))
                        {
                            long up;
                            if (!t.Parent.TryGetValue(w, out up)) { reached = false; break; }
                            w = up;
                        }
                        // Skipped when no duct is above the leaf, when the duct is already a load,
                        // a riser or a root, or when any terminal lies below it.
                        if (!reached || svcLoads.ContainsKey(w) || risers.Contains(w) || t.Roots.Contains(w) || nterm[w] > 0) continue;

                        double? val = null;
                        string from = null;
                        // Flow is read from the grille flow parameter, then from each target with
                        // a different normalised name; the first value above zero is used.
                        foreach (string pn in new[] { flowName }.Concat(targets.Where(x => DuctFlowCore.Norm(x) != DuctFlowCore.Norm(flowName))))
                        {
                            string why;
                            double? r = ReadFlow(el[w], pn, out why);
                            if (r.HasValue && r.Value > 1e-09) { val = r; from = pn; break; }
                        }
                        if (!val.HasValue)
                        {
                            // Missing values are reported only when the whole tree has no
                            // terminals.
                            if (rootTerms == 0)
                                deadLines.Add("   [!] [" + LN(svc) + "] " + SysName(el[w]) + ": no grille and last " + CatTxt(cat[w]) + " " + w
                                    + " has no '" + flowName + "' value - network gets 0");
                        }
                        else
                        {
                            // The duct's own value becomes a load, so accumulation adds it like a
                            // grille.
                            svcLoads[w] = val.Value;
                            lastDuctLines.Add("   [" + LN(svc) + "] " + SysName(el[w]) + ": " + CatTxt(cat[w]) + " " + w + " -> "
                                + F1(val.Value) + " L/s (from " + from + ")");
                        }
                    }
                    apply(t, DuctFlowCore.Accumulate(t, svcLoads), false);
                }
            }

            // --------------------------------------------------------- return trees
            List<DTree> retTrees = buildTrees("R", new Dictionary<long, double>(), new[] { "equip" }, eqNodes["R"]);
            Dictionary<long, List<long>> retByEq = new Dictionary<long, List<long>>();
            Dictionary<long, Tuple<long, int>> retOf = new Dictionary<long, Tuple<long, int>>();
            for (int i = 0; i < retTrees.Count; i++)
            {
                foreach (long n in retTrees[i].Order)
                {
                    // Each return node belongs to the first equipment on its root's list; retOf
                    // also keeps the tree index, since one FCU can own several trees.
                    long q = nodeEq[retTrees[i].RootOf[n]][0];
                    List<long> list;
                    if (!retByEq.TryGetValue(q, out list)) { list = new List<long>(); retByEq[q] = list; }
                    list.Add(n);
                    retOf[n] = Tuple.Create(q, i);
                }
            }

            // fresh branches per FCU: on its return, or straight on the FCU
            Dictionary<long, List<Tuple<long, long, string, double>>> fLinks = new Dictionary<long, List<Tuple<long, long, string, double>>>();
            List<Tuple<long, long, string, double>> strayFresh = new List<Tuple<long, long, string, double>>();
            Action<long, Tuple<long, long, string, double>> addFresh = delegate (long q, Tuple<long, long, string, double> jn)
            {
                List<Tuple<long, long, string, double>> list;
                if (!fLinks.TryGetValue(q, out list)) { list = new List<Tuple<long, long, string, double>>(); fLinks[q] = list; }
                list.Add(jn);
            };
            // A junction on an FCU's return counts for that FCU unless it is ignored; one on a
            // return without an FCU is reported as stray.
            foreach (Tuple<long, long, string, double> jn in junc)
            {
                Tuple<long, int> at;
                if (retOf.TryGetValue(jn.Item1, out at))
                {
                    if (!ignored.Contains(at.Item1)) addFresh(at.Item1, jn);
                }
                else strayFresh.Add(jn);
            }
            // Fresh ducts on the FCU itself are added with 0 as return node, which keeps them out
            // of the return branch shares below.
            foreach (KeyValuePair<long, List<long>> eq in eqLinks)
            {
                if (ignored.Contains(eq.Key)) continue;
                foreach (long n in eq.Value.Distinct())
                    if (labOf(n) == "F" && !freshRoots.Contains(n))
                        addFresh(eq.Key, Tuple.Create(0L, n, "fresh duct on the FCU itself", 0.0));
            }

            // --------------------------------------------------------- flats
            Dictionary<string, double> kitchenByFlat = new Dictionary<string, double>();
            Dictionary<string, double> toiletByFlat = new Dictionary<string, double>();
            Dictionary<string, int> kitchenCount = new Dictionary<string, int>();
            Dictionary<string, int> toiletCount = new Dictionary<string, int>();
            List<long> noFlat = new List<long>();
            foreach (KeyValuePair<long, double> kv in termFlow)
            {
                string l = labOf(kv.Key);
                if (l != "X" && l != "K") continue;
                string flat = ReadText(el[kv.Key], flatParam);
                if (string.IsNullOrEmpty(flat)) { noFlat.Add(kv.Key); continue; }
                Tuple<string, bool> key = DuctFlowCore.FlatKey(flat);
                // An X grille goes to the kitchen total when FlatKey's bool is set; K grilles
                // always do. Grilles with 0 flow still count in the grille numbers.
                if (l == "K" || key.Item2)
                {
                    kitchenByFlat[key.Item1] = (kitchenByFlat.ContainsKey(key.Item1) ? kitchenByFlat[key.Item1] : 0) + kv.Value;
                    kitchenCount[key.Item1] = (kitchenCount.ContainsKey(key.Item1) ? kitchenCount[key.Item1] : 0) + 1;
                }
                else
                {
                    toiletByFlat[key.Item1] = (toiletByFlat.ContainsKey(key.Item1) ? toiletByFlat[key.Item1] : 0) + kv.Value;
                    toiletCount[key.Item1] = (toiletCount.ContainsKey(key.Item1) ? toiletCount[key.Item1] : 0) + 1;
                }
            }

            // Only FCUs with fresh links and a flat join a flat, with their supply share and
            // FlatKey's bool.
            Dictionary<string, List<Tuple<long, double, bool>>> fcuByFlat = new Dictionary<string, List<Tuple<long, double, bool>>>();
            foreach (long q in fLinks.Keys)
            {
                if (!eqFlat.ContainsKey(q)) continue;
                string fk = eqFlat[q].Item2;
                List<Tuple<long, double, bool>> list;
                if (!fcuByFlat.TryGetValue(fk, out list)) { list = new List<Tuple<long, double, bool>>(); fcuByFlat[fk] = list; }
                list.Add(Tuple.Create(q, Get(eqSupply, q, 0.0), eqFlat[q].Item3));
            }

            Dictionary<long, double> eqFresh = new Dictionary<long, double>();
            List<string> flatLines = new List<string>();
            HashSet<string> flatKeys = new HashSet<string>(fcuByFlat.Keys);
            flatKeys.UnionWith(kitchenByFlat.Keys);
            flatKeys.UnionWith(toiletByFlat.Keys);
            // Every flat with an FCU or an exhaust grille is listed, in natural order through
            // NatCompare.
            foreach (string fk in flatKeys.OrderBy(x => x, Comparer<string>.Create(new Comparison<string>(DuctFlowCore.NatCompare))))
            {
                List<Tuple<long, double, bool>> fcus;
                fcuByFlat.TryGetValue(fk, out fcus);
                fcus = fcus ?? new List<Tuple<long, double, bool>>();
                double kit = kitchenByFlat.ContainsKey(fk) ? kitchenByFlat[fk] : 0;
                double toi = toiletByFlat.ContainsKey(fk) ? toiletByFlat[fk] : 0;
                string exh = "exhaust " + F1(kit + toi) + " (kitchen " + F1(kit) + " from " + (kitchenCount.ContainsKey(fk) ? kitchenCount[fk] : 0)
                    + " grilles + toilet " + F1(toi) + " from " + (toiletCount.ContainsKey(fk) ? toiletCount[fk] : 0) + " grilles)";
                if (fcus.Count == 0)
                {
                    flatLines.Add("   Flat " + fk + ": " + exh + " - NO FCU with fresh air found for this flat");
                    S.Warnings.Add("Flat " + fk + ": no FCU with fresh air");
                    continue;
                }
                // FlatFresh gives each FCU of the flat its fresh value from the exhaust totals and
                // the limits.
                FlatResult fr = DuctFlowCore.FlatFresh(fcus, kit, toi, freshMin, freshMax, freshStep);
                foreach (KeyValuePair<long, double> kv in fr.Fresh) eqFresh[kv.Key] = kv.Value;
                S.Flats++;
                S.Fresh += fr.Fresh.Values.Sum();
                flatLines.Add("   Flat " + fk + ": " + exh + " -> fresh " + F1(fr.Fresh.Values.Sum()) + "  (+" + F1(fr.Diff) + ")");
                if (kit + toi <= 1e-09)
                {
                    flatLines.Add("        [!] no toilet / kitchen exhaust found for this flat (exhaust grilles missing '" + flatParam + "' or '" + flowName + "'?)");
                    S.Warnings.Add("Flat " + fk + ": no toilet / kitchen exhaust found");
                }
                // FCUs whose FlatKey bool is set are listed first, then by id.
                foreach (Tuple<long, double, bool> fcu in fcus.OrderBy(x => !x.Item3).ThenBy(x => x.Item1))
                {
                    flatLines.Add("        FCU " + fcu.Item1.ToString().PadRight(10) + " " + eqFlat[fcu.Item1].Item1.PadRight(4)
                        + " supply " + F1(fcu.Item2).PadLeft(7) + "  fresh " + F1(fr.Fresh[fcu.Item1]).PadLeft(6)
                        + (fcu.Item3 && kit > 0 ? "   (kitchen exhaust " + F1(kit) + " + share " + F1(fr.Fresh[fcu.Item1] - kit) + ")" : ""));
                }
                foreach (string note in fr.Notes)
                {
                    // Notes starting with "(info)" stay in the report; the others also become
                    // warnings.
                    bool info = note.StartsWith("(info)");
                    flatLines.Add("        " + (info ? note : "[!] " + note));
                    if (!info) S.Warnings.Add("Flat " + fk + ": " + note);
                }
            }

            // --------------------------------------------------------- return per FCU
            // supply minus fresh, shared equally by the return grilles
            Dictionary<long, double> retLoads = new Dictionary<long, double>();
            List<string> retLines = new List<string>();
            // Return elements whose family or type text contains BELL count as outlets like
            // grilles.
            Func<long, bool> isBell = delegate (long n) { return FamType(el[n]).ToUpperInvariant().Contains("BELL"); };
            // FCUs are handled in id order; ignored ones get no return loads.
            foreach (long q in retByEq.Keys.OrderBy(x => x))
            {
                if (ignored.Contains(q)) continue;
                List<long> retNodes = retByEq[q];
                // An FCU may have several return trees: each node is looked up in its own.
                Func<long, DTree> t = n => retTrees[retOf[n].Item2];
                double sup = Get(eqSupply, q, 0.0);
                double freshQ = Get(eqFresh, q, 0.0);
                List<Tuple<long, long, string, double>> links;
                fLinks.TryGetValue(q, out links);
                links = links ?? new List<Tuple<long, long, string, double>>();
                List<Tuple<long, long, string, double>> branchLinks = links.Where(j => j.Item1 != 0).ToList();
                // Outlets are grilles and bell mouths; without any, open leaf ends that are not
                // roots; without those, any non-root leaf.
                List<long> outlets = retNodes.Where(n => cat[n] == CAT_TERM || isBell(n)).ToList();
                string what = "grilles / bell mouths";
                if (outlets.Count == 0)
                {
                    outlets = retNodes.Where(n => t(n).Children[n].Count == 0 && openEnd.ContainsKey(n) && !t(n).Roots.Contains(n)).ToList();
                    what = "OPEN duct ends (no grille found)";
                }
                if (outlets.Count == 0)
                {
                    outlets = retNodes.Where(n => t(n).Children[n].Count == 0 && !t(n).Roots.Contains(n)).ToList();
                    what = "duct ends (no grille found)";
                }
                // Example: supply 400 and fresh 60 give 340; with four grilles each gets 85, and a
                // fresh junction node gets 60, so the duct nearest the FCU carries 400.
                double net = sup - freshQ;
                List<string> issues = new List<string>();
                if (links.Count > 0 && !eqFresh.ContainsKey(q)) issues.Add("fresh branch found but no fresh value");
                if (net < -1e-06)
                {
                    issues.Add("fresh " + F1(freshQ) + " > supply " + F1(sup) + " - grilles get 0");
                    net = 0;
                }
                if (sup <= 1e-09) issues.Add("no supply reached this FCU");
                // Each outlet gets an equal share of the net flow; if no outlet is found, net is
                // only reported.
                foreach (long n in outlets) AddTo(retLoads, n, net / outlets.Count);
                // The fresh value is split equally over the branch junctions on this return.
                foreach (Tuple<long, long, string, double> j in branchLinks) AddTo(retLoads, j.Item1, freshQ / branchLinks.Count);
                retLines.Add("   FCU " + q.ToString().PadRight(10) + " " + (eqFlat.ContainsKey(q) ? eqFlat[q].Item1 : "-").PadRight(5)
                    + " supply " + F1(sup).PadLeft(7) + " | fresh " + F1(freshQ).PadLeft(6) + " "
                    + (links.Count > 0 ? "(" + string.Join(", ", links.Select(j => j.Item4 > 0 ? j.Item3 + " " + F0(j.Item4) + "mm" : j.Item3)) + ") " : "(none) ")
                    + "| after fresh " + F1(net).PadLeft(7) + " on " + outlets.Count + " " + what
                    + " (" + F1(outlets.Count > 0 ? net / outlets.Count : 0) + " each)"
                    + string.Concat(issues.Select(x => "  [!] " + x)));
                foreach (string issue in issues) S.Warnings.Add("FCU " + q + ": " + issue);
                if (branchLinks.Count > 1)
                    retLines.Add("        [!] " + branchLinks.Count + " fresh branches on this return - fresh split equally");
            }
            // Return trees are written with their terminals, since return grilles get calculated
            // flows.
            foreach (DTree t in retTrees) apply(t, DuctFlowCore.Accumulate(t, retLoads), true);

            // --------------------------------------------------------- fresh
            Dictionary<long, double> freshLoads = new Dictionary<long, double>();
            foreach (KeyValuePair<long, List<Tuple<long, long, string, double>>> kv in fLinks)
            {
                double fv = Get(eqFresh, kv.Key, 0.0);
                if (fv <= 0) continue;
                // Each FCU's fresh value is split equally over its fresh links and loaded at the
                // fresh node of each link.
                foreach (Tuple<long, long, string, double> j in kv.Value) AddTo(freshLoads, j.Item2, fv / kv.Value.Count);
            }
            // Fresh trees prefer risers, then edges, then fresh-source equipment.
            foreach (DTree t in buildTrees("F", freshLoads, new[] { "riser", "edge", "equip" }, freshRoots))
                apply(t, DuctFlowCore.Accumulate(t, freshLoads), false);

            S.Supply = eqSupply.Where(kv => !ignored.Contains(kv.Key)).Sum(kv => kv.Value);
            S.Ignored = ignored.Count;
            S.Joined = joinLines.Count;

            // --------------------------------------------------- write back
            Dictionary<string, int> okAll = targets.ToDictionary(n => n, n => 0);
            Dictionary<string, int> okFlex = targets.ToDictionary(n => n, n => 0);
            Dictionary<string, int> okTerm = targets.ToDictionary(n => n, n => 0);
            Dictionary<string, HashSet<string>> units = targets.ToDictionary(n => n, n => new HashSet<string>());
            Dictionary<string, int> noParamCount = targets.ToDictionary(n => n, n => 0);
            List<string> fails = new List<string>();
            int zeroSkipped = 0;
            foreach (long k in flowOrder)
            {
                double v = flows[k];
                // Values of zero or less are counted and left untouched.
                if (v <= 1e-09) { zeroSkipped++; continue; }
                foreach (string nm in targets)
                {
                    // Each stored value goes to every target parameter; elements without one are
                    // counted for the report.
                    Parameter p = FindParam(el[k], nm);
                    if (p == null) { noParamCount[nm]++; continue; }
                    units[nm].Add(UnitInfo(p));
                    string err;
                    // One decimal is kept; any exception from Set becomes a failure line instead
                    // of stopping the run.
                    try { err = WriteFlow(p, v, 1); }
                    catch (Exception ex) { err = ex.Message.Split('\n')[0]; }
                    if (err != null)
                    {
                        if (err == "read-only")
                        {
                            try
                            {
                                // A read-only parameter on an element inside a model group gets a
                                // longer explanation.
                                long gid = Id(el[k].GroupId);
                                if (gid > 0) err = "read-only - inside model group " + gid + " (parameter does not vary by group instance, or edit the group)";
                            }
                            catch { }
                        }
                        fails.Add(nm + " on " + CatTxt(cat[k]) + " " + k + ": " + err);
                    }
                    else
                    {
                        okAll[nm]++;
                        if (cat[k] == CAT_FLEX) okFlex[nm]++;
                        else if (cat[k] == CAT_TERM) okTerm[nm]++;
                    }
                }
            }
            string first = targets[0];
            // Dialog counts come from the first target; Grilles takes the best target, since
            // terminals are written only by return trees.
            S.Ducts = okAll[first] - okFlex[first] - okTerm[first];
            S.Flex = okFlex[first];
            S.Grilles = targets.Max(n => okTerm[n]);

            // grille flow copied to the other flow parameters
            List<string> copyTo = targets.Where(x => DuctFlowCore.Norm(x) != DuctFlowCore.Norm(flowName)).ToList();
            Dictionary<string, int> copied = copyTo.ToDictionary(n => n, n => 0);
            Dictionary<string, List<long>> noCopy = copyTo.ToDictionary(n => n, n => new List<long>());
            foreach (KeyValuePair<long, double> kv in termFlow)
            {
                string l = labOf(kv.Key);
                if (l != "S" && !RiserL.Contains(l)) continue;
                // Grilles with no value, a missing parameter or an empty value are not copied.
                if (kv.Value <= 1e-09 || noParam.Contains(kv.Key) || emptyParam.Contains(kv.Key)) continue;
                foreach (string nm in copyTo)
                {
                    Parameter p = FindParam(el[kv.Key], nm);
                    if (p == null) { noCopy[nm].Add(kv.Key); continue; }
                    string err;
                    // Six decimals keep the copy close to the value read.
                    try { err = WriteFlow(p, kv.Value, 6); }
                    catch (Exception ex) { err = ex.Message.Split('\n')[0]; }
                    if (err != null) fails.Add(nm + " on grille " + kv.Key + ": " + err);
                    else copied[nm]++;
                }
            }
            // The largest copy count over the targets, or 0 when there is no other target.
            S.Copied = copyTo.Count > 0 ? copied.Values.Max() : 0;
            S.Errors = fails.Count;

            // ---------------------------------------------------- report
            Say(new string('-', 70));
            Say("Grille flow read from '" + flowName + "' as: " + (readUnits.Count > 0 ? string.Join(", ", readUnits.OrderBy(x => x)) : "-"));
            Say("Written:");
            foreach (string nm in targets)
            {
                Say("   " + nm.PadRight(16) + " " + (okAll[nm] - okFlex[nm] - okTerm[nm]) + " ducts + " + okFlex[nm] + " flex + " + okTerm[nm]
                    + " return grilles   type: " + (units[nm].Count > 0 ? string.Join(", ", units[nm].OrderBy(x => x)) : "-"));
                if (noParamCount[nm] > 0)
                    Say("      value NOT written on " + noParamCount[nm] + " elements (no parameter) - see MISSING PARAMETERS");
            }
            foreach (string nm in copyTo)
            {
                Say("   supply / exhaust grilles: " + flowName + " copied to " + nm + " on " + copied[nm] + " grilles");
                if (noCopy[nm].Count > 0)
                    Say("      grilles WITHOUT '" + nm + "' (not copied): " + noCopy[nm].Count + " -> " + string.Join(", ", noCopy[nm].OrderBy(x => x)));
                S.MissingParam += noCopy[nm].Count;
            }
            foreach (string fail in fails.Take(20)) Say("      [fail] " + fail);
            if (fails.Count > 20) Say("      ... " + (fails.Count - 20) + " more");
            // Counts of stored values per service.
            Say("   by service: " + string.Join(", ", AllL.Select(l => LN(l) + " " + flows.Keys.Count(n => labOf(n) == l))));
            if (riserSkip.Count > 0) Say("   riser ducts left untouched: " + riserSkip.Count);
            if (zeroSkipped > 0) Say("   ducts carrying 0 (dead ends) left untouched: " + zeroSkipped);

            foreach (string svc in new[] { "S", "X", "K", "O", "P", "R", "F" })
            {
                List<string> lines;
                if (!svcLines.TryGetValue(svc, out lines) || lines.Count == 0) continue;
                Say(new string('-', 70));
                Say(LN(svc) + " networks:");
                foreach (string line in lines.Take(40)) Say(line);
                if (lines.Count > 40) Say("   ... " + (lines.Count - 40) + " more");
            }

            Say(new string('-', 70));
            Say("Cut-off exhaust / fresh pieces joined to a network with a riser (<= " + F0(joinMm) + " mm): " + joinLines.Count);
            foreach (string line in joinLines) Say(line);

            Say(new string('-', 70));
            Say("Branches WITHOUT an air terminal - flow taken from the last duct: " + lastDuctLines.Count);
            foreach (string line in lastDuctLines) Say(line);
            foreach (string line in deadLines) Say(line);

            Say(new string('-', 70));
            Say("FLATS (fresh = toilet + kitchen exhaust + " + F0(freshMin) + ".." + F0(freshMax) + " L/s, FCU values x " + F0(freshStep) + " L/s, shared by supply):");
            foreach (string line in flatLines) Say(line);
            if (flatLines.Count == 0) Say("   none - no FCU with fresh air and no exhaust terminal with '" + flatParam + "'");

            Say(new string('-', 70));
            Say("RETURN per FCU (grilles share equally):");
            foreach (string line in retLines) Say(line);

            Say(new string('-', 70));
            Say("FCUs WITHOUT '" + flatParam + "' - supply / return / fresh ignored: " + ignored.Count);
            foreach (long q in ignored.OrderBy(x => x))
                Say("   " + q + "  " + FamType(equip[q]) + "  (" + Get(ignCount, q, 0) + " elements not written)");

            Say(new string('-', 70));
            Say("MISSING PARAMETERS (every visible duct / flex of these services, and the return grilles):");
            // Ducts and flex of every service, plus return grilles, are expected to carry every
            // target.
            List<long> needParams = order.Where(k => IsWriteCat(cat[k]) || cat[k] == CAT_TERM && labOf(k) == "R").ToList();
            bool anyMissing = false;
            foreach (string nm in targets)
            {
                List<long> miss = needParams.Where(k => FindParam(el[k], nm) == null).ToList();
                if (miss.Count == 0) continue;
                anyMissing = true;
                S.MissingParam += miss.Count;
                Say("   '" + nm + "' missing on " + miss.Count + " elements:");
                // Missing elements are grouped by category and system name, sorted by ordinal
                // text.
                foreach (IGrouping<string, long> grp in miss.GroupBy(k => CatTxt(cat[k]).PadRight(8) + " " + SysName(el[k])).OrderBy(x => x.Key, StringComparer.Ordinal))
                    Say("      " + grp.Key + ": " + grp.Count() + " -> " + string.Join(", ", grp.OrderBy(x => x)));
            }
            if (!anyMissing) Say("   none - every duct, flex and return grille has " + string.Join(" and ", targets));

            // ---------------------------------------------------- traces of the selection
            foreach (ElementId traceId in traceIds)
            {
                long tid = Id(traceId);
                Say(new string('-', 70));
                Say("TRACE " + tid + ":");
                Element te = doc.GetElement(traceId);
                if (te == null) { Say("   element not found"); continue; }
                Say("   " + CatTxt(CatOf(te)) + " | system: " + SysName(te) + " | " + FamType(te));
                if (!el.ContainsKey(tid))
                {
                    Say("   NOT used: " + (LabelOf(te) == null ? "system not recognised / excluded (no service words match)"
                        : !visIds.Contains(tid) ? "not visible in this view" : "not a duct element"));
                    continue;
                }
                Say("   service: " + LN(labOf(tid)) + (hidden.Contains(tid) ? "  (hidden part)" : "")
                    + "   value written: " + (flows.ContainsKey(tid) ? F1(flows[tid]) : "none"));
                foreach (Connector c in Conns(te))
                {
                    try
                    {
                        XYZ o = c.Origin;
                        List<long> to = Refs(c).Select(x => Id(x)).ToList();
                        Say("   connector at x " + F0(o.X * MM) + ", y " + F0(o.Y * MM) + ", z " + F0(o.Z * MM) + " mm: "
                            + (to.Count > 0 ? "connected to " + string.Join(", ", to) : "OPEN"));
                        if (to.Count == 0)
                        {
                            DNear near = DuctFlowCore.Nearest(P(o), labOf(tid), pts, segs, x => x > 0 && el.ContainsKey(x) && x != tid && !adj[tid].Contains(x));
                            if (near != null)
                                Say("      nearest same-service element: " + CatTxt(cat[near.Owner]) + " " + near.Owner + " at " + F0(near.D * MM)
                                    + " mm (" + near.How + ") - limit duct " + F0(ductGapMm) + " / flex " + F0(flexGapMm) + " / join " + F0(joinMm) + " mm");
                        }
                    }
                    catch { }
                }
                Say("   linked in the tool to: " + (adj[tid].Count > 0 ? string.Join(", ", adj[tid].OrderBy(x => x)) : "nothing"));
                List<DTree> inTrees = allTrees.Where(x => x.Order.Contains(tid)).ToList();
                if (inTrees.Count == 0) Say("   in NO solved network (reaches no source) - see CHECKS");
                foreach (DTree t in inTrees)
                {
                    List<string> path = new List<string>();
                    long cur = tid;
                    bool more = true;
                    // The path stops after twelve ids; " ..." marks a source further away.
                    while (path.Count < 12)
                    {
                        path.Add(cur.ToString());
                        long up;
                        if (!t.Parent.TryGetValue(cur, out up)) { more = false; break; }
                        cur = up;
                    }
                    Say("   network source: " + t.How + " | path to source: " + string.Join(" -> ", path) + (more ? " ..." : ""));
                }
            }

            // ---------------------------------------------------- checks
            Say(new string('-', 70));
            Say("CHECKS:");
            foreach (string line in unrooted) Say(line);
            if (unrooted.Count == 0) Say("   every network reaches an FCU / riser");
            foreach (Tuple<long, long, string, double> jn in strayFresh)
                Say("   [!] fresh branch at return " + jn.Item1 + " / fresh " + jn.Item2 + " (" + jn.Item3 + ") - that return reaches no FCU");
            if (noFlat.Count > 0)
            {
                Say("   [!] exhaust terminals without '" + flatParam + "' (not counted in any flat): " + noFlat.Count + " -> " + string.Join(", ", noFlat.Take(30)));
                S.Warnings.Add(noFlat.Count + " toilet / kitchen grille(s) without " + flatParam);
            }
            if (noParam.Count > 0)
                Say("   [!] supply / exhaust terminals WITHOUT parameter '" + flowName + "': " + noParam.Count + " -> " + string.Join(", ", noParam));
            if (emptyParam.Count > 0)
                Say("   [!] supply / exhaust terminals with '" + flowName + "' EMPTY: " + emptyParam.Count + " -> " + string.Join(", ", emptyParam));
            if (zeroFlow.Count > 0)
                Say("   [!] terminals with flow 0: " + zeroFlow.Count + " -> " + string.Join(", ", zeroFlow.Take(30)));
            foreach (long q in equip.Keys.OrderBy(x => x))
            {
                HashSet<string> sides;
                eqSides.TryGetValue(q, out sides);
                sides = sides ?? new HashSet<string>();
                // Only FCUs with a flat are checked for a missing return or no ducts at all.
                if (eqFlat.ContainsKey(q) && sides.Contains("S") && !sides.Contains("R"))
                    Say("   [!] FCU " + q + " (" + eqFlat[q].Item1 + "): supply connected, return NOT connected");
                if (eqFlat.ContainsKey(q) && sides.Count == 0)
                    Say("   [!] FCU " + q + " (" + eqFlat[q].Item1 + "): no duct connected");
            }
            return S;
        }

        private List<Element> Visible(BuiltInCategory bic)
        {
            // Instances of one category that the active view shows; the view must be set first.
            return new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType().ToElements().ToList();
        }

        // ---- adjacency helpers ------------------------------------

        private static void AddLink(Dictionary<long, HashSet<long>> adj, long a, long b)
        {
            // Both ends get the link, so walks work in either direction.
            adj[a].Add(b);
            adj[b].Add(a);
        }

        /// <summary>
        /// Returns dflt when the key is absent, avoiding the exception of the indexer.
        /// </summary>
        private static T Get<T>(Dictionary<long, T> d, long k, T dflt) { T v; return d.TryGetValue(k, out v) ? v : dflt; }
    }
}
