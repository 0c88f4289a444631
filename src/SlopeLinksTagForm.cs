using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    // The Pipe Slope Links Tag dialog: the Pipe Slope Tag dialog plus the links to tag.
    public class SlopeLinksTagForm : Form
    {

        #region Controls

        private readonly ComboBox _fam;
        private readonly ComboBox _where;
        private readonly List<string> _sets;
        private readonly Label _whereNote;
        private readonly bool   _activeOk;
        private readonly Label  _types;
        private readonly CheckedListBox _links;
        private readonly CheckedListBox _sys;
        private readonly NumericUpDown _min, _max, _len, _clear;
        private readonly CheckBox _fix, _flip;
        private readonly Button _ok;
        private readonly List<string> _linkNames = new List<string>();
        private readonly List<string> _sysNames = new List<string>();
        private readonly Dictionary<string, string> _typeText;

        #endregion

        #region Result

        internal SlopeLinksTagSettings Result { get; private set; }

        #endregion

        #region Construction

        /// <summary>
        /// families maps each tag family name to the text listing its types, sysCount each system
        /// name to its number of linked pipes and linkCount each loaded link name to its number of
        /// pipes; selected holds the links selected in the project.
        /// </summary>
        internal SlopeLinksTagForm(SlopeLinksTagSettings s,
            Dictionary<string, string> families,
            Dictionary<string, int> sysCount,
            Dictionary<string, int> linkCount,
            List<string> selected,
            List<string> sets, Autodesk.Revit.DB.View view,
            bool activeOk)
        {
            _typeText = families;
            _sets     = sets;
            _activeOk = activeOk;

            Text            = "VelreRel - Pipe Slope Links Tag";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize  = new Size(600, 730);
            Font        = new Font("Segoe UI", 9f);

            // -- where ------------------------------------------------------

            var whereBox = Group("Where", 12, 72);

            var whereLab = new Label { Text = "Tag the linked pipes of" };
            whereLab.SetBounds(12, 28, 170, 20); whereBox.Controls.Add(whereLab);

            _where = new ComboBox();
            _where.SetBounds(186, 24, 366, 24);
            _where.DropDownStyle = ComboBoxStyle.DropDownList;
            _where.Items.Add("Active view:  " + view.Name
                + (activeOk ? "" : "   (not a plan / section)"));
            foreach (var n in sets) _where.Items.Add("Publish set:  " + n);
            // Last time's set first; else the active view, unless it cannot be tagged and there
            // is a set to offer.
            { int k = string.IsNullOrEmpty(s.Set) ? -1 : sets.IndexOf(s.Set);
              _where.SelectedIndex = k >= 0 ? k + 1
                  : (activeOk || sets.Count == 0 ? 0 : 1); }
            _where.SelectedIndexChanged += delegate { ShowWhere(); };
            whereBox.Controls.Add(_where);

            _whereNote = new Label();
            _whereNote.ForeColor = Color.Gray;
            _whereNote.SetBounds(12, 50, 540, 18);
            whereBox.Controls.Add(_whereNote);
            ShowWhere();

            // -- the tag ----------------------------------------------------

            var fams = families.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            // Last time's family, then the first with "slope" in its name, then the first.
            string cur = fams.FirstOrDefault(x => string.Equals(x, s.TagFamily, StringComparison.OrdinalIgnoreCase))
                         ?? fams.FirstOrDefault(x => x.IndexOf("slope", StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? fams.FirstOrDefault() ?? "";

            var famBox = Group("Slope tag", 92, 126);

            var famLab = new Label { Text = "Tag family" };
            famLab.SetBounds(12, 28, 170, 20); famBox.Controls.Add(famLab);

            _fam = new ComboBox();
            _fam.SetBounds(186, 24, 366, 24);
            _fam.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var f in fams) _fam.Items.Add(f);
            _fam.SelectedIndex = Math.Max(0, fams.IndexOf(cur));
            _fam.SelectedIndexChanged += delegate { ShowTypes(); };
            famBox.Controls.Add(_fam);

            _types = new Label();
            _types.ForeColor = Color.Gray;
            _types.SetBounds(12, 54, 540, 36);
            famBox.Controls.Add(_types);

            var note = new Label { ForeColor = Color.Gray,
                Text = "Types Above / Below  x  Right / Left: the arrow points downhill, "
                     + "the text goes where it fits." };
            note.SetBounds(12, 94, 540, 20); famBox.Controls.Add(note);
            ShowTypes();

            // -- links ------------------------------------------------------

            var linkBox = Group(selected.Count > 0 ? "Links (the selected ones ticked)" : "Links", 228, 110);

            _links = new CheckedListBox();
            _links.SetBounds(12, 24, 540, 76);
            _links.CheckOnClick   = true;
            _links.IntegralHeight = false;
            _links.MultiColumn    = true;
            _links.ColumnWidth    = 260;

            // The links selected in the project, else last time's; no saved link means all of
            // them, as the command reads an empty list.
            var ticked = new HashSet<string>(selected.Count > 0 ? selected : s.Links, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in linkCount.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                _linkNames.Add(kv.Key);
                _links.Items.Add(kv.Key + "   (" + kv.Value + " pipes)", ticked.Count == 0 || ticked.Contains(kv.Key));
            }
            // OK needs at least one link ticked; ItemCheck comes before the state changes.
            _links.ItemCheck += (o, e) =>
                _ok.Enabled = _links.CheckedIndices.Count + (e.NewValue == CheckState.Checked ? 1 : 0)
                              - (e.CurrentValue == CheckState.Checked ? 1 : 0) > 0;
            linkBox.Controls.Add(_links);

            // -- systems ----------------------------------------------------

            var sysBox = Group("Drainage systems (found on the pipes of the links)", 346, 130);

            _sys = new CheckedListBox();
            _sys.SetBounds(12, 24, 540, 96);
            _sys.CheckOnClick  = true;
            _sys.IntegralHeight = false;
            _sys.MultiColumn    = true;
            _sys.ColumnWidth    = 130;

            var chosen = new HashSet<string>(s.Systems, StringComparer.OrdinalIgnoreCase);
            // the systems found plus the ones chosen last time
            foreach (var name in sysCount.Keys.Union(s.Systems, StringComparer.OrdinalIgnoreCase)
                                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                if (name.All(char.IsDigit)) continue;     // a system TYPE, not a system name
                int n; sysCount.TryGetValue(name, out n);
                _sysNames.Add(name);
                _sys.Items.Add(name + "   (" + n + ")", chosen.Contains(name));
            }
            sysBox.Controls.Add(_sys);

            // -- the rules --------------------------------------------------

            var rulesBox = Group("Rules", 486, 152);

            Pair(rulesBox, "Min slope (%)",        26,  12,  _min = new NumericUpDown(), s.MinSlope, 0.01, 50, 2, 0.05M);
            Pair(rulesBox, "Max slope (%)",        26, 290,  _max = new NumericUpDown(), s.MaxSlope, 0.01, 99, 2, 0.25M);
            Pair(rulesBox, "Shortest pipe (mm)",   58,  12,  _len = new NumericUpDown(), s.MinLenMm, 0,    20000, 0, 50);
            Pair(rulesBox, "Space around tags (paper mm)", 58, 290, _clear = new NumericUpDown(), s.ClearMm, 0, 20, 1, 0.5M);

            _fix = new CheckBox();
            _fix.SetBounds(12, 92, 540, 24);
            _fix.Text = "Correct the slope tags already in the view (type and arrow; tags with a leader stay)";
            _fix.Checked = s.FixExisting;
            rulesBox.Controls.Add(_fix);

            _flip = new CheckBox();
            _flip.SetBounds(12, 120, 540, 24);
            _flip.Text = "Reverse arrows - only if the family's right / left types come out the wrong way";
            _flip.Checked = s.Flip;
            rulesBox.Controls.Add(_flip);

            // -- buttons ----------------------------------------------------

            _ok = new Button { Text = "TAG", DialogResult = DialogResult.OK };
            _ok.SetBounds(372, 676, 105, 32);
            _ok.Enabled = _links.CheckedIndices.Count > 0;
            _ok.Click += delegate { Collect(); };
            Controls.Add(_ok);

            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(487, 676, 105, 32);
            Controls.Add(cancel);

            var hint = new Label { ForeColor = Color.Gray,
                Text = "The tags go into the host views on the linked pipes; then you choose Save or Cancel." };
            hint.SetBounds(18, 650, 560, 20); Controls.Add(hint);

            AcceptButton = _ok;
            CancelButton = cancel;

            ObnevanTheme.Apply(this,
                "Pipe Slope Links Tag",
                view.Name + "   ·   " + linkCount.Count + " loaded link(s)"
                          + "   ·   " + sets.Count + " publish set(s)");
        }

        #endregion

        #region helpers

        private void ShowWhere()
        {
            if (_where.SelectedIndex <= 0)
                _whereNote.Text = !_activeOk ? "Open a plan or section view, or pick a publish set."
                    : "Every linked pipe shown in the open view.";
            else
                _whereNote.Text = "Every plan / section view of the set - the views on its sheets and the views in it.";
        }

        private void ShowTypes()
        {
            var f = _fam.SelectedItem as string;
            string t;
            _types.Text = f != null && _typeText.TryGetValue(f, out t) ? "Types: " + t : "";
        }

        private GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox { Text = text };
            g.SetBounds(18, y, 566, h);
            Controls.Add(g);
            return g;
        }

        private static void Pair(Control parent, string text, int y, int x,
            NumericUpDown n, double v, double min, double max, int decimals, decimal step)
        {
            var lab = new Label { Text = text }; lab.SetBounds(x, y + 3, 186, 20); parent.Controls.Add(lab);
            n.SetBounds(x + 190, y, 70, 24);
            n.DecimalPlaces = decimals; n.Increment = step;
            n.Minimum = (decimal)min; n.Maximum = (decimal)max;
            n.Value = (decimal)Math.Max(min, Math.Min(max, v));
            parent.Controls.Add(n);
        }

        private void Collect()
        {
            var links = _links.CheckedIndices.Cast<int>().Select(i => _linkNames[i]).ToList();
            Result = new SlopeLinksTagSettings {
                TagFamily   = _fam.SelectedItem as string ?? "",
                Set         = _where.SelectedIndex > 0 ? _sets[_where.SelectedIndex - 1] : "",
                // Every link ticked is kept as none named: all links, new ones included.
                Links       = links.Count == _linkNames.Count ? new List<string>() : links,
                Systems     = _sys.CheckedIndices.Cast<int>().Select(i => _sysNames[i].ToUpperInvariant()).ToList(),
                MinSlope    = (double)Math.Min(_min.Value, _max.Value),
                MaxSlope    = (double)Math.Max(_min.Value, _max.Value),
                MinLenMm    = (double)_len.Value,
                ClearMm     = (double)_clear.Value,
                FixExisting = _fix.Checked,
                Flip        = _flip.Checked };
        }

        #endregion

    }
}
