/*
 * Builds the drainage or water flow-arrows dialog on top of ArrowsForm. One flag, water, switches
 * the title, the systems heading and the labels and values passed to Numbers. The constructor lays
 * out four groups from the saved DrainArrowsSettings. Collect, handed to Buttons, reads the
 * controls back into a new settings object, and Fill adds the fields of the rows ArrowsForm
 * supplies. The plan names list is kept so Collect can map the master combo index back to a name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// The drainage (or water) flow arrows dialog. Result is filled only when ARROWS is clicked,
    /// so after Cancel it stays null. The rows it shares with the MP pipe arrows come from ArrowsForm.
    /// </summary>
    internal class DrainArrowsForm : ArrowsForm
    {
        /// <summary>
        /// _water has no control of its own; it is copied into the result so the saved settings
        /// keep the mode.
        /// </summary>
        private readonly bool _water;
        private readonly List<string> _plans;
        private readonly ComboBox _fam, _link, _master;
        private readonly Label _types;
        private readonly CheckBox _fromLink, _onMaster;
        /// <summary>
        /// Keyed by family name; ShowTypes reads the Plus and Minus types from it.
        /// </summary>
        private readonly Dictionary<string, DrainArrowsCommand.ArrowFam> _fams;

        internal DrainArrowsSettings Result { get; private set; }

        internal DrainArrowsForm(DrainArrowsSettings s, Dictionary<string, DrainArrowsCommand.ArrowFam> fams,
            Dictionary<string, int> typeCount, List<string> setNames, Autodesk.Revit.DB.View view, bool planNow,
            int picked, bool water, List<string> linkTypeNames, List<string> planViewNames)
            : base(TitleOf(water))
        {
            _water = water; _fams = fams; _plans = planViewNames;

            // -- where ------------------------------------------------------
            var g1 = Group("Where", 12, 122);
            WhereRow(g1, s, setNames, view, planNow);

            // The link option is disabled when no link types are given, and a saved FromLink is
            // restored only when at least one exists.
            _fromLink = new CheckBox { Text = "Pipes from the link", Enabled = linkTypeNames.Count > 0 };
            _fromLink.SetBounds(12, 56, 170, 24); g1.Controls.Add(_fromLink);
            _link = FamCombo(g1, 186, 56, 366, linkTypeNames, s.LinkName);
            _fromLink.Checked = s.FromLink && linkTypeNames.Count > 0;
            // The link combo follows the checkbox at start and on every later change.
            _link.Enabled = _fromLink.Checked;
            _fromLink.CheckedChanged += delegate { _link.Enabled = _fromLink.Checked; };

            Lab(g1, "Directions also from plan", 12, 92);
            _master = Combo(g1, 186, 88, 200);
            _master.Items.Add("(none)");
            foreach (var n in planViewNames) _master.Items.Add(n);
            // Index 0 is (none), so plan names sit one place later. A saved name that is missing
            // gives IndexOf -1, and +1 selects (none). For example, Master equal to the second
            // plan gives 1 + 1 = 2.
            _master.SelectedIndex = planViewNames.IndexOf(s.Master ?? "") + 1;
            _onMaster = new CheckBox { Text = "arrows on that plan too", Checked = s.OnMaster };
            _onMaster.SetBounds(394, 88, 170, 24); g1.Controls.Add(_onMaster);

            // -- arrow family and rule -----------------------------------------
            var g2 = Group("Arrow tag", 142, 110);
            Lab(g2, "Family", 12, 28);
            // Family names are sorted ignoring case, and the saved family is passed in as the
            // value to select.
            _fam = FamCombo(g2, 186, 24, 366, fams.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(), s.Family);
            _types = new Label { ForeColor = Color.Gray };
            _types.SetBounds(186, 50, 366, 18); g2.Controls.Add(_types);
            _fam.SelectedIndexChanged += delegate { ShowTypes(); };
            // The handler is attached after FamCombo has already set the selection, so the type
            // line is filled once here by hand.
            ShowTypes();
            RuleRow(g2, 74, s, true);

            // -- systems ----------------------------------------------------
            var g3 = Group(water ? "Systems: cold water (left), hot water (right)" : "Systems: drainage (left), vent (right)", 260, 180);
            SysLists(g3, 24, 146, typeCount, s);

            // -- rules ------------------------------------------------------
            var g4 = Group("Rules", 448, 140);
            // Both modes use the same Numbers row but pass different labels and different final
            // numbers.
            if (water) Numbers(g4, s, "Riser: at least (mm)", "Riser: at least long (mm)", 20000, 0);
            else Numbers(g4, s, "Vent riser: bigger than (mm)", "Flat below (slope %)", 10, 2);
            FixBox(g4, 112, s);

            Buttons(606, Collect);
            ObnevanTheme.Apply(this, TitleOf(water),
                Subtitle(view, picked, linkTypeNames.Count + " link(s)   ·   " + setNames.Count + " sheet set(s)"));
        }

        private static string TitleOf(bool water) { return water ? "Water Flow Arrows" : "Drainage Flow Arrows"; }

        private void ShowTypes()
        {
            DrainArrowsCommand.ArrowFam f;
            // The text is empty when no family is selected or the name is not in _fams. Otherwise
            // it shows the Plus and Minus type names joined by a slash.
            _types.Text = _fam.SelectedItem is string n && _fams.TryGetValue(n, out f) ? "Types: " + f.Plus.Name + " / " + f.Minus.Name : "";
        }

        private void Collect()
        {
            // Master maps the combo index back through _plans, shifting by one for (none), and
            // index 0 stores an empty string. Family and LinkName also store an empty string when
            // nothing is selected.
            var r = new DrainArrowsSettings
            {
                Family = _fam.SelectedItem as string ?? "",
                FromLink = _fromLink.Checked,
                LinkName = _link.SelectedItem as string ?? "",
                Master = _master.SelectedIndex > 0 ? _plans[_master.SelectedIndex - 1] : "",
                OnMaster = _onMaster.Checked,
                Water = _water
            };
            // Fill runs before Result is set, so if it throws, Result stays null.
            Fill(r);
            Result = r;
        }
    }
}
