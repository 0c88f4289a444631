/*
 * The dialog gathers the options for numbering dampers: where to look, the level, a category and
 * its families, the duct sizes found there, and how to build and write the tag. The constructor
 * builds every control, wires the events and then calls FillCats. FillCats leads to FillFams,
 * which calls ShowFams and RefreshSizes; RefreshSizes rebuilds the size list and the parameter
 * list, then the example line. Ticked families (_ticked) and unticked sizes (_off) survive every
 * rebuild, and _busy mutes the list and combo handlers while items are replaced. OnOk checks the
 * picks and either keeps the dialog open or fills Output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using CheckBox = System.Windows.Forms.CheckBox;
using ComboBox = System.Windows.Forms.ComboBox;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using GroupBox = System.Windows.Forms.GroupBox;
using TextBox = System.Windows.Forms.TextBox;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    public class DamperReorderForm : Form
    {
        /// <summary>
        /// Marks "no category picked". CatId returns it for an empty or out-of-range selection,
        /// InScope finds no instances under it, and OnOk refuses it.
        /// </summary>
        const long NoCat = long.MinValue;

        readonly DamperReorderSettings _s;
        readonly List<Level> _levels;
        /// <summary>
        /// Instances grouped by category id; InScope reads the list for the picked category.
        /// </summary>
        readonly Dictionary<long, List<FamilyInstance>> _byCat;
        /// <summary>
        /// Element ids in the view and in the selection, matched through HidePipesCommand.Id.
        /// </summary>
        readonly HashSet<long> _inView, _sel;
        /// <summary>
        /// Pairs of category id and display text "Name   (count)", sorted by name; FillCats filters
        /// these into _cat.
        /// </summary>
        readonly List<KeyValuePair<long, string>> _cats;
        /// <summary>
        /// Parallel to _cat.Items: item i of the combo stands for _catShown[i].
        /// </summary>
        List<long> _catShown = new List<long>();
        /// <summary>
        /// Parallel to _fams.Items, so an ItemCheck index maps back to a family name.
        /// </summary>
        List<string> _famShown = new List<string>();
        /// <summary>
        /// Each family name in scope with its instance count, sorted by name.
        /// </summary>
        List<KeyValuePair<string, int>> _famAll = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Ticked family names, compared without case; kept across searches, scope changes and
        /// category changes.
        /// </summary>
        readonly HashSet<string> _ticked;
        /// <summary>
        /// Parallel to _sizes.Items, in numbering order.
        /// </summary>
        List<DuctSize> _sizeVals = new List<DuctSize>();
        /// <summary>
        /// Keys of sizes the user unticked; ordinal compare. Sizes not in this set are ticked by
        /// default.
        /// </summary>
        readonly HashSet<string> _off;
        /// <summary>
        /// True while a list or combo is being refilled in code, so the handlers ignore the events
        /// this raises.
        /// </summary>
        bool _busy;

        readonly ComboBox _scope, _level, _cat, _src, _sizeOrder, _order, _param;
        readonly TextBox _lvlCode, _catFind, _famFind, _abb, _pattern;
        readonly CheckedListBox _fams, _sizes;
        readonly CheckBox _merge;
        readonly Label _famCount, _sizeInfo, _example;

        /// <summary>
        /// Stays null unless OnOk passes every check.
        /// </summary>
        internal DamperReorderChoice Output { get; private set; }

        internal DamperReorderForm(DamperReorderSettings s, View view, List<Level> levels,
            Dictionary<long, List<FamilyInstance>> byCat, Dictionary<long, string> catNames,
            HashSet<long> inView, HashSet<long> sel)
        {
            _s = s;
            _levels = levels;
            _byCat = byCat;
            _inView = inView;
            _sel = sel;
            _ticked = new HashSet<string>(s.Families, StringComparer.OrdinalIgnoreCase);
            _off = new HashSet<string>(s.OffSizes);
            // Gives display text such as "Duct Accessories   (12)"; CatName later strips the count
            // back off. catNames must hold every key of byCat.
            _cats = byCat.OrderBy(k => catNames[k.Key], StringComparer.OrdinalIgnoreCase)
                .Select(k => new KeyValuePair<long, string>(k.Key, catNames[k.Key] + "   (" + k.Value.Count + ")")).ToList();

            Text = "VelreRel - Dampers Reorder";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(636, 806);
            Font = new System.Drawing.Font("Segoe UI", 9f);

            var where = Group("Where", 12, 92);
            Lbl(where, "Scope", 12, 28, 90);
            DropDown(_scope = new ComboBox(), ValveTagCommand.Scopes);
            // With a selection, scope 0 is forced. Without one, a saved 0 becomes 1 and other
            // saved values are kept, e.g. saved 2 stays 2.
            _scope.SetBounds(106, 24, 220, 24); _scope.SelectedIndex = sel.Count > 0 ? 0 : (s.Scope == 0 ? 1 : s.Scope);
            where.Controls.Add(_scope);
            where.Controls.Add(new Label
                { ForeColor = System.Drawing.Color.Gray, Text = sel.Count > 0 ? sel.Count + " element(s) selected" : "nothing selected", });
            where.Controls[where.Controls.Count - 1].SetBounds(340, 28, 260, 20);
            Lbl(where, "Level", 12, 60, 90);
            DropDown(_level = new ComboBox(), levels.Select(l => l.Name));
            _level.SetBounds(106, 56, 220, 24);
            int lvlIx = 0;
            // Preselects the view's own level by id. A miss (-1) is raised to 0, and any exception
            // leaves 0.
            try { if (view.GenLevel != null) lvlIx = Math.Max(0, levels.FindIndex(l => HidePipesCommand.Id(l.Id) == HidePipesCommand.Id(view.GenLevel.Id))); }
            catch { }
            _level.SelectedIndex = lvlIx;
            where.Controls.Add(_level);
            Lbl(where, "Code", 340, 60, 40);
            // The code is derived from the level name but stays editable; picking another level
            // overwrites it.
            _lvlCode = new TextBox { Text = ValveTagCommand.LevelCode(_level.Text) };
            _lvlCode.SetBounds(384, 56, 100, 24);
            where.Controls.Add(_lvlCode);

            var fam = Group("Dampers - type in the boxes to search, ticks are kept", 112, 286);
            Lbl(fam, "Category", 12, 28, 90);
            fam.Controls.Add(_catFind = new TextBox()); _catFind.SetBounds(106, 24, 140, 24);
            fam.Controls.Add(_cat = new ComboBox()); _cat.DropDownStyle = ComboBoxStyle.DropDownList;
            _cat.SetBounds(254, 24, 346, 24);
            Lbl(fam, "Families", 12, 60, 90);
            fam.Controls.Add(_famFind = new TextBox()); _famFind.SetBounds(106, 56, 140, 24);
            _famCount = new Label { ForeColor = System.Drawing.Color.Gray };
            _famCount.SetBounds(254, 60, 346, 20); fam.Controls.Add(_famCount);
            _fams = new CheckedListBox();
            _fams.SetBounds(12, 88, 588, 156); _fams.CheckOnClick = true; _fams.IntegralHeight = false;
            _fams.HorizontalScrollbar = true;
            fam.Controls.Add(_fams);
            var all = new Button { Text = "All" }; all.SetBounds(12, 250, 70, 26); all.Click += (a, b) => TickShown(true);
            fam.Controls.Add(all);
            var none = new Button { Text = "None" }; none.SetBounds(88, 250, 70, 26); none.Click += (a, b) => TickShown(false);
            fam.Controls.Add(none);
            var hintFam = new Label { ForeColor = System.Drawing.Color.Gray, Text = "All / None act on the families shown by the search" };
            hintFam.SetBounds(170, 255, 430, 20); fam.Controls.Add(hintFam);

            var size = Group("Sizes on this level - ranked by area, the first = 01, no gaps", 406, 216);
            Lbl(size, "Size from", 12, 28, 90);
            DropDown(_src = new ComboBox(), DamperReorderCommand.SizeSources);
            // Saved indices are clamped to the combo's range, here 0..2.
            _src.SetBounds(106, 24, 160, 24); _src.SelectedIndex = Math.Max(0, Math.Min(2, s.SizeSource));
            size.Controls.Add(_src);
            Lbl(size, "Number sizes", 280, 28, 90);
            DropDown(_sizeOrder = new ComboBox(), ValveTagCommand.SizeOrders);
            // Clamped to 0..1, matching the two size orders.
            _sizeOrder.SetBounds(374, 24, 140, 24); _sizeOrder.SelectedIndex = Math.Max(0, Math.Min(1, s.SizeOrder));
            size.Controls.Add(_sizeOrder);
            _merge = new CheckBox();
            _merge.SetBounds(12, 54, 588, 24);
            _merge.Text = "400 x 300 and 300 x 400 are the same size (a turned damper)"; _merge.Checked = s.Merge;
            size.Controls.Add(_merge);
            _sizes = new CheckedListBox();
            _sizes.SetBounds(12, 82, 588, 104); _sizes.CheckOnClick = true; _sizes.IntegralHeight = false;
            _sizes.HorizontalScrollbar = true;
            size.Controls.Add(_sizes);
            _sizeInfo = new Label();
            _sizeInfo.SetBounds(12, 190, 588, 20); _sizeInfo.ForeColor = System.Drawing.Color.Gray;
            size.Controls.Add(_sizeInfo);

            var num = Group("Number", 630, 122);
            Lbl(num, "Abbreviation", 12, 28, 90); num.Controls.Add(_abb = new TextBox { Text = s.Abb });
            _abb.SetBounds(106, 24, 80, 24);
            Lbl(num, "Order", 200, 28, 50);
            DropDown(_order = new ComboBox(), ValveTagCommand.Orders);
            _order.SetBounds(254, 24, 346, 24); _order.SelectedIndex = Math.Max(0, Math.Min(2, s.Order));
            num.Controls.Add(_order);
            Lbl(num, "Write to", 12, 60, 90); num.Controls.Add(_param = new ComboBox()); _param.DropDownStyle = ComboBoxStyle.DropDownList;
            _param.SetBounds(106, 56, 200, 24);
            Lbl(num, "Pattern", 320, 60, 60); num.Controls.Add(_pattern = new TextBox { Text = s.Pattern });
            _pattern.SetBounds(384, 56, 216, 24);
            _example = new Label();
            _example.ForeColor = System.Drawing.Color.Gray; _example.SetBounds(12, 92, 588, 20);
            num.Controls.Add(_example);

            var hint = new Label { ForeColor = System.Drawing.Color.Gray,
                Text = "The numbers are written first, then you choose Save or Cancel.  Hold Shift to stop." };
            hint.SetBounds(12, 766, 380, 32); Controls.Add(hint);
            // The OK DialogResult closes the form after Click unless OnOk resets it to None.
            var ok = new Button { Text = "TAG", DialogResult = DialogResult.OK }; ok.SetBounds(410, 766, 105, 32);
            ok.Click += OnOk; Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }; cancel.SetBounds(521, 766, 105, 32);
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            // Sizes are counted per level, so a level change rebuilds them along with the code.
            _level.SelectedIndexChanged += (a, b) =>
                { _lvlCode.Text = ValveTagCommand.LevelCode(_level.Text); RefreshSizes(); };
            _lvlCode.TextChanged += (a, b) => Example();
            _abb.TextChanged += (a, b) => Example();
            _pattern.TextChanged += (a, b) => Example();
            _catFind.TextChanged += (a, b) => FillCats();
            // FillCats sets SelectedIndex itself under _busy and decides on its own whether to
            // call FillFams.
            _cat.SelectedIndexChanged += (a, b) => { if (!_busy) FillFams(); };
            _scope.SelectedIndexChanged += (a, b) => FillFams();
            _famFind.TextChanged += (a, b) => ShowFams();
            // ItemCheck fires before the box changes, so the tick is taken from NewValue. The size
            // refresh is posted with BeginInvoke to run after the event finishes.
            _fams.ItemCheck += (a, b) =>
            {
                // Skips code-driven checks and any index outside the parallel name list.
                if (_busy || b.Index < 0 || b.Index >= _famShown.Count) return;
                string n = _famShown[b.Index];
                if (b.NewValue == CheckState.Checked) _ticked.Add(n); else _ticked.Remove(n);
                BeginInvoke(new Action(RefreshSizes));
            };
            _sizes.ItemCheck += (a, b) =>
            {
                if (_busy || b.Index < 0 || b.Index >= _sizeVals.Count) return;
                string k = _sizeVals[b.Index].Key;
                // Unticking adds the key to _off; the row stays listed but gets "--" instead of a
                // number.
                if (b.NewValue == CheckState.Checked) _off.Remove(k); else _off.Add(k);
                // Posted so the size list is not cleared and refilled inside its own ItemCheck
                // event.
                BeginInvoke(new Action(RefreshSizes));
            };
            _src.SelectedIndexChanged += (a, b) => RefreshSizes();
            _sizeOrder.SelectedIndexChanged += (a, b) => RefreshSizes();
            _merge.CheckedChanged += (a, b) => RefreshSizes();

            // Starts the FillCats, FillFams, RefreshSizes chain that fills every list.
            FillCats();
            Example();
            ObnevanTheme.Apply(this, "Dampers Reorder",
                view.Name + "   ·   1:" + view.Scale + "   ·   " + (sel.Count > 0 ? sel.Count + " selected" : "nothing selected - active view"));
        }

        long CatId()
        {
            int i = _cat.SelectedIndex;
            return i < 0 || i >= _catShown.Count ? NoCat : _catShown[i];
        }

        void FillCats()
        {
            // The category shown before the filter, so it can be kept if it still matches.
            long keep = CatId();
            string find = _catFind.Text.Trim();
            var shown = _cats.Where(c => find.Length == 0 || c.Value.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _busy = true;
            _cat.BeginUpdate(); _cat.Items.Clear();
            _catShown = shown.Select(c => c.Key).ToList();
            foreach (var c in shown) _cat.Items.Add(c.Value);
            _cat.EndUpdate();
            // Chooses the selection in order: the previous category if still shown, else the saved
            // category matched by the prefix "Name   (", else the first row, else -1 when the
            // filter hides everything.
            int n = keep == NoCat ? -1 : _catShown.IndexOf(keep);
            if (n < 0) n = shown.FindIndex(c => c.Value.StartsWith(_s.Category + "   (", StringComparison.OrdinalIgnoreCase));
            if (n < 0 && shown.Count > 0) n = 0;
            _cat.SelectedIndex = n;
            _busy = false;
            // Families are refilled only when nothing is picked or the pick changed. Typing a
            // filter that still shows the current category leaves the lists alone.
            if (n < 0 || CatId() != keep) FillFams();
        }

        string CatName()
        {
            // "Duct Accessories   (12)" gives "Duct Accessories"; i > 0 keeps text that starts
            // with the marker whole.
            string t = _cat.Text ?? ""; int i = t.LastIndexOf("   (", StringComparison.Ordinal);
            return i > 0 ? t.Substring(0, i) : t;
        }

        // instances of the picked category, inside the picked scope
        IEnumerable<FamilyInstance> InScope()
        {
            List<FamilyInstance> list;
            // NoCat, or a category without instances, yields an empty sequence.
            if (!_byCat.TryGetValue(CatId(), out list)) return Enumerable.Empty<FamilyInstance>();
            // Scope 0 filters by selection, 1 by the active view; any other index takes the whole
            // list.
            int sc = _scope.SelectedIndex;
            if (sc == 0) return list.Where(e => _sel.Contains(HidePipesCommand.Id(e.Id)));
            if (sc == 1) return list.Where(e => _inView.Contains(HidePipesCommand.Id(e.Id)));
            return list;
        }

        void FillFams()
        {
            // Groups case-insensitively by family name, counts each group and sorts by name.
            _famAll = InScope().GroupBy(e => ValveTagCommand.FamName(e), StringComparer.OrdinalIgnoreCase)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).ToList();
            ShowFams();
            RefreshSizes();
        }

        void ShowFams()
        {
            string find = _famFind.Text.Trim();
            // An empty search shows every family; otherwise a case-insensitive substring match.
            var shown = _famAll.Where(k => find.Length == 0 || k.Key.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _busy = true;
            _fams.BeginUpdate(); _fams.Items.Clear();
            _famShown = shown.Select(k => k.Key).ToList();
            // Check marks come from _ticked; any ItemCheck raised while adding is ignored through
            // _busy.
            foreach (var k in shown) _fams.Items.Add(k.Key + "   (" + k.Value + ")", _ticked.Contains(k.Key));
            _fams.EndUpdate();
            _busy = false;
            Count();
        }

        void TickShown(bool on)
        {
            // Only families shown by the search change, so hidden ones keep their ticks.
            foreach (string n in _famShown) if (on) _ticked.Add(n); else _ticked.Remove(n);
            ShowFams(); RefreshSizes();
        }

        /// <summary>
        /// Ticks that belong to families outside the current scope stay in _ticked but are left out
        /// here.
        /// </summary>
        List<string> TickedHere() { return _famAll.Select(k => k.Key).Where(n => _ticked.Contains(n)).ToList(); }

        /// <summary>
        /// Reads e.g. "2 ticked  /  1 family in scope" or "... 5 families in scope".
        /// </summary>
        void Count() { _famCount.Text = TickedHere().Count + " ticked  /  " + _famAll.Count + " famil" + (_famAll.Count == 1 ? "y" : "ies") + " in scope"; }

        void RefreshSizes()
        {
            Count();
            var fams = new HashSet<string>(TickedHere(), StringComparer.OrdinalIgnoreCase);
            // A missing level selection falls back to the first level.
            long lvl = HidePipesCommand.Id(_levels[Math.Max(0, _level.SelectedIndex)].Id);
            // on covers the ticked families on every level; here keeps only those on the chosen
            // level.
            List<FamilyInstance> on = InScope().Where(e => fams.Contains(ValveTagCommand.FamName(e))).ToList();
            List<FamilyInstance> here = on.Where(e => ValveTagCommand.LevelOf(e) == lvl).ToList();

            int sizeMode = Math.Max(0, _src.SelectedIndex);
            var counts = new Dictionary<DuctSize, int>();
            var names = new Dictionary<DuctSize, SortedSet<string>>();
            var noSize = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FamilyInstance e in here)
            {
                int d;
                DuctSize z = DamperReorderCommand.SizeOf(e, sizeMode, out d);
                // Instances whose size can't be read are counted nowhere; their type names go to
                // the info line.
                if (z == null) { noSize.Add(ValveTagCommand.TypeName(e)); continue; }
                // With the box ticked, turned sizes are merged into one before counting.
                z = z.Merged(_merge.Checked);
                counts[z] = counts.TryGetValue(z, out int c) ? c + 1 : 1;
                if (!names.TryGetValue(z, out SortedSet<string> ns)) names[z] = ns = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                ns.Add(ValveTagCommand.TypeName(e));
            }
            _busy = true;
            _sizes.BeginUpdate(); _sizes.Items.Clear();
            // Sorted by the chosen size order; the row index in _sizes matches the index here.
            _sizeVals = DuctSize.InOrder(counts.Keys, Math.Max(0, _sizeOrder.SelectedIndex));
            // total counts only ticked sizes, so numbering has no gaps. With A, B, C and B
            // unticked, A gets Pad(1,2), B gets "--" and C gets Pad(2,2).
            int n = 0, total = _sizeVals.Count(z => !_off.Contains(z.Key));
            foreach (DuctSize z in _sizeVals)
            {
                bool keep = !_off.Contains(z.Key);
                // Shows up to three type names per size, with " ..." when there are more.
                string types = string.Join(", ", names[z].Take(3)) + (names[z].Count > 3 ? " ..." : "");
                _sizes.Items.Add((keep ? ValveTagCommand.Pad(++n, total) : "--") + "   " + z.Label + "   (" + counts[z] + ")   ←  " + types, keep);
            }
            _sizes.EndUpdate();
            _busy = false;

            // Dampers of the ticked families on other levels, reported but not numbered.
            int other = on.Count - here.Count;
            _sizeInfo.Text = fams.Count == 0 ? "Tick at least one damper family."
                : here.Count + " damper(s) on " + _level.Text + ", " + _sizeVals.Count + " size(s)"
                  + (other > 0 ? "   ·   " + other + " on other levels" : "")
                  + (noSize.Count > 0 ? "   ·   no size read from: " + string.Join(", ", noSize.Take(4)) : "");

            // numbering parameter - only read-write text parameters
            var ok = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Scans at most 40 instances, from any level, for writable text parameters; a
            // parameter that throws is skipped.
            foreach (FamilyInstance e in on.Take(40))
                foreach (Parameter p in e.Parameters)
                    try { if (!p.IsReadOnly && p.StorageType == StorageType.String) ok.Add(p.Definition.Name); } catch { }
            // Keeps the current choice across refreshes; on the first fill, the saved name is used
            // instead.
            string keep2 = _param.SelectedIndex >= 0 ? _param.Text : _s.Param;
            _param.BeginUpdate(); _param.Items.Clear();
            foreach (string p in ok) _param.Items.Add(p);
            _param.EndUpdate();
            var names2 = ok.ToList();
            // Falls back to the saved or current name, then "Mark", then the first name; -1 stays
            // when none exists, and OnOk rejects that.
            int ix = names2.FindIndex(p => string.Equals(p, keep2, StringComparison.OrdinalIgnoreCase));
            if (ix < 0) ix = names2.FindIndex(p => p == "Mark");
            if (ix < 0 && names2.Count > 0) ix = 0;
            _param.SelectedIndex = ix;
            Example();
        }

        void Example()
        {
            // The sample is built from the trimmed level code, pattern and abbreviation.
            string lv = _lvlCode.Text.Trim(), pat = _pattern.Text.Trim(), ab = _abb.Text.Trim();
            string small = _sizeOrder.SelectedIndex == 1 ? "largest" : "smallest";
            // The label calls the first tag the first damper of the first size; changing the sixth
            // argument to 2 gives the 2nd damper, and the third argument gives the next size.
            _example.Text = "e.g.  " + ValveTagCommand.MakeTag(pat, ab, lv, 1, 2, 1, 2) + " = " + small + " size, 1st damper"
                + "     " + ValveTagCommand.MakeTag(pat, ab, lv, 1, 2, 2, 2) + " = 2nd"
                + "     " + ValveTagCommand.MakeTag(pat, ab, lv, 2, 2, 1, 2) + " = next size";
        }

        void OnOk(object sender, System.EventArgs e)
        {
            var fams = TickedHere();
            var pick = new List<DuctSize>();
            // Picks the checked rows, bounded by both the list and _sizeVals in case they differ
            // in length.
            for (int i = 0; i < _sizes.Items.Count && i < _sizeVals.Count; i++) if (_sizes.GetItemChecked(i)) pick.Add(_sizeVals[i]);

            string err = null;
            if (CatId() == NoCat) err = "Pick a category.";
            else if (fams.Count == 0) err = "Tick at least one damper family.";
            else if (pick.Count == 0) err = "No ticked size on this level.";
            else if (_param.SelectedIndex < 0) err = "These families have no text parameter to write to.";
            else if (_scope.SelectedIndex == 0 && _sel.Count == 0) err = "Nothing is selected - choose Active view or Whole model.";
            // None cancels the close that the OK button's DialogResult would cause, so the user
            // can correct the input.
            if (err != null) { MessageBox.Show(this, err, "Dampers Reorder"); DialogResult = DialogResult.None; return; }

            var out2 = new DamperReorderSettings
            {
                Scope = _scope.SelectedIndex, Category = CatName(), Families = fams.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                SizeSource = Math.Max(0, _src.SelectedIndex), SizeOrder = Math.Max(0, _sizeOrder.SelectedIndex), Merge = _merge.Checked,
                Order = Math.Max(0, _order.SelectedIndex), Abb = _abb.Text.Trim(), Param = _param.Text,
                Pattern = _pattern.Text.Trim().Length > 0 ? _pattern.Text.Trim() : "{ABB}-{LVL}-{SIZE}-{NO}",
                OffSizes = _off.OrderBy(x => x).ToList(),
            };
            // Uses the same level fallback as RefreshSizes.
            Level L = _levels[Math.Max(0, _level.SelectedIndex)];
            Output = new DamperReorderChoice { S = out2, CatId = CatId(), LevelId = L.Id, LevelName = L.Name, LevelCode = _lvlCode.Text.Trim(), Sizes = pick };
        }

        GroupBox Group(string text, int y, int h)
        {
            // Every group spans the form at x 12 and width 612; only its top and height vary.
            var g = new GroupBox { Text = text }; g.SetBounds(12, y, 612, h); Controls.Add(g); return g;
        }

        static void Lbl(System.Windows.Forms.Control parent, string text, int x, int y, int w)
        {
            var l = new Label { Text = text }; l.SetBounds(x, y, w, 20); parent.Controls.Add(l);
        }

        static void DropDown(ComboBox c, IEnumerable<string> items)
        {
            // Lists become pick-only so typed text can't leave an index of -1.
            c.DropDownStyle = ComboBoxStyle.DropDownList; foreach (string s in items) c.Items.Add(s);
        }
    }
}
