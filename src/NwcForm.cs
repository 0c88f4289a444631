/*
 * Runs the NWC export dialog. Choosing a publish set calls the supplied loader, which returns that
 * set's 3D views and skipped names, and the list is refilled with every view checked. Setting the
 * set index at the end of the constructor triggers the first load, so the list is filled before
 * the dialog shows. EXPORT checks the folder, then builds NwcSettings and SelectedViews from the
 * controls. The eleven option checkboxes follow OptNames order, and the settings' booleans are
 * read and collected in that same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using Rectangle = System.Drawing.Rectangle;

namespace VelreRel
{
    /// <summary>
    /// NWC export dialog, on the pattern of the sheet export dialog. Result and SelectedViews are
    /// set only when EXPORT passes its check; after Cancel both stay null.
    /// </summary>
    public class NwcForm : Form
    {
        /// <summary>
        /// The first combo item is not a set name; it is saved as an empty SetName.
        /// </summary>
        private const string AllViews = "<all 3D views>";

        /// <summary>
        /// Given a set name, or an empty string for all views, the loader returns the views to
        /// list. It runs on every change of set.
        /// </summary>
        private readonly Func<string, NwcViewSet> _loader;
        private readonly ComboBox _set, _coords, _params;
        private readonly CheckedListBox _views;
        private readonly Label _info;
        private readonly TextBox _folder, _template;
        private readonly CheckBox _over;
        private readonly NumericUpDown _facet;
        /// <summary>
        /// The checkboxes are in OptNames order, so _opts[i] belongs to OptNames[i].
        /// </summary>
        private readonly List<CheckBox> _opts = new List<CheckBox>();
        /// <summary>
        /// Parallel to the _views items: row i in _views is the view _all[i], which OnExport relies
        /// on.
        /// </summary>
        private List<View3D> _all = new List<View3D>();

        public NwcSettings Result { get; private set; }
        public List<View3D> SelectedViews { get; private set; }

        /// <summary>
        /// This order must match vals in the constructor and the o[] indices in OnExport; adding an
        /// option means changing all three.
        /// </summary>
        private static readonly string[] OptNames = { "Parts", "Element IDs", "Element properties", "Lights", "Linked CAD", "Linked files", "Rooms as attribute", "URLs", "Divide into levels", "Room geometry", "Find missing materials" };

        public NwcForm(NwcSettings s, List<string> sets, Func<string, NwcViewSet> loader)
        {
            _loader = loader;
            Text = "VelreRel - NWC";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(620, 560);
            Font = new Font("Segoe UI", 9f);

            AddLabel("Publish set", 15);
            _set = new ComboBox { Bounds = new Rectangle(140, 12, 455, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            _set.Items.Add(AllViews);
            foreach (var n in sets) _set.Items.Add(n);
            // Each change of set reloads the view list and discards any earlier checks.
            _set.SelectedIndexChanged += (a, b) => LoadViews();
            Controls.Add(_set);

            AddLabel("3D views to export", 47, 130);
            _info = new Label { Bounds = new Rectangle(150, 50, 445, 18), ForeColor = Color.Gray };
            Controls.Add(_info);
            _views = new CheckedListBox { Bounds = new Rectangle(18, 72, 577, 150), CheckOnClick = true, IntegralHeight = false };
            Controls.Add(_views);

            AddLabel("Output folder", 234);
            _folder = new TextBox { Bounds = new Rectangle(140, 231, 395, 24), Text = s.Folder };
            Controls.Add(_folder);
            var browse = new Button { Bounds = new Rectangle(545, 230, 50, 26), Text = "..." };
            browse.Click += (a, b) =>
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    // The browser starts at the typed folder when there is one; Cancel leaves the
                    // text unchanged.
                    if (!string.IsNullOrWhiteSpace(_folder.Text)) dlg.SelectedPath = _folder.Text;
                    if (dlg.ShowDialog() == DialogResult.OK) _folder.Text = dlg.SelectedPath;
                }
            };
            Controls.Add(browse);

            AddLabel("File name", 266);
            // A blank saved template falls back to {View Name}.
            _template = new TextBox { Bounds = new Rectangle(140, 263, 455, 24), Text = string.IsNullOrWhiteSpace(s.Template) ? "{View Name}" : s.Template };
            Controls.Add(_template);
            Controls.Add(new Label { Bounds = new Rectangle(140, 290, 455, 18), ForeColor = Color.Gray, Text = "any view or project parameter between braces, e.g. {Project Number} - {View Name}" });

            AddLabel("Coordinates", 316);
            _coords = Combo(140, 313, new[] { "Shared", "Internal" }, s.Coordinates);
            AddLabel("Parameters", 348);
            _params = Combo(140, 345, new[] { "All", "Elements", "None" }, s.Parameters);
            Controls.Add(new Label { Bounds = new Rectangle(330, 316, 80, 20), Text = "Faceting" });
            // The saved faceting is clamped to 0.1 to 100 before assignment, because NumericUpDown
            // throws on values outside its limits. A saved 250 becomes 100.
            _facet = new NumericUpDown { Bounds = new Rectangle(415, 313, 80, 24), Minimum = 0.1m, Maximum = 100, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)Math.Max(0.1, Math.Min(100, s.Faceting)) };
            Controls.Add(_facet);
            _over = new CheckBox { Bounds = new Rectangle(330, 346, 150, 24), Text = "Overwrite", Checked = s.Overwrite };
            Controls.Add(_over);

            bool[] vals = { s.Parts, s.ElementIds, s.Properties, s.Lights, s.LinkedCad, s.LinkedFiles, s.RoomAsAttribute, s.Urls, s.DivideLevels, s.RoomGeometry, s.FindMaterials };
            for (int i = 0; i < OptNames.Length; i++)
            {
                // Three options per row, 195 px apart and 26 px down. Option 4 lands in column 4 %
                // 3 = 1 and row 4 / 3 = 1, at (213, 410).
                var c = new CheckBox { Bounds = new Rectangle(18 + (i % 3) * 195, 384 + (i / 3) * 26, 190, 24), Text = OptNames[i], Checked = vals[i] };
                _opts.Add(c);
                Controls.Add(c);
            }

            var ok = new Button { Bounds = new Rectangle(375, 500, 105, 32), Text = "EXPORT", DialogResult = DialogResult.OK };
            // OnExport keeps the dialog open by resetting DialogResult to None.
            ok.Click += (a, b) => OnExport();
            Controls.Add(ok);
            var cancel = new Button { Bounds = new Rectangle(490, 500, 105, 32), Text = "Cancel", DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // An unknown saved set falls back to all 3D views; moving off -1 loads the views.
            _set.SelectedIndex = Math.Max(0, _set.Items.IndexOf(s.SetName));
            ObnevanTheme.Apply(this, "NWC Export", "one NWC file per 3D view  ·  named by your template");
        }

        private void LoadViews()
        {
            // Index 0 is "<all 3D views>" and reaches the loader as an empty string.
            NwcViewSet vs = null;
            // A loader that throws is treated as an empty result, so the list is cleared instead
            // of the dialog failing.
            try { vs = _loader(_set.SelectedIndex <= 0 ? "" : _set.SelectedItem.ToString()); } catch { }
            _all = vs?.Views ?? new List<View3D>();
            _views.Items.Clear();
            // Each view is added already checked, so a fresh load selects everything.
            foreach (var v in _all) _views.Items.Add(v.Name, true);
            int skipped = vs?.Skipped.Count ?? 0;
            // At most four skipped names are shown, with ", ..." added when there are more. For
            // example, 6 skipped shows four names and the ellipsis.
            _info.Text = _all.Count + " 3D view(s)" + (skipped > 0 ? "  ·  skipped " + skipped + ": " + string.Join(", ", vs.Skipped.Take(4)) + (skipped > 4 ? ", ..." : "") : "");
        }

        private void OnExport()
        {
            // The command creates the folder without a check, so there must be one.
            if (string.IsNullOrWhiteSpace(_folder.Text))
            {
                MessageBox.Show("Choose an output folder first.", Text);
                DialogResult = DialogResult.None;
                return;
            }
            // Views are kept when their list row is checked, using the index shared by _all and
            // _views. No checked views gives an empty list, which is not refused here.
            SelectedViews = _all.Where((v, i) => _views.GetItemChecked(i)).ToList();
            bool[] o = _opts.Select(c => c.Checked).ToArray();
            // Folder and template are trimmed. Coordinates and Parameters take the combo texts,
            // and those drop-down lists always have an item selected.
            Result = new NwcSettings
            {
                SetName = _set.SelectedIndex <= 0 ? "" : _set.SelectedItem.ToString(),
                Folder = _folder.Text.Trim(),
                Template = _template.Text.Trim(),
                Overwrite = _over.Checked,
                Coordinates = _coords.SelectedItem.ToString(),
                Parameters = _params.SelectedItem.ToString(),
                Parts = o[0], ElementIds = o[1], Properties = o[2], Lights = o[3], LinkedCad = o[4], LinkedFiles = o[5],
                RoomAsAttribute = o[6], Urls = o[7], DivideLevels = o[8], RoomGeometry = o[9], FindMaterials = o[10],
                Faceting = (double)_facet.Value
            };
        }

        private ComboBox Combo(int x, int y, string[] items, string value)
        {
            var c = new ComboBox { Bounds = new Rectangle(x, y, 170, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            c.Items.AddRange(items);
            // The saved text is matched ignoring case; no match, including null, selects the first
            // item.
            c.SelectedIndex = Math.Max(0, Array.FindIndex(items, n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase)));
            Controls.Add(c);
            return c;
        }

        private void AddLabel(string text, int y, int w = 115)
        {
            // Labels sit 3 px below the given y to line up with the 24 px controls beside them.
            Controls.Add(new Label { Bounds = new Rectangle(18, y + 3, w, 20), Text = text });
        }
    }
}
