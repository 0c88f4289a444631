/*
 * Builds the combined chilled-water and drainage arrows dialog on ArrowsForm. One sorted list of
 * arrow family names is offered to both the chilled water and the drainage combos. The constructor
 * fills the controls from MPPipeArrowsSettings and from the supply and return counts it is given.
 * Collect, handed to Buttons, copies them into a new settings object and calls Fill for the rows
 * ArrowsForm supplies before setting Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// The chilled water and drainage flow arrows dialog. Result is filled only when ARROWS is
    /// clicked, so after Cancel it stays null. The rows it shares with the drainage arrows come
    /// from ArrowsForm.
    /// </summary>
    internal class MPPipeArrowsForm : ArrowsForm
    {
        private readonly ComboBox _chwFam, _drainFam;
        private readonly CheckBox _doChw;
        private readonly NumericUpDown _riser;

        internal MPPipeArrowsSettings Result { get; private set; }

        internal MPPipeArrowsForm(MPPipeArrowsSettings s, Dictionary<string, MPPipeArrowsCommand.ArrowFam> fams,
            Dictionary<string, int> systems, int chwSupply, int chwReturn, List<string> sets,
            Autodesk.Revit.DB.View view, bool planView, int picked)
            : base("MP Pipe Arrows")
        {
            // Sorted once, ignoring case, and used for both family combos, so the same family can
            // be chosen for both.
            var names = fams.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            // -- where ------------------------------------------------------
            WhereRow(Group("Where", 12, 60), s, sets, view, planView);

            // -- chilled water ------------------------------------------------
            var g2 = Group("Chilled water", 80, 92);
            // The supply and return counts appear only in the checkbox text; the box stays enabled
            // even when both are zero.
            _doChw = new CheckBox { Text = "Arrows on chilled water: " + chwSupply + " supply, " + chwReturn + " return pipe(s)", Checked = s.DoChw };
            _doChw.SetBounds(12, 22, 540, 24); g2.Controls.Add(_doChw);
            Lab(g2, "Arrow family", 12, 56);
            _chwFam = FamCombo(g2, 186, 52, 180, names, s.ChwFamily);
            // _riser is created and stored inside the call so Collect can read it later.
            Pair(g2, "Riser over (mm)", 52, 376, _riser = new NumericUpDown(), s.RiserMm, 0, 1000, 0, 110, 60);

            // -- drainage -----------------------------------------------------
            var g3 = Group("Drainage (left) and vent (right)", 180, 236);
            Lab(g3, "Arrow family", 12, 28);
            _drainFam = FamCombo(g3, 186, 24, 180, names, s.DrainFamily);
            SysLists(g3, 58, 168, systems, s);

            // -- rules ------------------------------------------------------
            var g4 = Group("Rules", 424, 172);
            Numbers(g4, s, "Vent riser bigger than (mm)", "Flat below (slope %)", 10, 2);
            // RuleRow gets false here, where DrainArrowsForm passes true.
            RuleRow(g4, 114, s, false);
            FixBox(g4, 144, s);

            Buttons(610, Collect);
            ObnevanTheme.Apply(this, "MP Pipe Arrows", Subtitle(view, picked, sets.Count + " sheet set(s)"));
        }

        private void Collect()
        {
            // A family combo with no selection is stored as an empty string, and the decimal riser
            // value is converted to a double.
            var r = new MPPipeArrowsSettings
            {
                DoChw = _doChw.Checked,
                ChwFamily = _chwFam.SelectedItem as string ?? "",
                DrainFamily = _drainFam.SelectedItem as string ?? "",
                RiserMm = (double)_riser.Value
            };
            Fill(r);
            Result = r;
        }
    }
}
