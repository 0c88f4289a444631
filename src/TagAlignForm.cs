/*
 * Builds the Tag Align dialog from TagAlignSettings. Four radio buttons pick a corner code, and a
 * small panel repaints a preview of three tag rows with a dot on that corner whenever the choice
 * changes. Clicking a quadrant of the preview checks the matching radio button. Number fields go
 * through Num, which sets the limits and clamps the saved value first. Collect runs on ALIGN's
 * click, before the OK result closes the dialog, and copies every control into a new settings
 * object.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// The Tag Align dialog. The corner is shown as a small stack with a dot on the corner that
    /// goes on the picked point; clicking near a corner of the picture chooses it. Result is
    /// filled only by ALIGN, so after Cancel it stays null.
    /// </summary>
    public class TagAlignForm : Form
    {
        /// <summary>
        /// Corner codes follow radio order: adding 2 to the index means lower and adding 1 means
        /// right, so index 3 is lower right.
        /// </summary>
        private static readonly string[] Corners = { "UL", "UR", "LL", "LR" };
        private static readonly string[] Justs = { "auto", "left", "right", "unchanged" };
        private readonly RadioButton[] _corner = new RadioButton[4];
        private readonly Panel _pic = new Panel();
        private readonly NumericUpDown _angle = new NumericUpDown(), _landing = new NumericUpDown();
        private readonly NumericUpDown _vspace = new NumericUpDown(), _hspace = new NumericUpDown();
        private readonly ComboBox _just = new ComboBox();
        private readonly CheckBox _switch = new CheckBox(), _attached = new CheckBox(), _keepSel = new CheckBox();
        private readonly CheckBox _noSnap = new CheckBox(), _constLanding = new CheckBox(), _intermittent = new CheckBox();
        internal TagAlignSettings Result { get; private set; }

        internal TagAlignForm(TagAlignSettings s, int count)
        {
            Text = "VelreRel - Tag Align";
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(520, 500);
            Font = new Font("Segoe UI", 9f);

            var g1 = Group("Corner on the picked point", 12, 150);
            string[] names = { "Upper left", "Upper right", "Lower left", "Lower right" };
            for (int i = 0; i < 4; i++)
            {
                // Each radio is checked only when its code equals the saved corner.
                _corner[i] = new RadioButton { Text = names[i], Checked = Corners[i] == s.Corner };
                _corner[i].SetBounds(12 + (i % 2) * 120, 30 + (i / 2) * 30, 116, 24);
                _corner[i].CheckedChanged += (a, b) => _pic.Invalidate();
                g1.Controls.Add(_corner[i]);
            }
            // An unknown or null saved corner falls back to upper left.
            if (Array.IndexOf(Corners, s.Corner) < 0) _corner[0].Checked = true;
            var hint = new Label { Text = "Leaders leave the texts on the side away from the dot.", ForeColor = Color.Gray };
            hint.SetBounds(12, 96, 240, 40); g1.Controls.Add(hint);
            _pic.SetBounds(290, 22, 180, 118); _pic.BackColor = Color.White;
            _pic.Paint += (a, e) => Draw(e.Graphics);
            // The lower half adds 2 and the right half adds 1, matching Corners order. For
            // example, a click at (150, 100) in the 180 by 118 panel gives 2 + 1 = 3, LR.
            _pic.MouseClick += (a, e) => _corner[(e.Y > _pic.Height / 2 ? 2 : 0) + (e.X > _pic.Width / 2 ? 1 : 0)].Checked = true;
            g1.Controls.Add(_pic);

            var g2 = Group("Leaders", 172, 130);
            Pair(g2, "Leg angle (deg)", 26, 12, _angle, s.Angle, 0, 90, 0);
            Check(g2, _constLanding, "Same landing for all (mm)", 56, 12, s.ConstLanding);
            // The landing field is placed beside its checkbox by hand rather than through Pair,
            // and stays enabled whatever the checkbox says.
            _landing.SetBounds(202, 56, 60, 24); Num(_landing, s.LandingMm, 0, 100, 1); g2.Controls.Add(_landing);
            Check(g2, _switch, "Line the texts up on the dot's side", 86, 12, s.Switch, 260);
            Check(g2, _attached, "Attach leader ends afterwards", 26, 280, s.Attached, 210);
            var jl = new Label { Text = "Notes justified" }; jl.SetBounds(280, 59, 110, 20); g2.Controls.Add(jl);
            _just.SetBounds(392, 56, 90, 24); _just.DropDownStyle = ComboBoxStyle.DropDownList;
            // An unknown saved justification gives IndexOf -1, so the first item, auto, is
            // selected.
            _just.Items.AddRange(Justs); _just.SelectedIndex = Math.Max(0, Array.IndexOf(Justs, s.Just));
            g2.Controls.Add(_just);

            var g3 = Group("Spacing (paper mm)", 312, 96);
            Pair(g3, "Between rows", 26, 12, _vspace, s.VSpaceMm, 0, 50, 1);
            Check(g3, _intermittent, "Alternate rows step out (mm)", 58, 12, s.Intermittent, 234);
            _hspace.SetBounds(250, 58, 60, 24); Num(_hspace, s.HSpaceMm, 0, 100, 1); g3.Controls.Add(_hspace);
            Check(g3, _keepSel, "Keep them selected", 26, 330, s.KeepSel);
            Check(g3, _noSnap, "Pick without snaps", 58, 330, s.NoSnap);

            var ok = new Button { Text = "ALIGN", DialogResult = DialogResult.OK };
            ok.SetBounds(290, 452, 105, 32); ok.Click += (a, b) => Collect(); Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(405, 452, 105, 32); Controls.Add(cancel);
            var tip = new Label { Text = "Then click in the view - again to retry, Esc to finish.", ForeColor = Color.Gray };
            tip.SetBounds(12, 420, 496, 20); Controls.Add(tip);
            AcceptButton = ok; CancelButton = cancel;
            ObnevanTheme.Apply(this, "Tag Align", count + " annotation(s)");
        }

        /// <summary>
        /// Returns the code of the checked radio, or UL when none is checked.
        /// </summary>
        private string Corner { get { for (int i = 0; i < 4; i++) if (_corner[i].Checked) return Corners[i]; return "UL"; } }

        // Three text rows with leaders leaving on the far side, and the dot on the chosen corner.
        private void Draw(Graphics g)
        {
            string c = Corner;
            bool left = c == "UL" || c == "LL";
            // Left corners put the rows at x 20 and right corners at x 90, each 70 px wide, inside
            // the 180 px panel.
            int x0 = left ? 20 : 90, w = 70;
            using (var pen = new Pen(Color.Gray))
            using (var fill = new SolidBrush(ObnevanTheme.Pale))
                for (int i = 0; i < 3; i++)
                {
                    int y = 24 + i * 26;
                    g.FillRectangle(fill, x0, y, w, 16);
                    // Leaders leave from the row edge away from the dot and turn at columns that
                    // step 12 px per row (160, 148, 136 for left corners; 20, 32, 44 for right),
                    // then drop to y 110.
                    int ex = left ? x0 + w : x0, ox = left ? 160 - i * 12 : 20 + i * 12;
                    g.DrawLine(pen, ex, y + 8, ox, y + 8);
                    g.DrawLine(pen, ox, y + 8, ox, 110);
                }
            // The dot sits on the dot-side edge: at the top of the first row for upper corners, or
            // at the bottom of the third row for lower ones, 24 + 52 + 16 = 92.
            int dx = left ? x0 : x0 + w, dy = c[0] == 'U' ? 24 : 24 + 2 * 26 + 16;
            using (var dot = new SolidBrush(ObnevanTheme.Blue)) g.FillEllipse(dot, dx - 5, dy - 5, 10, 10);
        }

        private GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox { Text = text };
            g.SetBounds(12, y, 496, h);
            Controls.Add(g);
            return g;
        }

        private static void Num(NumericUpDown n, double v, double min, double max, int decimals)
        {
            n.DecimalPlaces = decimals; n.Minimum = (decimal)min; n.Maximum = (decimal)max;
            // The saved value is pulled inside the limits first, as NumericUpDown refuses others.
            n.Value = (decimal)Math.Max(min, Math.Min(max, v));
        }

        private static void Pair(Control parent, string text, int y, int x, NumericUpDown n, double v, double min, double max, int decimals)
        {
            var lab = new Label { Text = text }; lab.SetBounds(x, y + 3, 176, 20); parent.Controls.Add(lab);
            // The label is 176 px wide, and the field starts 180 px right of x with a width of 60.
            n.SetBounds(x + 180, y, 60, 24); Num(n, v, min, max, decimals); parent.Controls.Add(n);
        }

        private static void Check(Control parent, CheckBox c, string text, int y, int x, bool v, int w = 190)
        {
            c.Text = text; c.Checked = v; c.SetBounds(x, y, w, 24); parent.Controls.Add(c);
        }

        private void Collect()
        {
            // Just falls back to auto when nothing is selected. The numbers come from fields
            // clamped in the constructor, so they stay within those limits.
            Result = new TagAlignSettings
            {
                Corner = Corner,
                Angle = (double)_angle.Value,
                Switch = _switch.Checked,
                Attached = _attached.Checked,
                KeepSel = _keepSel.Checked,
                NoSnap = _noSnap.Checked,
                Just = _just.SelectedItem as string ?? "auto",
                ConstLanding = _constLanding.Checked,
                LandingMm = (double)_landing.Value,
                VSpaceMm = (double)_vspace.Value,
                Intermittent = _intermittent.Checked,
                HSpaceMm = (double)_hspace.Value
            };
        }
    }
}
