/*
 * Runs the auto-tag command. It checks for an open plan view and gathers the loaded pipe,
 * equipment and accessory tag types, failing or cancelling if there is no open project, the view
 * is not a plan or no tag types are loaded. It keeps the already selected elements that pass
 * Taggable and lets AutoTagForm pick the settings, which are saved before any model change. The
 * four chosen tag types go to Run inside one Transaction nested in a TransactionGroup. The group
 * is assimilated only when AskSave returns true; every other path after the transaction starts
 * rolls it back and writes the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    /// <summary>
    /// The entry half of AutoTagCommand: the category ids, then the dialog, the
    /// transaction group around Run and the Save / Cancel question.
    /// </summary>
    public partial class AutoTagCommand
    {
        /// <summary>
        /// Fills the CAT_ fields once, before the type is first used, with the built-in category
        /// enum values cast to long.
        /// </summary>
        static AutoTagCommand()
        {
            CAT_PIPE = (long)BuiltInCategory.OST_PipeCurves;
            CAT_FLEX = (long)BuiltInCategory.OST_FlexPipeCurves;
            CAT_EQUIP = (long)BuiltInCategory.OST_MechanicalEquipment;
            CAT_ACC = (long)BuiltInCategory.OST_PipeAccessory;
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // When EnsureLicensed returns false, the command ends as Cancelled without touching
            // the document.
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(data, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // Without an open document there is no active UI document, so Failed is returned with
            // this message.
            if (uidoc == null) { message = "Open a project first."; return Result.Failed; }
            // doc and view are instance fields set before Run is called, since Run takes neither
            // as an argument.
            doc = uidoc.Document; view = doc.ActiveView;

            // Run places the tags on the plane of the view's level.
            if (!(view is ViewPlan))
            {
                TaskDialog.Show(Title, "Open a PLAN view first.\nActive view: " + view.Name);
                return Result.Cancelled;
            }

            // Multi-category tags, as DuctTagCommand uses them, can tag every kind.
            BuiltInCategory multi = (BuiltInCategory)(-2005022);
            // The multi-category value is passed to all three calls, so one multi-category tag
            // type can show up in every list.
            var pipeTags = Symbols(doc, BuiltInCategory.OST_PipeTags, BuiltInCategory.OST_FlexPipeTags, multi);
            var equipTags = Symbols(doc, (BuiltInCategory)(-2005009), multi);
            var accTags = Symbols(doc, BuiltInCategory.OST_PipeAccessoryTags, multi);
            // The command stops only when all three lists are empty; one loaded kind is enough to
            // open the dialog.
            if (pipeTags.Count + equipTags.Count + accTags.Count == 0)
            {
                TaskDialog.Show(Title, "No pipe, pipe accessory or mechanical equipment tag family is loaded in this project.");
                return Result.Cancelled;
            }

            var picked = new List<Element>();
            // Any failure while reading the selection is swallowed, leaving picked as filled so
            // far. Elements that fail Taggable are dropped without a message.
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Element e = doc.GetElement(id);
                    if (Taggable(e)) picked.Add(e);
                }
            }
            catch { }

            AutoTagSettings cfg = AutoTagSettings.Load();
            // The form gets only the count of picked elements; the element list itself goes to
            // Run.
            using (var form = new AutoTagForm(cfg, pipeTags, equipTags, accTags, view, picked.Count))
            {
                // Closing the dialog any way but OK, or OK with no Result, cancels before anything
                // is saved or changed.
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK || form.Result == null) return Result.Cancelled;
                cfg = form.Result;
            }
            // The settings are saved as soon as the dialog is accepted, so they persist even when
            // the later checks or the run end in Cancelled or Failed.
            cfg.Save();

            // byKey returns the first tag type whose SymKey equals the saved key. An empty key or
            // no match gives null for that slot.
            Func<List<FamilySymbol>, string, FamilySymbol> byKey = (l, k) =>
                string.IsNullOrEmpty(k) ? null : l.FirstOrDefault(x => SymKey(x) == k);
            // Horizontal and vertical pipe tags are both looked up in pipeTags.
            FamilySymbol symH = byKey(pipeTags, cfg.TagH), symV = byKey(pipeTags, cfg.TagV);
            FamilySymbol symE = byKey(equipTags, cfg.TagE), symA = byKey(accTags, cfg.TagA);
            // Any of the four may be null; the command refuses only when all four are.
            if (symH == null && symV == null && symE == null && symA == null)
            {
                TaskDialog.Show(Title, "Pick at least one tag type.");
                return Result.Cancelled;
            }

            Summary sum;
            // The group wraps the transaction so that, after the commit, the whole run can still
            // be undone with tg.RollBack or kept as one undo step with Assimilate.
            using (var tg = new TransactionGroup(doc, Title))
            {
                tg.Start();
                using (var tx = new Transaction(doc, Title))
                {
                    try
                    {
                        tx.Start();
                        sum = Run(cfg, picked, symH, symV, symE, symA);
                        // A null summary or zero placements rolls back both the transaction and
                        // the group, leaving the document unchanged. The message shows at most 12
                        // report lines, those starting with three spaces or a bracket.
                        if (sum == null || sum.Placed == 0)
                        {
                            tx.RollBack(); tg.RollBack();
                            string rp = WriteReport();
                            TaskDialog.Show(Title, "Nothing was tagged.\n\n" +
                                string.Join("\n", report.Where(x => x.StartsWith("   ") || x.StartsWith("[")).Take(12)) +
                                (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                            return Result.Cancelled;
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The exception may come before Start or after Commit, so the transaction
                        // is rolled back only while it is still open. The group is always rolled
                        // back here.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        tg.RollBack();
                        Say("STOPPED: " + ex.Message);
                        string rp = WriteReport();
                        TaskDialog.Show(Title, "Stopped: " + ex.Message + (rp.Length > 0 ? "\n\nReport: " + rp : ""));
                        return Result.Failed;
                    }
                }
                // Refreshing after the commit shows the placed tags while the Save / Cancel
                // question is open; a failed refresh is ignored.
                try { uidoc.RefreshActiveView(); } catch { }
                string rpt = WriteReport();
                // AskSave gets the summary and the report path; its answer decides between
                // Assimilate and RollBack.
                bool keep = AskSave(sum, rpt);
                if (keep) tg.Assimilate(); else tg.RollBack();
                Say("");
                Say(keep ? "RESULT: SAVED - " + sum.Placed + " tag(s)" : "RESULT: CANCELLED - nothing was changed");
                // WriteReport is given the path from the first call, after the RESULT line has
                // been added.
                WriteReport(rpt);
                return keep ? Result.Succeeded : Result.Cancelled;
            }
        }
    }
}
