/*
 * Shows the clash records held by a ClashEngine in a filterable, sortable list, with a details and
 * preview pane, and lets the user change record statuses and export them. Any action that touches
 * the Revit model is wrapped by Request, queued on the ClashEventHandler and run when the
 * ExternalEvent is raised; afterwards Done writes a text report and rebuilds the combos, grid and
 * details. The engine's St.Records dictionary is the shared state that the grid, details, status
 * buttons and CSV export all read, and _e.Save persists it. A DocumentChanged subscription adds
 * edited element ids to _e.St.Changed for later rechecks. Closing the form saves settings and
 * state, queues the unsubscription, and clears ClashManagerCommand.Open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;
using View = System.Windows.Forms.View;
using Color = System.Drawing.Color;
using Panel = System.Windows.Forms.Panel;
using TextBox = System.Windows.Forms.TextBox;
using ComboBox = System.Windows.Forms.ComboBox;
using Control = System.Windows.Forms.Control;

namespace VelreRel;

// ==========================================================================
// FORM
// ==========================================================================
public class ClashManagerForm : Form
{
    /// <summary>
    /// Engine that holds the settings (S), the tracked state (St), the model identity and all
    /// Revit-side operations; the form only reads and edits its records.
    /// </summary>
    readonly ClashEngine _e;
    /// <summary>
    /// _h collects delegates and _ev is raised so Revit runs them in its API context; Request uses
    /// this pair for every model-touching action.
    /// </summary>
    readonly ClashEventHandler _h;
    readonly ExternalEvent _ev;
    readonly Autodesk.Revit.ApplicationServices.Application _app;
    readonly List<string> _views;
    /// <summary>
    /// A null _sortCol means RefreshGrid uses its built-in ordering; a header click sets it to a
    /// key from Cols.
    /// </summary>
    string _sortCol;
    bool _sortDesc;
    /// <summary>
    /// Set while FillCombo repopulates a combo, so the SelectedIndexChanged handlers skip
    /// RefreshGrid during the refill.
    /// </summary>
    bool _filling;

    /// <summary>
    /// Model identity this window is bound to, taken from the engine.
    /// </summary>
    internal string DocId { get { return _e.DocId; } }

    readonly ListView _lv = new ListView();
    readonly PictureBox _pic = new PictureBox();
    readonly TextBox _details = new TextBox();
    readonly ComboBox _test = new ComboBox();
    readonly ComboBox _view = new ComboBox();
    readonly ComboBox _status = new ComboBox();
    readonly ComboBox _pair = new ComboBox();
    readonly CheckBox _copy = new CheckBox();
    readonly CheckBox _new = new CheckBox();
    readonly CheckBox _links = new CheckBox();
    readonly NumericUpDown _box = new NumericUpDown();
    readonly TextBox _find = new TextBox();
    readonly Label _count = new Label();
    readonly Label _stat = new Label();
    /// <summary>
    /// Rebuilt by RefreshAll, always with the "All tests" / "All pairs" entry first.
    /// </summary>
    List<string> _tests = new List<string>();
    List<string> _pairs = new List<string>();
    /// <summary>
    /// Path of the last text report written by WriteReport; it stays empty until the first one is
    /// written.
    /// </summary>
    string _lastReport = "";
    readonly ToolTip _tips = new ToolTip();

    internal ClashManagerForm(ClashEngine e, ClashEventHandler h, ExternalEvent ev, List<string> views, Autodesk.Revit.ApplicationServices.Application app)
    {
        _e = e; _h = h; _ev = ev; _views = views; _app = app;
        // Engine progress messages go to the status label at the bottom.
        _e.Status = SetStatus;

        Text = "VelreRel - Clash Manager";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 9.0f);
        ClientSize = new Size(1320, 640);

        // Docking is laid out from the last-added control back to the first, so _lv is added first
        // and, being Fill, takes whatever space the side, top and bottom panels leave.
        var root = new Panel { Dock = DockStyle.Fill, Size = new Size(1320, 640), BackColor = ObnevanTheme.Back };

        // --- list -------------------------------------------------------------------------
        _lv.View = View.Details; _lv.FullRowSelect = true; _lv.GridLines = true; _lv.HideSelection = false; _lv.MultiSelect = true;
        _lv.Dock = DockStyle.Fill;
        // Widths, headers and the static Cols array are parallel by index; ColumnClick maps a
        // header index through Cols, so all three must keep the same order and length.
        int[] ws = { 95, 70, 42, 60, 70, 80, 70, 260, 260, 48, 110, 260 };
        string[] hd = { "Status", "Clash", "Hits", "Dist mm", "Grid", "Level", "Pair", "Item 1", "Item 2", "Round", "Test", "Note" };
        for (int i = 0; i < hd.Length; i++) _lv.Columns.Add(hd[i], ws[i]);
        root.Controls.Add(_lv);

        // --- right: preview (from the latest report only) + details ------------------------
        var right = new Panel { Dock = DockStyle.Right, Width = 320, BackColor = ObnevanTheme.Back, Padding = new Padding(6, 0, 0, 0) };
        _pic.Dock = DockStyle.Top; _pic.Height = 240; _pic.SizeMode = PictureBoxSizeMode.Zoom; _pic.BackColor = Color.White;
        _details.Multiline = true; _details.ReadOnly = true; _details.ScrollBars = ScrollBars.Vertical;
        _details.Dock = DockStyle.Fill; _details.BackColor = Color.White; _details.BorderStyle = BorderStyle.FixedSingle;
        // _details is added before _pic so the picture docks at the top and the text fills the
        // rest.
        right.Controls.Add(_details); right.Controls.Add(_pic);
        root.Controls.Add(right);

        _stat.AutoSize = false; _stat.Height = 22; _stat.Dock = DockStyle.Bottom; _stat.ForeColor = ObnevanTheme.Muted; _stat.Padding = new Padding(6, 3, 0, 0);
        root.Controls.Add(_stat);

        // --- toolbar: row 1 source & filters ----------------------------------------------
        var row2 = Flow(DockStyle.Bottom);
        root.Controls.Add(row2);
        var row1 = Flow(DockStyle.Top);
        root.Controls.Add(row1);

        var bLoad = Btn(row1, "LOAD REPORT...", true, "Navisworks HTML clash report - load it again after each Navisworks run");
        Lbl(row1, "Test");
        Combo(row1, _test, 220);
        Lbl(row1, "3D view");
        // The first view is preselected; with no views the combo stays empty and GoCurrent passes
        // null.
        Combo(row1, _view, 280); foreach (var v in views) _view.Items.Add(v); if (_view.Items.Count > 0) _view.SelectedIndex = 0;
        Chk(row1, _copy, "work on a OBNEVAN copy (safe)", e.S.UseCopy);
        _tips.SetToolTip(_copy, "Duplicates your view once as 'OBNEVAN Clash - <view> - <user>' and moves only its section box");
        Lbl(row1, "Box +/- (m)");
        // The saved box size is clamped to the spinner's 0.2–20 range before assigning, because
        // NumericUpDown rejects an out-of-range Value; a saved 35 becomes 20 and 0.1 becomes 0.2.
        _box.DecimalPlaces = 1; _box.Increment = 0.5M; _box.Minimum = 0.2M; _box.Maximum = 20; _box.Value = (decimal)Math.Max(0.2, Math.Min(20, e.S.BoxM));
        _box.Width = 60; Add(row1, _box, true);

        Lbl(row1, "Show");
        Combo(row1, _status, 140);
        // The two pseudo-filters come before the real status names, and index 0 ("Focus (open)")
        // is the default; RefreshGrid passes the selected text to ClashData.Filter.
        _status.Items.Add("Focus (open)"); _status.Items.Add("All");
        foreach (var s in ClashData.All) _status.Items.Add(s);
        _status.SelectedIndex = 0;

        Lbl(row1, "Pair");
        Combo(row1, _pair, 140);
        Lbl(row1, "Search");
        _find.Width = 180; _find.BorderStyle = BorderStyle.FixedSingle; Add(row1, _find, false);
        Chk(row1, _new, "only NEW (first time in latest report / OBNEVAN scan)", false);
        _count.AutoSize = true; _count.Font = new Font("Segoe UI Semibold", 9.0f); _count.ForeColor = ObnevanTheme.Blue;
        Add(row1, _count, false);
        _count.Margin = new Padding(10, 7, 0, 0);

        // --- toolbar: row 2 actions -------------------------------------------------------
        var bGo = Btn(row2, "GO TO CLASH", true, "Section box + select + zoom (or just click a row)");
        var bRecChanged = Btn(row2, "Recheck changed", false, "Re-test clashes whose elements you changed (+ the selected rows). Gone -> Resolved");
        var bRecOpen = Btn(row2, "Recheck all open", false, "Re-test every open clash");
        var bScan = Btn(row2, "SCAN NEW CLASHES", true, "Test elements you changed / drew since the report against other MEP (and links)");
        Chk(row2, _links, "+ links (STR/AR)", e.S.Links);
        var bFixed = Btn(row2, "Mark Fixed", false, null);
        var bIgnore = Btn(row2, "Ignore", false, null);
        var bOk = Btn(row2, "Approve", false, null);
        var bReopen = Btn(row2, "Reopen", false, null);
        var bCsv = Btn(row2, "Export CSV", false, null);
        var bOpen = Btn(row2, "Open report", false, "The full report of the last load / recheck / scan");

        Controls.Add(root);
        ObnevanTheme.Apply(this, "Clash Manager", e.DocTitle + "   ·   Navisworks report  ->  fix  ->  verify   ·   click a row to go to the clash");

        bLoad.Click += delegate { LoadReport(); };
        bGo.Click += delegate { GoCurrent(); };
        // Selected keys are read now on the UI thread, because the delegate runs later in Revit's
        // context; false asks for changed elements plus these rows.
        bRecChanged.Click += delegate { var k = SelectedKeys(); Request(delegate(UIApplication u) { Done(_e.Recheck(false, k)); }); };
        bRecOpen.Click += delegate { Request(delegate(UIApplication u) { Done(_e.Recheck(true, new List<string>())); }); };
        // Remember stores the toolbar settings before the scan, and the links checkbox is captured
        // now for the delayed delegate.
        bScan.Click += delegate { Remember(); bool links = _links.Checked; Request(delegate(UIApplication u) { Done(_e.Scan(links)); }); };
        bFixed.Click += delegate { SetRecStatus("Fixed"); };
        bIgnore.Click += delegate { SetRecStatus("Ignored"); };
        bOk.Click += delegate { SetRecStatus("Approved"); };
        bReopen.Click += delegate { SetRecStatus("Reopened"); };
        bCsv.Click += delegate { ExportCsv(); };
        // Opens the last text report with the shell, only when that file exists.
        bOpen.Click += delegate { if (File.Exists(_lastReport)) Process.Start(new ProcessStartInfo(_lastReport) { UseShellExecute = true }); };

        _lv.MouseClick += delegate(object a, MouseEventArgs b)
        {
            // A plain left click jumps to the clash; a click with exactly Shift or exactly Control
            // held only changes the selection.
            if (b.Button == System.Windows.Forms.MouseButtons.Left && Control.ModifierKeys != Keys.Shift && Control.ModifierKeys != Keys.Control) GoCurrent();
        };
        _lv.KeyDown += delegate(object a, KeyEventArgs b) { if (b.KeyCode == Keys.Enter) GoCurrent(); };
        _lv.SelectedIndexChanged += delegate { RefreshDetails(); };
        _lv.ColumnClick += delegate(object a, ColumnClickEventArgs b)
        {
            var col = Cols[b.Column];
            // Clicking the same column flips the direction; a new column starts ascending, except
            // "hits", which starts descending so the most-hit clashes come first.
            if (_sortCol == col) _sortDesc = !_sortDesc; else { _sortCol = col; _sortDesc = col == "hits"; }
            RefreshGrid();
        };

        // Skipped during FillCombo so a refill does not redraw the grid once per combo.
        _test.SelectedIndexChanged += delegate { if (!_filling) RefreshGrid(); };
        _pair.SelectedIndexChanged += delegate { if (!_filling) RefreshGrid(); };
        _status.SelectedIndexChanged += delegate { if (!_filling) RefreshGrid(); };
        _new.CheckedChanged += delegate { RefreshGrid(); };
        // The grid is rebuilt on every keystroke in the search box.
        _find.TextChanged += delegate { RefreshGrid(); };

        // elements changed in THIS model are flagged so recheck / scan treat them as changed
        _app.DocumentChanged += OnDocChanged;

        FormClosing += delegate
        {
            Remember();
            _e.Save();
            // The unsubscription is queued on the handler so it runs in Revit's API context;
            // errors there and in Raise are swallowed so closing always completes.
            _h.Add(delegate(UIApplication ua) { try { ua.Application.DocumentChanged -= OnDocChanged; } catch { } });
            try { _ev.Raise(); } catch { }
            // Clears the command's reference to this window.
            ClashManagerCommand.Open = null;
        };

        // Initial fill; the status line shows the tracking file, or a prompt when no state file
        // path is set yet.
        RefreshAll();
        SetStatus(string.IsNullOrEmpty(_e.StatePath)
            ? "Load a Navisworks HTML clash report to start."
            : "Tracking file: " + _e.StatePath);
    }

    // ------------------------------------------------------------------ ui helpers
    static FlowLayoutPanel Flow(DockStyle dock) { return new FlowLayoutPanel { Dock = dock, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(4, 6, 4, 4), BackColor = ObnevanTheme.Back }; }
    /// <summary>
    /// brk forces the next control onto a new line inside the same panel; LOAD REPORT and the box
    /// spinner end their segments this way.
    /// </summary>
    static void Add(FlowLayoutPanel p, Control c, bool brk) { c.Margin = new Padding(3, 3, 6, 3); p.Controls.Add(c); if (brk) p.SetFlowBreak(c, true); }
    /// <summary>
    /// The top margin of 7 lines the label text up with the adjacent combos and text boxes.
    /// </summary>
    static void Lbl(FlowLayoutPanel p, string t) { var l = new Label { Text = t, AutoSize = true, ForeColor = ObnevanTheme.NavyMid, Font = new Font("Segoe UI Semibold", 9.0f) }; p.Controls.Add(l); l.Margin = new Padding(6, 7, 2, 0); }
    static void Combo(FlowLayoutPanel p, ComboBox c, int w) { c.DropDownStyle = ComboBoxStyle.DropDownList; c.Width = w; Add(p, c, false); }
    static void Chk(FlowLayoutPanel p, CheckBox c, string t, bool v) { c.Text = t; c.Checked = v; c.AutoSize = true; c.ForeColor = ObnevanTheme.Text; Add(p, c, false); c.Margin = new Padding(6, 6, 6, 0); }

    /// <summary>
    /// Instance method because it registers the tooltip on _tips; primary buttons are filled navy,
    /// the others white with a navy outline.
    /// </summary>
    Button Btn(FlowLayoutPanel p, string t, bool primary, string tip)
    {
        var b = new Button { Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        b.FlatStyle = FlatStyle.Flat; b.Padding = new Padding(8, 2, 8, 2); b.Cursor = Cursors.Hand;
        b.Font = new Font("Segoe UI Semibold", 9.0f);
        b.BackColor = primary ? ObnevanTheme.Navy : Color.White;
        b.ForeColor = primary ? Color.White : ObnevanTheme.Navy;
        b.FlatAppearance.BorderColor = primary ? ObnevanTheme.Navy : ObnevanTheme.NavyMid;
        b.FlatAppearance.MouseOverBackColor = primary ? ObnevanTheme.NavyMid : ObnevanTheme.Pale;
        if (tip != null) _tips.SetToolTip(b, tip);
        Add(p, b, false);
        return b;
    }

    /// <summary>
    /// Wraps the action so that, when Revit runs it, it first checks that the active document is
    /// this window's model, then points _e.Doc at it and runs the action; raising right after
    /// queuing starts that run.
    /// </summary>
    void Request(Action<UIApplication> a)
    {
        _h.Add(delegate(UIApplication app)
        {
            // refuse to run against the wrong model - every action below assumes THIS model is active
            Document d = app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document;
            // If the user has switched to another model, nothing runs and the status line says
            // which model to return to.
            if (d == null || ClashEngine.Identity(d) != _e.DocId) { SetStatus("The active model is not " + _e.DocTitle + " - switch back to it."); return; }
            _e.Doc = d;
            a(app);
        });
        _ev.Raise();
    }

    /// <summary>
    /// The first line of the engine's message goes to the status bar and the full text to the
    /// report file; for example "3 resolved\n2 still open" shows "3 resolved" and also opens a
    /// message box because it has more than one line.
    /// </summary>
    void Done(string msg)
    {
        SetStatus(((msg ?? "").Split('\n'))[0]);
        WriteReport(msg);
        RefreshAll();
        if (!string.IsNullOrEmpty(msg) && msg.Contains("\n")) MessageBox.Show(this, msg, "OBNEVAN Clash Manager");
    }

    /// <summary>
    /// Writes a timestamped text file under AppData\VelreRel\ClashManager: a header, the engine's
    /// Report lines, a blank line, then the summary, encoded as UTF-8 with a BOM.
    /// </summary>
    void WriteReport(string summary)
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "ClashManager");
            Directory.CreateDirectory(root);
            // _lastReport is set before the write, so after a failed write it can name a missing
            // file, which the Open report button's File.Exists check then skips.
            _lastReport = Path.Combine(root, "ClashManager_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            var lines = new List<string>();
            lines.Add("VelreRel - Clash Manager - " + _e.DocTitle + " - " + ClashData.Now());
            lines.Add("");
            lines.AddRange(_e.Report);
            lines.Add("");
            lines.AddRange((summary ?? "").Split('\n'));
            File.WriteAllLines(_lastReport, lines, new System.Text.UTF8Encoding(true));
        }
        catch { }
    }

    /// <summary>
    /// Refresh repaints the label immediately, so messages appear even while a long operation holds
    /// the UI thread; any exception is swallowed.
    /// </summary>
    void SetStatus(string t)
    {
        try { _stat.Text = t; _stat.Refresh(); } catch { }
    }

    // Marks every element modified, added or deleted in this model as changed, so the next
    // recheck / changed-only scan re-tests it.
    void OnDocChanged(object sender, DocumentChangedEventArgs a)
    {
        try
        {
            Document changed = a.GetDocument();
            // Linked documents and other open models are ignored by comparing ClashEngine.Identity
            // with this window's DocId.
            if (changed == null || changed.IsLinked || ClashEngine.Identity(changed) != _e.DocId) return;
            foreach (var ids in new[] { a.GetModifiedElementIds(), a.GetAddedElementIds(), a.GetDeletedElementIds() })
                foreach (ElementId id in ids) _e.St.Changed.Add(HidePipesCommand.Id(id));
        }
        catch { }
    }

    // ------------------------------------------------------------------ report load (file dialog, always user-picked)
    void LoadReport()
    {
        using (var d = new OpenFileDialog())
        {
            d.Filter = "Navisworks clash report (*.html;*.htm)|*.html;*.htm";
            d.Title = "Navisworks HTML clash report";
            if (Directory.Exists(_e.S.LastDir)) d.InitialDirectory = _e.S.LastDir;
            if (d.ShowDialog(this) != DialogResult.OK) return;
            _e.S.LastDir = Path.GetDirectoryName(d.FileName);
            string path = d.FileName;
            SetStatus("Loading " + Path.GetFileName(path) + " ...");
            Request(delegate(UIApplication u) { Done(_e.Load(path)); });
        }
    }

    /// <summary>
    /// All control values are read now, on the UI thread, because the queued delegate runs later;
    /// Remember also stores them in the settings.
    /// </summary>
    void GoCurrent()
    {
        string k = CurrentKey();
        if (k == null) return;
        Remember();
        string v = _view.SelectedItem as string; bool cp = _copy.Checked; double h = (double)_box.Value;
        Request(delegate(UIApplication u) { SetStatus(_e.Go(u.ActiveUIDocument, k, v, cp, h)); RefreshDetails(); });
    }

    /// <summary>
    /// Copies the toolbar choices into the engine settings; it runs before going to a clash,
    /// scanning and closing, so _e.Save persists them.
    /// </summary>
    void Remember()
    {
        _e.S.View = _view.SelectedItem as string ?? "";
        _e.S.UseCopy = _copy.Checked;
        _e.S.BoxM = (double)_box.Value;
        _e.S.Links = _links.Checked;
    }

    // A Mark/Ignore/Approve/Reopen click sets the status of the selected rows (with a history line),
    // saves, then refreshes the list.
    void SetRecStatus(string s)
    {
        // Keys missing from Records are skipped but still counted in the status message; a history
        // line reads like "<now> Open -> Fixed (manual)".
        var keys = SelectedKeys();
        foreach (var k in keys)
        {
            ClashRec r;
            if (_e.St.Records.TryGetValue(k, out r)) { r.Hist.Add(ClashData.Now() + " " + r.Status + " -> " + s + " (manual)"); r.Status = s; }
        }
        _e.Save();
        // Only the grid is refreshed, because a status change does not alter the test or pair
        // lists.
        RefreshGrid();
        SetStatus(keys.Count + " clash(es) -> " + s);
    }

    /// <summary>
    /// Rows without a Tag are skipped; the keys come back in ListView selection order.
    /// </summary>
    List<string> SelectedKeys()
    {
        var l = new List<string>();
        foreach (ListViewItem it in _lv.SelectedItems) if (it.Tag != null) l.Add(it.Tag.ToString());
        return l;
    }

    /// <summary>
    /// Prefers the focused row when it is also selected, otherwise the first selected row; returns
    /// null when nothing is selected.
    /// </summary>
    string CurrentKey()
    {
        ListViewItem it = _lv.FocusedItem;
        if (it == null || !it.Selected) it = _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0] : null;
        return it == null || it.Tag == null ? null : it.Tag.ToString();
    }

    // ------------------------------------------------------------------ grid
    static readonly string[] Cols = { "status", "name", "hits", "dist", "grid", "level", "pair", "i1", "i2", "first", "test", "note" };
    /// <summary>
    /// Row background per status; any status not listed here is drawn white.
    /// </summary>
    static readonly Dictionary<string, Color> Colors = new Dictionary<string, Color> {
        {"Open", Color.White}, {"Reopened", Color.FromArgb(255, 205, 205)}, {"Modified", Color.FromArgb(255, 243, 190)},
        {"New (local)", Color.FromArgb(255, 222, 173)}, {"Resolved", Color.FromArgb(205, 240, 205)}, {"Resolved?", Color.FromArgb(225, 245, 215)},
        {"Resolved (NW)", Color.FromArgb(205, 240, 205)}, {"Fixed", ObnevanTheme.Pale}, {"Ignored", Color.FromArgb(225, 225, 225)}, {"Approved", Color.FromArgb(225, 225, 225)}};

    /// <summary>
    /// Rebuilds the test and pair filters from the records, keeping the current choice when it
    /// still exists, then redraws the grid and details.
    /// </summary>
    void RefreshAll()
    {
        _tests = new List<string> { "All tests" }; _tests.AddRange(_e.St.Records.Values.Select(r => r.Test).Distinct().OrderBy(x => x));
        FillCombo(_test, _tests, _test.SelectedItem as string);
        _pairs = new List<string> { "All pairs" }; _pairs.AddRange(_e.St.Records.Values.Select(r => r.Pair).Distinct().OrderBy(x => x));
        FillCombo(_pair, _pairs, _pair.SelectedItem as string);
        RefreshGrid();
        RefreshDetails();
    }

    /// <summary>
    /// When the kept value is gone, the combo falls back to index 0 (the "All" entry), or -1 if the
    /// list is empty.
    /// </summary>
    void FillCombo(ComboBox c, List<string> items, string keep)
    {
        _filling = true;
        c.Items.Clear(); foreach (var s in items) c.Items.Add(s);
        int i = keep == null ? -1 : items.IndexOf(keep);
        c.SelectedIndex = i >= 0 ? i : (items.Count > 0 ? 0 : -1);
        _filling = false;
    }

    /// <summary>
    /// Returns a comparable key for the active column; within one sort every record yields the same
    /// type, so OrderBy can compare them.
    /// </summary>
    IComparable SortKey(ClashRec r, int h)
    {
        switch (_sortCol)
        {
            case "hits": return h;
            // A missing distance sorts as 0.
            case "dist": return r.Dist ?? 0;
            case "first": return r.First;
            case "status": return ClashData.Rank(r.Status);
            case "pair": return r.Pair;
            case "i1": return r.Items[0].Text;
            case "i2": return r.Items[1].Text;
            case "grid": return r.Grid;
            case "level": return r.Level;
            case "test": return r.Test;
            case "note": return r.Note;
            case "name":
                var m = System.Text.RegularExpressions.Regex.Match(r.Name ?? "", @"\d+");
                // First character plus the first digit run padded to 8 digits, so "C12" becomes
                // "C00000012" and sorts after "C9" ("C00000009") instead of before it.
                return (r.Name ?? "").Substring(0, Math.Min(1, (r.Name ?? "").Length)) + (m.Success ? m.Value.PadLeft(8, '0') : "");
            default: return 0;
        }
    }

    void RefreshGrid()
    {
        string test = _test.SelectedItem as string ?? "All tests";
        string pair = _pair.SelectedItem as string ?? "All pairs";
        string show = _status.SelectedItem as string ?? "Focus (open)";
        var hits = ClashData.Hits(_e.St);
        var rows = ClashData.Filter(_e.St, test, show, pair, _find.Text, _new.Checked)
            .Select(r => new { R = r, H = ClashData.HitsOf(r, hits) }).ToList();
        // Default order: status rank first, then hits descending, then distance ascending with a
        // missing distance treated as 0.
        if (_sortCol == null)
            rows = rows.OrderBy(x => ClashData.Rank(x.R.Status)).ThenByDescending(x => x.H).ThenBy(x => x.R.Dist ?? 0).ToList();
        else
            rows = (_sortDesc ? rows.OrderByDescending(x => SortKey(x.R, x.H)) : rows.OrderBy(x => SortKey(x.R, x.H))).ToList();

        _lv.BeginUpdate();
        try
        {
            _lv.Items.Clear();
            var items = new List<ListViewItem>();
            foreach (var x in rows)
            {
                var r = x.R;
                var it = new ListViewItem(r.Status);
                it.SubItems.Add(r.Name);
                it.SubItems.Add(x.H.ToString());
                // Distance is rounded to whole millimetres with invariant culture, or left blank
                // when unknown.
                it.SubItems.Add(r.Dist == null ? "" : r.Dist.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                it.SubItems.Add(r.Grid);
                it.SubItems.Add(r.Level);
                it.SubItems.Add(r.Pair);
                it.SubItems.Add(r.Items[0].Text);
                it.SubItems.Add(r.Items[1].Text);
                // Scan-found records show "scan" instead of their first round number.
                it.SubItems.Add(r.Test == "OBNEVAN Scan" ? "scan" : r.First.ToString());
                it.SubItems.Add(r.Test);
                // The Note column falls back to the Problem text when no note is set.
                it.SubItems.Add(string.IsNullOrEmpty(r.Note) ? r.Problem : r.Note);
                it.Tag = r.Key;
                Color c;
                it.BackColor = Colors.TryGetValue(r.Status, out c) ? c : Color.White;
                items.Add(it);
            }
            // All rows are added in one batch inside BeginUpdate/EndUpdate, so the list redraws
            // once.
            _lv.Items.AddRange(items.ToArray());
        }
        finally { _lv.EndUpdate(); }

        // The open and resolved counts cover all records, not just the filtered rows shown.
        int open = _e.St.Records.Values.Count(r => ClashData.IsOpen(r.Status));
        int done = _e.St.Records.Values.Count(r => ClashData.IsDone(r.Status));
        _count.Text = "showing " + rows.Count + "   |   open " + open + "   |   resolved " + done;
    }

    void RefreshDetails()
    {
        string k = CurrentKey();
        ClashRec r = null;
        // With no selection, or a key no longer in Records, the pane and preview are cleared.
        if (k == null || !_e.St.Records.TryGetValue(k, out r))
        {
            _details.Text = "";
            _pic.ImageLocation = null;
            return;
        }
        var l = new List<string>();
        l.Add(r.Name + "   [" + r.Status + "]");
        l.Add(r.Test);
        l.Add("");
        if (r.Dist != null) l.Add("Distance: " + r.Dist.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm");
        l.Add("Grid: " + r.Grid + "   Level: " + r.Level);
        l.Add("Test type: " + r.TType + "   clearance/tolerance: " + r.TolMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm");
        for (int i = 0; i < r.Items.Count; i++)
        {
            var it = r.Items[i];
            l.Add("");
            // An item whose Doc is "H" is in this model; any other value is shown as a link label.
            l.Add("Item " + (i + 1) + "  (" + (it.Doc == "H" ? "this model" : "link " + it.Doc) + ")");
            l.Add("  ID: " + it.Id);
            l.Add("  " + it.Cat);
            l.Add("  " + it.Name);
            if (!string.IsNullOrEmpty(it.Nwc)) l.Add("  " + it.Nwc);
        }
        // Overlap volume is stored in cubic feet and converted to cm3 with ClashEngine.Ft3ToCm3
        // for display.
        if (r.BaseVol != null) { l.Add(""); l.Add("Overlap at report: " + (r.BaseVol.Value * ClashEngine.Ft3ToCm3).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " cm3"); }
        if (!string.IsNullOrEmpty(r.Problem)) l.Add("Problem: " + r.Problem);
        if (!string.IsNullOrEmpty(r.Note)) l.Add("Note: " + r.Note);
        // Only the last 8 history entries are shown; with 11 entries, the first 3 are skipped.
        if (r.Hist.Count > 0) { l.Add(""); l.Add("History:"); l.AddRange(r.Hist.Skip(Math.Max(0, r.Hist.Count - 8)).Select(x => "  " + x)); }
        _details.Text = string.Join("\r\n", l);

        // the preview is the latest report's image - only meaningful while it is still the latest round
        bool show = !string.IsNullOrEmpty(r.Img) && File.Exists(r.Img) && r.Last == ClashData.LatestRound(_e.St, r.Test);
        try { _pic.ImageLocation = show ? r.Img : null; } catch { }
    }

    /// <summary>
    /// Exports every record (filters are not applied) next to the state file, naming the file after
    /// the model title with the characters \ / : * ? " &lt; &gt; | replaced by underscores.
    /// </summary>
    void ExportCsv()
    {
        // Without a state file path there is no folder to write into, so the export stops here.
        if (string.IsNullOrEmpty(_e.StatePath)) { SetStatus("Load a report first."); return; }
        string path = Path.Combine(Path.GetDirectoryName(_e.StatePath),
            System.Text.RegularExpressions.Regex.Replace(_e.DocTitle, @"[\\/:*?""<>|]", "_") + "_clashes_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv");
        var hits = ClashData.Hits(_e.St);
        var l = new List<string> { "Test,Clash,Status,Hits,Distance mm,Grid,Level,Item1 ID,Item1 Disc,Item1 Cat,Item1 Name,Item2 ID,Item2 Disc,Item2 Cat,Item2 Name,First round,Note" };
        foreach (var r in _e.St.Records.Values)
        {
            var a = r.Items[0]; var b = r.Items[1];
            var v = new object[] { r.Test, r.Name, r.Status, ClashData.HitsOf(r, hits), r.Dist == null ? "" : r.Dist.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                r.Grid, r.Level, a.Id, a.Disc, a.Cat, a.Name, b.Id, b.Disc, b.Cat, b.Name, r.First, r.Note };
            // Each value is wrapped in double quotes, and inner double quotes become single
            // quotes, so 12" is written as "12'".
            l.Add(string.Join(",", v.Select(x => "\"" + ((x == null ? "" : x.ToString()).Replace("\"", "'")) + "\"")));
        }
        // A write failure is reported on the status line instead of being thrown.
        try { File.WriteAllLines(path, l, new System.Text.UTF8Encoding(true)); SetStatus("CSV saved: " + path); }
        catch (Exception ex) { SetStatus("CSV failed: " + ex.Message); }
    }
}
