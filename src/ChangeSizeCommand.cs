// ChangeSizeCommand.cs - "Change Size": resizes a selected pipe hook-up (pipes, flex pipes,
// fittings, valves) from its old size to a new one in place. Joints to what is not selected
// stay; the hook-up is lined up and reconnected, then the user saves or cancels.
//
// Revit may refuse a round (a type swap or a new size it cannot make). The whole round is then
// undone and run again without what it refused: a refused type swap goes to the connector and
// parameter stages, a refused resize keeps that element at the old size.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ChangeSizeCommand : IExternalCommand
    {
        private const string Title = "Change Size";
        /// <summary>Rounds tried at most before giving up on what Revit refuses.</summary>
        private const int Rounds = 4;

        /// <summary>A size in mm as the dialog shows it: "40", "32.5" (not rounded to "33").</summary>
        internal static string F(double v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            var picked = new List<Element>();
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element e = doc.GetElement(id);
                if (e != null) picked.Add(e);
            }
            var eng = new ChangeSizeEngine(doc, picked);
            if (eng.El.Count == 0 || view == null)
            {
                TaskDialog.Show(Title, "Select the pipes, flex pipes, fittings and valves of the hook-up first, then start Change Size.");
                return Result.Cancelled;
            }

            ChangeSizeSettings st = ChangeSizeSettings.Load();
            using (var f = new ChangeSizeForm(st, view, eng.El.Count, eng.AutoOld(), eng.CensusText()))
            {
                if (f.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                st = f.Result;
            }
            st.Save();

            try
            {
                eng.Prepare(st.NewSizeMm, st.OldAuto ? (double?)null : st.OldSizeMm, st.ConnectTolMm);
            }
            catch (InvalidOperationException ex)
            {
                // Prepare throws before any transaction: the model is untouched.
                eng.Say("NOT CHANGED: " + ex.Message);
                string rp = eng.WriteReport();
                TaskDialog.Show(Title, ex.Message + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                return Result.Cancelled;
            }

            ChangeSizeEngine.RunOut r = null;
            var noSwap = new HashSet<long>();
            var skip = new HashSet<long>();
            try
            {
                for (int round = 1; round <= Rounds; round++)
                {
                    if (round > 1) eng.Say("=== Round " + round + ": again without what Revit refused ===");
                    r = eng.RunOnce(noSwap, skip);
                    if (r.Tg != null) break;
                    // A refused swap is not tried again; a refused resize keeps the element old.
                    bool more = false;
                    foreach (long id in r.Errs.SelectMany(x => x.Ids))
                    {
                        if (r.Swapped.Contains(id)) more |= noSwap.Add(id);
                        else if (r.Resized.Contains(id)) more |= skip.Add(id);
                    }
                    if (!more) break;
                }
            }
            catch (Exception ex)
            {
                eng.Say("STOPPED: " + ex.Message);
                string rp = eng.WriteReport();
                TaskDialog.Show(Title, "Stopped: " + ex.Message + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                message = ex.Message;
                return Result.Failed;
            }
            if (r == null || r.Tg == null)
            {
                string rp = eng.WriteReport();
                TaskDialog.Show(Title, "Revit refused the new sizes - nothing was changed." + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                return Result.Failed;
            }

            try { uidoc.RefreshActiveView(); } catch { }
            // Written before the question so it can be opened from the dialog, then again with the result.
            string rpt = eng.WriteReport();
            bool save = AskSave(eng, r, rpt);
            if (save) r.Tg.Assimilate(); else r.Tg.RollBack();
            r.Tg.Dispose();
            eng.Say("");
            eng.Say(save ? "RESULT: SAVED - " + r.ResizedCount + " element(s) resized" : "RESULT: CANCELLED - nothing was changed");
            eng.WriteReport(rpt);
            return save ? Result.Succeeded : Result.Cancelled;
        }

        private static bool AskSave(ChangeSizeEngine eng, ChangeSizeEngine.RunOut r, string rpt)
        {
            // Closing the dialog with the X or Esc counts as Cancel.
            while (true)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Size: " + F(eng.OldMm) + " mm -> " + F(eng.NewMm) + " mm");
                sb.AppendLine("Resized: " + r.ResizedCount + "   (pipes/flex " + r.Pipes + ", valves/fittings " + r.Parts + ")");
                if (r.PipesKept + r.KeptEdge + r.KeptOther > 0)
                    sb.AppendLine("Kept at " + F(eng.OldMm) + " mm: " + (r.PipesKept + r.KeptEdge + r.KeptOther) + " (report)");
                if (r.NotOld > 0) sb.AppendLine("Not at the old size, left as they are: " + r.NotOld);
                if (r.Failed > 0) sb.AppendLine("! NOT resized: " + r.Failed + " (report)");
                sb.AppendLine("Connections: " + r.Total + " -> " + r.Connected + " connected" + (r.LinedUp > 0 ? ", " + r.LinedUp + " lined up only" : ""));
                if (r.Bad > 0) sb.AppendLine("! Would be broken: " + r.Bad + " connection(s) (report)");
                if (r.OutOfSystem > 0) sb.AppendLine("! Out of their system: " + r.OutOfSystem + " (report)");
                if (r.DimsRemoved > 0) sb.AppendLine("Dimensions removed: " + r.DimsRemoved + " (report)");
                var td = new TaskDialog(Title);
                td.MainInstruction = "Sizes changed - keep them?";
                td.MainContent = sb.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the new sizes in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                td.AllowCancellation = true;
                TaskDialogResult res = td.Show();
                if (res != TaskDialogResult.CommandLink3) return res == TaskDialogResult.CommandLink1;
                try { System.Diagnostics.Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
            }
        }
    }
}
