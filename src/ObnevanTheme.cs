using System.Drawing;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// The shared look of the OBNEVAN dialogs: a navy header band with the title and a
    /// subtitle, a light back colour, dark text and Segoe UI.
    /// </summary>
    internal static class ObnevanTheme
    {
        public static readonly Color Navy = Color.FromArgb(24, 46, 84);
        public static readonly Color NavyMid = Color.FromArgb(44, 78, 130);
        public static readonly Color Muted = Color.FromArgb(105, 112, 124);
        public static readonly Color Back = Color.FromArgb(244, 246, 249);
        public static readonly Color Blue = Color.FromArgb(0, 99, 190);
        public static readonly Color Text = Color.FromArgb(30, 34, 40);
        public static readonly Color Pale = Color.FromArgb(212, 225, 242);

        const int BandHeight = 62;

        /// <summary>
        /// Call it once, at the end of the form's constructor, after the controls are added.
        /// Controls placed by bounds move down by the band's height and the client area grows by
        /// the same, so the layout below the band stays as built; docked controls keep their dock
        /// and get the space below the band.
        /// </summary>
        public static void Apply(Form f, string title, string subtitle)
        {
            f.SuspendLayout();
            foreach (Control c in f.Controls)
                if (c.Dock == DockStyle.None) c.Top += BandHeight;

            var band = new Panel { Dock = DockStyle.Top, Height = BandHeight, BackColor = Navy };
            var t = new Label { Text = title, UseMnemonic = false, AutoSize = true, ForeColor = Color.White, BackColor = Navy,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold), Location = new Point(14, 8) };
            // A long subtitle ends in "..." instead of running past the edge.
            var s = new Label { Text = subtitle, UseMnemonic = false, AutoSize = false, AutoEllipsis = true, ForeColor = Pale, BackColor = Navy,
                Font = new Font("Segoe UI", 9f) };
            s.SetBounds(16, 36, f.ClientSize.Width - 32, 20);
            band.Controls.Add(t); band.Controls.Add(s);
            // Added last, so it is docked first and a Fill-docked control gets the rest.
            f.Controls.Add(band);
            f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + BandHeight);

            // Back, text colour and font are ambient: controls that set none of their own take them.
            f.BackColor = Back;
            f.ForeColor = Text;
            f.Font = new Font("Segoe UI", 9f);
            StyleButtons(f, f.Controls);
            f.ResumeLayout(true);
        }

        /// <summary>
        /// Buttons still in the standard style become flat: the AcceptButton blue with white text,
        /// the others white. Buttons that the form already styled are left as they are.
        /// </summary>
        static void StyleButtons(Form f, Control.ControlCollection cs)
        {
            foreach (Control c in cs)
            {
                if (c is Button b && b.FlatStyle == FlatStyle.Standard)
                {
                    bool accept = f.AcceptButton == b;
                    b.FlatStyle = FlatStyle.Flat;
                    b.BackColor = accept ? Blue : Color.White;
                    b.ForeColor = accept ? Color.White : Text;
                    b.FlatAppearance.BorderColor = accept ? Blue : Muted;
                    b.FlatAppearance.MouseOverBackColor = accept ? NavyMid : Pale;
                }
                if (c.HasChildren) StyleButtons(f, c.Controls);
            }
        }
    }
}
