/*
 * A modal Windows Forms dialog shows the current AutoTagSettings as drop-downs, spinners, check
 * boxes and a text box, and builds a new settings object from them when OK is clicked. The
 * constructor lays out three group boxes with the helpers Group, Label, Combo and Pair. Each
 * helper adds its control to a parent and hands it back by return value or out parameter, which
 * fills the readonly fields. Collect is wired only to the OK button's Click, so Result stays null
 * if the dialog is cancelled or closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Control = System.Windows.Forms.Control;

namespace VelreRel
{
    /// <summary>
    /// Setup shown when the command starts: which tag each kind of element gets,
    /// where the leaders go, and the spacing.
    /// </summary>
    public class AutoTagForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Sentinel shown as the first entry of every tag drop-down; Pick turns it back into an
        /// empty string, so a blank tag setting means that kind is skipped.
        /// </summary>
        private const string None = "(none - skip)";

        /// <summary>
        /// Stored codes. Entry i pairs with LayoutText[i], because the drop-down shows LayoutText
        /// but Collect indexes this array with the selected index, so both arrays must keep the
        /// same order and length.
        /// </summary>
        private static readonly string[] Layouts = { "columns", "auto", "local" };
        private static readonly string[] LayoutText =
        {
            "Columns - tidy stacks beside each group (recommended)",
            "Auto - beside the element first, then columns",
            "Local - beside the element only",
        };
        /// <summary>
        /// Paired with ExistingText by index in the same way as Layouts and LayoutText.
        /// </summary>
        private static readonly string[] Existings = { "relayout", "skip", "delete" };
        private static readonly string[] ExistingText =
        {
            "Re-arrange them with the new ones",
            "Leave them where they are",
            "Delete and re-create them",
        };

        /// <summary>
        /// Assigned only in the constructor, either directly or through the out parameters of Combo
        /// and Pair.
        /// </summary>
        private readonly ComboBox _h, _v, _e, _a, _layout, _existing;
        private readonly NumericUpDown _lead, _gap, _colGap, _rowGap, _cluster, _rows, _maxLead, _minLen, _riserTol;
        private readonly CheckBox _free, _mix, _align;
        private readonly TextBox _drain;

        /// <summary>
        /// Null until Collect runs on OK.
        /// </summary>
        internal AutoTagSettings Result { get; private set; }

        /// <summary>
        /// Every control is seeded from s. The pipe tag list feeds both the horizontal and the
        /// vertical drop-down, and view and selected only build the caption text.
        /// </summary>
        internal AutoTagForm(
            AutoTagSettings s,
            List<FamilySymbol> pipeTags,
            List<FamilySymbol> equipTags,
            List<FamilySymbol> accTags,
            Autodesk.Revit.DB.View view,
            int selected)
        {
            Text = "VelreRel - Auto Tag";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            // Controls use absolute pixel positions inside this fixed size; the buttons at y 606
            // with height 32 end at 638, inside the 652-pixel height.
            ClientSize = new Size(660, 652);
            Font = new Font("Segoe UI", 9F);

            var tags = Group("Tag types", 12, 150);
            Combo(tags, "Horizontal pipes", 24, out _h, pipeTags, s.TagH);
            Combo(tags, "Vertical pipes (risers)", 56, out _v, pipeTags, s.TagV);
            Combo(tags, "Mechanical equipment", 88, out _e, equipTags, s.TagE);
            Combo(tags, "Valves / accessories", 120, out _a, accTags, s.TagA);

            var layout = Group("Layout", 172, 318);
            Label(layout, "Layout", 26); _layout = new ComboBox();
            _layout.SetBounds(190, 22, 410, 24);
            _layout.DropDownStyle = ComboBoxStyle.DropDownList;
            _layout.Items.AddRange(LayoutText);
            // Array.IndexOf gives -1 for a code not in Layouts, such as null or an unknown string,
            // and Math.Max turns that into 0, so the first entry is selected.
            _layout.SelectedIndex = Math.Max(0, Array.IndexOf(Layouts, s.Layout));
            layout.Controls.Add(_layout);

            Label(layout, "Tags already there", 58);
            _existing = new ComboBox();
            _existing.SetBounds(190, 54, 410, 24);
            _existing.DropDownStyle = ComboBoxStyle.DropDownList;
            _existing.Items.AddRange(ExistingText);
            _existing.SelectedIndex = Math.Max(0, Array.IndexOf(Existings, s.Existing));
            layout.Controls.Add(_existing);

            // With the default x of 12 the spinner sits at 202; the next call passes x 318,
            // putting its spinner at 508 on the same row.
            Pair(layout, "Leader offset (mm)", 92, out _lead, s.LeadMm, 1, 100, 1);
            Pair(layout, "Gap around tags (mm)", 92, out _gap, s.GapMm, 0, 20, 1, 318);
            Pair(layout, "Model to column (mm)", 124, out _colGap, s.ColGapMm, 0, 100, 1);
            Pair(layout, "Gap between rows (mm)", 124, out _rowGap, s.RowGapMm, 0, 20, 1, 318);
            Pair(layout, "Group distance (mm)", 156, out _cluster, s.ClusterMm, 1, 300, 1);
            // Zero decimals, so the spinner steps by 1 and Collect's cast to int loses nothing.
            Pair(layout, "Tags per column", 156, out _rows, s.RowsPerCol, 2, 50, 0, 318);
            Pair(layout, "Preferred max leader (mm)", 188, out _maxLead, s.MaxLeadMm, 10, 500, 0);

            _free = new CheckBox();
            _free.SetBounds(12, 222, 596, 24);
            _free.Text = "Free leader end - clean horizontal run + vertical drop onto the element";
            _free.Checked = s.FreeEnd;
            layout.Controls.Add(_free);

            _mix = new CheckBox();
            _mix.SetBounds(12, 252, 596, 24);
            _mix.Text = "One stack per area for all kinds (pipes, valves, equipment together)";
            _mix.Checked = s.MixKinds;
            layout.Controls.Add(_mix);

            _align = new CheckBox();
            _align.SetBounds(12, 282, 596, 24);
            _align.Text = "Tag Align every column at the end - re-order its rows so the leaders do not cross";
            _align.Checked = s.AlignPass;
            layout.Controls.Add(_align);

            // This group spans y 500 to 594, just above the buttons and note at 606.
            var pipes = Group("Pipes", 500, 94);
            Pair(pipes, "Shortest pipe (model mm)", 24, out _minLen, s.MinLenMm, 0, 10000, 0);
            Pair(pipes, "Riser tolerance (model mm)", 24, out _riserTol, s.RiserTolMm, 1, 2000, 0, 318);
            Label(pipes, "Drainage words", 60);
            _drain = new TextBox();
            _drain.SetBounds(190, 56, 410, 24);
            _drain.Text = s.DrainWords;
            pipes.Controls.Add(_drain);

            var ok = new Button();
            ok.SetBounds(400, 606, 105, 32);
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            // The handler runs during the button click, before ShowDialog returns OK, so callers
            // can read Result once the dialog closes with OK.
            ok.Click += delegate { Collect(); };
            Controls.Add(ok);

            var bye = new Button();
            bye.SetBounds(515, 606, 105, 32);
            bye.Text = "Cancel";
            bye.DialogResult = DialogResult.Cancel;
            Controls.Add(bye);

            var note = new Label();
            note.SetBounds(18, 608, 370, 36);
            note.ForeColor = System.Drawing.Color.Gray;
            note.Text = "The tags are placed first, then you choose Save or Cancel.";
            Controls.Add(note);

            // Pressing Enter clicks OK, so Collect still runs; Escape acts as Cancel and leaves
            // Result null.
            AcceptButton = ok;
            CancelButton = bye;
            // The caption joins the view name, its scale as 1:N, and either the selected count or
            // a whole-view note.
            ObnevanTheme.Apply(this, "MEP Auto Tag",
                view.Name + "   ·   1:" + view.Scale + "   ·   " +
                (selected > 0 ? selected + " selected element(s)" : "whole view (nothing selected)"));
        }

        /// <summary>
        /// Adds the box to the form itself at a fixed left of 18 and width of 620; only the top and
        /// height vary.
        /// </summary>
        private GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox();
            g.SetBounds(18, y, 620, h);
            g.Text = text;
            Controls.Add(g);
            return g;
        }

        private static void Label(Control parent, string text, int y, int x = 12)
        {
            var l = new Label();
            l.SetBounds(x, y, 175, 20);
            l.Text = text;
            parent.Controls.Add(l);
        }

        /// <summary>
        /// Example: when current is empty, or is a key that no listed symbol produces through
        /// SymKey, IndexOf gives -1 and the None entry at index 0 is selected.
        /// </summary>
        private static void Combo(
            Control parent, string text, int y, out ComboBox cb,
            List<FamilySymbol> syms, string current)
        {
            Label(parent, text, y + 4);
            cb = new ComboBox();
            cb.SetBounds(190, y, 410, 24);
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Items.Add(None);
            foreach (FamilySymbol sym in syms) cb.Items.Add(AutoTagCommand.SymKey(sym));
            int at = string.IsNullOrEmpty(current) ? -1 : cb.Items.IndexOf(current);
            cb.SelectedIndex = at >= 0 ? at : 0;
            parent.Controls.Add(cb);
        }

        /// <summary>
        /// Label and spinner share one row, with the spinner 190 pixels right of x. The step is 0.5
        /// when decimals are shown, otherwise 1.
        /// </summary>
        private static void Pair(
            Control parent, string text, int y, out NumericUpDown n, double v,
            double min, double max, int decimals, int x = 12)
        {
            var l = new Label();
            l.SetBounds(x, y + 3, 186, 20);
            l.Text = text;
            parent.Controls.Add(l);
            n = new NumericUpDown();
            n.SetBounds(x + 190, y, 74, 24);
            n.DecimalPlaces = decimals;
            n.Increment = decimals > 0 ? 0.5M : 1;
            n.Minimum = (decimal)min;
            n.Maximum = (decimal)max;
            // Minimum and Maximum are set first and v is clamped into them, because NumericUpDown
            // throws when Value lies outside its range. For example, a saved value of 0 for a
            // field with minimum 1 shows as 1.
            n.Value = (decimal)Math.Max(min, Math.Min(max, v));
            parent.Controls.Add(n);
        }

        /// <summary>
        /// SelectedItem is null when nothing is selected; both that case and the None entry become
        /// an empty string.
        /// </summary>
        private static string Pick(ComboBox cb)
        {
            var text = cb.SelectedItem as string;
            return text == None || text == null ? "" : text;
        }

        /// <summary>
        /// Builds a fresh settings object. Math.Max guards a selected index of -1, decimal spinner
        /// values become doubles, and the drainage text is trimmed of surrounding spaces.
        /// </summary>
        private void Collect()
        {
            Result = new AutoTagSettings
            {
                TagH = Pick(_h), TagV = Pick(_v), TagE = Pick(_e), TagA = Pick(_a),
                Layout = Layouts[Math.Max(0, _layout.SelectedIndex)],
                Existing = Existings[Math.Max(0, _existing.SelectedIndex)],
                FreeEnd = _free.Checked, MixKinds = _mix.Checked, AlignPass = _align.Checked,
                LeadMm = (double)_lead.Value, GapMm = (double)_gap.Value,
                ColGapMm = (double)_colGap.Value, RowGapMm = (double)_rowGap.Value,
                ClusterMm = (double)_cluster.Value, RowsPerCol = (int)_rows.Value,
                MaxLeadMm = (double)_maxLead.Value, MinLenMm = (double)_minLen.Value,
                RiserTolMm = (double)_riserTol.Value, DrainWords = _drain.Text.Trim(),
            };
        }
    }
}
