using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using Rectangle = System.Drawing.Rectangle;

namespace VelreRel
{
    /// <summary>
    /// Export dialog. Result and SelectedSheets are set only when EXPORT passes every check in
    /// OnExport; after Cancel both stay null.
    /// </summary>
    public class SettingsForm : Form
    {
        private const string AllSheets = "<all sheets>";
        private const string DefaultSetup = "<Revit defaults>";

        private readonly Func<string, List<ViewSheet>> _lister;
        private readonly ComboBox _set;
        private readonly TextBox _search;
        private readonly CheckedListBox _sheets;
        private readonly Label _sheetsInfo;
        private readonly TextBox _folder;
        private readonly TextBox _template;
        private readonly ComboBox _setup;
        private readonly ComboBox _paper;
        private readonly CheckBox _pdf, _dwg, _over;

        private readonly List<SheetItem> _all = new List<SheetItem>();
        /// <summary>
        /// Holds items from _all, including ones the filter hides. It is cleared and refilled
        /// together with _all in LoadSheets.
        /// </summary>
        private readonly HashSet<SheetItem> _ticked = new HashSet<SheetItem>();
        /// <summary>
        /// Set while ApplyFilter rebuilds the rows, so the ItemCheck handler leaves _ticked alone
        /// during the rebuild.
        /// </summary>
        private bool _filling;

        public Settings Result { get; private set; }
        public List<ViewSheet> SelectedSheets { get; private set; }

        public SettingsForm(Settings s, List<string> sets, List<string> setups, Func<string, List<ViewSheet>> lister)
        {
            _lister = lister;
            Text = "VelreRel - Print & Export";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(620, 504);
            Font = new Font("Segoe UI", 9f);

            AddLabel("Print set", 15);
            _set = new ComboBox { Bounds = new Rectangle(140, 12, 455, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            _set.Items.Add(AllSheets);
            foreach (var n in sets) _set.Items.Add(n);
            _set.SelectedIndexChanged += (a, b) => LoadSheets();
            Controls.Add(_set);

            // SHEETS FIRST - the list is the part of this dialog that gets used, so it sits
            // right below the print set, where the eye starts, instead of being pushed down
            // by options that are settled once and then forgotten
            AddLabel("Sheets to export", 47, 130);
            _sheetsInfo = new Label
            {
                Bounds = new Rectangle(150, 50, 270, 18),
                ForeColor = Color.Gray
            };
            Controls.Add(_sheetsInfo);

            var bAll = new Button { Bounds = new Rectangle(425, 44, 82, 26), Text = "All" };
            bAll.Click += (a, b) => SetAll(true);
            Controls.Add(bAll);
            var bNone = new Button { Bounds = new Rectangle(513, 44, 82, 26), Text = "None" };
            bNone.Click += (a, b) => SetAll(false);
            Controls.Add(bNone);

            // FILTER - a sheet print set can hold hundreds of sheets and the list below is
            // far from tall enough to show them all
            AddLabel("Search", 79);
            _search = new TextBox { Bounds = new Rectangle(140, 78, 455, 24) };
            _search.TextChanged += (a, b) => ApplyFilter();

            // ENTER IS "EXPORT/OK" EVERYWHERE ELSE IN THIS DIALOG, AND WHILE THE FILTER BOX
            // HAS FOCUS IT BELONGS TO THE FILTER INSTEAD. THE ACCEPT BUTTON IS DETACHED
            // OUTRIGHT WHILE SEARCHING AND PUT BACK WHEN FOCUS LEAVES, RATHER THAN LETTING
            // THE DEFAULT BUTTON SWALLOW THE KEY BEFORE THIS CONTROL SEES IT
            _search.Enter += (a, b) => { AcceptButton = null; CancelButton = null; };
            // _okButton and _cancelButton are assigned only near the end of the constructor. This
            // runs on focus changes once the dialog is up, by which time both are set.
            _search.Leave += (a, b) => { AcceptButton = _okButton; CancelButton = _cancelButton; };
            _search.KeyDown += (a, e) =>
            {
                // BLOCK THE FIELD-ENTRY BEEP ON ENTER; ESCAPE CLEARS THE FILTER, THE
                // UNIVERSAL WAY OUT OF A BOX YOU TYPED INTO BY MISTAKE
                if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { _search.Clear(); e.Handled = e.SuppressKeyPress = true; }
            };
            Controls.Add(_search);

            var hint = new Label
            {
                Bounds = new Rectangle(140, 104, 455, 16),
                ForeColor = Color.Gray,
                Text = "part of the sheet number or name, several words = all must match  ·  Esc clears"
            };
            Controls.Add(hint);

            _sheets = new CheckedListBox
            {
                Bounds = new Rectangle(18, 122, 577, 128),
                CheckOnClick = true,
                IntegralHeight = false
            };
            // Toggling an item and counting can't happen in the same tick - the count is
            // stale until ItemCheck has finished, so it's deferred one tick.
            _sheets.ItemCheck += (a, e) =>
            {
                // Rows added during a rebuild already carry their state from _ticked, so there is
                // nothing to record.
                if (_filling) return;
                var item = _sheets.Items[e.Index] as SheetItem;
                if (item != null)
                {
                    // NewValue is the state about to be applied, so _ticked is up to date before
                    // the list itself changes.
                    if (e.NewValue == CheckState.Checked) _ticked.Add(item);
                    else _ticked.Remove(item);
                }
                // BeginInvoke needs a window handle, so nothing is queued before the form has one.
                if (IsHandleCreated) BeginInvoke(new Action(UpdateInfo));
            };
            Controls.Add(_sheets);

            AddLabel("Output folder", 262);
            _folder = new TextBox { Bounds = new Rectangle(140, 259, 395, 24), Text = s.Folder };
            Controls.Add(_folder);
            var browse = new Button { Bounds = new Rectangle(545, 258, 50, 26), Text = "..." };
            browse.Click += (a, b) =>
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    if (!string.IsNullOrWhiteSpace(_folder.Text)) dlg.SelectedPath = _folder.Text;
                    if (dlg.ShowDialog() == DialogResult.OK) _folder.Text = dlg.SelectedPath;
                }
            };
            Controls.Add(browse);

            AddLabel("File name", 295);
            _template = new TextBox
            {
                Bounds = new Rectangle(140, 292, 455, 24),
                Text = string.IsNullOrWhiteSpace(s.Template) ? "{Sheet Number}" : s.Template
            };
            Controls.Add(_template);
            var tHint = new Label
            {
                Bounds = new Rectangle(140, 319, 455, 18),
                ForeColor = Color.Gray,
                Text = "any sheet parameter between braces, e.g. {Sheet Number} - {Sheet Name}"
            };
            Controls.Add(tHint);

            AddLabel("DWG setup", 344);
            _setup = new ComboBox { Bounds = new Rectangle(140, 341, 240, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            _setup.Items.Add(DefaultSetup);
            foreach (var n in setups) _setup.Items.Add(n);
            // A setup name that isn't in the list falls back to "<Revit defaults>".
            _setup.SelectedIndex = Math.Max(0, _setup.Items.IndexOf(s.DwgSetup));
            Controls.Add(_setup);

            AddLabel("Paper", 377);
            _paper = new ComboBox { Bounds = new Rectangle(140, 374, 240, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            _paper.Items.Add("Default");
            _paper.Items.Add("A0");
            // Only "A0", in any case, picks A0; anything else, including empty, picks Default.
            _paper.SelectedIndex = string.Equals(s.Paper, "A0", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            Controls.Add(_paper);

            _pdf = new CheckBox(); AddCheck(_pdf, "Export PDF", 140, 410, s.Pdf);
            _dwg = new CheckBox(); AddCheck(_dwg, "Export DWG", 265, 410, s.Dwg);
            _over = new CheckBox(); AddCheck(_over, "Overwrite", 390, 410, s.Overwrite);

            var ok = new Button { Bounds = new Rectangle(375, 449, 105, 32), Text = "EXPORT" };
            // The button sets the form's DialogResult to OK before its Click handler runs.
            // OnExport keeps the dialog open by resetting it to None.
            ok.DialogResult = DialogResult.OK;
            ok.Click += (a, b) => OnExport();
            Controls.Add(ok);
            var cancel = new Button { Bounds = new Rectangle(490, 449, 105, 32), Text = "Cancel" };
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            _okButton = ok;
            _cancelButton = cancel;
            AcceptButton = ok;
            CancelButton = cancel;

            // An unknown saved set name gives -1, which falls back to "<all sheets>". Moving off
            // the initial -1 raises SelectedIndexChanged, which loads the sheets.
            _set.SelectedIndex = Math.Max(0, _set.Items.IndexOf(s.SetName));
            // Loads again when the first load produced no sheets.
            if (_all.Count == 0) LoadSheets();
            ObnevanTheme.Apply(this, "Print & Export", "PDF and DWG for the sheets of a print set  ·  one file per sheet, named by your template");
        }

        private IButtonControl _okButton;
        private IButtonControl _cancelButton;

        private void LoadSheets()
        {
            // Index 0 is the "<all sheets>" entry and reaches the lister as an empty string.
            string set = _set.SelectedIndex <= 0 ? "" : _set.SelectedItem.ToString();
            List<ViewSheet> sheets = null;
            // A lister that throws is treated like an empty set.
            try { sheets = _lister(set); } catch { sheets = null; }

            _all.Clear();
            // Ticks don't carry over between print sets; every sheet of the newly loaded set
            // starts ticked.
            _ticked.Clear();
            if (sheets != null)
                foreach (var v in sheets)
                {
                    var item = new SheetItem(v);
                    _all.Add(item);
                    _ticked.Add(item);   // a fresh print set defaults to all-on
                }
            ApplyFilter();
        }

        // Only the VISIBLE rows are rebuilt - items hidden by the filter stay ticked and
        // keep their place in _ticked, so narrowing the list to pick a few sheets and
        // then widening it again to export doesn't lose the rest of the selection
        private void ApplyFilter()
        {
            // An empty or all-space search gives no terms, so every sheet is shown. "a1 plan"
            // shows "A1-01 Ground floor plan" but not "A2-01 Ground floor plan".
            string[] terms = (_search.Text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            _filling = true;
            _sheets.BeginUpdate();
            try
            {
                _sheets.Items.Clear();
                foreach (var item in _all)
                {
                    string blob = item.Sheet.SheetNumber + " " + item.Sheet.Name;
                    bool ok = true;
                    foreach (var t in terms)
                        if (blob.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            ok = false;
                            break;
                        }
                    if (ok) _sheets.Items.Add(item, _ticked.Contains(item));
                }
            }
            finally
            {
                // Runs even if the rebuild throws; otherwise _filling would stay set and later
                // ticks would be lost.
                _sheets.EndUpdate();
                _filling = false;
            }
            UpdateInfo();
        }

        private void SetAll(bool value)
        {
            // Acts on what's visible, not everything in the print set - "None" after
            // searching a few sheets shouldn't silently untick the whole rest of the set
            for (int i = 0; i < _sheets.Items.Count; i++)
                _sheets.SetItemChecked(i, value);
            UpdateInfo();
        }

        private void UpdateInfo()
        {
            // For example, "3 ticked of 40 sheet(s)  ·  showing 5" while the filter hides 35
            // sheets.
            string s = string.Format("{0} ticked of {1} sheet(s)", _ticked.Count, _all.Count);
            if (_sheets.Items.Count != _all.Count)
                s += string.Format("  ·  showing {0}", _sheets.Items.Count);
            _sheetsInfo.Text = s;
        }

        private void OnExport()
        {
            // Ticks on rows hidden by the filter still count here.
            if (_ticked.Count == 0)
            {
                MessageBox.Show("Tick at least one sheet.", Text);
                DialogResult = DialogResult.None;
                return;
            }
            if (string.IsNullOrWhiteSpace(_folder.Text))
            {
                MessageBox.Show("Choose an output folder first.", Text);
                DialogResult = DialogResult.None;
                return;
            }
            if (!_pdf.Checked && !_dwg.Checked)
            {
                MessageBox.Show("Tick PDF or DWG, otherwise there is nothing to export.", Text);
                DialogResult = DialogResult.None;
                return;
            }

            // KEPT IN THE ORDER OF THE FULL SHEET LIST, NOT THE ORDER THE SHEETS WERE TICKED
            SelectedSheets = new List<ViewSheet>();
            foreach (var item in _all)
                if (_ticked.Contains(item)) SelectedSheets.Add(item.Sheet);

            Result = new Settings
            {
                SetName = _set.SelectedIndex <= 0 ? "" : _set.SelectedItem.ToString(),
                Folder = _folder.Text.Trim(),
                Template = _template.Text.Trim(),
                DwgSetup = _setup.SelectedIndex <= 0 ? "" : _setup.SelectedItem.ToString(),
                Paper = _paper.SelectedItem.ToString(),
                Pdf = _pdf.Checked,
                Dwg = _dwg.Checked,
                Overwrite = _over.Checked
            };
        }

        private void AddLabel(string text, int y, int w = 115)
        {
            // The label is drawn 3 px lower than the given row to line up with the 24 px inputs
            // beside it.
            var l = new Label { Bounds = new Rectangle(18, y + 3, w, 20), Text = text };
            Controls.Add(l);
        }

        private void AddCheck(CheckBox c, string text, int x, int y, bool value)
        {
            c.Bounds = new Rectangle(x, y, 120, 24);
            c.Text = text;
            c.Checked = value;
            Controls.Add(c);
        }
    }
}
