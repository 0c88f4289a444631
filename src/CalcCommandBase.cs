/*
 * Runs a flow-based sizing calculation over Revit duct or pipe elements and writes a velocity and
 * a loss per metre into named parameters, all inside one transaction that the user either saves or
 * undoes. Execute passes a licence check, then collects the selected elements of the subclass's
 * categories or, when the selection has none, every element of those categories. Run hands each
 * element to the subclass's Calc, which reads inputs through Read/Num in display units, and Write
 * converts results back to internal units. Each step appends to a shared report list, which
 * WriteReport saves before the Save/Cancel dialog and again with the outcome.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace VelreRel
{
    // ------------------------------------------------------------------
    // Hydraulic calculators, sharing one write path.
    // ------------------------------------------------------------------
    // Every run also writes a report file, so the outcome can be read back
    // afterwards.
    public abstract partial class CalcCommandBase : IExternalCommand
    {
        /// <summary>
        /// Set from the active document at the start of ExecuteLicensed; Read, DispUnit and Run all
        /// depend on it being set first.
        /// </summary>
        protected Document doc;

        // ---- what the subclass supplies ----
        protected abstract string Title { get; }
        /// <summary>
        /// Prefix of the report file name, followed by a timestamp in WriteReport.
        /// </summary>
        protected abstract string ReportName { get; }
        /// <summary>
        /// Categories handled; used both to filter the selection and to collect the whole model
        /// when the selection yields nothing.
        /// </summary>
        protected abstract BuiltInCategory[] Cats { get; }
        /// <summary>
        /// Only reported and checked against seenParams for the missing-parameter warning; each
        /// Calc reads its flow by its own literal name.
        /// </summary>
        protected abstract string FlowParam { get; }
        protected abstract string VelParam { get; }
        protected abstract string LossParam { get; }
        protected abstract string VelUnit { get; }
        protected abstract string LossUnit { get; }
        // returns velocity and loss per metre for one element
        protected abstract Row Calc(Element e);

        // ================================================================ report
        private readonly List<string> report = new List<string>();
        /// <summary>
        /// Names that Read found on an element or its type, even with no value; used to warn when
        /// FlowParam never appeared anywhere.
        /// </summary>
        private readonly HashSet<string> seenParams = new HashSet<string>();
        /// <summary>
        /// Null becomes an empty line so string.Join in WriteReport never meets a null entry.
        /// </summary>
        private void Say(string s) { report.Add(s ?? ""); }

        /// <summary>
        /// Fixed decimals with a dot separator regardless of the user's locale, e.g. F(1.23456, 2)
        /// gives "1.23".
        /// </summary>
        protected static string F(double v, int dec)
        {
            return v.ToString("F" + dec, CultureInfo.InvariantCulture);
        }

        // ElementId.Value exists from Revit 2024 on; older versions only
        // have IntegerValue.
        protected static long Id(ElementId id)
        {
            // Probing by reflection lets one build run on both API generations without compiling
            // against either property.
            PropertyInfo p = typeof(ElementId).GetProperty("Value");
            if (p != null) return Convert.ToInt64(p.GetValue(id));
            return Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }

        /// <summary>
        /// Upper-cases and drops everything but A-Z and 0-9, so "p/loss" and "P Loss" both become
        /// "PLOSS" and "F.U" becomes "FU".
        /// </summary>
        private static string Norm(string s)
        {
            return Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        }

        // Exact name first; otherwise a match that ignores case, spaces and
        // punctuation.
        private static List<Parameter> Params(Element e, string name)
        {
            // Always returns a list, empty when nothing matches, so callers test Count rather than
            // null.
            List<Parameter> found = new List<Parameter>();
            if (e == null) return found;

            // Any API exception is swallowed so a lookup failure falls through to the looser match
            // instead of stopping the run.
            try { found.AddRange(e.GetParameters(name)); } catch { }
            if (found.Count > 0) return found;

            // The loose match can return several parameters, for instance a built-in and a shared
            // one whose names differ only in spacing.
            string key = Norm(name);
            try
            {
                foreach (Parameter p in e.Parameters)
                    if (Norm(p.Definition.Name) == key) found.Add(p);
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Keyed by the data type's TypeId string, so each spec's format options are fetched from
        /// the document once per command run.
        /// </summary>
        private readonly Dictionary<string, ForgeTypeId> unitCache =
            new Dictionary<string, ForgeTypeId>();

        // The unit a parameter is shown in, from the document's units,
        // cached per data type.
        private ForgeTypeId DispUnit(Parameter p)
        {
            // Returns null on any failure; callers then use the raw internal value unconverted.
            try
            {
                ForgeTypeId dt = p.Definition.GetDataType();
                ForgeTypeId u;
                if (!unitCache.TryGetValue(dt.TypeId, out u))
                {
                    u = doc.GetUnits().GetFormatOptions(dt).GetUnitTypeId();
                    unitCache[dt.TypeId] = u;
                }
                return u;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only double parameters with a measurable spec go through unit conversion; plain numbers
        /// such as counts or ratios are passed through as stored.
        /// </summary>
        private static bool Measurable(Parameter p)
        {
            try
            {
                return p.StorageType == StorageType.Double &&
                       UnitUtils.IsMeasurableSpec(p.Definition.GetDataType());
            }
            catch { return false; }
        }

        // Reads the named parameter from the element, then from its type,
        // in the display unit. Editable parameters are tried before
        // read-only ones.
        protected double? Read(Element e, string name)
        {
            // GetElement can yield null when there is no type; Params returns an empty list for
            // null, so the loop just moves on.
            Element type = null;
            try { type = doc.GetElement(e.GetTypeId()); } catch { }

            // Instance values win: the type is consulted only if the element has no matching
            // parameter at all or none of its matches gives a value.
            foreach (Element src in new Element[] { e, type })
            {
                List<Parameter> ps = Params(src, name);
                if (ps.Count == 0) continue;

                // Recorded as soon as the name exists, before any value is checked.
                seenParams.Add(name);
                // Editable parameters sort first (0 before 1); OrderBy is stable, so within each
                // group the original order is kept.
                foreach (Parameter p in ps.OrderBy(q => q.IsReadOnly ? 1 : 0))
                {
                    try
                    {
                        // A parameter without a value is skipped so the next candidate, or the
                        // type, can supply one.
                        if (!p.HasValue) continue;
                        switch (p.StorageType)
                        {
                            case StorageType.Double:
                            double v = p.AsDouble();
                            // Internal value returned as is, since there is no display unit to
                            // convert to.
                            if (!Measurable(p)) return v;
                            ForgeTypeId u = DispUnit(p);
                            // E.g. a diameter stored in feet comes back in the document's display
                            // unit, such as millimetres if the project shows those.
                            return u != null ? UnitUtils.ConvertFromInternalUnits(v, u) : v;

                            case StorageType.Integer:
                            return p.AsInteger();

                            case StorageType.String:
                            // Takes the first number found in the text: "DN 50 mm" gives 50, "-3.5
                            // bar" gives -3.5, and "1,5" gives 1 because a comma is not matched as
                            // a decimal point.
                            Match m = Regex.Match(p.AsString() ?? "", @"[-+]?\d+(\.\d+)?");
                            if (m.Success)
                                return double.Parse(m.Value, CultureInfo.InvariantCulture);
                            break;
                        }
                    }
                    catch { }
                }
            }
            // Null when neither the element nor its type had a readable value, which Num turns
            // into 0.
            return null;
        }

        /// <summary>
        /// Missing or unreadable parameters count as 0, so Calc never has to handle null inputs.
        /// </summary>
        protected double Num(Element e, string name)
        {
            double? v = Read(e, name);
            return v.HasValue ? v.Value : 0.0;
        }

        // ================================================================= write
        // Converts from the display unit. Returns null on success, otherwise
        // the reason.
        private string Write(Element e, string name, double v)
        {
            // Uses the same exact-then-loose name matching as Read, but on the element only; the
            // type is never written.
            List<Parameter> ps = Params(e, name);
            if (ps.Count == 0) return "no '" + name + "' parameter";

            // Only the first editable match is set; other matching parameters keep their values.
            Parameter p = ps.FirstOrDefault(q => !q.IsReadOnly);
            if (p == null) return "'" + name + "' is read-only";

            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        // Mirrors Read: the value is taken to be in the display unit and converted
                        // back to internal units before setting.
                        if (Measurable(p))
                        {
                            ForgeTypeId u = DispUnit(p);
                            p.Set(u != null ? UnitUtils.ConvertToInternalUnits(v, u) : v);
                        }
                        else p.Set(v);
                        break;
                    case StorageType.Integer:
                        // Math.Round defaults to banker's rounding, so 2.5 is stored as 2 and 3.5
                        // as 4.
                        p.Set((int)Math.Round(v));
                        break;
                    case StorageType.String:
                        // Invariant culture keeps a dot as decimal separator in the stored text.
                        p.Set(v.ToString(CultureInfo.InvariantCulture));
                        break;
                    default:
                        return "'" + name + "' has an unsupported type";
                }
                return null;
            }
            catch (Exception ex)
            {
                // Only the first line of the exception message is kept, so identical failures
                // group under one key in Summary.Why.
                return "'" + name + "': " + ex.Message.Split('\n')[0];
            }
        }

        private static string CatName(Element e)
        {
            // "?" stands in both when the element has no category and when reading it throws.
            try { return e.Category != null ? e.Category.Name : "?"; }
            catch { return "?"; }
        }

        // --------------------------------------------------------------- result
        protected class Row
        {
            /// <summary>
            /// Velocity for one element; anything not above 0 means the element is skipped and left
            /// unchanged.
            /// </summary>
            public double V;
            public double Loss;
            /// <summary>
            /// Free text describing the inputs, shown in the report's inputs column; holds the
            /// error text when Calc throws.
            /// </summary>
            public string Inputs = "";
            /// <summary>
            /// Optional extra text appended to the report line only when non-empty.
            /// </summary>
            public string Note = "";
        }

        private class Summary
        {
            /// <summary>
            /// Scanned counts all elements; each one then lands in exactly one of Written, Zero or
            /// Failed.
            /// </summary>
            public int Scanned, Written, Zero, Failed;
            /// <summary>
            /// Start at 0 and are only raised by elements that were written, so they stay 0 when
            /// nothing was written.
            /// </summary>
            public double VMax, LossMax;
            public string VMaxAt = "", LossMaxAt = "";
            /// <summary>
            /// Counts how often each write-failure reason occurred; Lines shows the four most
            /// frequent.
            /// </summary>
            public Dictionary<string, int> Why = new Dictionary<string, int>();
        }

        // ============================================================== execute
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // When the licence check fails the command ends as Cancelled without reading or
            // changing the document.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;

            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // Revit can call the command with no project open, so the document is checked before
            // anything else.
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            doc = uidoc.Document;

            // Built-in category ids equal the enum's numeric value, so casting each category to
            // long makes it directly comparable with Id(el.Category.Id).
            HashSet<long> wanted = new HashSet<long>(Cats.Select(c => (long)c));
            List<Element> working = new List<Element>();
            try
            {
                // Selected elements of other categories are ignored; if none match, the selection
                // is treated as empty.
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Element el = doc.GetElement(id);
                    if (el != null && el.Category != null &&
                        wanted.Contains(Id(el.Category.Id))) working.Add(el);
                }
            }
            catch { }
            // Remembers which source was used so the report and dialogs can say "selection" or
            // "whole model".
            bool fromSel = working.Count > 0;

            if (!fromSel)
            {
                // Only instances are collected; element types of the same category are excluded.
                foreach (BuiltInCategory c in Cats)
                    working.AddRange(new FilteredElementCollector(doc)
                        .OfCategory(c).WhereElementIsNotElementType().ToElements());
            }

            if (working.Count == 0)
            {
                TaskDialog.Show(Title, "Nothing to calculate: no " +
                    string.Join(" / ", Cats.Select(CatTxt)) + " in this model.");
                return Result.Cancelled;
            }

            string savedTitle = Title;
            using (Transaction t = new Transaction(doc, savedTitle))
            {
                Summary s;
                try
                {
                    // Run executes inside the open transaction because Write sets parameters,
                    // which needs one.
                    t.Start();
                    s = Run(working, fromSel);
                }
                catch (Exception x)
                {
                    // Any exception escaping Run undoes every parameter already set, and a report
                    // is still written so the partial log can be read.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    Say("STOPPED: " + x.Message);
                    string rp = WriteReport();
                    TaskDialog.Show(savedTitle, "Stopped: " + x.Message +
                        (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                    return Result.Failed;
                }

                // Written before the dialog so the dialog can link to the file; the same path is
                // overwritten afterwards with the outcome.
                string rpt = WriteReport();
                // Short-circuits: with nothing written the Save dialog is skipped, save stays
                // false, and ShowNothing explains why.
                bool save = s.Written > 0 && AskSave(s, rpt, fromSel);
                if (s.Written == 0) ShowNothing(s, rpt, fromSel);

                // Rolling back undoes every write from Run, including velocities on elements whose
                // loss write failed.
                if (save) t.Commit(); else t.RollBack();

                Say("");
                Say(save ? "RESULT: SAVED" : "RESULT: CANCELLED - nothing was changed");
                // Rewrites the same file with the RESULT line appended; if the first write failed,
                // rpt is empty and a fresh timestamped file is attempted.
                WriteReport(rpt);
                return save ? Result.Succeeded : Result.Cancelled;
            }
        }

        private static string CatTxt(BuiltInCategory c)
        {
            // Readable plural names for the four categories the subclasses use; anything else
            // falls back to the enum name.
            switch (c)
            {
                case BuiltInCategory.OST_PipeCurves:
                    return "pipes";
                case BuiltInCategory.OST_FlexPipeCurves:
                    return "flex pipes";
                case BuiltInCategory.OST_DuctCurves:
                    return "ducts";
                case BuiltInCategory.OST_FlexDuctCurves:
                    return "flex ducts";
                default:
                    return c.ToString();
            }
        }

        // ------------------------------------------------------------------ run
        private Summary Run(List<Element> els, bool fromSel)
        {
            Summary s = new Summary();
            // Set once up front so the report header and the totals use the same count.
            s.Scanned = els.Count;

            Say(Title + "   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("Model: " + doc.Title);
            Say("Elements: " + els.Count + " " + string.Join(" + ", Cats.Select(CatTxt)) +
                (fromSel ? " (the selection)" : " (the whole model)"));
            Say("Flow read from: " + FlowParam +
                "     written: " + VelParam + " (" + VelUnit + "), " +
                LossParam + " (" + LossUnit + ")");
            // Doubles as the rule Run enforces: an element whose velocity is 0 or less is never
            // written.
            Say("Only elements with a velocity > 0 are written; the others keep their values.");
            Say("");
            Say("Id | category | system | inputs | " + VelParam + " | " + LossParam + " | status");

            foreach (Element e in els)
            {
                Row r;
                // A throwing Calc does not stop the loop; the empty Row has V = 0, so the element
                // is counted as skipped with the error in its inputs column.
                try { r = Calc(e); }
                catch (Exception x)
                {
                    r = new Row();
                    r.Inputs = "error: " + x.Message.Split('\n')[0];
                }

                string status;
                if (r.V > 0)
                {
                    // Both writes are attempted even if the first fails, so every reason is
                    // reported; a successful velocity write stays in the transaction when the loss
                    // write fails.
                    string wrote = Write(e, VelParam, r.V);
                    string wroteLoss = Write(e, LossParam, r.Loss);
                    if (wrote == null && wroteLoss == null)
                    {
                        status = "written";
                        s.Written++;
                        string where = Id(e.Id) + " (" + SysName(e) + ")";
                        // Strict comparison keeps the first element reaching the maximum, so with
                        // equal velocities the earlier element is named.
                        if (r.V > s.VMax) { s.VMax = r.V; s.VMaxAt = where; }
                        if (r.Loss > s.LossMax) { s.LossMax = r.Loss; s.LossMaxAt = where; }
                    }
                    else
                    {
                        status = "NOT WRITTEN: " +
                            string.Join("; ", new[] { wrote, wroteLoss }.Where(x => x != null));
                        s.Failed++;
                        // Each reason counts separately, so one element failing both writes adds
                        // to two entries in Why while Failed rises by one.
                        foreach (string w in new[] { wrote, wroteLoss }.Where(x => x != null))
                            s.Why[w] = (s.Why.ContainsKey(w) ? s.Why[w] : 0) + 1;
                    }
                }
                else
                {
                    status = "skipped (no flow or no size)";
                    s.Zero++;
                }

                Say(Id(e.Id) + " | " + CatName(e) + " | " + SysName(e) + " | " +
                    r.Inputs + " | " + F(r.V, 4) + " | " + F(r.Loss, 4) + " | " +
                    status + (r.Note.Length > 0 ? " | " + r.Note : ""));
            }

            Say("");
            Say("Written: " + s.Written + "   skipped (velocity 0): " + s.Zero +
                "   could not write: " + s.Failed);
            // Flags a likely misspelt or missing flow parameter, the usual cause of every element
            // being skipped.
            if (!seenParams.Contains(FlowParam))
                Say("! No element has a '" + FlowParam + "' parameter.");
            return s;
        }

        // Lines that go into the Save / Cancel dialog and the result window.
        private string Lines(Summary s, bool fromSel)
        {
            // Built from Summary alone, so the Save dialog and the nothing-written dialog show the
            // same text.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine((fromSel ? "Selection: " : "Whole model: ") + s.Scanned + " " +
                          string.Join(" + ", Cats.Select(CatTxt)));
            sb.AppendLine("Flow from: " + FlowParam);
            sb.AppendLine("Written (" + VelParam + " + " + LossParam + "): " + s.Written);
            sb.AppendLine("Skipped - no flow or no size (left as they were): " + s.Zero);
            // Maxima are shown only when something was written; otherwise they would be 0 with an
            // empty location.
            if (s.Written > 0)
            {
                sb.AppendLine("Highest velocity: " + F(s.VMax, 2) + " " + VelUnit + "  at " + s.VMaxAt);
                sb.AppendLine("Highest " + LossParam + ": " + F(s.LossMax, 2) + " " + LossUnit + "  at " + s.LossMaxAt);
            }
            if (!seenParams.Contains(FlowParam))
                sb.AppendLine("! No element has a '" + FlowParam + "' parameter");
            if (s.Failed > 0)
            {
                sb.AppendLine("Could not write: " + s.Failed);
                // Most frequent reasons first, at most four, to keep the dialog short; the report
                // holds every line.
                foreach (KeyValuePair<string, int> w in
                         s.Why.OrderByDescending(x => x.Value).Take(4))
                    sb.AppendLine("   " + w.Key + " (" + w.Value + ")");
            }
            return sb.ToString();
        }

        private bool AskSave(Summary s, string rpt, bool fromSel)
        {
            // Opening the report closes the dialog, so it is shown again
            // afterwards.
            while (true)
            {
                // A new dialog is built on each pass because the previous one has already closed.
                TaskDialog td = new TaskDialog(Title);
                td.MainInstruction = "Calculated - save it to the model?";
                td.MainContent = Lines(s, fromSel);
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    "Save", "Keep the values in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    "Cancel", "Undo everything");
                // The report link is offered only when the report file was actually written.
                if (rpt.Length > 0)
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                // Lets the dialog be closed with Escape or the close button, which returns a
                // result other than CommandLink1 and therefore counts as Cancel.
                td.AllowCancellation = true;
                TaskDialogResult r = td.Show();

                if (r == TaskDialogResult.CommandLink3)
                {
                    // Opening the report in Notepad returns control at once; any failure is
                    // ignored and the dialog is shown again.
                    try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
                    continue;
                }
                // Only the Save link commits; Cancel, closing the dialog, or any other result
                // rolls back.
                return r == TaskDialogResult.CommandLink1;
            }
        }

        private void ShowNothing(Summary s, string rpt, bool fromSel)
        {
            // Shown instead of the Save dialog when no element was written; the transaction is
            // then rolled back.
            TaskDialog td = new TaskDialog(Title);
            td.MainInstruction = "Nothing was written";
            td.MainContent = Lines(s, fromSel) + "\nCheck that " + FlowParam +
                " has values." + (rpt.Length > 0 ? "\n\nReport: " + rpt : "");
            td.Show();
        }

        // Writes the report to %APPDATA%\VelreRel\Calc, or over the given
        // path. Returns the path, or "" when it could not be written.
        private string WriteReport(string path = null)
        {
            try
            {
                // An empty path, as returned after a failed write, also produces a new timestamped
                // path.
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "VelreRel", "Calc");
                    Directory.CreateDirectory(dir);
                    // Seconds in the timestamp keep two runs in the same minute from sharing a
                    // file; a second run in the same second overwrites the first.
                    path = Path.Combine(dir, ReportName + "_" +
                        DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // Written with a UTF-8 byte order mark, so Notepad and other Windows editors read
                // non-ASCII text correctly.
                File.WriteAllText(path, string.Join(Environment.NewLine, report),
                                  new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }
    }

    // ==================================================================
    // ducts
    // ==================================================================
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DuctCalcCommand : CalcCommandBase
    {
        protected override string Title { get { return "DUCT CALC"; } }
        protected override string ReportName { get { return "DuctCalc"; } }
        /// <summary>
        /// A new array on each read; both rigid and flexible ducts are processed.
        /// </summary>
        protected override BuiltInCategory[] Cats
        {
            get { return new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves }; }
        }
        protected override string FlowParam { get { return "FLOW DU"; } }
        protected override string VelParam { get { return "Velocity"; } }
        protected override string LossParam { get { return "p/loss"; } }
        protected override string VelUnit { get { return "m/s"; } }
        protected override string LossUnit { get { return "Pa/m"; } }

        protected override Row Calc(Element e)
        {
            // Reads the literal name, which must stay in step with FlowParam for the warning and
            // report to match.
            double flow = Num(e, "FLOW DU");
            double dr = Num(e, "Diameter");

            Row r = new Row();
            double v, rl;
            // A positive diameter marks a round duct; otherwise width and height are read and the
            // duct is treated as rectangular.
            if (dr > 0)
            {
                CalcCore.DuctRound(dr, flow, out v, out rl);
                r.Inputs = "D " + F(dr, 0) + " mm, " + F(flow, 1) + " L/s";
            }
            else
            {
                // Both are read only for non-round ducts; a missing one becomes 0 through Num.
                double w = Num(e, "Width"), h = Num(e, "Height");
                CalcCore.DuctRect(w, h, flow, out v, out rl);
                // E.g. 600x300 mm with 250 L/s reads "600x300 mm, 250.0 L/s" in the report's
                // inputs column.
                r.Inputs = F(w, 0) + "x" + F(h, 0) + " mm, " + F(flow, 1) + " L/s";
            }
            r.V = v; r.Loss = rl;
            return r;
        }
    }

    // ==================================================================
    // chw pipes
    // ==================================================================
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ChwCalcCommand : CalcCommandBase
    {
        protected override string Title { get { return "CHW PIPE CALC"; } }
        protected override string ReportName { get { return "ChwCalc"; } }
        protected override BuiltInCategory[] Cats
        {
            // Chilled-water calculation takes rigid and flexible pipes, unlike the two WS
            // commands, which take rigid pipes only.
            get { return new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves }; }
        }
        protected override string FlowParam { get { return "ADDITIONAL FLOW"; } }
        protected override string VelParam { get { return "Velocity"; } }
        protected override string LossParam { get { return "p/loss"; } }
        protected override string VelUnit { get { return "m/s"; } }
        protected override string LossUnit { get { return "Pa/m"; } }

        protected override Row Calc(Element e)
        {
            // Flow comes from "ADDITIONAL FLOW", matching FlowParam, and is reported with two
            // decimals.
            double fl = Num(e, "ADDITIONAL FLOW");
            double dr = Num(e, "Diameter");
            double v, rl;
            // CalcCore returns velocity and loss per metre through out parameters; an element is
            // written only if the returned velocity is above 0.
            CalcCore.Chw(dr, fl, out v, out rl);
            Row r = new Row();
            r.V = v; r.Loss = rl;
            r.Inputs = "D " + F(dr, 0) + " mm, " + F(fl, 2) + " L/s";
            return r;
        }
    }

    // ==================================================================
    // ws pipes
    // ==================================================================
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WsCalcCommand : CalcCommandBase
    {
        protected override string Title { get { return "WS PIPE CALC"; } }
        protected override string ReportName { get { return "WsCalc"; } }
        protected override BuiltInCategory[] Cats
        {
            // Rigid pipes only; flexible pipes are never collected or taken from the selection.
            get { return new[] { BuiltInCategory.OST_PipeCurves }; }
        }
        protected override string FlowParam { get { return "F.U"; } }
        /// <summary>
        /// Writes to separate WS parameters, so the CHW values on the same pipes are left
        /// untouched.
        /// </summary>
        protected override string VelParam { get { return "WS velocity"; } }
        protected override string LossParam { get { return "WS p/loss"; } }
        protected override string VelUnit { get { return "m/s"; } }
        protected override string LossUnit { get { return "Pa/m"; } }

        protected override Row Calc(Element e)
        {
            Row r = new Row();

            // The input is in fixture units; CalcCore.WsSame also returns the flow in L/s and an
            // inside diameter, both shown in the report.
            double fu = Num(e, "F.U");
            double dr = Num(e, "Diameter");
            double v, rl, lps, id;
            CalcCore.WsSame(dr, fu, out v, out rl, out lps, out id);
            r.V = v; r.Loss = rl;
            // Example line: "D 25 mm (ID 21.50), 10.0 FU = 0.4500 L/s", with the ID and L/s as
            // returned by CalcCore.
            r.Inputs = "D " + F(dr, 0) + " mm (ID " + F(id, 2) + "), " + F(fu, 1) + " FU = " + F(lps, 4) + " L/s";
            return r;
        }
    }

    // ==================================================================
    // ws pipes +1 size
    // ==================================================================
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WsUpCalcCommand : CalcCommandBase
    {
        /// <summary>
        /// Same inputs and output parameters as WsCalcCommand, so running either one overwrites the
        /// other's values.
        /// </summary>
        protected override string Title { get { return "WS PIPE CALC +1 SIZE"; } }
        protected override string ReportName { get { return "WsUpCalc"; } }
        protected override BuiltInCategory[] Cats
        {
            get { return new[] { BuiltInCategory.OST_PipeCurves }; }
        }
        protected override string FlowParam { get { return "F.U"; } }
        protected override string VelParam { get { return "WS velocity"; } }
        protected override string LossParam { get { return "WS p/loss"; } }
        protected override string VelUnit { get { return "m/s"; } }
        protected override string LossUnit { get { return "Pa/m"; } }

        protected override Row Calc(Element e)
        {
            Row r = new Row();

            double fu = Num(e, "F.U");
            double dr = Num(e, "Diameter");
            double v, rl, lps, id;
            double best;
            // Besides velocity and loss, CalcCore.WsUp returns in best the diameter it actually
            // used for the calculation.
            CalcCore.WsUp(dr, fu, out v, out rl, out lps, out id, out best);
            r.V = v; r.Loss = rl * 10000;
            r.Inputs = "D " + F(dr, 0) + " -> " + F(best, 0) + " mm (ID " + F(id, 2) + "), " + F(fu, 1) + " FU = " + F(lps, 4) + " L/s";
            // The note appears only when the size used differs from the modelled diameter; the
            // Diameter parameter itself is never written.
            r.Note = (best != dr) ? "calculated as " + F(best, 0) + " mm (the pipe itself is not resized)" : "";
            return r;
        }
    }
}
