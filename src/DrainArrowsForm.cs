using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// The drainage (or water) flow arrows dialog. Result is filled only when ARROWS is clicked,
    /// so after Cancel it stays null.
    /// </summary>
    internal class DrainArrowsForm : Form
    {
        // rule codes in the order of the rule list
        static readonly string[] RuleCodes = { "reading+", "reading-", "pipe+", "pipe-", "auto" };
        static readonly string[] RuleTexts =
        {
            "TOP points right / up on the sheet", "TOP points left / down on the sheet",
            "TOP follows the pipe drawing direction", "TOP points against the pipe drawing direction",
            "Learn from the arrows already placed (at least 5)"
        };

        private readonly bool _water;
        private readonly List<string> _sets, _plans;
        private readonly ComboBox _where, _fam, _link, _master, _rule;
        private readonly Label _types;
        private readonly CheckBox _fromLink, _onMaster, _fix;
        private readonly CheckedListBox _drain, _vent;
        private readonly List<string> _sysNames = new List<string>();
        private readonly NumericUpDown _riser, _gap, _tol, _flat, _len;
        private readonly Dictionary<string, DrainArrowsCommand.ArrowFam> _fams;

        internal DrainArrowsSettings Result { get; private set; }

        internal DrainArrowsForm(DrainArrowsSettings s, Dictionary<string, DrainArrowsCommand.ArrowFam> fams,
            Dictionary<string, int> typeCount, List<string> setNames, Autodesk.Revit.DB.View view, bool planNow,
            int picked, bool water, List<string> linkTypeNames, List<string> planViewNames)
        {
            _water = water; _fams = fams; _sets = setNames; _plans = planViewNames;
            string title = water ? "Water Flow Arrows" : "Drainage Flow Arrows";
            Text = "VelreRel - " + title;
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(600, 660);
            Font = new Font("Segoe UI", 9f);

            // -- where ------------------------------------------------------
            var g1 = Group("Where", 12, 122);
            Lab(g1, "Arrows on", 12, 28);
            _where = Combo(g1, 186, 24, 366);
            _where.Items.Add("Active view:  " + view.Name + (planNow ? "" : "   (not a plan)"));
            foreach (var n in setNames) _where.Items.Add("Sheet set:  " + n);
            int k = s.UseSet ? setNames.IndexOf(s.SetName) : -1;
            // With no remembered set the active view comes first, unless it is no plan and a set exists.
            _where.SelectedIndex = k >= 0 ? k + 1 : (planNow || setNames.Count == 0 ? 0 : 1);

            _fromLink = new CheckBox { Text = "Pipes from the link", Enabled = linkTypeNames.Count > 0 };
            _fromLink.SetBounds(12, 56, 170, 24); g1.Controls.Add(_fromLink);
            _link = Combo(g1, 186, 56, 366);
            foreach (var n in linkTypeNames) _link.Items.Add(n);
            if (linkTypeNames.Count > 0) _link.SelectedIndex = Math.Max(0, linkTypeNames.FindIndex(x => string.Equals(x, s.LinkName, StringComparison.OrdinalIgnoreCase)));
            _fromLink.Checked = s.FromLink && linkTypeNames.Count > 0;
            _link.Enabled = _fromLink.Checked;
            _fromLink.CheckedChanged += delegate { _link.Enabled = _fromLink.Checked; };

            Lab(g1, "Directions also from plan", 12, 92);
            _master = Combo(g1, 186, 88, 200);
            _master.Items.Add("(none)");
            foreach (var n in planViewNames) _master.Items.Add(n);
            _master.SelectedIndex = planViewNames.IndexOf(s.Master ?? "") + 1;
            _onMaster = new CheckBox { Text = "arrows on that plan too", Checked = s.OnMaster };
            _onMaster.SetBounds(394, 88, 170, 24); g1.Controls.Add(_onMaster);

            // -- arrow family and rule -----------------------------------------
            var g2 = Group("Arrow tag", 142, 110);
            Lab(g2, "Family", 12, 28);
            _fam = Combo(g2, 186, 24, 366);
            var names = fams.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var n in names) _fam.Items.Add(n);
            if (names.Count > 0) _fam.SelectedIndex = Math.Max(0, names.FindIndex(x => string.Equals(x, s.Family, StringComparison.OrdinalIgnoreCase)));
            _types = new Label { ForeColor = Color.Gray };
            _types.SetBounds(186, 50, 366, 18); g2.Controls.Add(_types);
            _fam.SelectedIndexChanged += delegate { ShowTypes(); };
            ShowTypes();
            Lab(g2, "Rule", 12, 78);
            _rule = Combo(g2, 186, 74, 366);
            foreach (var t in RuleTexts) _rule.Items.Add(t);
            _rule.SelectedIndex = Math.Max(0, Array.IndexOf(RuleCodes, (s.Rule ?? "").ToLowerInvariant()));

            // -- systems ----------------------------------------------------
            var g3 = Group(water ? "Systems: cold water (left), hot water (right)" : "Systems: drainage (left), vent (right)", 260, 180);
            var shown = typeCount.Keys.Union(s.Drain, StringComparer.OrdinalIgnoreCase).Union(s.Vent, StringComparer.OrdinalIgnoreCase)
                                 .Where(x => !x.All(char.IsDigit)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            _drain = SysList(g3, 12, shown, typeCount, s.Drain);
            _vent = SysList(g3, 288, shown, typeCount, s.Vent);
            _sysNames.AddRange(shown);

            // -- rules ------------------------------------------------------
            var g4 = Group("Rules", 448, 140);
            if (water)
            {
                Pair(g4, "Riser: at least (mm)", 24, 12, _riser = new NumericUpDown(), s.VentRiserMm, 0, 1000, 0);
                Pair(g4, "Riser: at least long (mm)", 24, 290, _flat = new NumericUpDown(), s.FlatPct, 0, 20000, 0);
            }
            else
            {
                Pair(g4, "Vent riser: bigger than (mm)", 24, 12, _riser = new NumericUpDown(), s.VentRiserMm, 0, 1000, 0);
                Pair(g4, "Flat below (slope %)", 24, 290, _flat = new NumericUpDown(), s.FlatPct, 0, 10, 2);
            }
            Pair(g4, "Bridge gaps up to (mm)", 54, 12, _gap = new NumericUpDown(), s.GapMm, 0, 1000, 0);
            Pair(g4, "Size tolerance (%)", 54, 290, _tol = new NumericUpDown(), s.SizeTolPct, 0, 100, 0);
            Pair(g4, "Shortest pipe (mm)", 84, 12, _len = new NumericUpDown(), s.MinLenMm, 0, 20000, 0);
            _fix = new CheckBox { Text = "Correct the arrows already placed", Checked = s.FixExisting };
            _fix.SetBounds(12, 112, 540, 22); g4.Controls.Add(_fix);

            // -- buttons ----------------------------------------------------
            var ok = new Button { Text = "ARROWS", DialogResult = DialogResult.OK };
            ok.SetBounds(372, 606, 105, 32); ok.Click += delegate { Collect(); }; Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(487, 606, 105, 32); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            ObnevanTheme.Apply(this, title,
                view.Name + "   ·   " + (picked > 0 ? picked + " selected pipe(s)" : "nothing selected")
                          + "   ·   " + linkTypeNames.Count + " link(s)   ·   " + setNames.Count + " sheet set(s)");
        }

        private void ShowTypes()
        {
            DrainArrowsCommand.ArrowFam f;
            _types.Text = _fam.SelectedItem is string n && _fams.TryGetValue(n, out f) ? "Types: " + f.Plus.Name + " / " + f.Minus.Name : "";
        }

        private CheckedListBox SysList(Control parent, int x, List<string> shown, Dictionary<string, int> count, List<string> chosen)
        {
            var l = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
            l.SetBounds(x, 24, 264, 146);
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

        private static void Pair(Control parent, string text, int y, int x, NumericUpDown n, double v, double min, double max, int decimals)
        {
            var lab = new Label { Text = text }; lab.SetBounds(x, y + 3, 186, 20); parent.Controls.Add(lab);
            n.SetBounds(x + 190, y, 70, 24);
            n.DecimalPlaces = decimals; n.Increment = decimals > 0 ? 0.1M : 10;
            n.Minimum = (decimal)min; n.Maximum = (decimal)max;
            // The value is clamped first: NumericUpDown rejects one outside its limits.
            n.Value = (decimal)Math.Max(min, Math.Min(max, v));
            parent.Controls.Add(n);
        }

        private void Collect()
        {
            int w = _where.SelectedIndex;
            Result = new DrainArrowsSettings
            {
                Family = _fam.SelectedItem as string ?? "",
                Drain = _drain.CheckedIndices.Cast<int>().Select(i => _sysNames[i].ToUpperInvariant()).ToList(),
                Vent = _vent.CheckedIndices.Cast<int>().Select(i => _sysNames[i].ToUpperInvariant()).ToList(),
                FromLink = _fromLink.Checked,
                LinkName = _link.SelectedItem as string ?? "",
                Master = _master.SelectedIndex > 0 ? _plans[_master.SelectedIndex - 1] : "",
                OnMaster = _onMaster.Checked,
                UseSet = w > 0,
                SetName = w > 0 ? _sets[w - 1] : "",
                Water = _water,
                VentRiserMm = (double)_riser.Value,
                GapMm = (double)_gap.Value,
                SizeTolPct = (double)_tol.Value,
                FlatPct = (double)_flat.Value,
                MinLenMm = (double)_len.Value,
                FixExisting = _fix.Checked,
                Rule = RuleCodes[Math.Max(0, _rule.SelectedIndex)]
            };
        }
    }
}
