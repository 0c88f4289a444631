/*
 * Exports one Navisworks NWC file per chosen 3D view as a Revit external command. After a license
 * check it passes the form the publish set names and a loader delegate that collects views for a
 * set, then saves the settings the form returns. For each ticked view it builds a file name from
 * the template, makes it unique, moves any existing file aside, sets the export options by
 * reflection and exports, recording one NwcRow per view. Option problems go into a shared notes
 * list across all views, and the rows and notes end up in a CSV log and a summary dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    // ====================================================================
    //  NWC EXPORT
    //
    //  ONE Revit Document.Export(string folder, string name, NavisworksExportOptions) call
    //  PER 3D VIEW.
    //
    //  NavisworksExportOptions.ViewId is set to the view being exported and
    //  ExportScope is set to View so the document export honours ViewId.
    // ====================================================================

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class NwcCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // If the license check fails, the command stops here with Cancelled, before any dialog
            // or export.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;
            List<string> exporterNotes = new List<string>();

            List<string> setNames = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>().Select(v => v.Name).OrderBy(n => n).ToList();
            // The form calls this for each set it shows; an exception from CollectViews, such as a
            // missing set, is added to Skipped instead of escaping into the form.
            Func<string, NwcViewSet> loader = delegate(string setName)
            {
                NwcViewSet r = new NwcViewSet();
                try { r.Views = CollectViews(doc, setName, r.Skipped); } catch (Exception e) { r.Skipped.Add(e.Message); }
                return r;
            };

            NwcSettings s = NwcSettings.Load();
            List<View3D> views;
            using (NwcForm f = new NwcForm(s, setNames, loader))
            {
                // Any result but OK returns before the settings are saved, so a cancelled dialog
                // leaves the stored settings unchanged.
                if (f.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                s = f.Result;
                views = f.SelectedViews;
            }
            // Settings are saved before the empty-selection check, so they persist even when
            // nothing gets exported.
            s.Save();

            if (views == null || views.Count == 0)
            {
                TaskDialog.Show("VelreRel", "No view was ticked, nothing to export.");
                return Result.Cancelled;
            }
            Directory.CreateDirectory(s.Folder);

            List<NwcRow> rows = new List<NwcRow>();
            // Names are stored lowercased so two views that differ only in case, such as "Level 1"
            // and "level 1", are treated as a clash.
            HashSet<string> namesUsed = new HashSet<string>();
            DateTime started = DateTime.Now;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            foreach (View3D view in views)
            {
                NwcRow row = new NwcRow { View = view.Name };
                DateTime one = DateTime.Now;
                try
                {
                    string name = BuildName(doc, view, s.Template, row.Errors);
                    // On a clash the element id is appended and sanitized again, e.g. a second
                    // "Level 1" becomes "Level 1_12345".
                    if (!namesUsed.Add(name.ToLowerInvariant())) { name = Sanitize(name + "_" + IdValue(view.Id)); namesUsed.Add(name.ToLowerInvariant()); }
                    string path = Path.Combine(s.Folder, name + ".nwc");
                    row.File = path;
                    // A skipped row is added and the loop continues before timing, so its Seconds
                    // keeps its default value.
                    if (File.Exists(path) && !s.Overwrite) { row.Status = "SKIPPED"; row.Errors.Add("file exists, overwrite is off"); rows.Add(row); continue; }

                    string aside;
                    // Export is attempted only when MoveAside reports success; otherwise the row
                    // is marked FAILED and whatever MoveAside added to Errors explains why.
                    if (!ExportCommand.MoveAside(path, out aside, row.Errors, "NWC")) { row.Status = "FAILED"; }
                    else
                    {
                        try
                        {
                            NavisworksExportOptions opt = BuildOptions(view, s, exporterNotes);
                            // Export takes the folder and a name without extension, which is why
                            // the expected path was built with ".nwc" above.
                            doc.Export(s.Folder, name, opt);
                            // Status comes from whether the expected file now exists, not just
                            // from the call returning.
                            row.Status = File.Exists(path) ? "OK" : "FAILED";
                            if (row.Status == "FAILED") row.Errors.Add("no file produced - is the Navisworks Exporter installed for this Revit?");
                        }
                        catch (Exception e) { row.Status = "FAILED"; row.Errors.Add(e.Message.Split('\n')[0]); }
                        // FinishAside runs after both success and failure and is told which one
                        // happened.
                        ExportCommand.FinishAside(path, aside, row.Status == "OK", row.Errors);
                    }
                }
                catch (Exception e) { row.Status = "FAILED"; row.Errors.Add(e.Message.Split('\n')[0]); }
                // Time per view is rounded to one decimal, e.g. 12.347 s is logged as 12.3.
                row.Seconds = Math.Round((DateTime.Now - one).TotalSeconds, 1);
                rows.Add(row);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            string log = WriteLog(doc, s.Folder, rows);
            ShowSummary(s, rows, exporterNotes, log, started);
            // Succeeded is returned even when every row failed; per-view results are reported
            // through the log and the summary.
            return Result.Succeeded;
        }

        // ---- 3D views: a publish set, or everything -------------------------------------
        private static List<View3D> CollectViews(Document doc, string setName, List<string> skipped)
        {
            // Only the set branch reports skipped views; the whole-document branch silently
            // ignores templates.
            List<View3D> views = new List<View3D>();
            HashSet<long> seen = new HashSet<long>();
            // For set members, anything that is not a non-template 3D view is recorded in skipped
            // by name; the seen set keeps a view listed twice from being added twice.
            Action<Element> add = delegate(Element e)
            {
                View v = e as View;
                if (v == null || !seen.Add(IdValue(v.Id))) return;
                View3D v3 = v as View3D;
                if (v3 != null && !v3.IsTemplate) views.Add(v3); else skipped.Add(v.Name);
            };

            // A blank set name means every non-template 3D view in the document.
            if (string.IsNullOrWhiteSpace(setName))
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                {
                    View3D v = e as View3D;
                    if (v != null && !v.IsTemplate && seen.Add(IdValue(v.Id))) views.Add(v);
                }
            }
            else
            {
                ViewSheetSet set = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().FirstOrDefault(v => v.Name == setName);
                if (set == null) throw new Exception("Publish set not found: " + setName);
                foreach (View setView in set.Views) add(doc.GetElement(setView.Id));
            }
            // Sorted by NaturalCompare so numbered names come out in numeric order.
            views.Sort(delegate(View3D a, View3D b) { return NaturalCompare(a.Name, b.Name); });
            return views;
        }

        private static long IdValue(ElementId id)
        {
            // Uses the Value property when the loaded API has it and otherwise IntegerValue, so
            // the same code runs against either form of ElementId.
            PropertyInfo pi = typeof(ElementId).GetProperty("Value");
            if (pi != null) return Convert.ToInt64(pi.GetValue(id));
            return Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }

        private static int NaturalCompare(string a, string b)
        {
            // Splitting on a captured digit group keeps the digit runs as their own elements:
            // "View10" gives "View", "10", "".
            Regex r = new Regex(@"(\d+)");
            string[] pa = r.Split(a ?? ""), pb = r.Split(b ?? "");
            for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
            {
                int x, y;
                // Two numeric parts compare as numbers, so "View9" sorts before "View10"; other
                // parts, or digit runs too long for int, compare as text ignoring case.
                int c = (int.TryParse(pa[i], out x) && int.TryParse(pb[i], out y)) ? x.CompareTo(y) : string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
            }
            // With all shared parts equal, the name that splits into fewer parts sorts first.
            return pa.Length.CompareTo(pb.Length);
        }

        // ---- file name from parameters: {View Name} {Sheet Number} {Project Number} . literal .

        private static string ParamText(Document doc, View v, string key)
        {
            string k = (key ?? "").Trim();
            // "View Name" and "Name" are resolved directly; any other key is looked up on the view
            // first, then on the project information.
            if (k.Equals("View Name", StringComparison.OrdinalIgnoreCase) || k.Equals("Name", StringComparison.OrdinalIgnoreCase)) return v.Name;
            Parameter p = v.LookupParameter(k) ?? doc.ProjectInformation.LookupParameter(k);
            // Null means missing or empty, which BuildName reports as an error, unlike an empty
            // string.
            if (p == null || !p.HasValue) return null;
            // Non-string parameters use their formatted display text rather than their raw stored
            // value.
            return p.StorageType == StorageType.String ? (p.AsString() ?? "") : (p.AsValueString() ?? "");
        }

        private static string BuildName(Document doc, View v, string template, List<string> errors)
        {
            string t = (template ?? "").Trim();
            if (t.Length == 0) t = "{View Name}";
            // A template without braces is treated as one parameter name if it resolves, so "Sheet
            // Number" becomes "{Sheet Number}"; otherwise the view name is used.
            if (!t.Contains("{"))
                t = ParamText(doc, v, t) != null ? "{" + t + "}" : "{View Name}";
            // Each {Key} is replaced and literal text is kept, e.g. "{Project Number}_{View Name}"
            // with P01 and Coord gives "P01_Coord"; an unresolved key becomes empty and adds an
            // error.
            string built = Regex.Replace(t, @"\{([^{}]+)\}", delegate(Match m)
            {
                string val = ParamText(doc, v, m.Groups[1].Value);
                if (val == null) errors.Add("parameter not found: " + m.Groups[1].Value);
                return val ?? "";
            });
            return Sanitize(built);
        }

        /// <summary>
        /// Invalid file name characters become '_', leading and trailing spaces and dots are
        /// trimmed, and the result is cut to 180 characters, so "A/B." becomes "A_B"; an empty
        /// result becomes "unnamed".
        /// </summary>
        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "unnamed";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim(' ', '.');
            if (name.Length > 180) name = name.Substring(0, 180);
            return name.Length == 0 ? "unnamed" : name;
        }

        // ---- options: set by reflection, tried by several names -------------------------
        private static void Set(object o, string[] names, object value, List<string> notes)
        {
            // Aliases are tried in order and the first writable one is used; the method returns
            // after it even when setting it threw, so later aliases are not tried.
            foreach (string n in names)
            {
                PropertyInfo pi = o.GetType().GetProperty(n);
                if (pi == null || !pi.CanWrite) continue;
                try { pi.SetValue(o, value, null); } catch (Exception e) { notes.Add("option refused: " + n + " - " + e.Message); }
                return;
            }
            notes.Add("option not in this Revit's API: " + string.Join(" / ", names));
        }

        private static object EnumByName(Type t, string wanted)
        {
            if (t == null) return null;
            // An exact name match, ignoring case, wins; failing that, the first member whose name
            // contains the text is used; null when nothing matches.
            foreach (string n in Enum.GetNames(t))
                if (string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)) return Enum.Parse(t, n);
            foreach (string n in Enum.GetNames(t))
                if (n.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) return Enum.Parse(t, n);
            return null;
        }

        private static NavisworksExportOptions BuildOptions(View3D view, NwcSettings s, List<string> notes)
        {
            NavisworksExportOptions o = new NavisworksExportOptions();
            // Every option goes through Set, so a property this API lacks or refuses adds a note
            // instead of stopping the export.
            Set(o, new[] { "ExportScope" }, EnumByName(typeof(NavisworksExportScope), "View"), notes);
            Set(o, new[] { "ViewId" }, view.Id, notes);
            Set(o, new[] { "Coordinates" }, EnumByName(typeof(NavisworksCoordinates), s.Coordinates), notes);
            Set(o, new[] { "Parameters" }, EnumByName(typeof(NavisworksParameters), s.Parameters), notes);
            Set(o, new[] { "ExportParts" }, s.Parts, notes);
            Set(o, new[] { "ExportElementIds" }, s.ElementIds, notes);
            Set(o, new[] { "ConvertElementProperties" }, s.Properties, notes);
            Set(o, new[] { "ExportLights", "ConvertLights" }, s.Lights, notes);
            Set(o, new[] { "ConvertLinkedCADFormats", "ExportLinkedCADFormats" }, s.LinkedCad, notes);
            Set(o, new[] { "ExportLinks" }, s.LinkedFiles, notes);
            Set(o, new[] { "ExportRoomAsAttribute" }, s.RoomAsAttribute, notes);
            Set(o, new[] { "ExportUrls" }, s.Urls, notes);
            Set(o, new[] { "DivideFileIntoLevels" }, s.DivideLevels, notes);
            Set(o, new[] { "ExportRoomGeometry" }, s.RoomGeometry, notes);
            Set(o, new[] { "FacetingFactor" }, s.Faceting, notes);
            Set(o, new[] { "FindMissingMaterials", "TryFindMissingMaterials" }, s.FindMaterials, notes);
            return o;
        }

        // ---- log and summary -------------------------------------------------------------
        private static string Q(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\""; }

        /// <summary>
        /// The file name carries a timestamp to the second, so separate runs write separate logs
        /// into the output folder.
        /// </summary>
        private static string WriteLog(Document doc, string folder, List<NwcRow> rows)
        {
            string path = Path.Combine(folder, "NWC_Export_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            try
            {
                StringBuilder csv = new StringBuilder();
                csv.AppendLine("Date,Revit,View,Status,File,Seconds,Errors");
                string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ver = doc.Application.VersionNumber + " (" + doc.Application.VersionBuild + ")";
                foreach (NwcRow r in rows)
                    csv.AppendLine(string.Join(",", Q(date), Q(ver), Q(r.View), Q(r.Status), Q(r.File), r.Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), Q(string.Join(" | ", r.Errors))));
                // The UTF8Encoding(true) writes a byte-order mark at the start of the file.
                File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
            }
            catch { return ""; }
            return path;
        }

        private static void ShowSummary(NwcSettings s, List<NwcRow> rows, List<string> notes, string log, DateTime started)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("3D views: " + rows.Count + "   time: " + Math.Round((DateTime.Now - started).TotalSeconds) + "s");
            sb.AppendLine("NWC  OK " + rows.Count(r => r.Status == "OK") + " / FAILED " + rows.Count(r => r.Status == "FAILED") + " / SKIPPED " + rows.Count(r => r.Status == "SKIPPED"));
            // Only the first eight failed rows are listed, so the dialog stays short for large
            // runs.
            List<NwcRow> problems = rows.Where(r => r.Status == "FAILED").Take(8).ToList();
            if (problems.Count > 0)
            {
                sb.AppendLine(); sb.AppendLine("Problems:");
                foreach (NwcRow r in problems) sb.AppendLine("  " + r.View + " - " + string.Join("; ", r.Errors));
            }
            // Notes are added once per exported view, so duplicates are removed and at most six
            // are shown.
            foreach (string n in notes.Distinct().Take(6)) sb.AppendLine("Note: " + n);

            TaskDialog td = new TaskDialog("VelreRel - NWC");
            td.MainInstruction = "NWC export finished";
            td.MainContent = sb.ToString();
            td.CommonButtons = TaskDialogCommonButtons.Close;
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open the output folder");
            if (!string.IsNullOrEmpty(log)) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Open the log file");
            TaskDialogResult tdr = td.Show();
            try
            {
                // Explorer opens the output folder, or opens the folder with the log file
                // selected; failures to launch it are ignored.
                if (tdr == TaskDialogResult.CommandLink1) System.Diagnostics.Process.Start("explorer.exe", "\"" + s.Folder + "\"");
                else if (tdr == TaskDialogResult.CommandLink2 && !string.IsNullOrEmpty(log)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + log + "\"");
            }
            catch { }
        }
    }
}
