/*
 * Builds a modal settings dialog for placing pipe supports: the constructor seeds every control
 * from the incoming PipeSupportsSettings and the caller's counts, and Collect builds a fresh
 * settings object in Result when OK is clicked. Result stays null if the dialog is cancelled.
 * FillCombo rebuilds the family list whenever the search text or the "show every" box changes.
 * _chosen keeps the last picked key across those rebuilds. UpdateEnabled turns off the list
 * controls unless the list option is picked.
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
using Rectangle = System.Drawing.Rectangle;

namespace VelreRel;

/// <summary>Settings dialog for placing pipe supports.</summary>
public class PipeSupportsForm : Form
{
    private readonly RadioButton _pair;
    private readonly RadioButton _single;
    private readonly RadioButton _useSel;
    private readonly RadioButton _pick;
    private readonly TextBox _search;
    private readonly ComboBox _combo;
    private readonly CheckBox _every;
    private readonly CheckBox _fill, _levelOnly;
    private readonly CheckedListBox _sys;
    private readonly NumericUpDown _spacing, _minLen, _pairDist;
    /// <summary>
    /// Family keys made by AutoTagCommand.SymKey for the hanger-only list and the full list; both
    /// are built once in the constructor.
    /// </summary>
    private readonly List<string> _hanger, _everyKeys;
    /// <summary>
    /// Bare system names in the same order as the _sys items. The displayed text adds a count, so
    /// Collect maps checked indexes back through this list.
    /// </summary>
    private readonly List<string> _sysNames = new();
    /// <summary>
    /// Last chosen family key. It starts from the settings, is updated on every combo selection,
    /// and is the fallback in Collect.
    /// </summary>
    private string _chosen;

    internal PipeSupportsSettings Result { get; private set; }

    internal PipeSupportsForm(PipeSupportsSettings s, Autodesk.Revit.DB.View view, int selPipes, Dictionary<string, int> sysCount,
        string tmplName, List<FamilySymbol> hangerSyms, List<FamilySymbol> allSyms)
    {
        _hanger = hangerSyms.Select(AutoTagCommand.SymKey).ToList();
        _everyKeys = allSyms.Select(AutoTagCommand.SymKey).ToList();
        // A null key becomes empty, which FillCombo treats as nothing chosen.
        _chosen = s.FamilyKey ?? "";

        Text = "VelreRel - Pipe Supports";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(560, 700);
        Font = new Font("Segoe UI", 9f);

        // who gets a support
        var who = Group("Supports for the pipes", 12, 84);
        _pair = new RadioButton { Bounds = new Rectangle(12, 22, 516, 24),
            Text = "Together - one support under the supply + return pipes (parallel pipes side by side)",
            Checked = s.Pair };
        who.Controls.Add(_pair);
        _single = new RadioButton { Bounds = new Rectangle(12, 50, 516, 24),
            Text = "Separate - every pipe gets its own support", Checked = !s.Pair };
        who.Controls.Add(_single);

        // which FAMILY
        var fam = Group("Support type", 104, 156);
        // With no template name this option is disabled and unchecked, so the line below checks
        // _pick instead.
        bool haveTmpl = tmplName.Length > 0;
        _useSel = new RadioButton { Bounds = new Rectangle(12, 22, 516, 24),
            Text = haveTmpl ? "The support I selected in Revit:  " + tmplName : "The support I selected in Revit  (none selected)",
            Enabled = haveTmpl, Checked = haveTmpl && s.UseSelected };
        fam.Controls.Add(_useSel);
        _pick = new RadioButton { Bounds = new Rectangle(12, 50, 516, 24),
            Text = "Choose a family type from the list", Checked = !_useSel.Checked };
        fam.Controls.Add(_pick);

        var l1 = new Label { Text = "Search" };
        l1.Bounds = new Rectangle(30, 82, 50, 20); fam.Controls.Add(l1);
        _search = new TextBox { Bounds = new Rectangle(84, 78, 444, 24) };
        fam.Controls.Add(_search);
        _combo = new ComboBox { Bounds = new Rectangle(30, 108, 498, 24), DropDownStyle = ComboBoxStyle.DropDownList };
        fam.Controls.Add(_combo);
        _every = new CheckBox { Bounds = new Rectangle(30, 132, 498, 20),
            Text = "Show every model family type (not only hanger / support names)" };
        fam.Controls.Add(_every);

        _search.TextChanged += (_, _) => FillCombo();
        _every.CheckedChanged += (_, _) => FillCombo();
        // This handler also fires when FillCombo sets SelectedIndex, so an automatic pick of the
        // first item overwrites _chosen.
        _combo.SelectedIndexChanged += (_, _) => { if (_combo.SelectedItem != null) _chosen = (string)_combo.SelectedItem; };
        _pick.CheckedChanged += (_, _) => UpdateEnabled();
        _useSel.CheckedChanged += (_, _) => UpdateEnabled();

        // systems
        var sysG = Group("Pipes - systems found (straight horizontal pipes)", 268, 168);
        _sys = new CheckedListBox { Bounds = new Rectangle(12, 22, 516, 108), CheckOnClick = true, IntegralHeight = false };
        var ticked = new HashSet<string>(s.Systems, StringComparer.OrdinalIgnoreCase);
        // If any saved system is among those found, the saved ticks are restored, matching names
        // case-insensitively. Otherwise systems whose name contains "CHILLED" in any case are
        // ticked, e.g. "Chilled Water Supply".
        bool have = sysCount.Keys.Any(k => ticked.Contains(k));
        foreach (var kv in sysCount)
        {
            bool on = have ? ticked.Contains(kv.Key) : kv.Key.ToUpperInvariant().Contains("CHILLED");
            _sysNames.Add(kv.Key);
            _sys.Items.Add(kv.Key + "   (" + kv.Value + ")", on);
        }
        sysG.Controls.Add(_sys);
        _levelOnly = new CheckBox { Bounds = new Rectangle(12, 136, 516, 24), Text = "Only pipes of this view's level", Checked = s.LevelOnly };
        sysG.Controls.Add(_levelOnly);

        // spacing
        var sp = Group("Spacing and rules", 444, 190);
        // Pair clamps the saved value into range, so a saved spacing of 8000 shows as 6000.
        Pair(sp, "Distance between supports (mm)", 24, _spacing = new NumericUpDown(), s.SpacingMm, 200, 6000);
        Pair(sp, "Pipes closer than (mm) go together", 54, _pairDist = new NumericUpDown(), s.PairDistMm, 60, 450);
        Pair(sp, "Skip routes shorter than (mm)", 84, _minLen = new NumericUpDown(), s.MinLenMm, 100, 3000);
        _fill = new CheckBox
        {
            Bounds = new Rectangle(12, 116, 516, 40),
            Text = "Also on routes that already have supports - add where two supports are further apart than the distance",
            Checked = s.FillGaps
        };
        sp.Controls.Add(_fill);
        var note = new Label { Bounds = new Rectangle(12, 158, 516, 20), ForeColor = Color.Gray,
            Text = "A route with no support at all always gets supports. Existing supports are never moved." };
        sp.Controls.Add(note);

        var ok = new Button { Text = "ADD SUPPORTS", Bounds = new Rectangle(310, 644, 125, 32), DialogResult = DialogResult.OK };
        // Fills Result when OK is clicked, whether by mouse or by Enter through AcceptButton.
        ok.Click += (_, _) => Collect();
        Controls.Add(ok);
        var cancel = new Button { Text = "Cancel", Bounds = new Rectangle(445, 644, 105, 32), DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);

        var foot = new Label { Bounds = new Rectangle(12, 652, 290, 20), ForeColor = Color.Gray,
            Text = "Placed first, then you choose Save or Cancel." };
        Controls.Add(foot);

        AcceptButton = ok;
        CancelButton = cancel;
        // Runs once at the end of setup, because the event handlers only fire on later changes.
        FillCombo();
        UpdateEnabled();
        ObnevanTheme.Apply(this, "Pipe Supports", view.Name + "   -   1:" + view.Scale +
            "   -   " + (selPipes > 0 ? selPipes + " pipe(s) selected" : "all pipes of the view"));
    }

    private void FillCombo()
    {
        // The filter is a case-insensitive substring match; an empty query keeps every key of the
        // chosen source.
        string q = (_search.Text ?? "").Trim().ToLowerInvariant();
        var src = _every.Checked ? _everyKeys : _hanger;
        var list = src.Where(k => q.Length == 0 || k.ToLowerInvariant().Contains(q)).ToList();
        if (!string.IsNullOrEmpty(_chosen) && !list.Contains(_chosen) && src.Contains(_chosen) && q.Length == 0)
            list.Insert(0, _chosen);
        _combo.BeginUpdate();
        _combo.Items.Clear();
        foreach (var k in list) _combo.Items.Add(k);
        _combo.EndUpdate();
        // The remembered key is reselected if it survived the filter. Otherwise the first item is
        // taken, but only in list mode, so with "use selected" checked _chosen is left untouched.
        int idx = !string.IsNullOrEmpty(_chosen) ? list.IndexOf(_chosen) : -1;
        if (idx >= 0) _combo.SelectedIndex = idx;
        else if (_combo.Items.Count > 0 && !_useSel.Checked) _combo.SelectedIndex = 0;
    }

    private void UpdateEnabled()
    {
        bool p = _pick.Checked;
        // The "show every" checkbox is disabled along with the search box and combo.
        _combo.Enabled = _every.Enabled = _search.Enabled = p;
    }

    private GroupBox Group(string text, int y, int h)
    {
        // Every group box shares x = 12 and width 540; callers stack them by passing y and height.
        var g = new GroupBox { Text = text, Bounds = new Rectangle(12, y, 540, h) };
        Controls.Add(g);
        return g;
    }

    private static void Pair(Control parent, string text, int y, NumericUpDown n, double v, double min, double max)
    {
        // Places the label at the left, nudged down 3 px to line up with the number box at x =
        // 300.
        var l = new Label { Text = text, Bounds = new Rectangle(12, y + 3, 280, 20) };
        parent.Controls.Add(l);
        n.Bounds = new Rectangle(300, y, 80, 24);
        // Minimum and Maximum must be set before Value, and the value is clamped first, because
        // NumericUpDown throws when Value falls outside its range.
        n.Minimum = (decimal)min; n.Maximum = (decimal)max;
        n.Value = (decimal)Math.Max(min, Math.Min(max, v));
        parent.Controls.Add(n);
    }

    private void Collect()
    {
        var systems = new List<string>();
        // Index i matches _sysNames[i] because both were filled in the same loop.
        for (int i = 0; i < _sys.Items.Count; i++) if (_sys.GetItemChecked(i)) systems.Add(_sysNames[i]);
        Result = new PipeSupportsSettings
        {
            Pair = _pair.Checked,
            UseSelected = _useSel.Checked,
            FamilyKey = _combo.SelectedItem == null ? (_chosen ?? "") : (string)_combo.SelectedItem,
            SpacingMm = (double)_spacing.Value,
            PairDistMm = (double)_pairDist.Value,
            MinLenMm = (double)_minLen.Value,
            FillGaps = _fill.Checked,
            LevelOnly = _levelOnly.Checked,
            Systems = systems
        };
    }
}
