/*
 * A WinForms dialog that collects the settings for pipe slope tagging: where to tag (the active
 * view or a publish set), the tag family, the drainage systems, slope and length limits, the tag
 * clearance, and whether to correct existing tags or reverse arrows. The constructor builds the
 * group boxes from top to bottom and seeds every control from the settings passed in. A derived
 * dialog can insert its own rows below the tag box and push the later boxes down by the height it
 * returns. Virtual properties supply the texts and size changes a derived dialog alters. Pressing
 * TAG runs Collect, which stores the choices in Result; Cancel leaves Result unset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    // The Pipe Slope Tag dialog.
    public class SlopeTagForm : Form
    {

        #region Controls

        /// <summary>
        /// Holds the tag family names, sorted case-insensitively; the selected name becomes
        /// TagFamily.
        /// </summary>
        private readonly ComboBox _fam;
        /// <summary>
        /// Item 0 is always the active view and item i + 1 is publish set _sets[i]; the constructor
        /// and Choices both depend on this offset of one.
        /// </summary>
        private readonly ComboBox _where;
        private readonly List<string> _sets;
        private readonly Label _whereNote;
        /// <summary>
        /// The count of selected pipes; above zero, the texts speak of the selection instead of the
        /// whole view or model.
        /// </summary>
        private readonly int    _picked;
        private readonly bool   _activeOk;
        private readonly Label  _types;
        /// <summary>
        /// Row i shows _sysNames[i] with its pipe count, so the two lists must stay parallel.
        /// </summary>
        private readonly CheckedListBox _sys;
        private readonly NumericUpDown _min, _max, _len, _clear;
        private readonly CheckBox _fix, _flip;
        private readonly List<string> _sysNames = new List<string>();
        /// <summary>
        /// Maps each family name to the text listing its types; its keys are the family choices.
        /// </summary>
        private readonly Dictionary<string, string> _typeText;

        #endregion

        #region Result

        /// <summary>
        /// Stays null until TAG is pressed, so a cancelled dialog leaves it null.
        /// </summary>
        internal SlopeTagSettings Result { get; private set; }

        #endregion

        #region Construction

        /// <summary>
        /// Passes no row builder, so the boxes keep their base positions.
        /// </summary>
        internal SlopeTagForm(SlopeTagSettings s,
            Dictionary<string, string> families,
            Dictionary<string, int> sysCount,
            List<string> sets, Autodesk.Revit.DB.View view,
            bool activeOk, int picked)
            : this(s, families, sysCount, sets, view, activeOk, picked, null) { }

        /// <summary>
        /// For SlopeLinksTagForm as well: rows, when given, adds that form's rows at the y it gets,
        /// below the tag box, and returns the room they take.
        /// </summary>
        protected SlopeTagForm(SlopeLinksTagSettings s,
            Dictionary<string, string> families,
            Dictionary<string, int> sysCount,
            List<string> sets, Autodesk.Revit.DB.View view,
            bool activeOk, int picked, Func<SlopeTagForm, int, int> rows)
        {
            // These are stored before ShowWhere and ShowTypes run further down, because both read
            // them.
            _typeText = families;
            _sets     = sets;
            _picked   = picked;
            _activeOk = activeOk;

            // Title and the other virtual texts are read during base construction, so an override
            // runs before the derived constructor body has set its fields.
            Text            = "VelreRel - " + Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            // Taller adds height here, and the buttons and hint move down by the same amount.
            ClientSize  = new Size(600, 660 + Taller);
            Font        = new Font("Segoe UI", 9f);

            // -- where ------------------------------------------------------

            var whereBox = Group("Where", 12, 72);

            var whereLab = new Label { Text = WhereText };
            whereLab.SetBounds(12, 28, 170, 20); whereBox.Controls.Add(whereLab);

            _where = new ComboBox();
            _where.SetBounds(186, 24, 366, 24);
            _where.DropDownStyle = ComboBoxStyle.DropDownList;
            // The active view is listed even when it cannot be tagged, only marked, so the set
            // offset stays one.
            _where.Items.Add("Active view:  " + view.Name
                + (activeOk ? "" : "   (not a plan / section)"));
            foreach (var n in sets) _where.Items.Add("Publish set:  " + n);
            // the way you used the tool last time comes back first
            { int k = string.IsNullOrEmpty(s.Set) ? -1 : sets.IndexOf(s.Set);
              // Example: sets [A, B] with s.Set "B" gives k = 1 and selects item 2. With no
              // remembered set, or one no longer present, the active view is chosen when it is
              // usable or there are no sets; otherwise the first set is chosen.
              _where.SelectedIndex = k >= 0 ? k + 1
                  : (activeOk || sets.Count == 0 ? 0 : 1); }
            _where.SelectedIndexChanged += delegate { ShowWhere(); };
            whereBox.Controls.Add(_where);

            _whereNote = new Label();
            _whereNote.ForeColor = Color.Gray;
            _whereNote.SetBounds(12, 50, 540, 18);
            whereBox.Controls.Add(_whereNote);
            // The handler was attached after the initial selection, so the note has to be filled
            // once by hand.
            ShowWhere();

            // -- the tag ----------------------------------------------------

            var fams = families.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            // The remembered family is matched case-insensitively; failing that, the first name
            // containing "slope" is used, then the first name, then "".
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
            // Whenever the list has any names, cur is one of them, so this selects it.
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
            // Fills the type text for the initial family, since the handler only reacts to later
            // changes.
            ShowTypes();

            // -- systems ----------------------------------------------------

            int up = rows == null ? 0 : rows(this, 228);
            // up is the height the derived rows take from y = 228. The systems box and the rules
            // box shift down by it, and both shrink or rise by Shorter.
            var sysBox = Group(picked > 0
                ? "Drainage systems (found on the selected pipes)"
                : "Drainage systems (found on " + AllPipes + ")", 228 + up, 180 - Shorter);

            _sys = new CheckedListBox();
            _sys.SetBounds(12, 24, 540, 146 - Shorter);
            _sys.CheckOnClick  = true;
            _sys.IntegralHeight = false;
            _sys.MultiColumn    = true;
            _sys.ColumnWidth    = 130;

            // Names chosen last time stay checked, whatever their case.
            var chosen = new HashSet<string>(s.Systems, StringComparer.OrdinalIgnoreCase);
            // the systems found plus the ones chosen last time
            var shown = sysCount.Keys.Union(s.Systems, StringComparer.OrdinalIgnoreCase)
                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
            // A remembered system that was not found this time still appears, with a count of 0.
            foreach (var name in shown)
            {
                if (name.All(char.IsDigit)) continue;     // a system TYPE, not a system name
                // n stays 0 when the name is not in sysCount.
                int n; sysCount.TryGetValue(name, out n);
                // The name and its row are added in the same step, so the index of a checked row
                // in Choices finds the right name.
                _sysNames.Add(name);
                _sys.Items.Add(name + "   (" + n + ")", chosen.Contains(name));
            }
            sysBox.Controls.Add(_sys);

            // -- the rules --------------------------------------------------

            var rulesBox = Group("Rules", 418 + up - Shorter, 152);

            // The arguments after the control are: the saved value, minimum, maximum, decimal
            // places and step. Min and max are not tied to each other here; Choices puts them in
            // order.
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

            var ok = new Button { Text = "TAG", DialogResult = DialogResult.OK };
            ok.SetBounds(372, 606 + Taller, 105, 32);
            // A button with a DialogResult still raises Click before the modal loop ends, so
            // Result is filled by the time ShowDialog returns OK.
            ok.Click += delegate { Collect(); };
            Controls.Add(ok);

            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(487, 606 + Taller, 105, 32);
            Controls.Add(cancel);

            var hint = new Label { ForeColor = Color.Gray,
                Text = Hint };
            hint.SetBounds(18, 580 + Taller, 560, 20); Controls.Add(hint);

            // Enter goes through the same TAG button and so also runs Collect; Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;

            // The subtitle joins the view name, the scope text and the number of publish sets.
            ObnevanTheme.Apply(this,
                Title,
                view.Name + "   ·   " + Scope
                          + "   ·   " + sets.Count + " publish set(s)");
        }

        #endregion

        #region What SlopeLinksTagForm changes

        protected virtual string Title { get { return "Pipe Slope Tag"; } }
        protected virtual string WhereText { get { return "Tag the pipes of"; } }
        // The note under Where for a taggable active view, and the middle of the subtitle.
        protected virtual string ActiveNote { get { return _picked > 0 ? "Only the " + _picked + " selected pipe(s)." : "Every pipe of the open view."; } }
        /// <summary>
        /// Shown in the subtitle under the title.
        /// </summary>
        protected virtual string Scope { get { return _picked > 0 ? _picked + " selected pipe(s)" : "nothing selected"; } }
        // Where the systems were found when no pipe is picked.
        protected virtual string AllPipes { get { return "the pipes of the model"; } }
        protected virtual string Hint { get { return "Every pipe gets its tag. The tags are placed first, then you choose Save or Cancel."; } }
        // The systems list is this much shorter and the dialog this much taller.
        protected virtual int Shorter { get { return 0; } }
        /// <summary>
        /// Added to the client height and to the y of the buttons and hint.
        /// </summary>
        protected virtual int Taller { get { return 0; } }

        #endregion

        #region helpers

        /// <summary>
        /// An index of 0 or below means the active view, whose note depends on whether it can be
        /// tagged.
        /// </summary>
        private void ShowWhere()
        {
            if (_where.SelectedIndex <= 0)
                _whereNote.Text = !_activeOk ? "Open a plan or section view, or pick a publish set."
                    : ActiveNote;
            else
                _whereNote.Text = "Every plan / section view of the set - the views on its sheets and the views in it.";
        }

        /// <summary>
        /// The label is empty when no family is selected or the family has no type text.
        /// </summary>
        private void ShowTypes()
        {
            var f = _fam.SelectedItem as string;
            string t;
            _types.Text = f != null && _typeText.TryGetValue(f, out t) ? "Types: " + t : "";
        }

        /// <summary>
        /// Every box spans the same x and width; only its y and height vary, which callers and
        /// derived rows compute.
        /// </summary>
        protected GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox { Text = text };
            g.SetBounds(18, y, 566, h);
            Controls.Add(g);
            return g;
        }

        /// <summary>
        /// The label sits at x and the spinner 190 px to its right.
        /// </summary>
        private static void Pair(Control parent, string text, int y, int x,
            NumericUpDown n, double v, double min, double max, int decimals, decimal step)
        {
            var lab = new Label { Text = text }; lab.SetBounds(x, y + 3, 186, 20); parent.Controls.Add(lab);
            n.SetBounds(x + 190, y, 70, 24);
            n.DecimalPlaces = decimals; n.Increment = step;
            n.Minimum = (decimal)min; n.Maximum = (decimal)max;
            // The saved value is clamped because NumericUpDown throws when Value lies outside
            // Minimum..Maximum; for example, a saved max slope of 120 shows as 99. Minimum and
            // Maximum are set first for the same reason.
            n.Value = (decimal)Math.Max(min, Math.Min(max, v));
            parent.Controls.Add(n);
        }

        /// <summary>
        /// A derived dialog can override this to build its own settings type.
        /// </summary>
        protected virtual void Collect()
        {
            Result = Choices<SlopeTagSettings>();
        }

        /// <summary>The choices both dialogs share, as new settings of type T.</summary>
        protected T Choices<T>() where T : SlopeLinksTagSettings, new()
        {
            // A reversed pair is put in order: min 2 and max 1 give MinSlope 1 and MaxSlope 2.
            // System names are stored in upper case, and a set index of 0 gives an empty Set.
            return new T {
                TagFamily   = _fam.SelectedItem as string ?? "",
                Set         = _where.SelectedIndex > 0 ? _sets[_where.SelectedIndex - 1] : "",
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
