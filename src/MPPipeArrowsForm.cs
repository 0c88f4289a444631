using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// The chilled water and drainage flow arrows dialog. Result is filled only when ARROWS is
    /// clicked, so after Cancel it stays null.
    /// </summary>
    internal class MPPipeArrowsForm : Form
    {
        // rule codes in the order of the rule list
        static readonly string[] RuleCodes = { "reading+", "reading-", "pipe+", "pipe-" };
        static readonly string[] RuleTexts =
        {
            "TOP points right / up on the sheet", "TOP points left / down on the sheet",
            "TOP follows the pipe drawing direction", "TOP points against the pipe drawing direction"
        };

        private readonly List<string> _sets;
        private readonly ComboBox _where, _chwFam, _drainFam, _rule;
        private readonly CheckBox _doChw, _fix;
        private readonly CheckedListBox _drain, _vent;
        private readonly List<string> _sysNames = new List<string>();
        private readonly NumericUpDown _riser, _ventRiser, _gap, _tol, _len, _flat;

        internal MPPipeArrowsSettings Result { get; private set; }

        internal MPPipeArrowsForm(MPPipeArrowsSettings s, Dictionary<string, MPPipeArrowsCommand.ArrowFam> fams,
            Dictionary<string, int> systems, int chwSupply, int chwReturn, List<string> sets,
            Autodesk.Revit.DB.View view, bool planView, int picked)
        {
            _sets = sets;
            Text = "VelreRel - MP Pipe Arrows";
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(600, 660);
            Font = new Font("Segoe UI", 9f);
            var names = fams.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            // -- where ------------------------------------------------------
            var g1 = Group("Where", 12, 60);
            Lab(g1, "Arrows on", 12, 28);
            _where = Combo(g1, 186, 24, 366);
            _where.Items.Add("Active view:  " + view.Name + (planView ? "" : "   (not a plan)"));
            foreach (var n in sets) _where.Items.Add("Sheet set:  " + n);
            int k = s.UseSet ? sets.IndexOf(s.SetName) : -1;
            // With no remembered set the active view comes first, unless it is no plan and a set exists.
            _where.SelectedIndex = k >= 0 ? k + 1 : (planView || sets.Count == 0 ? 0 : 1);

            // -- chilled water ------------------------------------------------
            var g2 = Group("Chilled water", 80, 92);
            _doChw = new CheckBox { Text = "Arrows on chilled water: " + chwSupply + " supply, " + chwReturn + " return pipe(s)", Checked = s.DoChw };
            _doChw.SetBounds(12, 22, 540, 24); g2.Controls.Add(_doChw);
            Lab(g2, "Arrow family", 12, 56);
            _chwFam = FamCombo(g2, 186, 52, 180, names, s.ChwFamily);
            Pair(g2, "Riser over (mm)", 52, 376, _riser = new NumericUpDown(), s.RiserMm, 0, 1000, 0, 110, 60);

            // -- drainage -----------------------------------------------------
            var g3 = Group("Drainage (left) and vent (right)", 180, 236);
            Lab(g3, "Arrow family", 12, 28);
            _drainFam = FamCombo(g3, 186, 24, 180, names, s.DrainFamily);
            var shown = systems.Keys.Union(s.Drain, StringComparer.OrdinalIgnoreCase).Union(s.Vent, StringComparer.OrdinalIgnoreCase)
                               .Where(x => !x.All(char.IsDigit)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            _drain = SysList(g3, 12, shown, systems, s.Drain);
            _vent = SysList(g3, 288, shown, systems, s.Vent);
            _sysNames.AddRange(shown);

            // -- rules ------------------------------------------------------
            var g4 = Group("Rules", 424, 172);
            Pair(g4, "Vent riser bigger than (mm)", 24, 12, _ventRiser = new NumericUpDown(), s.VentRiserMm, 0, 1000, 0);
            Pair(g4, "Flat below (slope %)", 24, 290, _flat = new NumericUpDown(), s.FlatPct, 0, 10, 2);
            Pair(g4, "Bridge gaps up to (mm)", 54, 12, _gap = new NumericUpDown(), s.GapMm, 0, 1000, 0);
            Pair(g4, "Size tolerance (%)", 54, 290, _tol = new NumericUpDown(), s.SizeTolPct, 0, 100, 0);
            Pair(g4, "Shortest pipe (mm)", 84, 12, _len = new NumericUpDown(), s.MinLenMm, 0, 20000, 0);
            Lab(g4, "Rule", 12, 118);
            _rule = Combo(g4, 186, 114, 366);
            foreach (var t in RuleTexts) _rule.Items.Add(t);
            _rule.SelectedIndex = Math.Max(0, Array.IndexOf(RuleCodes, (s.Rule ?? "").ToLowerInvariant()));
            _fix = new CheckBox { Text = "Correct the arrows already placed", Checked = s.FixExisting };
            _fix.SetBounds(12, 144, 540, 22); g4.Controls.Add(_fix);

            // -- buttons ----------------------------------------------------
            var ok = new Button { Text = "ARROWS", DialogResult = DialogResult.OK };
            ok.SetBounds(372, 610, 105, 32); ok.Click += delegate { Collect(); }; Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(487, 610, 105, 32); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            ObnevanTheme.Apply(this, "MP Pipe Arrows",
                view.Name + "   ·   " + (picked > 0 ? picked + " selected pipe(s)" : "nothing selected")
                          + "   ·   " + sets.Count + " sheet set(s)");
        }

        private CheckedListBox SysList(Control parent, int x, List<string> shown, Dictionary<string, int> count, List<string> chosen)
        {
            var l = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
            l.SetBounds(x, 58, 264, 168);
            var on = new HashSet<string>(chosen, StringComparer.OrdinalIgnoreCase);
            foreach (var name in shown)
            {
                int n; count.TryGetValue(name, out n);
                l.Items.Add(name + "   (" + n + ")", on.Contains(name));
            }
            parent.Controls.Add(l);
            return l;
        }

        private GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox { Text = text };
            g.SetBounds(18, y, 566, h);
            Controls.Add(g);
            return g;
        }

        private static void Lab(Control parent, string text, int x, int y)
        {
            var l = new Label { Text = text }; l.SetBounds(x, y, 170, 20); parent.Controls.Add(l);
        }

        private static ComboBox Combo(Control parent, int x, int y, int w)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            c.SetBounds(x, y, w, 24); parent.Controls.Add(c);
            return c;
        }

        private static ComboBox FamCombo(Control parent, int x, int y, int w, List<string> names, string cur)
        {
            var c = Combo(parent, x, y, w);
            foreach (var n in names) c.Items.Add(n);
            if (names.Count > 0) c.SelectedIndex = Math.Max(0, names.FindIndex(n => string.Equals(n, cur, StringComparison.OrdinalIgnoreCase)));
            return c;
        }

        private static void Pair(Control parent, string text, int y, int x, NumericUpDown n, double v, double min, double max, int decimals,
            int labW = 186, int boxW = 70)
        {
            var lab = new Label { Text = text }; lab.SetBounds(x, y + 3, labW, 20); parent.Controls.Add(lab);
            n.SetBounds(x + labW + 4, y, boxW, 24);
            n.DecimalPlaces = decimals; n.Increment = decimals > 0 ? 0.1M : 10;
            n.Minimum = (decimal)min; n.Maximum = (decimal)max;
            // The value is clamped first: NumericUpDown rejects one outside its limits.
            n.Value = (decimal)Math.Max(min, Math.Min(max, v));
            parent.Controls.Add(n);
        }

        private void Collect()
        {
            int w = _where.SelectedIndex;
            Result = new MPPipeArrowsSettings
            {
                DoChw = _doChw.Checked,
                ChwFamily = _chwFam.SelectedItem as string ?? "",
                DrainFamily = _drainFam.SelectedItem as string ?? "",
                Drain = _drain.CheckedIndices.Cast<int>().Select(i => _sysNames[i].ToUpperInvariant()).ToList(),
                Vent = _vent.CheckedIndices.Cast<int>().Select(i => _sysNames[i].ToUpperInvariant()).ToList(),
                UseSet = w > 0,
                SetName = w > 0 ? _sets[w - 1] : "",
                RiserMm = (double)_riser.Value,
                VentRiserMm = (double)_ventRiser.Value,
                GapMm = (double)_gap.Value,
                SizeTolPct = (double)_tol.Value,
                MinLenMm = (double)_len.Value,
                FlatPct = (double)_flat.Value,
                Rule = RuleCodes[Math.Max(0, _rule.SelectedIndex)],
                FixExisting = _fix.Checked
            };
        }
    }
}
