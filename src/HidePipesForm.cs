/*
 * A dialog that edits a HidePipesSettings: which families are hidden along with pipes, extra name
 * fragments, tolerance, riser threshold and two options. Ticks are kept in _ticked, which starts
 * from the incoming settings and is updated by ItemCheck, so they survive when Fill rebuilds the
 * list after the show-all box changes. Pressing HIDE runs Collect and builds Result before the
 * dialog closes with OK. If the dialog is closed any other way, Result stays null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    public class HidePipesForm : Form
    {
        private readonly CheckedListBox _fams = new CheckedListBox();
        private readonly CheckBox _all = new CheckBox();
        private readonly CheckBox _shared = new CheckBox();
        private readonly CheckBox _refresh = new CheckBox();
        private readonly TextBox _extra = new TextBox();
        private readonly NumericUpDown _tol = new NumericUpDown();
        private readonly NumericUpDown _riser = new NumericUpDown();
        private readonly List<string> _allFams;
        /// <summary>
        /// Case-insensitive, so family names that differ only in letter case count as a single
        /// tick.
        /// </summary>
        private readonly HashSet<string> _ticked;
        internal HidePipesSettings Result { get; private set; }

        internal HidePipesForm(HidePipesSettings s, List<string> allFams, Autodesk.Revit.DB.View view, int selected)
        {
            _allFams = allFams;
            _ticked = new HashSet<string>(s.Families, StringComparer.OrdinalIgnoreCase);
            Text = "VelreRel - Hide Pipes + Hangers";
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(560, 560);
            Font = new Font("Segoe UI", 9f);

            var g1 = Group("Hanger / support families - ticked ones are hidden with their pipes", 12, 300);
            _fams.SetBounds(12, 24, 516, 200); _fams.CheckOnClick = true;
            _fams.IntegralHeight = false;
            // ItemCheck fires before the item's state changes, so the handler records NewValue
            // rather than the current state.
            _fams.ItemCheck += (a, b) =>
            {
                string name = _fams.Items[b.Index] as string; if (name == null) return;
                if (b.NewValue == CheckState.Checked) _ticked.Add(name); else _ticked.Remove(name);
            };
            g1.Controls.Add(_fams);
            _all.SetBounds(12, 228, 516, 24);
            _all.Text = "Show every model family (not only hanger / support names)";
            // Rebuilds the list on every toggle; ticks are not lost because Fill reads them back
            // from _ticked.
            _all.CheckedChanged += (a, b) => Fill();
            g1.Controls.Add(_all);
            var l = new Label { Text = "Also names containing" }; l.SetBounds(12, 262, 150, 20); g1.Controls.Add(l);
            _extra.SetBounds(166, 258, 362, 24); _extra.Text = s.Extra ?? ""; g1.Controls.Add(_extra);

            var g2 = Group("Rules", 322, 160);
            // Pair clamps the stored value into range. For example, a saved TolMm of 0 shows as 1
            // and 800 shows as 500.
            Pair(g2, "Tolerance (mm)", 26, _tol, s.TolMm, 1, 500);
            Pair(g2, "Riser: vertical pipes from (mm)", 58, _riser, s.RiserMinMm, 15, 1000);
            var note = new Label { Text = "kept visible - smaller vertical drops are hidden", ForeColor = Color.Gray };
            note.SetBounds(300, 61, 230, 20); g2.Controls.Add(note);
            Check(g2, _shared, "Also hide supports that carry unselected pipes too (shared trapeze)", 92, s.HideShared);
            Check(g2, _refresh, "Refresh the view after hiding (Wireframe, then back) - clears leftover lines", 122, s.Refresh);

            var ok = new Button { Text = "HIDE", DialogResult = DialogResult.OK };
            // The Click handler runs before the OK DialogResult closes the form, so Result is set
            // by the time ShowDialog returns.
            ok.SetBounds(330, 498, 105, 32); ok.Click += (a, b) => Collect(); Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(445, 498, 105, 32); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // The first fill runs with show-all unchecked, so the list opens filtered.
            Fill();
            ObnevanTheme.Apply(this, "Hide Pipes + Hangers", view.Name + "   ·   " + selected + " selected element(s)");
        }

        private void Fill()
        {
            _fams.BeginUpdate(); _fams.Items.Clear();
            foreach (string n in _allFams)
            {
                string low = n.ToLowerInvariant();
                // A family is listed if show-all is on, if its lower-cased name contains any
                // HangerWords entry, or if it is already ticked. A ticked family with no hanger
                // word in its name therefore stays visible and can still be unticked.
                bool keep = HidePipesCommand.HangerWords.Any(w => low.Contains(w));
                if (!_all.Checked && !keep && !_ticked.Contains(n)) continue;
                _fams.Items.Add(n, _ticked.Contains(n));
            }
            _fams.EndUpdate();
        }

        private GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox { Text = text }; g.SetBounds(12, y, 540, h); Controls.Add(g); return g;
        }

        private static void Pair(Control parent, string text, int y, NumericUpDown n, double v, double min, double max)
        {
            var l = new Label { Text = text }; l.SetBounds(12, y + 3, 200, 20); parent.Controls.Add(l);
            n.SetBounds(216, y, 74, 24); n.Minimum = (decimal)min; n.Maximum = (decimal)max;
            // NumericUpDown throws if Value is set outside Minimum..Maximum, so the value is
            // clamped before the assignment.
            n.Value = (decimal)Math.Max(min, Math.Min(max, v)); parent.Controls.Add(n);
        }

        private static void Check(Control parent, CheckBox c, string text, int y, bool v)
        {
            c.SetBounds(12, y, 516, 24); c.Text = text; c.Checked = v; parent.Controls.Add(c);
        }

        private void Collect()
        {
            Result = new HidePipesSettings
            {
                Families = _ticked.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                Extra = _extra.Text.Trim(),
                TolMm = (double)_tol.Value,
                RiserMinMm = (double)_riser.Value,
                HideShared = _shared.Checked,
                Refresh = _refresh.Checked,
            };
        }
    }
}
