using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// What the drainage / water arrows dialog and the MP pipe arrows dialog share: the frame,
    /// the "Arrows on" row, the two system lists, the rule list, the numbers of the rules, the
    /// fix box and the buttons, and filling the shared ArrowsSettings from them.
    /// </summary>
    internal abstract class ArrowsForm : Form
    {
        // rule codes in the order of the rule list; the MP pipe arrows list all but "auto"
        static readonly string[] RuleCodes = { "reading+", "reading-", "pipe+", "pipe-", "auto" };
        static readonly string[] RuleTexts =
        {
            "TOP points right / up on the sheet", "TOP points left / down on the sheet",
            "TOP follows the pipe drawing direction", "TOP points against the pipe drawing direction",
            "Learn from the arrows already placed (at least 5)"
        };

        private List<string> _sets;
        private ComboBox _where, _rule;
        private CheckBox _fix;
        private CheckedListBox _drain, _vent;
        private readonly List<string> _sysNames = new List<string>();
        private NumericUpDown _riser, _flat, _gap, _tol, _len;

        protected ArrowsForm(string title)
        {
            Text = "VelreRel - " + title;
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(600, 660);
            Font = new Font("Segoe UI", 9f);
        }

        /// <summary>"Arrows on": the active view, then each sheet set.</summary>
        protected void WhereRow(GroupBox g, ArrowsSettings s, List<string> sets, Autodesk.Revit.DB.View view, bool planView)
        {
            _sets = sets;
            Lab(g, "Arrows on", 12, 28);
            _where = Combo(g, 186, 24, 366);
            _where.Items.Add("Active view:  " + view.Name + (planView ? "" : "   (not a plan)"));
            foreach (var n in sets) _where.Items.Add("Sheet set:  " + n);
            int k = s.UseSet ? sets.IndexOf(s.SetName) : -1;
            // With no remembered set the active view comes first, unless it is no plan and a set exists.
            _where.SelectedIndex = k >= 0 ? k + 1 : (planView || sets.Count == 0 ? 0 : 1);
        }

        /// <summary>The drain (left) and vent (right) lists at y, h high: the systems found and the remembered ones.</summary>
        protected void SysLists(GroupBox g, int y, int h, Dictionary<string, int> count, ArrowsSettings s)
        {
            var shown = count.Keys.Union(s.Drain, StringComparer.OrdinalIgnoreCase).Union(s.Vent, StringComparer.OrdinalIgnoreCase)
                             .Where(x => !x.All(char.IsDigit)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            _drain = SysList(g, 12, y, h, shown, count, s.Drain);
            _vent = SysList(g, 288, y, h, shown, count, s.Vent);
            _sysNames.AddRange(shown);
        }

        /// <summary>The riser and flat numbers as each dialog labels them, then the gap, tolerance and shortest pipe.</summary>
        protected void Numbers(GroupBox g, ArrowsSettings s, string riser, string flat, double flatMax, int flatDecimals)
        {
            Pair(g, riser, 24, 12, _riser = new NumericUpDown(), s.VentRiserMm, 0, 1000, 0);
            Pair(g, flat, 24, 290, _flat = new NumericUpDown(), s.FlatPct, 0, flatMax, flatDecimals);
            Pair(g, "Bridge gaps up to (mm)", 54, 12, _gap = new NumericUpDown(), s.GapMm, 0, 1000, 0);
            Pair(g, "Size tolerance (%)", 54, 290, _tol = new NumericUpDown(), s.SizeTolPct, 0, 100, 0);
            Pair(g, "Shortest pipe (mm)", 84, 12, _len = new NumericUpDown(), s.MinLenMm, 0, 20000, 0);
        }

        /// <summary>The rule list at y; "auto" is offered only with auto.</summary>
        protected void RuleRow(GroupBox g, int y, ArrowsSettings s, bool auto)
        {
            Lab(g, "Rule", 12, y + 4);
            _rule = Combo(g, 186, y, 366);
            foreach (var t in RuleTexts.Take(auto ? RuleTexts.Length : RuleTexts.Length - 1)) _rule.Items.Add(t);
            int i = Array.IndexOf(RuleCodes, (s.Rule ?? "").ToLowerInvariant());
            _rule.SelectedIndex = i < _rule.Items.Count ? Math.Max(0, i) : 0;
        }

        protected void FixBox(GroupBox g, int y, ArrowsSettings s)
        {
            _fix = new CheckBox { Text = "Correct the arrows already placed", Checked = s.FixExisting };
            _fix.SetBounds(12, y, 540, 22); g.Controls.Add(_fix);
        }

        /// <summary>ARROWS (which runs collect) and Cancel at y.</summary>
        protected void Buttons(int y, Action collect)
        {
            var ok = new Button { Text = "ARROWS", DialogResult = DialogResult.OK };
            ok.SetBounds(372, y, 105, 32); ok.Click += delegate { collect(); }; Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(487, y, 105, 32); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        protected static string Subtitle(Autodesk.Revit.DB.View view, int picked, string more)
        {
            return view.Name + "   ·   " + (picked > 0 ? picked + " selected pipe(s)" : "nothing selected") + "   ·   " + more;
        }

        /// <summary>Fills the shared settings from the shared rows.</summary>
        protected void Fill(ArrowsSettings r)
        {
            int w = _where.SelectedIndex;
            r.Drain = _drain.CheckedIndices.Cast<int>().Select(i => _sysNames[i].ToUpperInvariant()).ToList();
            r.Vent = _vent.CheckedIndices.Cast<int>().Select(i => _sysNames[i].ToUpperInvariant()).ToList();
            r.UseSet = w > 0;
            r.SetName = w > 0 ? _sets[w - 1] : "";
            r.VentRiserMm = (double)_riser.Value;
            r.GapMm = (double)_gap.Value;
            r.SizeTolPct = (double)_tol.Value;
            r.FlatPct = (double)_flat.Value;
            r.MinLenMm = (double)_len.Value;
            r.FixExisting = _fix.Checked;
            r.Rule = RuleCodes[Math.Max(0, _rule.SelectedIndex)];
        }

        private static CheckedListBox SysList(Control parent, int x, int y, int h, List<string> shown, Dictionary<string, int> count, List<string> chosen)
        {
            var l = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
            l.SetBounds(x, y, 264, h);
            var on = new HashSet<string>(chosen, StringComparer.OrdinalIgnoreCase);
            foreach (var name in shown)
            {
                int n; count.TryGetValue(name, out n);
                l.Items.Add(name + "   (" + n + ")", on.Contains(name));
            }
            parent.Controls.Add(l);
            return l;
        }

        protected GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox { Text = text };
            g.SetBounds(18, y, 566, h);
            Controls.Add(g);
            return g;
        }

        protected static void Lab(Control parent, string text, int x, int y)
        {
            var l = new Label { Text = text }; l.SetBounds(x, y, 170, 20); parent.Controls.Add(l);
        }

        protected static ComboBox Combo(Control parent, int x, int y, int w)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            c.SetBounds(x, y, w, 24); parent.Controls.Add(c);
            return c;
        }

        /// <summary>A list of the family names with cur chosen, else the first.</summary>
        protected static ComboBox FamCombo(Control parent, int x, int y, int w, List<string> names, string cur)
        {
            var c = Combo(parent, x, y, w);
            foreach (var n in names) c.Items.Add(n);
            if (names.Count > 0) c.SelectedIndex = Math.Max(0, names.FindIndex(n => string.Equals(n, cur, StringComparison.OrdinalIgnoreCase)));
            return c;
        }

        protected static void Pair(Control parent, string text, int y, int x, NumericUpDown n, double v, double min, double max, int decimals,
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
    }
}
