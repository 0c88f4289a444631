/*
 * Resizes a picked set of piping elements in a Revit document from one size to another while
 * trying to keep every connection they had. The constructor filters the selection by category.
 * Prepare fixes the old and new size, writes a size census to Report, and records each connector
 * pair inside the selection (links) and to unselected elements (ext); it must run before RunOnce,
 * which reads those lists, OldMm, NewMm and tol. RunOnce works inside one TransactionGroup with
 * two transactions. It disconnects everything, resizes pipes by diameter and fittings by type
 * swap, connector radius or size parameters, then lines elements up along the recorded connections
 * and reconnects them, while Catcher collects Revit failures. On failure the group is rolled back;
 * on success it is handed back still open in RunOut.Tg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace VelreRel
{
    /// <summary>
    /// Holds the selection, the recorded connections and the report for one resize job; its methods
    /// share the El, links, ext and cmap state, so one instance serves a single selection.
    /// </summary>
    internal class ChangeSizeEngine
    {
        /// <summary>
        /// Millimetres per foot. Revit keeps lengths in feet internally, so internal value * FT
        /// gives mm and mm / FT gives the internal value, e.g. 100 mm / 304.8 ≈ 0.328 ft.
        /// </summary>
        private const double FT = 304.8;

        /// <summary>
        /// Category ids compared with CatOf results; only these four decide which picked elements
        /// enter El, and Kind labels them as pipe, flex, fitting or valve.
        /// </summary>
        private static readonly long CatPipe = -2008044L;
        private static readonly long CatFlex = -2008050L;
        private static readonly long CatFit = -2008049L;
        private static readonly long CatAcc = -2008055L;
        /// <summary>
        /// Connections whose owner has this category are dropped in Refs, so they are never
        /// recorded, disconnected or rebuilt.
        /// </summary>
        private static readonly long CatIns = -2008122L;
        /// <summary>
        /// Substrings looked for in a parameter name after ChangeSizeRules.Norm; SetSizeParams only
        /// touches parameters matching one of them on its first pass.
        /// </summary>
        private static readonly string[] SizeHints = { "DIAM", "SIZE", "DN", "NOMINAL", "RADIUS", "ND", "PIPE", "CONN", "BORE" };

        private readonly Document doc;
        /// <summary>
        /// Count of picked elements rejected by the constructor, printed in the Prepare header.
        /// </summary>
        private int skipped;
        /// <summary>
        /// Set by Prepare and read by RunOnce; every resize decision compares sizes in mm against
        /// these two values.
        /// </summary>
        internal double OldMm;
        internal double NewMm;
        /// <summary>
        /// Distance in internal feet under which two connector origins count as one point; Prepare
        /// converts it from the millimetre value passed in.
        /// </summary>
        private double tol;

        /// <summary>
        /// Selected elements by the long key from Id; these keys are the element numbers used in
        /// links, plans, report lines and RunOut sets.
        /// </summary>
        internal readonly Dictionary<long, Element> El = new Dictionary<long, Element>();
        internal readonly List<string> Report = new List<string>();
        /// <summary>
        /// Description from What mapped to how many rejected elements had it, so the report lists
        /// each kind once with a count.
        /// </summary>
        private readonly Dictionary<string, int> ignoredWhat = new Dictionary<string, int>();
        /// <summary>
        /// After a swap to another family the connector ids can change; this maps (element key,
        /// recorded connector id) to the new id so ConnById still finds the connector a recorded
        /// link meant.
        /// </summary>
        private readonly Dictionary<Tuple<long, int>, int> cmap = new Dictionary<Tuple<long, int>, int>();
        /// <summary>
        /// Each connection between two selected elements appears here once; Prepare rebuilds the
        /// list.
        /// </summary>
        private List<Link> links = new List<Link>();
        /// <summary>
        /// Connections from a selected element to an unselected one, seen only from the selected
        /// side; these elements are not moved and serve as anchors for alignment.
        /// </summary>
        private List<ExtLink> ext = new List<ExtLink>();
        /// <summary>
        /// Readable description of each unselected neighbour, captured before any change so a later
        /// lost-connection message can still name an element that no longer exists.
        /// </summary>
        private readonly Dictionary<long, string> extWhat = new Dictionary<long, string>();
        /// <summary>
        /// ElementId of each unselected neighbour, so FindElem can reach it without scanning the
        /// document.
        /// </summary>
        private readonly Dictionary<long, ElementId> extIds = new Dictionary<long, ElementId>();

        /// <summary>
        /// Keeps pipes, flex, fittings and accessories in El and counts everything else; null
        /// entries are skipped without counting, and an element picked twice ends up once because
        /// its key is overwritten.
        /// </summary>
        internal ChangeSizeEngine(Document d, List<Element> picked)
        {
            doc = d;
            foreach (Element e in picked)
            {
                if (e == null) continue;
                long cat = CatOf(e);
                if (cat == CatPipe || cat == CatFlex || cat == CatFit || cat == CatAcc)
                {
                    El[Id(e)] = e;
                }
                else
                {
                    skipped++;
                    string what = What(e);
                    int count;
                    ignoredWhat.TryGetValue(what, out count);
                    ignoredWhat[what] = count + 1;
                }
            }
        }

        /// <summary>
        /// Appends one line to the report; null becomes an empty line so Join in WriteReport never
        /// sees null.
        /// </summary>
        internal void Say(string t)
        {
            Report.Add(t ?? "");
        }

        /// <summary>
        /// Writes the report lines and returns the file path used, or "" when anything fails, so
        /// callers can tell failure from success by the empty string.
        /// </summary>
        internal string WriteReport(string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    // With no path given, the file goes to a per-user folder under the application
                    // data directory, named with the current time to the second so successive runs
                    // do not overwrite each other.
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "ChangeSize");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, "ChangeSize_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                File.WriteAllText(path, string.Join(Environment.NewLine, Report), new UTF8Encoding(true));
                return path;
            }
            catch
            {
                return "";
            }
        }

        private static long Id(Element e)
        {
            return HidePipesCommand.Id(e.Id);
        }

        private static long Id(ElementId i)
        {
            return HidePipesCommand.Id(i);
        }

        /// <summary>
        /// Whole millimetres with invariant culture, so the decimal and grouping marks do not
        /// depend on the machine's locale; e.g. 110.04 gives "110" here and "110.0" from F1.
        /// </summary>
        private static string F(double v)
        {
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string F1(double v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps only the first line of an exception message, trimmed, for one-line report entries;
        /// a null message becomes "".
        /// </summary>
        private static string First(Exception ex)
        {
            return (ex.Message ?? "").Split('\n')[0].Trim();
        }

        /// <summary>
        /// Returns 0 when the element has no category or reading it throws, so such elements never
        /// match any category constant.
        /// </summary>
        private static long CatOf(Element e)
        {
            try
            {
                return e.Category != null ? Id(e.Category.Id) : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        private static bool IsCurve(Element e)
        {
            long cat = CatOf(e);
            return cat == CatPipe || cat == CatFlex;
        }

        /// <summary>
        /// Tries the element name, then the type-name parameter, and finally returns "?"; each
        /// attempt is guarded so a throwing property only moves on to the next.
        /// </summary>
        private static string Name(Element e)
        {
            try
            {
                if (e != null && !string.IsNullOrEmpty(e.Name)) return e.Name;
            }
            catch { }
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                if (p != null && !string.IsNullOrEmpty(p.AsString())) return p.AsString();
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// Builds a description like "category / family : type (class) in view 'name'"; every part
        /// is read in its own try, so a failing part is left out or shown as "?" instead of losing
        /// the whole line. Also used by Catcher, where a null element gives "?".
        /// </summary>
        private static string What(Element e)
        {
            if (e == null) return "?";
            string cat = "?";
            try
            {
                cat = e.Category != null ? e.Category.Name : "no category";
            }
            catch { }
            string type = "";
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null)
                {
                    type = " / " + fi.Symbol.Family.Name + " : " + Name(fi.Symbol);
                }
            }
            catch { }
            string view = "";
            try
            {
                if (e.OwnerViewId != null && e.OwnerViewId != ElementId.InvalidElementId)
                {
                    Element v = e.Document.GetElement(e.OwnerViewId);
                    if (v != null) view = " in view '" + v.Name + "'";
                }
            }
            catch { }
            return cat + type + " (" + e.GetType().Name + ")" + view;
        }

        /// <summary>
        /// Only valid for keys in El; anything whose category is not pipe, flex or accessory is
        /// reported as a fitting.
        /// </summary>
        private string Kind(long k)
        {
            long cat = CatOf(El[k]);
            if (cat == CatPipe) return "pipe";
            if (cat == CatFlex) return "flex";
            if (cat == CatAcc) return "valve";
            return "fitting";
        }

        /// <summary>
        /// Collects the piping-domain connectors that are not of Reference type, from a pipe or
        /// flex directly or from a family instance's MEP model; any other element, or one whose
        /// manager cannot be read, yields an empty list. Enumeration order follows the connector
        /// manager, and SizesOf and Census show sizes in that order or sorted.
        /// </summary>
        internal static List<Connector> Conns(Element e)
        {
            List<Connector> list = new List<Connector>();
            ConnectorManager cm = null;
            try
            {
                MEPCurve curve = e as MEPCurve;
                if (curve != null)
                {
                    cm = curve.ConnectorManager;
                }
                else
                {
                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
                }
            }
            catch { }
            if (cm == null) return list;
            try
            {
                foreach (Connector c in cm.Connectors)
                {
                    try
                    {
                        if (c.Domain == Domain.DomainPiping && c.ConnectorType != ConnectorType.Reference) list.Add(c);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Looks a connector up by id after applying any cmap remapping for this element; returns
        /// null for a null element or when no connector has that id, which later code treats as a
        /// missing or lost connector.
        /// </summary>
        private Connector ConnById(Element e, int cid)
        {
            if (e == null) return null;
            int mapped;
            if (cmap.TryGetValue(Tuple.Create(Id(e), cid), out mapped)) cid = mapped;
            foreach (Connector c in Conns(e))
            {
                try
                {
                    if (c.Id == cid) return c;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns the real neighbours of a connector: other owners only, skipping Reference and
        /// Logical connectors, owners that are neither family instances nor MEP curves, and owners
        /// of the CatIns category. This filter defines what counts as a connection for recording,
        /// disconnecting, counting and rejoining systems.
        /// </summary>
        private static List<Connector> Refs(Connector c)
        {
            List<Connector> list = new List<Connector>();
            try
            {
                if (!c.IsConnected) return list;
                long own = Id(c.Owner);
                foreach (Connector r in c.AllRefs)
                {
                    try
                    {
                        if (r.ConnectorType == ConnectorType.Reference) continue;
                        Element owner = r.Owner;
                        if (owner == null || Id(owner) == own) continue;
                        if (!(owner is FamilyInstance) && !(owner is MEPCurve)) continue;
                        if (r.ConnectorType == ConnectorType.Logical || CatOf(owner) == CatIns) continue;
                        list.Add(r);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Connector diameter in mm from its radius in feet, e.g. radius 0.164 ft gives 0.164 * 2 *
        /// 304.8 ≈ 100 mm; null when there is no connector or reading Radius throws.
        /// </summary>
        private static double? ConnMm(Connector c)
        {
            if (c == null) return null;
            try
            {
                return c.Radius * 2d * FT;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for the built-in pipe diameter parameter first, then for a parameter named
        /// "Diameter"; only a Double parameter is accepted, otherwise null.
        /// </summary>
        private static Parameter DiaParam(Element e)
        {
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (p != null && p.StorageType == StorageType.Double) return p;
            }
            catch { }
            try
            {
                Parameter p = e.LookupParameter("Diameter");
                if (p != null && p.StorageType == StorageType.Double) return p;
            }
            catch { }
            return null;
        }

        private static double? CurveMm(Element e)
        {
            Parameter p = DiaParam(e);
            if (p == null) return null;
            try
            {
                return p.AsDouble() * FT;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a diameter given in mm as internal feet; false when there is no such parameter,
        /// it is read-only, Set refuses, or Set throws.
        /// </summary>
        private static bool SetCurveMm(Element e, double mm)
        {
            Parameter p = DiaParam(e);
            if (p == null || p.IsReadOnly) return false;
            try
            {
                return p.Set(mm / FT);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works out the nominal size of a type: first from its name, then from the first Double
        /// parameter whose name suggests a size and whose value lies within 0.6 mm of an entry in
        /// DnList, and only then by parsing String parameters of those names. A radius parameter is
        /// doubled, e.g. 0.0820 ft * 304.8 * 2 ≈ 50.0 mm.
        /// </summary>
        private static double? TypeSizeMm(Element sym)
        {
            double? size = ChangeSizeRules.ParseSizeText(Name(sym));
            if (size.HasValue) return size;
            List<string> texts = new List<string>();
            try
            {
                foreach (Parameter p in sym.Parameters)
                {
                    string n = ChangeSizeRules.Norm(p.Definition.Name);
                    if (!(n.Contains("DIAMETER") || n.Contains("SIZE") || n.Contains("DN") || n.Contains("NOMINAL") || n.Contains("RADIUS"))) continue;
                    if (p.StorageType == StorageType.Double)
                    {
                        double d = p.AsDouble() * FT * (n.Contains("RADIUS") ? 2d : 1d);
                        if (!ChangeSizeRules.DnList.Any(x => Math.Abs(d - x) <= 0.6)) continue;
                        return d;
                    }
                    if (p.StorageType == StorageType.String) texts.Add(p.AsString());
                }
            }
            catch { }
            foreach (string t in texts)
            {
                size = ChangeSizeRules.ParseSizeText(t);
                if (size.HasValue) return size;
            }
            return null;
        }

        /// <summary>
        /// Picks a type of the new size: first among the sibling types of the instance's own
        /// family, keeping the first match; names collects every sibling name for the failure
        /// report. It can return the current type itself, which RunOnce reports as already that
        /// type.
        /// </summary>
        private FamilySymbol FamilyTarget(FamilyInstance e, double newMm, out List<string> names)
        {
            names = new List<string>();
            FamilySymbol current = e.Symbol;
            FamilySymbol found = null;
            try
            {
                foreach (ElementId id in current.Family.GetFamilySymbolIds())
                {
                    FamilySymbol sym = doc.GetElement(id) as FamilySymbol;
                    if (sym == null) continue;
                    names.Add(Name(sym));
                    double? size = TypeSizeMm(sym);
                    if (size.HasValue && ChangeSizeRules.Same(size, newMm) && found == null) found = sym;
                }
            }
            catch { }
            if (found != null) return found;

            // With no sibling of the new size, ChangeSizeRules.AltFamily may name another family
            // for this one; names are compared after Norm, and its types of the same category are
            // scanned until one reads the new size.
            string fam = ChangeSizeRules.Norm(current.Family.Name);
            string alt = null;
            foreach (KeyValuePair<string, string> pair in ChangeSizeRules.AltFamily)
            {
                if (ChangeSizeRules.Norm(pair.Key) == fam)
                {
                    alt = ChangeSizeRules.Norm(pair.Value);
                    break;
                }
            }
            // No alternative family is listed, so the result is null and the caller resizes by
            // connector or parameter instead.
            if (alt == null) return null;
            try
            {
                foreach (FamilySymbol sym in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategoryId(e.Category.Id).Cast<FamilySymbol>())
                {
                    try
                    {
                        if (ChangeSizeRules.Norm(sym.Family.Name) != alt) continue;
                        double? size = TypeSizeMm(sym);
                        if (size.HasValue && ChangeSizeRules.Same(size, newMm))
                        {
                            names.Add(sym.Family.Name + " : " + Name(sym));
                            return sym;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True when every recorded old-size connector of the element now reads NewMm; a connector
        /// that can no longer be found gives null, which is passed on to Same.
        /// </summary>
        private bool Reached(Element e, List<int> ids)
        {
            return ids.All(i => ChangeSizeRules.Same(ConnMm(ConnById(e, i)), NewMm));
        }

        /// <summary>
        /// Sets writable length parameters that match the old size to the new size, or half the old
        /// to half the new (a radius-style value); e.g. old 100, new 80: a parameter at 50 becomes
        /// 40. With anyName false only names containing a SizeHints entry are tried.
        /// </summary>
        private static void SetSizeParams(Element e, double oldMm, double newMm, Plan pl, bool anyName)
        {
            foreach (Parameter p in e.Parameters)
            {
                try
                {
                    if (p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                    string name = p.Definition.Name;
                    string n = ChangeSizeRules.Norm(name);
                    if (!anyName && !SizeHints.Any(h => n.Contains(h))) continue;
                    // A name already in Params was changed by an earlier pass; skipping it keeps
                    // the first saved original, which the restore step relies on.
                    if (pl.Params.Any(x => x.Key == name)) continue;
                    double now = p.AsDouble() * FT;
                    double to;
                    if (ChangeSizeRules.Same(now, oldMm)) to = newMm;
                    else if (ChangeSizeRules.Same(now, oldMm / 2d)) to = newMm / 2d;
                    else continue;
                    // The raw internal value is saved before Set so it can be written back if the
                    // element still does not reach the new size.
                    pl.Params.Add(new KeyValuePair<string, double>(name, p.AsDouble()));
                    p.Set(to / FT);
                    pl.Changed.Add("'" + name + "' " + F1(now) + " -> " + F1(to));
                }
                catch { }
            }
        }

        /// <summary>
        /// Sets the first writable Double parameter whose normalised name is PIPEDIAMETER; returns
        /// false without change when it already equals the new size. PipeDia records the name so
        /// the restore pass leaves this parameter at its new value.
        /// </summary>
        private static bool SetPipeDiameter(Element e, double newMm, Plan pl)
        {
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (ChangeSizeRules.Norm(p.Definition.Name) != "PIPEDIAMETER" || p.StorageType != StorageType.Double || p.IsReadOnly) continue;
                    string name = p.Definition.Name;
                    double now = p.AsDouble() * FT;
                    if (ChangeSizeRules.Same(now, newMm)) return false;
                    pl.Params.Add(new KeyValuePair<string, double>(name, p.AsDouble()));
                    p.Set(newMm / FT);
                    pl.Changed.Add("'" + name + "' " + F1(now) + " -> " + F1(newMm));
                    pl.PipeDia = name;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when any piping connector of the element belongs to a system; a failure while
        /// reading counts as not in a system.
        /// </summary>
        private static bool InSystem(Element e)
        {
            try
            {
                return Conns(e).Any(c => c.MEPSystem != null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Puts an element back into the system of a neighbour: it takes the system of the first
        /// connected pipe, or of the neighbour's connector, and adds the element's connectors that
        /// have none. It stops at the first neighbour that has a system, whether adding works or
        /// not; how describes the outcome for the report.
        /// </summary>
        private static bool RejoinSystem(Element e, out string how)
        {
            how = "already in";
            if (InSystem(e)) return true;
            foreach (Connector own in Conns(e))
            {
                foreach (Connector other in Refs(own))
                {
                    MEPSystem system = null;
                    try
                    {
                        MEPCurve curve = other.Owner as MEPCurve;
                        system = curve != null ? curve.MEPSystem : other.MEPSystem;
                    }
                    catch { }
                    if (system == null) continue;
                    ConnectorSet set = new ConnectorSet();
                    foreach (Connector c in Conns(e))
                    {
                        try
                        {
                            if (c.MEPSystem == null) set.Insert(c);
                        }
                        catch { }
                    }
                    try
                    {
                        system.Add(set);
                        how = "added to " + Name(system);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        how = First(ex);
                        return false;
                    }
                }
            }
            how = "no connected pipe with a system";
            return false;
        }

        /// <summary>
        /// Resolves a connection target to an element: internal targets only from El, external ones
        /// from El first and then from the document by their stored ElementId, giving null when
        /// that element has been deleted.
        /// </summary>
        private Element AnyElem(Tgt t)
        {
            Element e;
            if (!t.Ext)
            {
                return El.TryGetValue(t.E, out e) ? e : null;
            }
            if (El.TryGetValue(t.E, out e)) return e;
            try
            {
                return doc.GetElement(t.EId);
            }
            catch
            {
                return null;
            }
        }

        private Connector AnyConn(Tgt t)
        {
            return ConnById(AnyElem(t), t.C);
        }

        /// <summary>
        /// The old size is guessed as the most common pipe/flex diameter; when that gives nothing,
        /// the most common connector size over every selected element is used instead.
        /// </summary>
        internal double? AutoOld()
        {
            double? old = ChangeSizeRules.MostCommon(El.Values.Where(IsCurve).Select(CurveMm));
            if (!old.HasValue)
            {
                old = ChangeSizeRules.MostCommon(El.Values.SelectMany(e => Conns(e).Select(ConnMm)));
            }
            return old;
        }

        /// <summary>
        /// Counts sizes per kind: pipes and flex by diameter, other elements by their connector
        /// sizes sorted largest first and joined with "x", e.g. a tee with 100, 50 and 100 mm ends
        /// gives "100x100x50"; "?" when no size can be read.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> Census()
        {
            var census = new Dictionary<string, Dictionary<string, int>>();
            foreach (string kind in new[] { "pipe", "flex", "valve", "fitting" })
            {
                census[kind] = new Dictionary<string, int>();
            }
            foreach (KeyValuePair<long, Element> pair in El)
            {
                Element e = pair.Value;
                string size;
                if (IsCurve(e))
                {
                    double? mm = CurveMm(e);
                    size = mm.HasValue ? F(mm.Value) : "?";
                }
                else
                {
                    List<double> sizes = Conns(e).Select(ConnMm).Where(x => x.HasValue).Select(x => x.Value).OrderByDescending(x => x).ToList();
                    size = sizes.Count > 0 ? string.Join("x", sizes.Select(F)) : "?";
                }
                Dictionary<string, int> counts = census[Kind(pair.Key)];
                int count;
                counts.TryGetValue(size, out count);
                counts[size] = count + 1;
            }
            return census;
        }

        /// <summary>
        /// Sorting by length and then ordinally puts shorter numbers first, so "50" comes before
        /// "100" and "100" before "100x50"; an empty set prints as "-".
        /// </summary>
        private static string Counts(Dictionary<string, int> d)
        {
            if (d.Count == 0) return "-";
            return string.Join(", ", d.Keys.OrderBy(k => k.Length).ThenBy(k => k, StringComparer.Ordinal).Select(k => k + ": " + d[k]));
        }

        internal string CensusText()
        {
            var census = Census();
            return "pipes [" + Counts(census["pipe"]) + "]   flex [" + Counts(census["flex"]) + "]\nvalves [" + Counts(census["valve"]) + "]   fittings [" + Counts(census["fitting"]) + "]";
        }

        /// <summary>
        /// Sets the sizes and tolerance, writes the report header and census, checks the old size,
        /// and records every connection of the selection; it throws InvalidOperationException when
        /// no old size can be found, when old and new match, or when nothing is at the old size.
        /// </summary>
        internal void Prepare(double newMm, double? oldIn, double tolMm)
        {
            NewMm = newMm;
            // Tolerance in internal feet, e.g. tolMm 1 gives 1 / 304.8 ≈ 0.00328 ft.
            tol = tolMm / FT;
            var nBy = new Dictionary<long, int>();
            foreach (Element e in El.Values)
            {
                int n;
                nBy.TryGetValue(CatOf(e), out n);
                nBy[CatOf(e)] = n + 1;
            }
            Func<long, int> count = c => nBy.ContainsKey(c) ? nBy[c] : 0;

            Say("CHANGE SIZE - " + doc.Title + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("Selected: " + count(CatPipe) + " pipes, " + count(CatFlex) + " flex, " + count(CatAcc) + " valves/accessories, " + count(CatFit) + " fittings  (other categories ignored: " + skipped + ")");
            foreach (KeyValuePair<string, int> pair in ignoredWhat.OrderBy(x => x.Key))
            {
                // Ignored insulation is counted in the totals but not listed line by line.
                if (!pair.Key.Contains("Insulation")) Say("   ignored: " + pair.Value + " x " + pair.Key);
            }

            if (oldIn.HasValue)
            {
                OldMm = oldIn.Value;
                Say("Old size: " + F(OldMm) + " mm (typed)");
            }
            else
            {
                double? auto = AutoOld();
                // No typed value and no readable size in the selection, so the run cannot start.
                if (!auto.HasValue) throw new InvalidOperationException("Could not find the old size - type it in the dialog.");
                OldMm = auto.Value;
                Say("Old size: " + F(OldMm) + " mm (most common size in the selection)");
            }
            Say("New size: " + F(NewMm) + " mm");
            Say("Preview first - Save or Cancel at the end");
            if (ChangeSizeRules.Same(OldMm, NewMm)) throw new InvalidOperationException("The old and the new size are the same.");

            var census = Census();
            int atOld = 0;
            // A pipe counts when its diameter is the old size, any other element when at least one
            // of its connectors is.
            foreach (Element e in El.Values)
            {
                bool old = IsCurve(e)
                    ? ChangeSizeRules.Same(CurveMm(e), OldMm)
                    : Conns(e).Any(c => ChangeSizeRules.Same(ConnMm(c), OldMm));
                if (old) atOld++;
            }
            Say("Sizes found (mm):  pipes [" + Counts(census["pipe"]) + "]  flex [" + Counts(census["flex"]) + "]  valves [" + Counts(census["valve"]) + "]  fittings [" + Counts(census["fitting"]) + "]");
            Say("Elements with the old size " + F(OldMm) + " mm: " + atOld + " of " + El.Count);
            double? common = ChangeSizeRules.MostCommon(El.Values.Where(IsCurve).Select(CurveMm));
            // Warns when the curves' most common size differs from the old size and fewer than
            // half the elements are at the old size, e.g. 3 of 10 elements (6 < 10).
            if (common.HasValue && !ChangeSizeRules.Same(common, OldMm) && atOld * 2 < El.Count)
            {
                Say("[!] most of the selection is " + F(common.Value) + " mm, not " + F(OldMm) + " - check the old size (Automatic?)");
            }
            if (atOld == 0)
            {
                throw new InvalidOperationException("Nothing in the selection is " + F(OldMm) + " mm - nothing was touched.\nSizes found:\n" + CensusText());
            }

            links = new List<Link>();
            ext = new List<ExtLink>();
            // Each internal connection is met from both of its ends; the key joins the two
            // "element:connector" strings in ordinal order, so both directions give the same key
            // and the link is stored once.
            var seen = new HashSet<string>();
            int taps = 0;
            foreach (KeyValuePair<long, Element> pair in El)
            {
                long k = pair.Key;
                foreach (Connector own in Conns(pair.Value))
                {
                    foreach (Connector other in Refs(own))
                    {
                        long otherId = Id(other.Owner);
                        if (El.ContainsKey(otherId))
                        {
                            string a = k + ":" + own.Id;
                            string b = otherId + ":" + other.Id;
                            string key = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                            if (seen.Add(key))
                            {
                                links.Add(new Link { A = k, Ca = own.Id, B = otherId, Cb = other.Id });
                            }
                        }
                        else
                        {
                            // Unselected neighbours are stored with their ElementId and a
                            // description, since their long key alone is not enough to find them
                            // after changes.
                            ext.Add(new ExtLink { A = k, Ca = own.Id, B = otherId, BId = other.Owner.Id, Cb = other.Id });
                            extIds[otherId] = other.Owner.Id;
                            extWhat[otherId] = What(other.Owner) + ", its connector " + other.Id + " (" + other.ConnectorType + ")";
                        }
                        try
                        {
                            // A Curve-type connector sits on a pipe body rather than at an end;
                            // such connections are counted so the report can warn that they may
                            // not come back.
                            if (other.ConnectorType == ConnectorType.Curve || own.ConnectorType == ConnectorType.Curve) taps++;
                        }
                        catch { }
                    }
                }
            }
            Say("Connections: " + links.Count + " inside the selection, " + ext.Count + " to elements NOT selected (kept in place)");
            if (taps > 0)
            {
                Say("   " + taps + " of them are TAPS onto a pipe body (no fitting) - Revit deletes that connector when disconnected, they may not come back");
            }
        }

        /// <summary>
        /// Total connection ends still joined across the selection; a pair inside the selection is
        /// counted from both of its ends.
        /// </summary>
        private int ConnectedCount()
        {
            return El.Values.Sum(e => Conns(e).Sum(c => Refs(c).Count));
        }

        /// <summary>
        /// Runs one full attempt: resize in one transaction, line up and reconnect in a second,
        /// both inside a group. noSwap lists element keys whose type swap is not tried, and skip
        /// lists keys left at the old size; the report wording treats both as results of a previous
        /// round. Returns RunOut with counts and, on success, the open group.
        /// </summary>
        internal RunOut RunOnce(HashSet<long> noSwap, HashSet<long> skip)
        {
            RunOut result = new RunOut();
            // Remappings from an earlier call would point at connectors of a rolled-back state, so
            // they are dropped first.
            cmap.Clear();
            Catcher catcher = new Catcher();
            TransactionGroup group = new TransactionGroup(doc, "OBNEVAN - Change Size");
            group.Start();
            Transaction tx = NewTransaction("OBNEVAN - Change Size - sizes", catcher);
            tx.Start();
            try
            {
                int refusedCurves, refusedParts;
                // Pipes and flex are disconnected before fittings, with a regenerate between, so
                // the second pass sees what the first left joined.
                int fromCurves = Disconnect(El.Keys.Where(k => IsCurve(El[k])).ToList(), out refusedCurves);
                doc.Regenerate();
                int fromParts = Disconnect(El.Keys.Where(k => !IsCurve(El[k])).ToList(), out refusedParts);
                doc.Regenerate();
                int stillConnected = ConnectedCount();
                // Anything still joined after both passes gets one more pass over every element
                // before the count is reported.
                if (stillConnected > 0)
                {
                    int refusedAgain;
                    Disconnect(El.Keys.ToList(), out refusedAgain);
                    doc.Regenerate();
                    stillConnected = ConnectedCount();
                }
                Say("Disconnected: " + fromCurves + " from the pipes / flex, " + fromParts + " from valves / fittings"
                    + (refusedCurves + refusedParts <= 0 ? "" : "   (refused by Revit: " + (refusedCurves + refusedParts) + ")")
                    + (stillConnected > 0 ? "   - STILL CONNECTED: " + stillConnected : "   - nothing left connected"));
                Say(new string('-', 60));

                int notOld = 0;
                var failed = new List<KeyValuePair<long, string>>();
                var how = new Dictionary<long, string>();
                var keptEdge = new List<KeyValuePair<long, List<long>>>();
                var keptOther = new List<long>();
                // "element:connector" of every selected connector that touches an unselected
                // element, used to find fittings whose old-size end must stay.
                var extKeys = new HashSet<string>(ext.Select(x => x.A + ":" + x.Ca));
                // Old diameter of each pipe whose new diameter was accepted, used to check and, if
                // needed, restore it after regenerate.
                var curveOld = new Dictionary<long, double>();
                var plans = new Dictionary<long, Plan>();

                foreach (KeyValuePair<long, Element> pair in El)
                {
                    long k = pair.Key;
                    Element e = pair.Value;
                    if (IsCurve(e))
                    {
                        double? mm = CurveMm(e);
                        // Pipes not at the old size are left alone; skipped ones are kept;
                        // otherwise the diameter is set and checked after regenerate below.
                        if (!ChangeSizeRules.Same(mm, OldMm)) notOld++;
                        else if (skip.Contains(k)) keptOther.Add(k);
                        else if (SetCurveMm(e, NewMm)) curveOld[k] = mm.Value;
                        else failed.Add(new KeyValuePair<long, string>(k, "diameter is read-only"));
                        continue;
                    }

                    FamilyInstance fi = e as FamilyInstance;
                    // Only connectors at the old size are resized; a fitting with none, or an
                    // element that is not a family instance, counts as not at the old size.
                    List<int> ids = Conns(e).Where(c => ChangeSizeRules.Same(ConnMm(c), OldMm)).Select(c => c.Id).ToList();
                    if (ids.Count == 0 || fi == null)
                    {
                        notOld++;
                        continue;
                    }
                    List<int> edge = ids.Where(i => extKeys.Contains(k + ":" + i)).ToList();
                    // A fitting whose old-size end touches an unselected element is kept whole,
                    // because resizing it would no longer fit what is outside the selection.
                    if (edge.Count > 0)
                    {
                        List<long> outside = ext.Where(x => x.A == k && edge.Contains(x.Ca)).Select(x => x.B).ToList();
                        keptEdge.Add(new KeyValuePair<long, List<long>>(k, outside));
                        continue;
                    }
                    if (skip.Contains(k))
                    {
                        keptOther.Add(k);
                        continue;
                    }

                    List<string> names;
                    FamilySymbol target = FamilyTarget(fi, NewMm, out names);
                    // A type found for a key in noSwap is discarded, so such elements go straight
                    // to connector and parameter changes.
                    bool swapBlocked = noSwap.Contains(k) && target != null;
                    if (swapBlocked) target = null;
                    Plan plan = new Plan { Ids = ids, Type0 = e.GetTypeId(), TNames = names };
                    // Original radii of all connectors are saved so the element can be put back if
                    // no later step reaches the new size.
                    foreach (Connector c in Conns(e))
                    {
                        try
                        {
                            plan.Radii.Add(new KeyValuePair<int, double>(c.Id, c.Radius));
                        }
                        catch { }
                    }
                    plan.Trace.Add("now " + Name(fi.Symbol) + " [" + SizesOf(e) + "]");
                    try
                    {
                        if (e.GroupId != null && e.GroupId != ElementId.InvalidElementId)
                        {
                            plan.Trace.Add("IN A GROUP (" + Id(e.GroupId) + ")");
                        }
                    }
                    catch { }

                    if (swapBlocked)
                    {
                        plan.Trace.Add("type swap not used - Revit rejected it in the previous round");
                    }
                    else if (target == null)
                    {
                        plan.Trace.Add("no type named " + F(NewMm));
                    }
                    else if (Id(target) == Id(fi.Symbol))
                    {
                        plan.Trace.Add("already type " + Name(target));
                    }
                    else
                    {
                        try
                        {
                            bool otherFam = Id(target.Family) != Id(fi.Symbol.Family);
                            plan.Det = otherFam
                                ? fi.Symbol.Family.Name + " : " + Name(fi.Symbol) + " -> " + target.Family.Name + " : " + Name(target)
                                : Name(fi.Symbol) + " -> " + Name(target);
                            // Connector system types and positions before the swap are kept to
                            // check the new type's systems and to remap connector ids when the
                            // family changes.
                            plan.Sys0 = new Dictionary<int, string>();
                            plan.Conn0 = new List<Tuple<int, XYZ, XYZ>>();
                            foreach (Connector c in Conns(e))
                            {
                                try
                                {
                                    plan.Sys0[c.Id] = c.PipeSystemType.ToString();
                                }
                                catch { }
                                try
                                {
                                    plan.Conn0.Add(Tuple.Create(c.Id, c.Origin, c.CoordinateSystem.BasisZ));
                                }
                                catch { }
                            }
                            plan.OtherFam = otherFam;
                            // An inactive type is activated before ChangeTypeId assigns it.
                            if (!target.IsActive) target.Activate();
                            e.ChangeTypeId(target.Id);
                            // Stage "type" marks a swap that Revit accepted at this point; a
                            // refused swap leaves Stage null and only adds a trace line.
                            plan.Stage = "type";
                        }
                        catch (Exception ex)
                        {
                            plan.Trace.Add("type swap to " + Name(target) + " REFUSED: " + First(ex));
                        }
                    }
                    plans[k] = plan;
                }
                doc.Regenerate();

                // A pipe whose diameter does not read the new size after regenerate gets its old
                // diameter back and is reported as failed.
                foreach (KeyValuePair<long, double> pair in curveOld.ToList())
                {
                    if (ChangeSizeRules.Same(CurveMm(El[pair.Key]), NewMm))
                    {
                        how[pair.Key] = "pipe";
                    }
                    else
                    {
                        double got = CurveMm(El[pair.Key]).GetValueOrDefault();
                        SetCurveMm(El[pair.Key], pair.Value);
                        failed.Add(new KeyValuePair<long, string>(pair.Key, "size " + F(NewMm) + " not in the pipe type (got " + F(got) + ")"));
                    }
                }

                var needConnector = new List<long>();
                foreach (KeyValuePair<long, Plan> pair in plans)
                {
                    long k = pair.Key;
                    Element e = El[k];
                    Plan plan = pair.Value;
                    // After a swap to another family, each old connector is matched to an unused
                    // new one whose direction agrees most closely (smallest facing, i.e. largest
                    // dot product of the two Z axes), ties within 1e-9 broken by the shorter
                    // distance to the old origin. Example: old +X, candidates +X (facing -1) and
                    // -X (facing 1) gives +X. Matching is greedy in Conn0 order.
                    if (plan.Stage == "type" && plan.OtherFam && plan.Conn0 != null)
                    {
                        List<Connector> now = Conns(e);
                        var used = new HashSet<int>();
                        foreach (Tuple<int, XYZ, XYZ> old in plan.Conn0)
                        {
                            Connector best = null;
                            double bestFacing = 0d;
                            double bestDist = 0d;
                            foreach (Connector c in now)
                            {
                                if (used.Contains(c.Id)) continue;
                                double facing = -c.CoordinateSystem.BasisZ.DotProduct(old.Item3);
                                double dist = c.Origin.DistanceTo(old.Item2);
                                if (best == null || facing < bestFacing - 1e-09 || Math.Abs(facing - bestFacing) <= 1e-09 && dist < bestDist)
                                {
                                    best = c;
                                    bestFacing = facing;
                                    bestDist = dist;
                                }
                            }
                            if (best != null)
                            {
                                used.Add(best.Id);
                                // Only ids that differ are stored, so ConnById leaves unchanged
                                // ids as they are.
                                if (best.Id != old.Item1) cmap[Tuple.Create(k, old.Item1)] = best.Id;
                            }
                        }
                    }
                    if (plan.Stage == "type")
                    {
                        FamilyInstance fi = (FamilyInstance)e;
                        plan.Trace.Add("after swap to " + Name(fi.Symbol) + ": [" + SizesOf(e) + "]");
                        var systemChanges = new List<string>();
                        if (plan.Sys0 != null)
                        {
                            foreach (KeyValuePair<int, string> sys in plan.Sys0)
                            {
                                Connector c = ConnById(e, sys.Key);
                                try
                                {
                                    if (c != null && c.PipeSystemType.ToString() != sys.Value)
                                    {
                                        systemChanges.Add("connector " + c.Id + ": " + c.PipeSystemType + " (was " + sys.Value + ")");
                                    }
                                }
                                catch { }
                            }
                        }
                        // If the new type puts any connector in a different pipe system type, the
                        // old type is put back, the swap is cleared, and its cmap entries are
                        // removed because the connectors are the old ones again.
                        if (systemChanges.Count > 0)
                        {
                            plan.Trace.Add("type " + Name(fi.Symbol) + " has a different connector system - " + string.Join("; ", systemChanges) + " - old type kept");
                            try
                            {
                                e.ChangeTypeId(plan.Type0);
                            }
                            catch { }
                            plan.Stage = null;
                            plan.Det = "";
                            cmap.Keys.Where(x => x.Item1 == k).ToList().ForEach(x => cmap.Remove(x));
                        }
                    }
                    // Elements not brought to the new size by a swap, including swapped ones still
                    // short, go on to direct connector resizing.
                    if (plan.Stage == "type" && Reached(e, plan.Ids)) how[k] = "type";
                    else needConnector.Add(k);
                }
                doc.Regenerate();

                foreach (long k in needConnector)
                {
                    Element e = El[k];
                    foreach (int cid in plans[k].Ids)
                    {
                        try
                        {
                            Connector c = ConnById(e, cid);
                            // Radius is half the diameter in feet, e.g. 80 mm gives 40 / 304.8 ≈
                            // 0.131 ft.
                            if (c != null) c.Radius = NewMm / 2d / FT;
                        }
                        catch (Exception ex)
                        {
                            plans[k].Trace.Add("connector size REFUSED: " + First(ex));
                            // The first refused connector stops the remaining connectors of that
                            // element; the parameter steps handle it next.
                            break;
                        }
                    }
                }
                doc.Regenerate();

                var needParams = new List<long>();
                foreach (long k in needConnector)
                {
                    if (Reached(El[k], plans[k].Ids)) how[k] = plans[k].Stage == "type" ? "type+connector" : "connector";
                    else needParams.Add(k);
                }
                // Elements without a swap first try a Pipe Diameter parameter, then any
                // size-hinted parameter at the old size or its half.
                foreach (long k in needParams)
                {
                    Plan plan = plans[k];
                    if (plan.Stage != "type") SetPipeDiameter(El[k], NewMm, plan);
                    SetSizeParams(El[k], OldMm, NewMm, plan, false);
                }
                doc.Regenerate();
                foreach (long k in needParams)
                {
                    // Still not at the new size, so every writable length parameter at the old
                    // size or its half is tried regardless of its name.
                    if (Reached(El[k], plans[k].Ids)) how[k] = plans[k].Stage == "type" ? "type+parameter" : "parameter";
                    else SetSizeParams(El[k], OldMm, NewMm, plans[k], true);
                }
                doc.Regenerate();

                foreach (long k in needParams)
                {
                    Element e = El[k];
                    Plan plan = plans[k];
                    // Elements already resolved in the pass above are not evaluated again.
                    if (how.ContainsKey(k)) continue;
                    if (Reached(e, plan.Ids))
                    {
                        how[k] = plan.Stage == "type" ? "type+parameter" : "parameter";
                        continue;
                    }
                    // The new size was not reached: saved parameter values are written back
                    // (except the Pipe Diameter set above) and connector radii are restored where
                    // they differ.
                    foreach (KeyValuePair<string, double> p in plan.Params)
                    {
                        if (p.Key == plan.PipeDia) continue;
                        try
                        {
                            e.LookupParameter(p.Key).Set(p.Value);
                        }
                        catch { }
                    }
                    foreach (KeyValuePair<int, double> r in plan.Radii)
                    {
                        try
                        {
                            Connector c = ConnById(e, r.Key);
                            if (c != null && Math.Abs(c.Radius - r.Value) > 1e-09) c.Radius = r.Value;
                        }
                        catch { }
                    }
                    // A swapped type, or a set Pipe Diameter, is kept even though the connector
                    // stays at the old size; Det notes the connector size for the report.
                    if (plan.Stage == "type")
                    {
                        how[k] = "type-only";
                        plan.Det = plan.Det + "  (its connector stays " + F(ConnMm(ConnById(e, plan.Ids[0])) ?? OldMm) + " mm in the family)";
                    }
                    else if (plan.PipeDia != null)
                    {
                        how[k] = "pipe-diameter";
                        plan.Det = "'" + plan.PipeDia + "' = " + F(NewMm) + " mm  (its connector stays " + F(ConnMm(ConnById(e, plan.Ids[0])) ?? OldMm) + " mm in the family)";
                    }
                    else
                    {
                        // Nothing worked, so the failure entry gathers the family name, up to six
                        // type names, what was tried and which length parameters sit at the old,
                        // half-old or new size.
                        string famName = "";
                        try
                        {
                            famName = ((FamilyInstance)e).Symbol.Family.Name;
                        }
                        catch { }
                        var near = new List<string>();
                        try
                        {
                            foreach (Parameter p in e.Parameters)
                            {
                                if (p.StorageType != StorageType.Double) continue;
                                double mm = p.AsDouble() * FT;
                                if (ChangeSizeRules.Same(mm, OldMm) || ChangeSizeRules.Same(mm, OldMm / 2d) || ChangeSizeRules.Same(mm, NewMm))
                                {
                                    near.Add("'" + p.Definition.Name + "'=" + F1(mm) + (p.IsReadOnly ? " (read-only)" : ""));
                                }
                            }
                        }
                        catch { }
                        plan.Trace.Add("tried params: " + (plan.Changed.Count > 0 ? string.Join(", ", plan.Changed) : "none matched"));
                        plan.Trace.Add("instance params at " + F(OldMm) + "/" + F1(OldMm / 2d) + "/" + F(NewMm) + ": " + (near.Count > 0 ? string.Join(", ", near) : "none"));
                        failed.Add(new KeyValuePair<long, string>(k, famName + ": " + F(NewMm) + " mm not reached; types: "
                            + (plan.TNames.Count > 0 ? string.Join(", ", plan.TNames.Take(6)) : "-")
                            + "\n        trace: " + string.Join("  >  ", plan.Trace)));
                    }
                }
                doc.Regenerate();

                // Every value stored in how has a label here; the Resized line looks each group's
                // key up in this table.
                var labels = new Dictionary<string, string>
                {
                    { "pipe", "pipes/flex" },
                    { "type", "type swap" },
                    { "connector", "connector size" },
                    { "parameter", "size parameter" },
                    { "type+connector", "type swap + connector" },
                    { "type+parameter", "type swap + size parameter" },
                    { "type-only", "type swap, connector unchanged" },
                    { "pipe-diameter", "Pipe Diameter set, connector unchanged" },
                    { "pipe-kept", "pipes kept at old size" }
                };
                Say("Resized: " + how.Count + "   (" + string.Join(", ", how.Values.GroupBy(h => h).OrderBy(g => g.Key).Select(g => g.Count() + " " + labels[g.Key])) + ")");
                foreach (KeyValuePair<long, string> pair in how)
                {
                    string h = pair.Value;
                    var parts = new List<string>();
                    if (h.StartsWith("type") || h == "pipe-diameter") parts.Add(plans[pair.Key].Det);
                    if (h.EndsWith("parameter")) parts.Add(string.Join(", ", plans[pair.Key].Changed));
                    if (parts.Count > 0)
                    {
                        Say("   " + Kind(pair.Key) + " " + pair.Key + ": " + string.Join("  |  ", parts));
                    }
                }
                if (notOld > 0) Say("   not at the old size - left as they are: " + notOld);
                foreach (long k in keptOther)
                {
                    Say("   " + Kind(k) + " " + k + ": kept at " + F(OldMm) + " mm - Revit rejected it at " + F(NewMm) + " mm in the previous round");
                }
                foreach (KeyValuePair<long, List<long>> pair in keptEdge)
                {
                    Say("   " + Kind(pair.Key) + " " + pair.Key + ": kept - its " + F(OldMm) + " mm end is connected to " + string.Join(", ", pair.Value) + ", which is not selected");
                }
                foreach (KeyValuePair<long, string> pair in failed)
                {
                    Say("[!] " + Kind(pair.Key) + " " + pair.Key + ": NOT resized - " + pair.Value);
                }

                var pipesKept = new List<long>();
                // Resized pipes whose ends still meet the old size may go back to it.
                // ChangeSizeRules.ChoosePipeSize gets the sizes at each end, with a flag for
                // neighbours that are parts with three or more connectors resized by connector. Up
                // to four rounds are run, because a pipe going back can change what the next pipe
                // sees; the loop stops early once a round changes nothing.
                for (int round = 0; round < 4; round++)
                {
                    bool changed = false;
                    foreach (long k in how.Where(x => x.Value == "pipe").Select(x => x.Key).ToList())
                    {
                        var ends = new List<KeyValuePair<double, bool>>();
                        foreach (Link link in links)
                        {
                            if (link.A != k && link.B != k) continue;
                            long other = link.A == k ? link.B : link.A;
                            int otherConn = link.A == k ? link.Cb : link.Ca;
                            double? mm = ConnMm(ConnById(El[other], otherConn));
                            string otherHow;
                            how.TryGetValue(other, out otherHow);
                            bool branchSized = !IsCurve(El[other]) && Conns(El[other]).Count >= 3 && (otherHow == "connector" || otherHow == "type+connector");
                            if (mm.HasValue) ends.Add(new KeyValuePair<double, bool>(mm.Value, branchSized));
                        }
                        foreach (ExtLink x in ext)
                        {
                            if (x.A != k) continue;
                            // Unselected neighbours are not resized, so their current connector
                            // size is fed in with the flag false.
                            double? mm = ConnMm(AnyConn(new Tgt { Ext = true, E = x.B, EId = x.BId, C = x.Cb }));
                            if (mm.HasValue) ends.Add(new KeyValuePair<double, bool>(mm.Value, false));
                        }
                        if (ChangeSizeRules.ChoosePipeSize(OldMm, NewMm, ends) == OldMm && SetCurveMm(El[k], OldMm))
                        {
                            how[k] = "pipe-kept";
                            pipesKept.Add(k);
                            changed = true;
                        }
                    }
                    doc.Regenerate();
                    if (!changed) break;
                }
                foreach (long k in pipesKept)
                {
                    Say("   " + Kind(k) + " " + k + ": kept at " + F(OldMm) + " mm - what it joins stays " + F(OldMm) + " mm");
                }
                if (pipesKept.Count > 0)
                {
                    Say("   => resized in the end: " + how.Values.Count(h => h != "pipe-kept")
                        + " (pipes/flex " + how.Values.Count(h => h == "pipe")
                        + ", valves/fittings " + how.Values.Count(h => h != "pipe" && h != "pipe-kept")
                        + "); kept at " + F(OldMm) + " mm: " + pipesKept.Count + " pipes");
                }

                // Where a link inside the selection still joins two sizes, a side that is a part
                // with three or more connectors resized by connector gets that connector set to
                // the other side's size. It is kept only if it reads that size after regenerate,
                // otherwise the old radius is put back; the first success ends the attempt for
                // that link.
                foreach (Link link in links)
                {
                    Connector ca = ConnById(El[link.A], link.Ca);
                    Connector cb = ConnById(El[link.B], link.Cb);
                    if (ca == null || cb == null) continue;
                    double? mmA = ConnMm(ca);
                    double? mmB = ConnMm(cb);
                    if (ChangeSizeRules.Same(mmA, mmB) || !mmA.HasValue || !mmB.HasValue) continue;
                    var sides = new[]
                    {
                        Tuple.Create(link.A, link.Ca, mmB.Value, link.B),
                        Tuple.Create(link.B, link.Cb, mmA.Value, link.A)
                    };
                    foreach (Tuple<long, int, double, long> side in sides)
                    {
                        Element e = El[side.Item1];
                        string sideHow;
                        how.TryGetValue(side.Item1, out sideHow);
                        if (IsCurve(e) || Conns(e).Count < 3) continue;
                        if (sideHow != "connector" && sideHow != "type+connector") continue;
                        try
                        {
                            Connector c = ConnById(e, side.Item2);
                            double radius = c.Radius;
                            c.Radius = side.Item3 / 2d / FT;
                            doc.Regenerate();
                            if (ChangeSizeRules.Same(ConnMm(ConnById(e, side.Item2)), side.Item3))
                            {
                                Say("   fitting " + side.Item1 + ": branch " + side.Item2 + " kept at " + F(side.Item3) + " mm to meet " + side.Item4 + " (stays " + F(side.Item3) + " mm)");
                                break;
                            }
                            c.Radius = radius;
                        }
                        catch { }
                    }
                }

                // Commits the sizes transaction; Catcher has already sorted warnings from errors
                // during commit.
                TransactionStatus sizesStatus = tx.Commit();
                tx.Dispose();
                List<Fail> sizeErrors = catcher.Fails.Where(x => !x.Warn).ToList();
                // Errors or a failed commit roll back the whole group. The result still reports
                // which keys were swapped or resized and the errors, so the report shows what
                // Revit refused.
                if (sizesStatus != TransactionStatus.Committed || sizeErrors.Count > 0)
                {
                    result.Errs = sizeErrors;
                    result.Swapped = new HashSet<long>(how.Where(x => x.Value.StartsWith("type")).Select(x => x.Key));
                    result.Resized = new HashSet<long>(how.Where(x => x.Value != "type-only" && x.Value != "pipe-kept" && x.Value != "pipe-diameter").Select(x => x.Key));
                    foreach (Fail fail in sizeErrors.Take(15))
                    {
                        Say("[!] REVIT ERROR while resizing: " + fail.Text);
                        foreach (string line in fail.What) Say("        " + line);
                    }
                    group.RollBack();
                    group.Dispose();
                    Say(new string('-', 60));
                    Say("NOT CHANGED: Revit refused the new sizes - nothing was changed.");
                    return result;
                }
                if (catcher.SysOut.Count > 0)
                {
                    Say("Taken out of their system while resizing (like doing it by hand): " + string.Join(", ", catcher.SysOut.Distinct().OrderBy(x => x)));
                }

                // In the connect transaction, system-disconnect failures are no longer resolved
                // automatically; they count as errors.
                catcher.ResizeMode = false;
                tx = NewTransaction("OBNEVAN - Change Size - connect", catcher);
                tx.Start();
                List<Op> ops = PlanAlignment();
                int partsMoved = 0;
                int endsStretched = 0;
                int shortMoved = 0;
                var alignProblems = new List<string>();
                var aligned = new HashSet<string>();
                // Shortest length a stretched pipe may keep: 10 mm in feet.
                double minLength = 10d / FT;
                foreach (Op op in ops)
                {
                    // Check ops only confirm both ends are already placed; nothing moves for them.
                    if (op.Kind == "check") continue;
                    Element e = El[op.K];
                    Connector own = ConnById(e, op.Cid);
                    Connector target = AnyConn(op.T);
                    if (own == null || target == null) continue;
                    XYZ to = target.Origin;
                    // A connector already within tolerance of its target is only marked aligned.
                    if (own.Origin.DistanceTo(to) <= tol)
                    {
                        aligned.Add(op.K + ":" + op.Cid);
                        continue;
                    }
                    try
                    {
                        if (op.Kind == "move")
                        {
                            // Moving translates the whole part so this connector lands on the
                            // target; all of its connectors are then marked aligned.
                            ElementTransformUtils.MoveElement(doc, e.Id, to - own.Origin);
                            partsMoved++;
                            foreach (Connector c in Conns(e)) aligned.Add(op.K + ":" + c.Id);
                        }
                        else if (CatOf(e) == CatPipe)
                        {
                            LocationCurve location = (LocationCurve)e.Location;
                            XYZ p0 = location.Curve.GetEndPoint(0);
                            XYZ p1 = location.Curve.GetEndPoint(1);
                            // The pipe end nearer to the connector is moved to the target and the
                            // other end stays.
                            bool atStart = p0.DistanceTo(own.Origin) <= p1.DistanceTo(own.Origin);
                            XYZ start = atStart ? to : p0;
                            XYZ end = atStart ? p1 : to;
                            // A non-positive dot product means the new line would point the
                            // opposite way from the old one, i.e. the pipe would turn round.
                            bool reversed = (end - start).DotProduct(p1 - p0) <= 0d;
                            if (start.DistanceTo(end) < minLength || reversed)
                            {
                                // Too short or turned round: the whole pipe is moved instead,
                                // unless its other End connector is already aligned, in which case
                                // both ends are held and the op is reported.
                                List<int> others = Conns(e).Where(x => x.Id != op.Cid && x.ConnectorType == ConnectorType.End).Select(x => x.Id).ToList();
                                if (others.Count > 0 && !aligned.Contains(op.K + ":" + others[0]))
                                {
                                    ElementTransformUtils.MoveElement(doc, e.Id, to - own.Origin);
                                    shortMoved++;
                                    aligned.Add(op.K + ":" + others[0]);
                                }
                                else
                                {
                                    alignProblems.Add(op.K + ": could not line up - pipe would be shorter than 10 mm / turn round, and both its ends are held");
                                    continue;
                                }
                            }
                            else
                            {
                                location.Curve = Line.CreateBound(start, end);
                                endsStretched++;
                            }
                        }
                        else
                        {
                            // Other curves (flex) first try to move the connector itself; if that
                            // throws, the nearer end of the flex point list is replaced with the
                            // target point.
                            try
                            {
                                own.Origin = to;
                            }
                            catch
                            {
                                FlexPipe flex = (FlexPipe)e;
                                List<XYZ> points = new List<XYZ>(flex.Points);
                                if (own.Origin.DistanceTo(points[0]) <= own.Origin.DistanceTo(points[points.Count - 1])) points[0] = to;
                                else points[points.Count - 1] = to;
                                flex.Points = points;
                            }
                            endsStretched++;
                        }
                        aligned.Add(op.K + ":" + op.Cid);
                        // Regenerating after each op lets the next op read updated connector
                        // origins.
                        doc.Regenerate();
                    }
                    catch (Exception ex)
                    {
                        alignProblems.Add(op.K + ": could not line up - " + First(ex));
                    }
                }
                Say(new string('-', 60));
                Say("Lined up: " + partsMoved + " valves/fittings moved, " + endsStretched + " pipe/flex ends stretched, " + shortMoved + " short pipes moved whole");
                foreach (string problem in alignProblems.Take(15)) Say("[!] " + problem);

                int connected = 0;
                int linedUpOnly = 0;
                var gaps = new List<string>();
                var lost = new List<KeyValuePair<long, string>>();
                var sizeDiffs = new List<string>();
                // Internal links and external connections are checked the same way: each becomes
                // (own key, own connector, target).
                var pairs = links.Select(l => Tuple.Create(l.A, l.Ca, new Tgt { E = l.B, C = l.Cb }))
                    .Concat(ext.Select(x => Tuple.Create(x.A, x.Ca, new Tgt { Ext = true, E = x.B, EId = x.BId, C = x.Cb })))
                    .ToList();
                foreach (Tuple<long, int, Tgt> pair in pairs)
                {
                    Connector own = ConnById(El[pair.Item1], pair.Item2);
                    Connector other = AnyConn(pair.Item3);
                    if (own == null || other == null)
                    {
                        long missing = own == null ? pair.Item1 : pair.Item3.E;
                        // An external neighbour that no longer resolves counts as deleted and is
                        // described by the text captured in Prepare; otherwise a connector has
                        // vanished, which a tap on a pipe body can cause.
                        bool deleted = own != null && pair.Item3.Ext && AnyElem(pair.Item3) == null;
                        string was;
                        extWhat.TryGetValue(missing, out was);
                        string why = !deleted
                            ? "connector " + (own == null ? pair.Item2 : pair.Item3.C) + " of element " + missing + " no longer exists (tap on a pipe body?)"
                            : "element " + missing + " was deleted - it was: " + (was ?? "?");
                        lost.Add(new KeyValuePair<long, string>(pair.Item3.E, pair.Item1 + " <-> " + pair.Item3.E + " LOST: " + why));
                        continue;
                    }
                    double gap = own.Origin.DistanceTo(other.Origin);
                    if (gap > tol)
                    {
                        gaps.Add("gap " + F(gap * FT) + " mm between " + pair.Item1 + " and " + pair.Item3.E + " - not connected");
                        continue;
                    }
                    double? mmOwn = ConnMm(own);
                    double? mmOther = ConnMm(other);
                    // Ends that differ in size are only placed together, not connected, and are
                    // counted as lined up only.
                    if (!ChangeSizeRules.Same(mmOwn, mmOther))
                    {
                        linedUpOnly++;
                        sizeDiffs.Add(pair.Item1 + " (" + F(mmOwn.GetValueOrDefault()) + " mm) - " + pair.Item3.E + " (" + F(mmOther.GetValueOrDefault()) + " mm): different sizes, lined up only"
                            + (El.ContainsKey(pair.Item3.E) ? "" : "  <- not selected"));
                        continue;
                    }
                    try
                    {
                        // Pairs already joined are counted too; a refused ConnectTo counts as
                        // lined up only.
                        if (!own.IsConnectedTo(other)) own.ConnectTo(other);
                        connected++;
                    }
                    catch
                    {
                        linedUpOnly++;
                    }
                }
                doc.Regenerate();
                Say("Reconnected with a connector: " + connected);
                if (linedUpOnly > 0) Say("Lined up WITHOUT a connector: " + linedUpOnly);
                foreach (string line in sizeDiffs.Take(20)) Say("   " + line);
                foreach (string line in gaps.Take(20)) Say("[!] " + line);
                if (gaps.Count > 20) Say("    ... " + (gaps.Count - 20) + " more gaps");
                foreach (KeyValuePair<long, string> pair in lost.Take(6)) Say("[!] connection " + pair.Value);
                if (lost.Count > 6)
                {
                    // More than six lost connections are summarised by the neighbour's description
                    // up to ", its connector", so the same kind of element groups together.
                    var byWhat = lost.GroupBy(l =>
                    {
                        string was;
                        return extWhat.TryGetValue(l.Key, out was) ? was.Split(new[] { ", its connector" }, StringSplitOptions.None)[0] : "?";
                    });
                    Say("    ... " + lost.Count + " lost in total: " + string.Join("; ", byWhat.Select(g => g.Count() + " x " + g.Key)));
                }

                var rejoinNotes = new Dictionary<long, string>();
                // Elements Revit took out of their system while resizing are put back here, inside
                // the connect transaction, through a neighbour's system.
                List<long> outOfSystem = catcher.SysOut.Distinct().OrderBy(x => x).ToList();
                if (outOfSystem.Count > 0)
                {
                    doc.Regenerate();
                    foreach (long k in outOfSystem)
                    {
                        Element e = FindElem(k);
                        if (e != null && !InSystem(e))
                        {
                            string note;
                            RejoinSystem(e, out note);
                            rejoinNotes[k] = note;
                        }
                    }
                    doc.Regenerate();
                }
                int total = links.Count + ext.Count;
                Say("Connections: " + total + " recorded -> " + connected + " connected, " + linedUpOnly + " lined up only, " + gaps.Count + " gap, " + lost.Count + " lost");
                int bad = gaps.Count + lost.Count;
                Say(new string('-', 60));
                TransactionStatus connectStatus = tx.Commit();
                tx.Dispose();

                // After commit each of them is checked again; only those still out of a system are
                // counted and reported.
                int stillOut = 0;
                if (outOfSystem.Count > 0)
                {
                    var back = new List<long>();
                    foreach (long k in outOfSystem)
                    {
                        Element e = FindElem(k);
                        if (e != null && InSystem(e))
                        {
                            back.Add(k);
                        }
                        else
                        {
                            stillOut++;
                            string note;
                            if (rejoinNotes.TryGetValue(k, out note)) Say("   " + k + ": could not put it back in its system - " + note);
                            Say("[!] " + k + ": still OUT of its system after reconnecting - check it");
                        }
                    }
                    if (back.Count > 0) Say("Back in their system after reconnecting: " + string.Join(", ", back));
                }

                List<Fail> errors = catcher.Fails.Where(x => !x.Warn).ToList();
                List<Fail> warnings = catcher.Fails.Where(x => x.Warn).ToList();
                result.Errs = errors;
                result.Swapped = new HashSet<long>(how.Where(x => x.Value.StartsWith("type")).Select(x => x.Key));
                result.Resized = new HashSet<long>(how.Where(x => x.Value != "type-only" && x.Value != "pipe-kept" && x.Value != "pipe-diameter").Select(x => x.Key));
                foreach (Fail fail in errors.Take(15))
                {
                    Say("[!] REVIT ERROR: " + fail.Text);
                    foreach (string line in fail.What) Say("        " + line);
                }
                if (warnings.Count > 0)
                {
                    string texts = string.Join("; ", warnings.Select(x => x.Text).Distinct().OrderBy(x => x));
                    // Distinct warning texts are listed sorted, cut to 300 characters in the
                    // report.
                    Say("Revit warnings removed: " + warnings.Count + " (" + (texts.Length > 300 ? texts.Substring(0, 300) : texts) + ")");
                }
                if (catcher.DimsRemoved.Count > 0)
                {
                    Say("Dimensions removed - they measured to the old size, Revit removes them by hand too (Cancel keeps them): " + catcher.DimsRemoved.Count);
                    foreach (string line in catcher.DimsRemoved) Say("   " + line);
                }
                // An error in the connect transaction also rolls back the sizes transaction,
                // because both sit in the same group.
                if (connectStatus != TransactionStatus.Committed || errors.Count > 0)
                {
                    group.RollBack();
                    group.Dispose();
                    Say("NOT CHANGED: Revit refused the result - see REVIT ERROR above.");
                    return result;
                }

                // Success leaves the group open; the caller decides from the report whether to
                // keep it, and Tg is its handle for that.
                result.Tg = group;
                result.ResizedCount = how.Values.Count(h => h != "pipe-kept");
                result.Pipes = how.Values.Count(h => h == "pipe");
                result.Parts = how.Values.Count(h => h != "pipe" && h != "pipe-kept");
                result.PipesKept = pipesKept.Count;
                result.KeptEdge = keptEdge.Count;
                result.KeptOther = keptOther.Count;
                result.NotOld = notOld;
                result.Failed = failed.Count;
                result.Total = total;
                result.Connected = connected;
                result.LinedUp = linedUpOnly;
                result.Bad = bad;
                result.OutOfSystem = stillOut;
                result.DimsRemoved = catcher.DimsRemoved.Count;
                // Bad connections do not stop the run; they are only counted and reported as
                // connections that would be broken.
                Say("Ready: Save or Cancel" + (bad > 0 ? "  - " + bad + " connection(s) would be broken" : "  - Revit accepts it"));
                return result;
            }
            catch
            {
                try
                {
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                }
                catch { }
                try
                {
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Each transaction gets the shared Catcher as its failure preprocessor.
        /// SetClearAfterRollback(true) discards the failures of a rolled-back transaction instead
        /// of showing them.
        /// </summary>
        private Transaction NewTransaction(string name, Catcher catcher)
        {
            Transaction tx = new Transaction(doc, name);
            FailureHandlingOptions options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(catcher);
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            return tx;
        }

        /// <summary>
        /// Finds an element by key: from El if still valid, then by a stored external ElementId,
        /// and finally by scanning every family instance in the document, since failure ids may
        /// belong to neither.
        /// </summary>
        private Element FindElem(long i)
        {
            Element e;
            if (El.TryGetValue(i, out e))
            {
                if (e == null || !e.IsValidObject) return null;
                return e;
            }
            ElementId id;
            if (extIds.TryGetValue(i, out id)) return doc.GetElement(id);
            foreach (Element x in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements())
            {
                if (Id(x) == i) return x;
            }
            return null;
        }

        /// <summary>
        /// Connector sizes joined with "/", e.g. "100/100/50"; an unreadable size prints as "0".
        /// </summary>
        private string SizesOf(Element e)
        {
            return string.Join("/", Conns(e).Select(c => F(ConnMm(c).GetValueOrDefault())));
        }

        /// <summary>
        /// Disconnects each connection of the given elements, trying from this side and then from
        /// the other; bad counts pairs both sides refused. Refs is read again for each connector,
        /// so pairs already cut by an earlier key are not visited twice.
        /// </summary>
        private int Disconnect(List<long> keys, out int bad)
        {
            int count = 0;
            bad = 0;
            foreach (long k in keys)
            {
                foreach (Connector own in Conns(El[k]))
                {
                    foreach (Connector other in Refs(own))
                    {
                        try
                        {
                            own.DisconnectFrom(other);
                            count++;
                        }
                        catch
                        {
                            try
                            {
                                other.DisconnectFrom(own);
                                count++;
                            }
                            catch
                            {
                                bad++;
                            }
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Orders alignment moves so that unselected neighbours anchor the layout: each element is
        /// moved or stretched onto something already placed. Ops must run in the order returned,
        /// because each target is assumed to be in place already.
        /// </summary>
        private List<Op> PlanAlignment()
        {
            var ops = new List<Op>();
            // Adjacency list per element: (own connector, other element, other connector, link
            // index); each link is added from both ends.
            Dictionary<long, List<Tuple<int, long, int, int>>> adj = El.Keys.ToDictionary(k => k, k => new List<Tuple<int, long, int, int>>());
            for (int i = 0; i < links.Count; i++)
            {
                Link link = links[i];
                adj[link.A].Add(Tuple.Create(link.Ca, link.B, link.Cb, i));
                adj[link.B].Add(Tuple.Create(link.Cb, link.A, link.Ca, i));
            }
            var visited = new HashSet<long>();
            var moved = new HashSet<long>();
            var done = new HashSet<int>();
            var queue = new Queue<long>();
            Func<long, bool> curve = k => IsCurve(El[k]);

            // Breadth-first spread: done makes every link produce exactly one op. An unvisited
            // neighbour is moved (part) or stretched (curve) onto the connector it was reached
            // from. A visited curve is stretched; otherwise, if the side reached from is a curve,
            // that side is stretched. Two placed parts only get a check.
            Action drain = () =>
            {
                while (queue.Count > 0)
                {
                    long from = queue.Dequeue();
                    foreach (Tuple<int, long, int, int> edge in adj[from])
                    {
                        int fromConn = edge.Item1;
                        long other = edge.Item2;
                        int otherConn = edge.Item3;
                        if (!done.Add(edge.Item4)) continue;
                        Tgt target = new Tgt { E = from, C = fromConn };
                        if (!visited.Contains(other))
                        {
                            ops.Add(new Op { Kind = curve(other) ? "stretch" : "move", K = other, Cid = otherConn, T = target });
                            if (!curve(other)) moved.Add(other);
                            visited.Add(other);
                            queue.Enqueue(other);
                        }
                        else if (curve(other))
                        {
                            ops.Add(new Op { Kind = "stretch", K = other, Cid = otherConn, T = target });
                        }
                        else if (curve(from))
                        {
                            ops.Add(new Op { Kind = "stretch", K = from, Cid = fromConn, T = new Tgt { E = other, C = otherConn } });
                        }
                        else
                        {
                            ops.Add(new Op { Kind = "check", K = other, Cid = otherConn, T = target });
                        }
                    }
                }
            };

            // Elements touching unselected neighbours are placed first: a curve stretches its end
            // to the neighbour, a part not yet visited or moved is moved onto it, and anything
            // already placed only gets a check. Each new element then starts a spread through its
            // links.
            foreach (ExtLink x in ext)
            {
                long k = x.A;
                bool fresh = !visited.Contains(k);
                Tgt target = new Tgt { Ext = true, E = x.B, EId = x.BId, C = x.Cb };
                if (curve(k))
                {
                    ops.Add(new Op { Kind = "stretch", K = k, Cid = x.Ca, T = target });
                }
                else if (!moved.Contains(k) && fresh)
                {
                    ops.Add(new Op { Kind = "move", K = k, Cid = x.Ca, T = target });
                    moved.Add(k);
                }
                else
                {
                    ops.Add(new Op { Kind = "check", K = k, Cid = x.Ca, T = target });
                }
                if (fresh)
                {
                    visited.Add(k);
                    queue.Enqueue(k);
                    drain();
                }
            }

            // Groups with no outside connection start from a curve if any is left, otherwise from
            // the first remaining element; the start element gets no op and stays where it is.
            while (true)
            {
                List<long> left = El.Keys.Where(k => !visited.Contains(k)).ToList();
                if (left.Count == 0) break;
                long start = left.Any(curve) ? left.First(curve) : left[0];
                visited.Add(start);
                queue.Enqueue(start);
                drain();
            }
            return ops;
        }

        /// <summary>
        /// A connection between two selected elements: element keys A and B with their connector
        /// ids.
        /// </summary>
        internal class Link
        {
            public long A;
            public int Ca;
            public long B;
            public int Cb;
        }

        /// <summary>
        /// A connection from selected element A to unselected element B; BId keeps B's ElementId
        /// for finding it again.
        /// </summary>
        internal class ExtLink
        {
            public long A;
            public int Ca;
            public long B;
            public ElementId BId;
            public int Cb;
        }

        /// <summary>
        /// A connection end to align to or connect with; Ext marks an unselected element, which is
        /// then found through EId.
        /// </summary>
        internal class Tgt
        {
            public bool Ext;
            public long E;
            public ElementId EId;
            public int C;
        }

        /// <summary>
        /// One alignment step: Kind is "move", "stretch" or "check", K and Cid name the connector
        /// to place, and T is where it should go.
        /// </summary>
        internal class Op
        {
            public string Kind;
            public long K;
            public int Cid;
            public Tgt T;
        }

        /// <summary>
        /// One Revit failure message: Warn separates warnings from errors, Ids holds the failing
        /// element keys, and What describes every element the message named.
        /// </summary>
        internal class Fail
        {
            public bool Warn;
            public string Text;
            public List<long> Ids = new List<long>();
            public List<string> What = new List<string>();
        }

        /// <summary>
        /// Per-fitting record of what RunOnce changed and what to put back. Ids are the old-size
        /// connectors, Type0 the type before any swap, and Stage "type" means a swap stands. Radii
        /// and Params hold original raw values for restoring, Changed and Trace feed the report,
        /// and Det is the summary line.
        /// </summary>
        private class Plan
        {
            public List<int> Ids;
            public ElementId Type0;
            public string Stage;
            public List<string> TNames;
            public Dictionary<int, string> Sys0;
            public List<Tuple<int, XYZ, XYZ>> Conn0;
            public bool OtherFam;
            public string PipeDia;
            public List<string> Changed = new List<string>();
            public List<KeyValuePair<int, double>> Radii = new List<KeyValuePair<int, double>>();
            public List<KeyValuePair<string, double>> Params = new List<KeyValuePair<string, double>>();
            public List<string> Trace = new List<string>();
            public string Det = "";
        }

        /// <summary>
        /// Outcome of one RunOnce call. Tg is set only on success; Swapped and Resized hold element
        /// keys by how they were handled, and Errs holds the errors Revit raised.
        /// </summary>
        internal class RunOut
        {
            public TransactionGroup Tg;
            public int ResizedCount;
            public int Pipes;
            public int Parts;
            public int PipesKept;
            public int KeptEdge;
            public int KeptOther;
            public int NotOld;
            public int Failed;
            public int Total;
            public int Connected;
            public int LinedUp;
            public int Bad;
            public int OutOfSystem;
            public int DimsRemoved;
            public List<Fail> Errs = new List<Fail>();
            public HashSet<long> Swapped = new HashSet<long>();
            public HashSet<long> Resized = new HashSet<long>();
        }

        /// <summary>
        /// Failure preprocessor shared by both transactions. It records and deletes warnings,
        /// clears dimension failures by resolving them or deleting the dimensions, and while
        /// ResizeMode is on resolves system-disconnect failures and records those elements in
        /// SysOut. Any other error is recorded and forces a rollback.
        /// </summary>
        private class Catcher : IFailuresPreprocessor
        {
            public List<Fail> Fails = new List<Fail>();
            public List<long> SysOut = new List<long>();
            public List<string> DimsRemoved = new List<string>();
            public bool ResizeMode = true;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool rollBack = false;
                bool resolved = false;
                Document document = null;
                try
                {
                    document = fa.GetDocument();
                }
                catch { }
                foreach (FailureMessageAccessor msg in fa.GetFailureMessages())
                {
                    var ids = new List<long>();
                    var what = new List<string>();
                    var dims = new List<string>();
                    var dimIds = new List<ElementId>();
                    var all = new List<ElementId>();
                    try
                    {
                        // Failing and additional ids are both described; only failing ids go into
                        // Ids and SysOut.
                        all.AddRange(msg.GetFailingElementIds());
                    }
                    catch { }
                    try
                    {
                        all.AddRange(msg.GetAdditionalElementIds());
                    }
                    catch { }
                    try
                    {
                        foreach (ElementId id in msg.GetFailingElementIds()) ids.Add(HidePipesCommand.Id(id));
                    }
                    catch { }
                    foreach (ElementId id in all)
                    {
                        Element el = null;
                        try
                        {
                            el = document != null ? document.GetElement(id) : null;
                        }
                        catch { }
                        string line = HidePipesCommand.Id(id) + " = " + ChangeSizeEngine.What(el);
                        if (!what.Contains(line)) what.Add(line);
                        // Dimensions among the named elements are kept apart so they can be
                        // deleted if the failure cannot be resolved.
                        if (el is Dimension && !dims.Contains(line))
                        {
                            dims.Add(line);
                            dimIds.Add(id);
                        }
                    }

                    FailureSeverity severity = msg.GetSeverity();
                    string text = msg.GetDescriptionText();
                    if (severity == FailureSeverity.Warning)
                    {
                        Fails.Add(new Fail { Warn = true, Text = text, Ids = ids, What = what });
                        fa.DeleteWarning(msg);
                        continue;
                    }

                    string upper = (text ?? "").ToUpperInvariant();
                    // && binds tighter than ||, so this matches a text containing DIMENSION that
                    // either mentions an invalid reference or names dimension elements.
                    if (upper.Contains("DIMENSION") && (upper.Contains("REFERENCE") && upper.Contains("INVALID") || dimIds.Count > 0))
                    {
                        bool fixedIt = false;
                        if (msg.HasResolutions())
                        {
                            try
                            {
                                fa.ResolveFailure(msg);
                                fixedIt = true;
                            }
                            catch { }
                        }
                        if (!fixedIt && dimIds.Count > 0)
                        {
                            try
                            {
                                fa.DeleteElements(dimIds);
                                fixedIt = true;
                            }
                            catch { }
                        }
                        if (fixedIt)
                        {
                            // A resolved failure that named no dimension element is logged using
                            // all the element lines it named.
                            if (dims.Count == 0) dims.AddRange(what);
                            foreach (string line in dims)
                            {
                                if (!DimsRemoved.Contains(line)) DimsRemoved.Add(line);
                            }
                            resolved = true;
                            continue;
                        }
                    }
                    // Only during resizing: a system-disconnect failure with a resolution is
                    // resolved, and its failing elements are recorded for rejoining later.
                    if (ResizeMode && upper.Contains("SYSTEM") && upper.Contains("DISCONNECT") && msg.HasResolutions())
                    {
                        try
                        {
                            fa.ResolveFailure(msg);
                            SysOut.AddRange(ids);
                            resolved = true;
                            continue;
                        }
                        catch { }
                    }
                    Fails.Add(new Fail { Warn = false, Text = text, Ids = ids, What = what });
                    rollBack = true;
                }
                // Any unhandled error forces rollback even if other messages were resolved; with
                // something resolved the commit proceeds; otherwise processing continues normally.
                if (rollBack) return FailureProcessingResult.ProceedWithRollBack;
                if (resolved) return FailureProcessingResult.ProceedWithCommit;
                return FailureProcessingResult.Continue;
            }
        }
    }
}
