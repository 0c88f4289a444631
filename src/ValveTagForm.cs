/*
 * A Windows Forms dialog where the user picks a scope, a level, one valve category, some of its
 * families, the sizes to number and a tag pattern, and the result is returned as a ValveTagChoice
 * in Output. The constructor builds and wires the controls, then starts a chain of refills:
 * FillCats chooses a category, FillFams groups that category's instances by family, ShowFams
 * applies the search box, and RefreshSizes rebuilds the size and parameter lists. Ticked family
 * names and unticked sizes are kept in sets outside the lists, so they survive searches and
 * refills. A shared _busy flag makes the event handlers ignore changes the code makes while it
 * rebuilds a list. OnOk checks the choices and keeps the dialog open while anything is missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    /// <summary>Valve Tagging - pick the valves, their sizes and the number pattern.</summary>
    public class ValveTagForm : Form
    {
        /// <summary>
        /// Last saved settings; they give the first values and act as fallbacks when a list is
        /// refilled.
        /// </summary>
        private readonly ValveTagSettings _s;
        private readonly List<Level> _levels;
        /// <summary>
        /// Instances grouped by category id; every category, family and size list is built from
        /// this.
        /// </summary>
        private readonly Dictionary<long, List<FamilyInstance>> _byCat;
        /// <summary>
        /// Element id sets, compared with HidePipesCommand.Id of each instance: _inView for scope 1
        /// and _sel for scope 0.
        /// </summary>
        private readonly HashSet<long> _inView, _sel;
        private readonly List<KeyValuePair<long, string>> _cats;
        /// <summary>
        /// Parallel to the _cat items, so combo index i maps to category id _catShown[i].
        /// </summary>
        private List<long> _catShown = new List<long>();
        private List<string> _famShown = new List<string>();
        /// <summary>
        /// Ticked family names, case-insensitive; nothing clears them when the category or search
        /// changes.
        /// </summary>
        private readonly HashSet<string> _ticked;
        /// <summary>
        /// Parallel to the _sizes items, so item i is size _sizeVals[i].
        /// </summary>
        private List<int> _sizeVals = new List<int>();
        /// <summary>
        /// Sizes the user unticked, not the ticked ones, so a size that appears for the first time
        /// shows up ticked.
        /// </summary>
        private readonly HashSet<int> _off;
        /// <summary>
        /// True while a list is refilled, so the ItemCheck and SelectedIndexChanged handlers ignore
        /// changes the code makes.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Sentinel returned by CatId when no category is selected; InScope and RefreshSizes find
        /// no list under it.
        /// </summary>
        private const long NoCat = long.MinValue;
        /// <summary>
        /// Every family in the current category and scope with its instance count, before the
        /// search filter.
        /// </summary>
        private List<KeyValuePair<string, int>> _famAll = new List<KeyValuePair<string, int>>();

        private readonly ComboBox _scope = new ComboBox(), _level = new ComboBox(), _cat = new ComboBox(), _src = new ComboBox(),
            _sizeOrder = new ComboBox(), _order = new ComboBox(), _param = new ComboBox();
        private readonly TextBox _lvlCode = new TextBox(), _catFind = new TextBox(), _famFind = new TextBox(), _abb = new TextBox(), _pattern = new TextBox();
        private readonly CheckedListBox _fams = new CheckedListBox(), _sizes = new CheckedListBox();
        private readonly Label _famCount = new Label(), _sizeInfo = new Label(), _example = new Label();

        /// <summary>Filled only when the user clicks TAG.</summary>
        internal ValveTagChoice Output { get; private set; }

        internal ValveTagForm(ValveTagSettings s, View view, List<Level> levels, Dictionary<long, List<FamilyInstance>> byCat,
            Dictionary<long, string> catNames, HashSet<long> inView, HashSet<long> sel)
        {
            _s = s;
            _levels = levels;
            _byCat = byCat;
            _inView = inView;
            _sel = sel;
            // Ticks start from the saved family names.
            _ticked = new HashSet<string>(s.Families, StringComparer.OrdinalIgnoreCase);
            _off = new HashSet<int>(s.OffSizes);
            // Display text is name, three spaces, then the count in brackets, e.g. "Pipe
            // Accessories   (12)"; CatName and the saved-category match in FillCats both rely on
            // that "   (" separator.
            _cats = byCat
                .OrderBy(k => catNames[k.Key], StringComparer.OrdinalIgnoreCase)
                .Select(k => new KeyValuePair<long, string>(k.Key, catNames[k.Key] + "   (" + k.Value.Count + ")")).ToList();
            ValveTagCommand.ClearCache();

            Text = "VelreRel - Valve Tagging";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(636, 780);
            Font = new Font("Segoe UI", 9);

            // ---- where -----------------------------------------------------------------
            GroupBox where = Group("Where", 12, 92);
            Lbl(where, "Scope", 12, 28, 90);
            DropDown(_scope, ValveTagCommand.Scopes);
            _scope.SetBounds(106, 24, 220, 24);
            // With a selection the dialog starts on scope 0, the selection. Without one it uses
            // the saved scope, and a saved 0 becomes 1 because there is nothing to pick from.
            _scope.SelectedIndex = sel.Count > 0 ? 0 : (s.Scope == 0 ? 1 : s.Scope);
            where.Controls.Add(_scope);
            Label selInfo = new Label { ForeColor = Color.Gray, Text = sel.Count > 0 ? sel.Count + " element(s) selected" : "nothing selected" };
            selInfo.SetBounds(340, 28, 260, 20);
            where.Controls.Add(selInfo);

            Lbl(where, "Level", 12, 60, 90);
            DropDown(_level, levels.Select(l => l.Name));
            _level.SetBounds(106, 56, 220, 24);
            int li = 0;
            // The level combo follows the view's level, matched by id; FindIndex returns -1 when
            // no level matches, and Math.Max turns that into 0. Any exception leaves index 0.
            try { if (view.GenLevel != null) li = Math.Max(0, levels.FindIndex(l => HidePipesCommand.Id(l.Id) == HidePipesCommand.Id(view.GenLevel.Id))); } catch { }
            _level.SelectedIndex = li;
            where.Controls.Add(_level);
            Lbl(where, "Code", 340, 60, 40);
            _lvlCode.SetBounds(384, 56, 100, 24);
            // The code starts from the level name, and the user may edit it.
            _lvlCode.Text = ValveTagCommand.LevelCode(_level.Text);
            where.Controls.Add(_lvlCode);

            // ---- valves ----------------------------------------------------------------
            GroupBox cats2 = Group("Valves - type in the boxes to search, ticks are kept", 112, 286);
            Lbl(cats2, "Category", 12, 28, 90);
            _catFind.SetBounds(106, 24, 140, 24);
            cats2.Controls.Add(_catFind);
            _cat.DropDownStyle = ComboBoxStyle.DropDownList;
            _cat.SetBounds(254, 24, 346, 24);
            cats2.Controls.Add(_cat);

            Lbl(cats2, "Families", 12, 60, 90);
            _famFind.SetBounds(106, 56, 140, 24);
            cats2.Controls.Add(_famFind);
            _famCount.ForeColor = Color.Gray;
            _famCount.SetBounds(254, 60, 346, 20);
            cats2.Controls.Add(_famCount);
            _fams.SetBounds(12, 88, 588, 156);
            _fams.CheckOnClick = true;
            _fams.IntegralHeight = false;
            _fams.HorizontalScrollbar = true;
            cats2.Controls.Add(_fams);
            Button all = new Button { Text = "All" }; all.SetBounds(12, 250, 70, 26);
            all.Click += (a, b) => TickShown(true);
            cats2.Controls.Add(all);
            Button none = new Button { Text = "None" }; none.SetBounds(88, 250, 70, 26);
            none.Click += (a, b) => TickShown(false);
            cats2.Controls.Add(none);
            Label hint = new Label { ForeColor = Color.Gray, Text = "All / None act on the families shown by the search" };
            hint.SetBounds(170, 255, 430, 20);
            cats2.Controls.Add(hint);

            // ---- sizes -----------------------------------------------------------------
            GroupBox szGrp = Group("Sizes - the size code is the rank among the ticked sizes (first = 01)", 406, 190);
            Lbl(szGrp, "Size from", 12, 28, 90);
            DropDown(_src, ValveTagCommand.SizeSources);
            _src.SetBounds(106, 24, 140, 24);
            _src.SelectedIndex = s.SizeSource;
            szGrp.Controls.Add(_src);
            Lbl(szGrp, "Number sizes", 268, 28, 90);
            DropDown(_sizeOrder, ValveTagCommand.SizeOrders);
            _sizeOrder.SetBounds(362, 24, 140, 24);
            // Clamped to 0..1, so a saved 5 becomes 1 and -1 becomes 0; Example treats 1 as
            // largest first.
            _sizeOrder.SelectedIndex = Math.Max(0, Math.Min(1, s.SizeOrder));
            szGrp.Controls.Add(_sizeOrder);
            Label norm = new Label { ForeColor = Color.Gray, Text = "2\", 2'', 50mm, DN50 ... are read as one size (DN 50)" };
            norm.SetBounds(12, 56, 588, 20);
            szGrp.Controls.Add(norm);
            _sizes.SetBounds(12, 78, 588, 80);
            _sizes.CheckOnClick = true;
            _sizes.IntegralHeight = false;
            _sizes.HorizontalScrollbar = true;
            szGrp.Controls.Add(_sizes);
            _sizeInfo.ForeColor = Color.Gray;
            _sizeInfo.SetBounds(12, 160, 588, 20);
            szGrp.Controls.Add(_sizeInfo);

            // ---- number ----------------------------------------------------------------
            GroupBox num = Group("Number", 604, 122);
            Lbl(num, "Abbreviation", 12, 28, 90);
            _abb.SetBounds(106, 24, 80, 24); _abb.Text = s.Abb;
            num.Controls.Add(_abb);
            Lbl(num, "Order", 200, 28, 50);
            DropDown(_order, ValveTagCommand.Orders);
            _order.SetBounds(254, 24, 346, 24); _order.SelectedIndex = s.Order;
            num.Controls.Add(_order);
            Lbl(num, "Write to", 12, 60, 90);
            _param.DropDownStyle = ComboBoxStyle.DropDownList;
            _param.SetBounds(106, 56, 200, 24);
            num.Controls.Add(_param);
            Lbl(num, "Pattern", 320, 60, 60);
            _pattern.SetBounds(384, 56, 216, 24); _pattern.Text = s.Pattern;
            num.Controls.Add(_pattern);
            _example.ForeColor = Color.Gray;
            _example.SetBounds(12, 92, 588, 20);
            num.Controls.Add(_example);

            // ---- bottom ----------------------------------------------------------------
            Label help = new Label { ForeColor = Color.Gray, Text = "The numbers are written first, then you choose Save or Cancel.  Hold Shift to stop." };
            help.SetBounds(12, 740, 380, 32);
            Controls.Add(help);
            // The DialogResult OK closes the dialog after OnOk unless OnOk resets it to None.
            Button ok = new Button { Text = "TAG", DialogResult = DialogResult.OK }; ok.SetBounds(410, 740, 105, 32); ok.Click += OnOk;
            Controls.Add(ok);
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }; cancel.SetBounds(521, 740, 105, 32);
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            // ---- wiring ----------------------------------------------------------------
            _level.SelectedIndexChanged += (a, b) => { _lvlCode.Text = ValveTagCommand.LevelCode(_level.Text); Example(); };
            _lvlCode.TextChanged += (a, b) => Example();
            _abb.TextChanged += (a, b) => Example();
            _pattern.TextChanged += (a, b) => Example();
            _catFind.TextChanged += (a, b) => FillCats();
            // Ignored while _busy because FillCats calls FillFams itself once the combo is
            // rebuilt.
            _cat.SelectedIndexChanged += (a, b) => { if (!_busy) FillFams(); };
            _scope.SelectedIndexChanged += (a, b) => FillFams();
            _famFind.TextChanged += (a, b) => ShowFams();
            // ItemCheck fires before the check state changes, so the new state comes from
            // NewValue; RefreshSizes is posted with BeginInvoke so it runs after this event has
            // finished. The index check skips events whose index has no entry in _famShown.
            _fams.ItemCheck += (a, b) =>
            {
                if (_busy || b.Index < 0 || b.Index >= _famShown.Count) return;
                string n = _famShown[b.Index];
                if (b.NewValue == CheckState.Checked) _ticked.Add(n); else _ticked.Remove(n);
                BeginInvoke(new Action(RefreshSizes));
            };
            _sizes.ItemCheck += (a, b) =>
            {
                // Only _off changes here; OnOk reads the check boxes directly, so nothing has to
                // be refilled.
                if (_busy || b.Index < 0 || b.Index >= _sizeVals.Count) return;
                int v = _sizeVals[b.Index];
                if (b.NewValue == CheckState.Checked) _off.Remove(v); else _off.Add(v);
            };
            _src.SelectedIndexChanged += (a, b) => RefreshSizes();
            _sizeOrder.SelectedIndexChanged += (a, b) => { RefreshSizes(); Example(); };

            // On the first call keep is NoCat, so the category either changes or none is picked,
            // and FillFams always runs to fill families, sizes and parameters.
            FillCats();
            Example();
            // Themed last, after every control has been added.
            ObnevanTheme.Apply(this, "Valve Tagging", view.Name + "   ·   1:" + view.Scale + "   ·   " + (sel.Count > 0 ? sel.Count + " selected" : "nothing selected - active view"));
        }

        /// <summary>The id of the selected category.</summary>
        private long CatId()
        {
            int i = _cat.SelectedIndex;
            // A -1 index or an index past the shown list gives NoCat.
            return i < 0 || i >= _catShown.Count ? NoCat : _catShown[i];
        }

        /// <summary>Category list - shows what the search box narrows it to.</summary>
        private void FillCats()
        {
            // Remembered before the combo is cleared, so the same category can be picked again
            // after the search.
            long keep = CatId();
            string q = _catFind.Text.Trim();
            // The search matches the display text, so typing a count such as "12" also finds
            // categories.
            List<KeyValuePair<long, string>> shown = _cats.Where(c => q.Length == 0 || c.Value.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // Keeps the _cat handler from calling FillFams partway through the rebuild.
            _busy = true;
            _cat.BeginUpdate();
            _cat.Items.Clear();
            _catShown = shown.Select(c => c.Key).ToList();
            foreach (var c in shown) _cat.Items.Add(c.Value);
            _cat.EndUpdate();
            int pick = -1;
            if (keep != NoCat) pick = _catShown.IndexOf(keep);                                               // the category picked before
            // The separator is part of the match, so a saved "Valves" does not pick "Valves Extra
            // (3)".
            if (pick < 0) pick = shown.FindIndex(c => c.Value.StartsWith(_s.Category + "   (", StringComparison.OrdinalIgnoreCase));   // the category saved last time
            if (pick < 0 && shown.Count > 0) pick = 0;
            _cat.SelectedIndex = pick;
            _busy = false;
            // When the search keeps the same category, the family list and its search are left
            // alone; an empty result still refills so the family and size lists empty out.
            if (pick < 0 || CatId() != keep) FillFams();                       // the category changed
        }

        /// <summary>The name of the selected category - never the instance count.</summary>
        private string CatName()
        {
            string t = _cat.Text ?? "";
            // LastIndexOf finds the count bracket at the end even if a name contains "   (", and i
            // > 0 keeps a text with nothing before the bracket unchanged.
            int i = t.LastIndexOf("   (", StringComparison.Ordinal);
            return i > 0 ? t.Substring(0, i) : t;
        }

        private IEnumerable<FamilyInstance> InScope()
        {
            // NoCat and unknown ids give no instances; scope 0 keeps selected elements, 1 elements
            // in the view, and any other index the whole category.
            if (!_byCat.TryGetValue(CatId(), out List<FamilyInstance> all)) return Enumerable.Empty<FamilyInstance>();
            int sc = _scope.SelectedIndex;
            if (sc == 0) return all.Where(e => _sel.Contains(HidePipesCommand.Id(e.Id)));
            if (sc == 1) return all.Where(e => _inView.Contains(HidePipesCommand.Id(e.Id)));
            return all;
        }

        /// <summary>Every family in this category and this scope, once each - the search box decides which ones are shown.</summary>
        private void FillFams()
        {
            // Names are grouped case-insensitively, so spellings that differ only in case become
            // one entry, with a count for each.
            _famAll = InScope()
                .GroupBy(e => ValveTagCommand.FamName(e), StringComparer.OrdinalIgnoreCase)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).ToList();
            // Families are shown first, then sizes, which use the ticks that apply to this
            // _famAll.
            ShowFams();
            RefreshSizes();
        }

        /// <summary>The list - every family with the search text in it.</summary>
        private void ShowFams()
        {
            string q = _famFind.Text.Trim();
            List<KeyValuePair<string, int>> shown = _famAll.Where(k => q.Length == 0 || k.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _busy = true;
            _fams.BeginUpdate();
            _fams.Items.Clear();
            _famShown = shown.Select(k => k.Key).ToList();
            // Check marks come from _ticked; _busy makes the ItemCheck handler ignore what adding
            // checked items raises.
            foreach (var k in shown) _fams.Items.Add(k.Key + "   (" + k.Value + ")", _ticked.Contains(k.Key));
            _fams.EndUpdate();
            _busy = false;
            Count();
        }

        /// <summary>All or None - on the families shown, so "All" ticks the whole search result.</summary>
        private void TickShown(bool on)
        {
            // Only families visible under the current search change; ticks on hidden families stay
            // as they were.
            foreach (string n in _famShown) if (on) _ticked.Add(n); else _ticked.Remove(n);
            ShowFams();
            RefreshSizes();
        }

        /// <summary>The ticked families in scope - the ticks outlive the category.</summary>
        private List<string> TickedHere() => _famAll.Select(k => k.Key).Where(n => _ticked.Contains(n)).ToList();

        /// <summary>The two numbers under the family list.</summary>
        private void Count()
        {
            List<string> ticked = TickedHere();
            // For example "2 ticked  /  1 family in scope" or "0 ticked  /  5 families in scope".
            _famCount.Text = ticked.Count + " ticked  /  " + _famAll.Count + " famil" + (_famAll.Count == 1 ? "y" : "ies") + " in scope";
        }

        /// <summary>The size list for the ticked families - every instance of them in the category.</summary>
        private void RefreshSizes()
        {
            Count();
            HashSet<string> fams = new HashSet<string>(TickedHere(), StringComparer.OrdinalIgnoreCase);
            // Families are filtered here but scope is not, so sizes come from every instance of
            // the ticked families in the category; with nothing ticked the list is empty.
            IEnumerable<FamilyInstance> all = _byCat.TryGetValue(CatId(), out List<FamilyInstance> list)
                ? list.Where(e => fams.Contains(ValveTagCommand.FamName(e)))
                : Enumerable.Empty<FamilyInstance>();
            List<FamilyInstance> inst = all.ToList();
            // Math.Max turns the -1 of an empty combo into source 0.
            int src = Math.Max(0, _src.SelectedIndex);
            // Sorted keys give ascending sizes; each size keeps the sorted type names that have
            // it, for the list text.
            SortedDictionary<int, SortedSet<string>> bySize = new SortedDictionary<int, SortedSet<string>>();
            SortedSet<string> nosize = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FamilyInstance e in inst)
            {
                int? v = ValveTagCommand.SizeOf(e, src);
                // Instances with no readable size are collected by type name, and the info line
                // shows up to six of them.
                if (v == null) { nosize.Add(ValveTagCommand.TypeName(e)); continue; }
                if (!bySize.TryGetValue(v.Value, out SortedSet<string> typ)) bySize[v.Value] = typ = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                typ.Add(ValveTagCommand.TypeName(e));
            }

            _busy = true;
            _sizes.BeginUpdate();
            _sizes.Items.Clear();
            // InOrder receives the ascending sizes plus the chosen order index.
            _sizeVals = ValveTagCommand.InOrder(bySize.Keys, Math.Max(0, _sizeOrder.SelectedIndex));
            foreach (int v in _sizeVals)
                _sizes.Items.Add(v + " mm   ←  " + string.Join(",   ", bySize[v]), !_off.Contains(v));
            _sizes.EndUpdate();
            _busy = false;

            _sizeInfo.Text = fams.Count == 0
                ? "Tick at least one family."
                : inst.Count + " instance(s) in the model, " + bySize.Count + " size(s)" +
                  (nosize.Count > 0 ? "   ·   no size read from: " + string.Join(", ", nosize.Take(6)) : "");

            // parameters are read from the instances
            SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the first 40 instances are sampled for writable string parameters; a parameter
            // that throws is skipped.
            foreach (FamilyInstance e in inst.Take(40))
                foreach (Parameter p in e.Parameters)
                    try { if (!p.IsReadOnly && p.StorageType == StorageType.String) names.Add(p.Definition.Name); } catch { }
            // Keeps the current choice across refills, or the saved parameter when nothing is
            // selected yet.
            string keep = _param.SelectedIndex >= 0 ? _param.Text : _s.Param;
            _param.BeginUpdate();
            _param.Items.Clear();
            foreach (string n in names) _param.Items.Add(n);
            _param.EndUpdate();
            List<string> list2 = names.ToList();
            int i = list2.FindIndex(n => string.Equals(n, keep, StringComparison.OrdinalIgnoreCase));
            // Falls back to "Mark" (exact case), then to the first name; with no names the index
            // stays -1, which OnOk reports.
            if (i < 0) i = list2.FindIndex(n => n == "Mark");
            if (i < 0 && list2.Count > 0) i = 0;
            _param.SelectedIndex = i;
        }

        private void Example()
        {
            string pat = _pattern.Text.Trim();
            string abb = _abb.Text.Trim(), lvl = _lvlCode.Text.Trim();
            // Index 1 is the largest-first order, which changes the wording of the sample.
            bool rev = _sizeOrder.SelectedIndex == 1;
            // The two sample tags differ only in the fourth argument, 1 and 2, which the text
            // presents as the first and the next size.
            _example.Text =
                "e.g.  " + ValveTagCommand.MakeTag(pat, abb, lvl, 1, 2, 1, 2) + " = " + (rev ? "largest" : "smallest") + " size, 1st valve" +
                "     " + ValveTagCommand.MakeTag(pat, abb, lvl, 2, 2, 1, 2) + " = next size";
        }

        private void OnOk(object sender, System.EventArgs e)
        {
            List<string> fams = TickedHere();
            List<int> sizes = new List<int>();
            // Ticked sizes are read from the check boxes in list order, bounded by both counts.
            for (int i = 0; i < _sizes.Items.Count && i < _sizeVals.Count; i++) if (_sizes.GetItemChecked(i)) sizes.Add(_sizeVals[i]);

            string why = null;
            if (CatId() == NoCat) why = "Pick a category.";
            else if (fams.Count == 0) why = "Tick at least one family.";
            else if (sizes.Count == 0) why = "Tick at least one size.";
            else if (_param.SelectedIndex < 0) why = "These families have no text parameter to write to.";
            else if (_scope.SelectedIndex == 0 && _sel.Count == 0) why = "Nothing is selected - choose Active view or Whole model.";
            // Setting None keeps the dialog open; otherwise the button's OK result would close it
            // with Output still null.
            if (why != null) { MessageBox.Show(this, why, "Valve Tagging"); DialogResult = System.Windows.Forms.DialogResult.None; return; }

            // Only the families ticked in this category and scope are saved, but every unticked
            // size in _off is kept.
            ValveTagSettings s = new ValveTagSettings
            {
                Scope = _scope.SelectedIndex,
                Category = CatName(),
                Families = fams.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                SizeSource = Math.Max(0, _src.SelectedIndex),
                SizeOrder = Math.Max(0, _sizeOrder.SelectedIndex),
                Order = Math.Max(0, _order.SelectedIndex),
                Abb = _abb.Text.Trim(),
                Param = _param.Text,
                Pattern = _pattern.Text.Trim().Length > 0 ? _pattern.Text.Trim() : "{ABB}-{LVL}-{SIZE}-{NO}",
                OffSizes = _off.OrderBy(x => x).ToList()
            };
            Level lvl = _levels[Math.Max(0, _level.SelectedIndex)];
            // Output is assigned only after every check has passed.
            Output = new ValveTagChoice { S = s, CatId = CatId(), LevelId = lvl.Id, LevelName = lvl.Name, LevelCode = _lvlCode.Text.Trim(), Sizes = sizes };
        }

        /// <summary>
        /// Adds a 20-pixel-high label at the given place inside parent.
        /// </summary>
        private static void Lbl(Control parent, string text, int x, int y, int w) { Label l = new Label { Text = text }; l.SetBounds(x, y, w, 20); parent.Controls.Add(l); }

        /// <summary>
        /// Makes the combo a fixed list and fills it with items.
        /// </summary>
        private static void DropDown(ComboBox c, IEnumerable<string> items) { c.DropDownStyle = ComboBoxStyle.DropDownList; foreach (string i in items) c.Items.Add(i); }

        /// <summary>
        /// Adds a full-width group box to the form at height y and returns it for its child
        /// controls.
        /// </summary>
        private GroupBox Group(string text, int y, int h) { GroupBox g = new GroupBox { Text = text }; g.SetBounds(12, y, 612, h); Controls.Add(g); return g; }
    }
}
