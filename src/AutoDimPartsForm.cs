/*
 * Builds a fixed-size dialog that collects the options for a dimensioning run and returns them as
 * an AutoDimPartsSettings in Result. The constructor fills each control from the saved settings,
 * the set names, the dimension type names, a count of vertical pipes per size and the active view.
 * A parts flag changes the wording, drops the shortest-piece row and moves the lower controls up.
 * Only a click on DIM runs Collect, which reads the controls back. All positions are absolute
 * pixel bounds, so moving one row means moving every row below it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// The dialog behind <b>AUTO DIM PARTS</b>: where to dimension, which
    /// dimension type to use, which main risers to include and the rules for
    /// bundling pipes and finding a column or wall to dimension to.
    /// </summary>
    public class AutoDimPartsForm : Form
    {
        /// <summary>
        /// Stays null until Collect runs from the DIM click, so callers should read it only after
        /// an OK result.
        /// </summary>
        internal AutoDimPartsSettings Result { get; private set; }

        private readonly RadioButton _active;
        private readonly RadioButton _set;
        private readonly ComboBox _sets;
        private readonly ComboBox _type;
        private readonly CheckedListBox _risers;
        /// <summary>
        /// Matches _risers.Items index for index, because each item's text carries a count as well
        /// as the size. For example, item "100   (3)" at index 2 has _riserKeys[2] = "100".
        /// </summary>
        private readonly List<string> _riserKeys = new List<string>(); // riser size per list item
        private readonly NumericUpDown _gap;
        private readonly NumericUpDown _dist;
        private readonly NumericUpDown _margin;
        private readonly NumericUpDown _ang;
        private readonly NumericUpDown _skew;
        /// <summary>
        /// Never created when parts is false, and Collect then reports 0.
        /// </summary>
        private readonly NumericUpDown _minlen;

        /// <summary>
        /// Always item 0 of _type. Choosing it is saved as an empty DimType.
        /// </summary>
        private const string DefaultType = "(default dimension type)";

        /// <summary>
        /// Passes parts as true, so this constructor always builds the AUTO DIM PARTS layout.
        /// </summary>
        internal AutoDimPartsForm(
            AutoDimPartsSettings s,
            List<string> sets,
            List<string> dimTypes,
            Dictionary<string, int> riserCount,
            Autodesk.Revit.DB.View view,
            bool viewOk,
            int selected)
            : this(s, sets, dimTypes, riserCount, view, viewOk, selected, true) { }

        /// <summary>
        /// parts false builds the AUTO DIM dialog (AutoDimForm): its own words, no shortest-piece
        /// row, and everything below that row dy (32) higher.
        /// </summary>
        protected AutoDimPartsForm(AutoDimPartsSettings s, List<string> sets, List<string> dimTypes,
            Dictionary<string, int> riserCount, Autodesk.Revit.DB.View view, bool viewOk, int selected, bool parts)
        {
            string cmd = parts ? "AUTO DIM PARTS" : "AUTO DIM";
            int dy = parts ? 0 : 32;
            Text = "VelreRel - " + cmd;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            // The height shrinks by dy together with the buttons and note, so their margin stays
            // the same: 590 becomes 558 for AUTO DIM.
            ClientSize = new Size(600, 590 - dy);
            Font = new Font("Segoe UI", 9F);

            // WHERE
            GroupBox where = Group("Where", 12, 92);
            _active = new RadioButton
            {
                Text = selected > 0
                    ? "The " + selected + " selected pipe(s), in the active view"
                    : parts ? "Active view (part plan)" : "Active view (plan, callout or section)",
                Bounds = new Rectangle(12, 24, 540, 24),
            };
            _set = new RadioButton { Text = parts ? "Every plan of the sheet set" : "Every plan and section of the set", Bounds = new Rectangle(12, 54, 230, 24) };
            where.Controls.Add(_active);
            where.Controls.Add(_set);
            _sets = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Bounds = new Rectangle(246, 54, 306, 24),
            };
            foreach (string n in sets) _sets.Items.Add(n);
            where.Controls.Add(_sets);
            // IndexOf gives -1 for a saved set that is no longer listed, and Math.Max turns that
            // into the first set. The count check is there because SelectedIndex 0 throws on an
            // empty list.
            if (_sets.Items.Count > 0) _sets.SelectedIndex = Math.Max(0, sets.IndexOf(s.SetName));
            // The order gives the precedence: selected pipes force the active view, an unusable
            // view forces the set, then the saved choice is used if any set exists, and otherwise
            // the active view.
            if (selected > 0) { _active.Checked = true; _set.Enabled = _sets.Enabled = false; }
            else if (!viewOk) { _active.Enabled = false; _set.Checked = true; }
            else if (s.UseSet && sets.Count > 0) _set.Checked = true;
            else _active.Checked = true;
            if (sets.Count == 0) { _set.Enabled = _sets.Enabled = false; }
            _set.CheckedChanged += delegate { _sets.Enabled = _set.Checked; };
            // The handler fires only on a change, so this line sets the starting state once.
            _sets.Enabled = _set.Checked;

            // DIMENSION TYPE
            GroupBox type = Group("Dimension type", 112, 62);
            _type = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Bounds = new Rectangle(12, 24, 540, 24),
            };
            _type.Items.Add(DefaultType);
            foreach (string t in dimTypes) _type.Items.Add(t);
            int idx = dimTypes.IndexOf(s.DimType);
            if (idx < 0 && string.IsNullOrEmpty(s.DimType)) // no saved type - fall back to one named 2.5
                idx = dimTypes.FindIndex(delegate(string x) { return x.Trim() == "2.5"; });
            // Combo index i+1 holds dimTypes[i] because DefaultType sits at 0. For example, a
            // saved type found at 2 selects 3. A saved name that has gone skips the "2.5" lookup
            // and selects the default.
            _type.SelectedIndex = idx < 0 ? 0 : idx + 1;
            type.Controls.Add(_type);

            // MAIN RISERS
            GroupBox risers = Group("Main risers to dimension (vertical pipes found in the model, mm)", 182, 120);
            _risers = new CheckedListBox
            {
                Bounds = new Rectangle(12, 24, 540, 86),
                CheckOnClick = true,
                IntegralHeight = false,
                MultiColumn = true,
                ColumnWidth = 105,
            };
            HashSet<string> keep = new HashSet<string>(s.Risers);
            // The union keeps sizes checked last time even when the model no longer has them. The
            // sort is numeric, so "32", "100", "50" become 32, 50, 100, and keys that don't parse
            // go last.
            List<string> sizes = riserCount.Keys.Union(s.Risers).Distinct()
                .OrderBy(delegate(string k)
                {
                    double d;
                    return double.TryParse(k, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 9999;
                })
                .ToList();
            foreach (string k in sizes)
            {
                int n;
                // Sizes that come only from the saved list are not in riserCount, so n stays 0 and
                // they show "(0)".
                riserCount.TryGetValue(k, out n);
                _riserKeys.Add(k);
                _risers.Items.Add(k + "   (" + n + ")", keep.Contains(k));
            }
            risers.Controls.Add(_risers);

            // RULES
            GroupBox rules = Group(
                parts ? "Rules  (face: structural column, else structural wall, else wall - no grids)" : "Rules  (faces: walls and columns, structural first)",
                310, 192 - dy);
            // Pair clamps each saved value into the given min and max, so a saved gap of 20 shows
            // as 50.
            Pair(rules, parts ? "Pipes side by side closer than this = one bundle (mm)" : "Pipes closer than this = one group (mm)", 26, 12,
                _gap = new NumericUpDown(), s.GapMm, 50, 5000, 0, 50);
            Pair(rules, parts ? "Look for a column / wall up to (mm)" : "Look for a wall / column face up to (mm)", 58, 12,
                _dist = new NumericUpDown(), s.MaxDistMm, 100, 10000, 0, 100);
            Pair(rules, parts ? "Column may sit beside the chain up to (mm)" : "Structural face may sit beside pipes up to (mm)", 90, 12,
                _margin = new NumericUpDown(), s.StrMarginMm, 0, 5000, 0, 100);
            if (parts) Pair(rules, "Skip pipe pieces shorter than (mm)", 122, 12,
                _minlen = new NumericUpDown(), s.MinLenMm, 0, 5000, 0, 50);
            // A label width of 200 instead of 300 leaves the right half of the row free. Two
            // decimals with a 0.05 step match the 0.05 minimum.
            Pair(rules, "Parallel within (deg)", 154 - dy, 12,
                _ang = new NumericUpDown(), s.AngTol, 0.05, 5, 2, 0.05M, 200);
            // This field shares row 154 with the angle field, whose box ends at 286, so its label
            // starts at 290 and is narrowed to 180 to fit the right half.
            Pair(rules, "Slanted pipes up to (deg)", 154 - dy, 290,
                _skew = new NumericUpDown(), s.SkewTol, 0, 30, 1, 1, 180);

            // BUTTONS
            Button ok = new Button { Text = "DIM", DialogResult = DialogResult.OK };
            // With the height 590 - dy, the 32-px buttons end at 580 - dy, which leaves a 10-px
            // bottom margin in both layouts.
            ok.SetBounds(372, 548 - dy, 105, 32);
            // Collect runs in the click, before the OK DialogResult closes the form. Cancel has no
            // handler, so Result stays null.
            ok.Click += delegate { Collect(); };
            Controls.Add(ok);
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(487, 548 - dy, 105, 32);
            Controls.Add(cancel);

            Label note = new Label
            {
                ForeColor = Color.Gray,
                Text = (parts ? "One chain across every bundle of pipes, at the clearest place. The dimensions are "
                        : "One chain per group of pipes and direction, wall to wall. The dimensions are ")
                     + "made first, then you choose Save or Cancel. Old AUTO DIM ones are replaced. "
                     + "SHIFT stops after a view.",
                Bounds = new Rectangle(18, 508 - dy, 570, 36),
            };
            Controls.Add(note);

            // Enter presses DIM through its click, so Collect also runs for the keyboard path.
            AcceptButton = ok;
            CancelButton = cancel;

            // The subtitle reads like "Level 1   ·   1:100   ·   nothing selected".
            ObnevanTheme.Apply(this, cmd, view.Name + "   ·   1:" + view.Scale + "   ·   "
                + (selected > 0 ? selected + " selected pipe(s)" : "nothing selected"));
        }

        private GroupBox Group(string text, int y, int h)
        {
            // Every box is 566 wide at x 18 and is added to the form itself. Children take
            // coordinates relative to the box.
            GroupBox g = new GroupBox { Text = text, Bounds = new Rectangle(18, y, 566, h) };
            Controls.Add(g);
            return g;
        }

        private static void Pair(
            Control parent, string text, int y, int x, NumericUpDown n,
            double v, double min, double max, int decimals, decimal step, int labelW = 300)
        {
            Label l = new Label { Text = text };
            l.SetBounds(x, y + 3, labelW, 20);
            parent.Controls.Add(l);
            n.SetBounds(x + labelW + 4, y, 70, 24);
            n.DecimalPlaces = decimals;
            n.Increment = step;
            n.Minimum = (decimal)min;
            n.Maximum = (decimal)max;
            // The value is clamped because NumericUpDown.Value throws ArgumentOutOfRangeException
            // outside Minimum and Maximum. Minimum and Maximum are set first for that reason.
            n.Value = (decimal)Math.Max(min, Math.Min(max, v));
            parent.Controls.Add(n);
        }

        private void Collect()
        {
            Result = new AutoDimPartsSettings
            {
                UseSet = _set.Checked,
                SetName = (_sets.SelectedItem as string) ?? "",
                DimType = _type.SelectedIndex <= 0 ? "" : (_type.SelectedItem as string) ?? "",
                GapMm = (double)_gap.Value,
                MaxDistMm = (double)_dist.Value,
                StrMarginMm = (double)_margin.Value,
                AngTol = (double)_ang.Value,
                SkewTol = (double)_skew.Value,
                MinLenMm = _minlen == null ? 0 : (double)_minlen.Value,
                Risers = _risers.CheckedIndices.Cast<int>().Select(i => _riserKeys[i]).ToList(),
            };
        }
    }
}
