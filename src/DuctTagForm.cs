/*
 * Shows a fixed-size dialog that fills its controls from an incoming DuctTagSettings and, when OK
 * is pressed, reads them back into a new DuctTagSettings exposed as Result. The constructor builds
 * three group boxes through the helpers Group, Combo, Pair and Check, each of which places a
 * control and sets its starting value. Tag-type lists become combo items keyed by
 * AutoTagCommand.SymKey. String settings such as the layout mode pass through parallel code and
 * text arrays by index. Collect runs from the OK button's Click handler before the dialog closes,
 * so Result stays unset after Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;

namespace VelreRel
{
    /// <summary>
    /// The dialog - clean Windows look (ObnevanTheme). What to tag per type, the layout,
    /// the leader and stack gaps, and the rules for ducts and the tags already there.
    /// </summary>
    public class DuctTagForm : Form
    {
        /// <summary>
        /// Set only by Collect, so after Cancel or closing the window it is still null.
        /// </summary>
        internal DuctTagSettings Result { get; private set; }
        /// <summary>
        /// Marker item in every tag combo: Combo selects it when the incoming setting is empty, and
        /// Pick turns it back into an empty string.
        /// </summary>
        const string None = "(none - skip)";

        readonly ComboBox _h = new ComboBox(), _v = new ComboBox(), _f = new ComboBox(), _a = new ComboBox(), _t = new ComboBox(), _e = new ComboBox();
        readonly ComboBox _layout = new ComboBox(), _existing = new ComboBox();
        /// <summary>
        /// Layouts and LayoutText are parallel arrays: the combo shows LayoutText, and the selected
        /// index picks the code from Layouts, so both must keep the same order and length.
        /// Existings and ExistingText work the same way.
        /// </summary>
        static readonly string[] Layouts = { "columns", "auto", "local" };
        static readonly string[] LayoutText = { "Columns - tidy stacks beside each group (recommended)", "Auto - beside the element first, then stacks", "Local - beside the element only" };
        static readonly string[] Existings = { "relayout", "skip", "delete" };
        static readonly string[] ExistingText = { "Re-arrange them with the new ones", "Leave them where they are", "Delete and re-create them" };
        readonly NumericUpDown _lead = new NumericUpDown(), _gap = new NumericUpDown(), _colGap = new NumericUpDown(), _cluster = new NumericUpDown(), _rows = new NumericUpDown(), _maxLead = new NumericUpDown(), _minH = new NumericUpDown(), _minV = new NumericUpDown(), _slope = new NumericUpDown(), _riserTol = new NumericUpDown(), _elevTol = new NumericUpDown(), _flowTol = new NumericUpDown();
        readonly CheckBox _free = new CheckBox(), _oneLine = new CheckBox(), _together = new CheckBox(), _align = new CheckBox();

        internal DuctTagForm(DuctTagSettings s, List<FamilySymbol> ductTags, List<FamilySymbol> flexTags,
                             List<FamilySymbol> accTags, List<FamilySymbol> termTags, List<FamilySymbol> equipTags,
                             Autodesk.Revit.DB.View view, int selected)
        {
            Text = "VelreRel - Duct Auto Tag"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(660, 790); Font = new Font("Segoe UI", 9.0f);

            // --- Tag types ---
            var gh = Group("Tag types", 12, 214);
            Combo(gh, "Horizontal ducts", 24, _h, ductTags, s.TagH);
            Combo(gh, "Vertical ducts (risers)", 56, _v, ductTags, s.TagV);
            Combo(gh, "Flexible ducts", 88, _f, flexTags, s.TagF, "(same as horizontal ducts)");
            Combo(gh, "Duct accessories", 120, _a, accTags, s.TagA);
            Combo(gh, "Air terminals", 152, _t, termTags, s.TagT);
            Combo(gh, "Mechanical equipment", 184, _e, equipTags, s.TagE);

            // --- Layout ---
            var gl = Group("Layout", 236, 318);
            Label(gl, "Layout", 26, 12);
            _layout.SetBounds(190, 22, 410, 24); _layout.DropDownStyle = ComboBoxStyle.DropDownList; _layout.Items.AddRange(LayoutText);
            // An unknown or missing s.Layout makes IndexOf return -1, which Math.Max turns into 0,
            // so the dialog falls back to columns.
            _layout.SelectedIndex = Math.Max(0, Array.IndexOf(Layouts, s.Layout)); gl.Controls.Add(_layout);
            Label(gl, "Tags already there", 58, 12);
            _existing.SetBounds(190, 54, 410, 24); _existing.DropDownStyle = ComboBoxStyle.DropDownList; _existing.Items.AddRange(ExistingText);
            _existing.SelectedIndex = Math.Max(0, Array.IndexOf(Existings, s.Existing)); gl.Controls.Add(_existing);
            // The arguments are label, row y, column x, control, starting value, minimum, maximum
            // and decimal places; x values of 12 and 318 give the two columns.
            Pair(gl, "Leader offset (mm)", 92, 12, _lead, s.LeadMm, 1, 100, 1);
            Pair(gl, "Gap around tags (mm)", 92, 318, _gap, s.GapMm, 0, 20, 1);
            Pair(gl, "Model to stack (mm)", 124, 12, _colGap, s.ColGapMm, 0, 100, 1);
            Pair(gl, "Group distance (mm)", 124, 318, _cluster, s.ClusterMm, 1, 300, 1);
            Pair(gl, "Tags per stack", 156, 12, _rows, s.RowsPerCol, 2, 50, 0);
            Pair(gl, "Preferred max leader (mm)", 156, 318, _maxLead, s.MaxLeadMm, 10, 500, 0);
            Check(gl, _free, "Free leader end - clean horizontal run + vertical drop onto the element", 192, s.FreeEnd);
            Check(gl, _together, "Lay every category out together (duct, flex, terminal tags share stacks)", 222, s.Together);
            Check(gl, _oneLine, "One tag per duct line - a new tag only where size, flow or elevation changes", 252, s.OnePerLine);
            Check(gl, _align, "Tag Align every stack at the end - re-order its rows so the leaders do not cross", 282, s.AlignPass);

            // --- Duct rules ---
            var gr = Group("Duct rules", 564, 150);
            Pair(gr, "Shortest horizontal (model mm)", 24, 12, _minH, s.MinHMm, 0, 20000, 0);
            Pair(gr, "Shortest vertical (model mm)", 24, 318, _minV, s.MinVMm, 0, 20000, 0);
            Pair(gr, "Max slope for horizontal (%)", 56, 12, _slope, s.MaxSlopePct, 0, 50, 1);
            Pair(gr, "Riser tolerance (model mm)", 56, 318, _riserTol, s.RiserTolMm, 1, 2000, 0);
            Pair(gr, "Elevation change (model mm)", 88, 12, _elevTol, s.ElevTolMm, 0, 2000, 0);
            Pair(gr, "Flow change (L/s)", 88, 318, _flowTol, s.FlowTolLs, 0, 1000, 1);
            var slopeNote = new Label { ForeColor = Color.Gray };
            slopeNote.SetBounds(12, 118, 596, 20); slopeNote.Text = "A sloped duct (steeper than the max slope, not within 5° of vertical) gets no tag.";
            gr.Controls.Add(slopeNote);

            // --- Buttons ---
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK }; ok.SetBounds(400, 730, 105, 32); ok.Click += (x, y) => Collect(); Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }; cancel.SetBounds(515, 730, 105, 32); Controls.Add(cancel);
            var note = new Label { ForeColor = Color.Gray, Text = "The tags are placed first, then you choose Save or Cancel." }; note.SetBounds(18, 732, 370, 36); Controls.Add(note);
            AcceptButton = ok; CancelButton = cancel;

            // The third argument reads, for example, "Level 1   ·   1:100   ·   3 selected
            // element(s)"; a selected count of 0 or less shows the whole-view text instead.
            ObnevanTheme.Apply(this, "Duct Auto Tag", view.Name + "   ·   1:" + view.Scale + "   ·   " + (selected > 0 ? selected + " selected element(s)" : "whole view (nothing selected)"));
        }

        /// <summary>
        /// Every group box shares x 18 and width 620; only the top y and the height change per
        /// section.
        /// </summary>
        GroupBox Group(string text, int y, int h) { var g = new GroupBox { Text = text }; g.SetBounds(18, y, 620, h); Controls.Add(g); return g; }
        static void Label(Control parent, string text, int y, int x) { var l = new Label { Text = text }; l.SetBounds(x, y, 175, 20); parent.Controls.Add(l); }

        static void Combo(Control parent, string text, int y, ComboBox cb, List<FamilySymbol> syms, string current, string extraFirst = null)
        {
            // The label sits 4 px lower than the combo so that their text lines up.
            Label(parent, text, y + 4, 12);
            cb.SetBounds(190, y, 410, 24); cb.DropDownStyle = ComboBoxStyle.DropDownList;
            // The optional extra item goes first, ahead of None. Pick returns it as its own text,
            // so a flexible-duct setting of "(same as horizontal ducts)" is saved as that text and
            // found again by IndexOf next time.
            if (extraFirst != null) cb.Items.Add(extraFirst);
            cb.Items.Add(None);
            foreach (FamilySymbol sym in syms) cb.Items.Add(AutoTagCommand.SymKey(sym));
            // An empty current value selects None, which is index 1 for the flexible combo and 0
            // elsewhere. A name not in the list gives -1 and falls back to index 0, which is the
            // extra item when one exists.
            int idx = string.IsNullOrEmpty(current) ? cb.Items.IndexOf(None) : cb.Items.IndexOf(current);
            cb.SelectedIndex = idx >= 0 ? idx : 0;
            parent.Controls.Add(cb);
        }

        static void Pair(Control parent, string text, int y, int x, NumericUpDown n, double v, double min, double max, int decimals)
        {
            var l = new Label { Text = text }; l.SetBounds(x, y + 3, 196, 20); parent.Controls.Add(l);
            // Minimum and Maximum are set before Value, and the value is clamped into range,
            // because NumericUpDown throws when Value lies outside its limits; for example, LeadMm
            // 150 shows as 100. Fields with decimals step by 0.5, whole-number fields by 1.
            n.SetBounds(x + 200, y, 74, 24); n.DecimalPlaces = decimals; n.Increment = decimals > 0 ? 0.5m : 1m; n.Minimum = (decimal)min; n.Maximum = (decimal)max; n.Value = (decimal)Math.Max(min, Math.Min(max, v));
            parent.Controls.Add(n);
        }

        static void Check(Control parent, CheckBox c, string text, int y, bool v) { c.SetBounds(12, y, 596, 24); c.Text = text; c.Checked = v; parent.Controls.Add(c); }

        /// <summary>
        /// A null selection also maps to an empty string, which means the same as the None item.
        /// </summary>
        static string Pick(ComboBox cb) { string t = cb.SelectedItem as string; return t == None || t == null ? "" : t; }

        /// <summary>
        /// Builds a new settings object and leaves the one passed to the constructor unchanged.
        /// Each combo index is clamped to 0 before it indexes the code arrays, decimal values are
        /// cast to double, and tags per stack is cast to int.
        /// </summary>
        void Collect() => Result = new DuctTagSettings
        {
            TagH = Pick(_h), TagV = Pick(_v), TagF = Pick(_f), TagA = Pick(_a), TagT = Pick(_t), TagE = Pick(_e),
            Layout = Layouts[Math.Max(0, _layout.SelectedIndex)],
            Existing = Existings[Math.Max(0, _existing.SelectedIndex)],
            FreeEnd = _free.Checked, OnePerLine = _oneLine.Checked, Together = _together.Checked, AlignPass = _align.Checked,
            LeadMm = (double)_lead.Value, GapMm = (double)_gap.Value, ColGapMm = (double)_colGap.Value, ClusterMm = (double)_cluster.Value,
            RowsPerCol = (int)_rows.Value, MaxLeadMm = (double)_maxLead.Value,
            MinHMm = (double)_minH.Value, MinVMm = (double)_minV.Value, MaxSlopePct = (double)_slope.Value,
            RiserTolMm = (double)_riserTol.Value, ElevTolMm = (double)_elevTol.Value, FlowTolLs = (double)_flowTol.Value,
        };
    }
}
