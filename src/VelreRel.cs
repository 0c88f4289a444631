/*
 * Holds a dialog that collects pipe resize settings, a key=value settings store for a clash
 * manager, a small JSON reader and writer, and record types for clash items, clash records and
 * clash rounds. The dialog builds all its controls in the constructor, checks the input in Collect
 * when the OK button is clicked, and sets Result only when that check passes. The settings class
 * reads and writes a plain text file under the user's application data folder and swallows any I/O
 * error. The clash types write themselves to dictionaries that MiniJson.Write can serialise,
 * storing integers as doubles. They read back through MiniJson's tolerant accessors, so a missing
 * or mistyped key falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;
using Color = System.Drawing.Color;

namespace VelreRel
{
    // ---------------------------------------------------------------- Change Size of pipes

    public class ChangeSizeForm : Form
    {
        /// <summary>
        /// Both size combos list these values, each formatted through ChangeSizeCommand.F. Because
        /// the combos use the DropDown style, the user can still type any other size.
        /// </summary>
        static readonly double[] Sizes = { 8, 10, 15, 16, 20, 25, 32, 40, 50, 63, 65, 75, 80, 90,
            100, 110, 125, 150, 160, 200, 250, 300 };

        private readonly ComboBox _new, _old;
        private readonly RadioButton _auto, _typed;
        private readonly NumericUpDown _tol;
        /// <summary>
        /// Stays null until Collect succeeds, so it is also null after Cancel or after closing the
        /// dialog.
        /// </summary>
        internal ChangeSizeSettings Result { get; private set; }

        /// <summary>
        /// The saved settings in s seed every control. A null autoOld disables the Automatic option
        /// and forces typed mode. census is shown verbatim under the size fields, and view plus
        /// selected only feed the header text.
        /// </summary>
        internal ChangeSizeForm(ChangeSizeSettings s, View view, int selected, double? autoOld,
            string census)
        {
            Text = "VelreRel - Change Size";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(560, 400);
            Font = new Font("Segoe UI", 9);

            var g1 = Group("Sizes", 12, 196);
            var l1 = new Label { Text = "New size (mm)" };
            l1.SetBounds(12, 29, 150, 20); g1.Controls.Add(l1);
            SizeCombo(_new = new ComboBox(), s.NewSizeMm);
            _new.SetBounds(166, 26, 90, 24); g1.Controls.Add(_new);

            var l2 = new Label { Text = "Old size - only this size changes:" };
            l2.SetBounds(12, 62, 400, 20); g1.Controls.Add(l2);

            _auto = new RadioButton { Text = "Automatic - the most common size of the selected "
                + "pipes" + (autoOld != null ? "  (" + ChangeSizeCommand.F(autoOld.Value) + " mm)" :
                "") };
            _auto.SetBounds(24, 84, 500, 22);
            // Automatic starts checked only when the saved settings ask for it and an automatic
            // size exists; in every other case the next radio button starts checked instead.
            _auto.Checked = s.OldAuto && autoOld != null;
            _auto.Enabled = autoOld != null;
            g1.Controls.Add(_auto);

            _typed = new RadioButton { Text = "This size (mm)" };
            _typed.SetBounds(24, 110, 136, 22);
            _typed.Checked = !_auto.Checked;
            g1.Controls.Add(_typed);
            SizeCombo(_old = new ComboBox(), s.OldSizeMm);
            _old.SetBounds(166, 109, 90, 24);
            _old.Enabled = _typed.Checked;
            // The two radio buttons share g1, so checking one clears the other, and this handler
            // keeps the old-size combo usable only in typed mode.
            _typed.CheckedChanged += (a, b) => _old.Enabled = _typed.Checked;
            g1.Controls.Add(_old);

            var l3 = new Label { ForeColor = Color.Gray, Text = "In the selection (mm):\n" + census };
            l3.SetBounds(12, 140, 516, 50); g1.Controls.Add(l3);

            var g2 = Group("Reconnect", 220, 64);
            var t = new Label { Text = "Connect tolerance (mm)" };
            t.SetBounds(12, 29, 150, 20); g2.Controls.Add(t);
            // The saved tolerance is clamped into 0.1..20 before assignment, because NumericUpDown
            // throws when Value lies outside Minimum and Maximum. For example, a saved 50 shows as
            // 20.
            _tol = new NumericUpDown { DecimalPlaces = 1, Increment = 0.5M, Minimum = 0.1M,
                Maximum = 20, Value = (decimal)Math.Max(0.1, Math.Min(20, s.ConnectTolMm)) };
            _tol.SetBounds(166, 26, 90, 24); g2.Controls.Add(_tol);
            var l5 = new Label { ForeColor = Color.Gray,
                Text = "two connectors closer than this are connected" };
            l5.SetBounds(266, 29, 262, 20); g2.Controls.Add(l5);

            var note = new Label { ForeColor = Color.Gray, Text =
                "The hook-up is resized, lined up and reconnected first, then you choose "
                + "Save or Cancel." };
            note.SetBounds(12, 296, 540, 20); Controls.Add(note);

            var ok = new Button { Text = "CHANGE SIZE", DialogResult = DialogResult.OK };
            ok.SetBounds(310, 326, 125, 32);
            // The button's DialogResult of OK is applied to the form before Click handlers run.
            // Resetting it to None when validation fails keeps the dialog open so the user can
            // correct the input.
            ok.Click += (a, b) =>
            {
                if (!Collect()) DialogResult = DialogResult.None;
            };
            Controls.Add(ok);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(445, 326, 105, 32);
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // The header line joins the view name, its scale as 1:n and the selected element
            // count.
            ObnevanTheme.Apply(this, "Change Size",
                view.Name + "   ·   1:" + view.Scale + "   ·   " + selected
                + " hook-up element(s) selected");
        }

        /// <summary>
        /// Fills the list from Sizes and then sets the text to the current value, which may be a
        /// size that is not in the list.
        /// </summary>
        static void SizeCombo(ComboBox c, double v)
        {
            c.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (double x in Sizes) c.Items.Add(ChangeSizeCommand.F(x));
            c.Text = ChangeSizeCommand.F(v);
        }
        GroupBox Group(string text, int y, int h)
        {
            var g = new GroupBox { Text = text };
            g.SetBounds(12, y, 540, h);
            Controls.Add(g);
            return g;
        }
        /// <summary>
        /// Accepts a comma as the decimal mark and an optional "mm" in any case; for example "25,5
        /// MM" becomes "25.5" and parses as 25.5. Values outside 5..1000 inclusive count as
        /// failures.
        /// </summary>
        static bool Parse(ComboBox c, out double v)
        {
            return double.TryParse((c.Text ?? "").Replace(",", ".").ToLowerInvariant()
                .Replace("mm", "").Trim(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out v) && v >= 5 && v <= 1000;
        }
        /// <summary>
        /// Checks the new size first, then the old size, then whether the two sizes clash, and
        /// shows a message box at the first failure. It returns false, leaving Result untouched, so
        /// the OK handler can cancel the close.
        /// </summary>
        bool Collect()
        {
            if (!Parse(_new, out double n))
            { MessageBox.Show(this, "Type the new size in mm (5 to 1000).", "Change Size"); return false; }
            if (!Parse(_old, out double o))
            {
                if (_typed.Checked)
                { MessageBox.Show(this, "Type the old size in mm (5 to 1000), or choose Automatic.",
                    "Change Size"); return false; }
                // In Automatic mode the old-size text is not required, so an unreadable entry
                // falls back to 25 mm instead of blocking the dialog.
                o = 25;
            }
            // Sizes within 0.6 mm count as equal, and this is checked only in typed mode. For
            // example, new 25 with old 25.5 differs by 0.5 and is rejected, while old 26 differs
            // by 1 and is accepted.
            if (_typed.Checked && Math.Abs(o - n) <= 0.6)
            { MessageBox.Show(this, "The old and the new size are the same.", "Change Size");
                return false; }
            Result = new ChangeSizeSettings
            {
                NewSizeMm = n,
                OldSizeMm = o,
                OldAuto = _auto.Checked,
                ConnectTolMm = (double)_tol.Value,
            };
            return true;
        }
    }


    // ---------------------------------------------------------------- Clash Manager settings

    public class ClashManagerSettings
    {
        /// <summary>
        /// The fields below are the defaults that Load returns when the file is missing or a key is
        /// absent.
        /// </summary>
        public string View = "";
        public bool UseCopy = true;
        public bool Links = true;
        public double BoxM = 1.5;
        public string LastDir = "";
        /// <summary>
        /// Persisted as one line per entry in the form "state|key=value", and read back by
        /// stripping the six-character prefix.
        /// </summary>
        public Dictionary<string, string> StatePaths = new Dictionary<string, string>();

        /// <summary>
        /// Creates the VelreRel folder on every access, so callers can write the file without
        /// checking that the folder exists.
        /// </summary>
        static string FilePath
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(d);
                return Path.Combine(d, "clashmanager_settings.txt");
            }
        }

        /// <summary>
        /// Parses with the invariant culture and returns d when the text is not a number.
        /// </summary>
        static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        /// <summary>
        /// Each line is split at its first '=', so a value may itself contain '='. Lines with no
        /// '=' or with an empty key (i &lt; 1) are skipped, and unknown keys are ignored. Any
        /// exception during reading returns whatever was filled in so far, and the remaining fields
        /// keep their defaults.
        /// </summary>
        public static ClashManagerSettings Load()
        {
            var s = new ClashManagerSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    if (i < 1) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    // A repeated state key overwrites the earlier one, so the last line for that
                    // key wins.
                    if (k.StartsWith("state|")) s.StatePaths[k.Substring(6)] = v;
                    else switch (k)
                    {
                        case "view": s.View = v; break;
                        // Only the exact text "1" turns these options on, which matches what Save
                        // writes.
                        case "copy": s.UseCopy = v == "1"; break;
                        case "links": s.Links = v == "1"; break;
                        // Out-of-range values are clamped and unreadable ones keep the current
                        // default. For example, "box=50" gives 20, while "box=abc" keeps 1.5.
                        case "box": s.BoxM = Math.Max(0.2, Math.Min(20, Num(v, s.BoxM))); break;
                        case "dir": s.LastDir = v; break;
                    }
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Rewrites the whole file with the fixed keys first and then one line per state path, and
        /// ignores any write error.
        /// </summary>
        public void Save()
        {
            try
            {
                var l = new List<string>
                {
                    "view=" + View, "copy=" + (UseCopy ? "1" : "0"), "links=" + (Links ? "1" : "0"),
                    "box=" + BoxM.ToString(CultureInfo.InvariantCulture), "dir=" + LastDir,
                };
                foreach (var kv in StatePaths) l.Add("state|" + kv.Key + "=" + kv.Value);
                File.WriteAllLines(FilePath, l);
            }
            catch { }
        }
    }

    /// <summary>Minimal JSON read/write.</summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Starts at position 0 and returns after the first complete value, without looking at any
        /// text that follows it.
        /// </summary>
        public static object Parse(string s) { int i = 0; return Val(s, ref i); }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        /// <summary>
        /// Skips whitespace, then picks a branch from the first character. Objects become
        /// Dictionary&lt;string, object&gt;, arrays become List&lt;object&gt;, strings become
        /// string, numbers become double, and true/false/null map to their CLR values.
        /// </summary>
        static object Val(string s, ref int i)
        {
            Ws(s, ref i); if (i >= s.Length) throw new FormatException("json: end");
            char ch = s[i];
            if (ch == '{')
            {
                var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i); string k = Str(s, ref i); Ws(s, ref i);
                    if (s[i] != ':') throw new FormatException("json: ':'"); i++;
                    // Assignment by indexer means a repeated key keeps the last value.
                    d[k] = Val(s, ref i); Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return d; }
                    throw new FormatException("json: object");
                }
            }
            if (ch == '[')
            {
                var l = new List<object>(); i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Val(s, ref i)); Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return l; }
                    throw new FormatException("json: array");
                }
            }
            if (ch == '"') return Str(s, ref i);
            // CompareOrdinal limits the comparison to the literal's length, so only the prefix is
            // matched and the index then moves past it.
            if (String.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (String.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (String.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // Collects the longest run of number characters and parses it with the invariant
            // culture; for example "-1.5e3" yields -1500.0.
            int q = i;
            while (q < s.Length && "+-0123456789.eE".IndexOf(s[q]) >= 0) q++;
            if (q == i) throw new FormatException("json: value");
            double d2 = double.Parse(s.Substring(i, q - i),
                NumberStyles.Float, CultureInfo.InvariantCulture);
            i = q; return d2;
        }
        /// <summary>
        /// Expects i at an opening quote and leaves i just past the closing quote. Unknown escapes
        /// keep the escaped character, so \/ gives /. Text that ends before the closing quote
        /// throws.
        /// </summary>
        static string Str(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("json: string"); i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char ch = s[i++];
                if (ch == '"') return sb.ToString();
                if (ch == '\\')
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)int.Parse(s.Substring(i, 4),
                            NumberStyles.HexNumber)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(ch);
            }
            throw new FormatException("json: open string");
        }

        /// <summary>
        /// W works recursively and appends everything to one StringBuilder, so nested values are
        /// written in a single pass.
        /// </summary>
        public static string Write(object o)
        {
            var sb = new StringBuilder(); W(sb, o); return sb.ToString();
        }
        static void W(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string) { Q(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            // Numbers that are whole and below 1e15 in magnitude are written as integers, so 3.0
            // becomes "3". Other numbers use the round-trip "R" format, so 2.5 stays "2.5". NaN
            // and infinity become null.
            if (o is double || o is float || o is int || o is long || o is decimal)
            {
                double v = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                if (double.IsNaN(v) || double.IsInfinity(v)) { sb.Append("null"); return; }
                if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
                { sb.Append(((long)v).ToString(CultureInfo.InvariantCulture)); return; }
                sb.Append(v.ToString("R", CultureInfo.InvariantCulture)); return;
            }
            // Dictionary entries are separated by a comma and a newline, giving one key per line,
            // while arrays use a bare comma.
            var d = o as Dictionary<string, object>;
            if (d != null)
            {
                sb.Append('{'); bool first = true;
                foreach (var kv in d)
                {
                    if (!first) sb.Append(",\n"); first = false;
                    Q(sb, kv.Key); sb.Append(':'); W(sb, kv.Value);
                }
                sb.Append('}'); return;
            }
            // This check must come after the string case, because string is itself IEnumerable and
            // would otherwise be written as an array of characters.
            var en = o as System.Collections.IEnumerable;
            if (en != null)
            {
                sb.Append('['); bool first = true;
                foreach (object x in en)
                {
                    if (!first) sb.Append(','); first = false; W(sb, x);
                }
                sb.Append(']'); return;
            }
            // Any other type is written as a quoted string of its ToString result.
            Q(sb, o.ToString());
        }
        static void Q(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }

        // Accessors that tolerate integers arriving as doubles and missing keys.
        public static string S(Dictionary<string, object> d, string k, string def = "")
        {
            // Doubles are formatted with the invariant culture, so a parsed 12 returns "12" and
            // not a culture-specific form.
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            return v is double ? ((double)v).ToString(CultureInfo.InvariantCulture) : v.ToString();
        }
        /// <summary>
        /// A bool maps to 1 or 0 and a string is parsed. For example "3.5" gives 3.5, while "x"
        /// gives null, as does a missing key.
        /// </summary>
        public static double? N(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            if (v is double) return (double)v;
            if (v is bool) return (bool)v ? 1 : 0;
            double x; return double.TryParse(v.ToString(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out x) ? (double?)x : null;
        }
        /// <summary>
        /// Only a bool true or a non-zero double counts as true; the string "true" yields false.
        /// </summary>
        public static bool B(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return false;
            if (v is bool) return (bool)v; return v is double && (double)v != 0;
        }
        /// <summary>
        /// A missing key or a value of another type yields a fresh empty list that is not stored
        /// back into d, so callers can loop over the result without checking for null.
        /// </summary>
        public static List<object> A(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) ? (v as List<object>
                ?? new List<object>()) : new List<object>();
        }
        public static Dictionary<string, object> O(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v)
                ? (v as Dictionary<string, object> ?? new Dictionary<string, object>())
                : new Dictionary<string, object>();
        }
    }

    internal class ClashItem
    {
        /// <summary>
        /// Null when no id is known, and written to JSON as null.
        /// </summary>
        public long? Id;
        public string Doc = "H", Link = "", Nwc = "", Disc = "", Cat = "", Name = "", K = "";
        /// <summary>
        /// The id is stored as a double so Write emits it in integer form.
        /// </summary>
        public Dictionary<string, object> ToDict()
        {
            return new Dictionary<string, object> {
                { "id", Id == null ? (object)null : (double)Id.Value },
                { "doc", Doc }, { "link", Link }, { "nwc", Nwc }, { "disc", Disc },
                { "cat", Cat }, { "name", Name }, { "k", K } };
        }
        /// <summary>
        /// A null d yields an item with every field at its default, because each accessor accepts a
        /// null dictionary.
        /// </summary>
        public static ClashItem From(Dictionary<string, object> d)
        {
            var idv = MiniJson.N(d, "id");
            return new ClashItem {
                Id = idv == null ? (long?)null : (long)idv.Value,
                Doc = MiniJson.S(d, "doc", "H"), Link = MiniJson.S(d, "link"),
                Nwc = MiniJson.S(d, "nwc"), Disc = MiniJson.S(d, "disc"),
                Cat = MiniJson.S(d, "cat"), Name = MiniJson.S(d, "name"),
                K = MiniJson.S(d, "k"),
            };
        }
        /// <summary>
        /// For example, Disc "M", Id 12, Cat "Pipes" and Name "P1" give "M 12 | Pipes | P1", and a
        /// null Id leaves an empty slot.
        /// </summary>
        public string Text { get { return Disc + " " + Id + " | " + Cat + " | " + Name; } }
    }

    internal class ClashRec
    {
        public string Key = "", Test = "", Status = "Open", Name = "", Grid = "", Level = "",
            Img = "", Note = "", Problem = "", TType = "", NwDate = "";
        /// <summary>
        /// Defaults to 1, and From restores 1 when the key is missing.
        /// </summary>
        public int Dup = 1;
        public int First, Last;
        public int? Absent;
        public double? Dist;
        public double? BaseVol;
        public double[] Pt;
        public bool PtInternal;
        public double TolMm;
        public List<ClashItem> Items = new List<ClashItem>();
        public Dictionary<string, string> Sig = new Dictionary<string, string>();
        public List<string> Hist = new List<string>();

        /// <summary>
        /// Integer fields are written as doubles and the nullable fields as null when they have no
        /// value. Pt becomes a list of three numbers, and Sig is copied into an object dictionary
        /// so W writes it as a JSON object.
        /// </summary>
        public Dictionary<string, object> ToDict()
        {
            var sig = new Dictionary<string, object>();
            foreach (var kv in Sig) sig[kv.Key] = kv.Value;
            return new Dictionary<string, object> {
                { "key", Key }, { "test", Test }, { "status", Status },
                { "first", (double)First }, { "last", (double)Last },
                { "name", Name }, { "dist", Dist == null ? (object)null : Dist.Value },
                { "grid", Grid }, { "level", Level },
                { "pt", Pt == null ? (object)null : Pt.Cast<object>().ToList() },
                { "pt_internal", PtInternal }, { "img", Img },
                { "items", Items.Select(x => (object)x.ToDict()).ToList() },
                { "base_vol", BaseVol == null ? (object)null : BaseVol.Value },
                { "sig", sig }, { "hist", Hist.Cast<object>().ToList() },
                { "note", Note }, { "problem", Problem }, { "dup", (double)Dup },
                { "ttype", TType }, { "tol_mm", TolMm },
                { "absent", Absent == null ? (object)null : (double)Absent.Value },
                { "nw_date", NwDate } };
        }
        /// <summary>
        /// Missing keys take the defaults given here: Status falls back to "Open", Dup to 1, and
        /// the counters and TolMm to 0.
        /// </summary>
        public static ClashRec From(Dictionary<string, object> d)
        {
            var r = new ClashRec {
                Key = MiniJson.S(d, "key"), Test = MiniJson.S(d, "test"),
                Status = MiniJson.S(d, "status", "Open"),
                First = (int)(MiniJson.N(d, "first") ?? 0),
                Last = (int)(MiniJson.N(d, "last") ?? 0),
                Name = MiniJson.S(d, "name"), Dist = MiniJson.N(d, "dist"),
                Grid = MiniJson.S(d, "grid"), Level = MiniJson.S(d, "level"),
                PtInternal = MiniJson.B(d, "pt_internal"), Img = MiniJson.S(d, "img"),
                BaseVol = MiniJson.N(d, "base_vol"),
                Note = MiniJson.S(d, "note"), Problem = MiniJson.S(d, "problem"),
                Dup = (int)(MiniJson.N(d, "dup") ?? 1),
                TType = MiniJson.S(d, "ttype"), TolMm = MiniJson.N(d, "tol_mm") ?? 0,
                NwDate = MiniJson.S(d, "nw_date")
            };
            // Absent stays null when the key is missing or holds null.
            var absent = MiniJson.N(d, "absent");
            if (absent != null) r.Absent = (int)absent.Value;
            var pt = MiniJson.A(d, "pt");
            // Pt is set only when at least three numbers are present; extra entries are ignored,
            // and a shorter list leaves Pt null.
            if (pt.Count >= 3) r.Pt = pt.Take(3).Select(x =>
                Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
            foreach (var o in MiniJson.A(d, "items"))
                r.Items.Add(ClashItem.From(o as Dictionary<string, object>));
            // Null signature values become empty strings, and any other value becomes its ToString
            // text.
            foreach (var kv in MiniJson.O(d, "sig"))
                r.Sig[kv.Key] = kv.Value == null ? "" : kv.Value.ToString();
            foreach (var o in MiniJson.A(d, "hist"))
                r.Hist.Add(o == null ? "" : o.ToString());
            return r;
        }

        /// <summary>The disciplines, sorted ordinally.</summary>
        public string Pair
        {
            get
            {
                // For example, discipline "S" with "M" gives "M x S". Duplicates are kept, so two
                // "M" items give "M x M", and no items gives an empty string.
                var ds = Items.Select(x => x.Disc).OrderBy(x => x, StringComparer.Ordinal);
                return string.Join(" x ", ds);
            }
        }
    }

    internal class ClashRound
    {
        public string Test = "", File = "", Date = "", Type = "", Total = "";
        public int N, Count, Skipped;
        public double? TolMm;
        public bool ClosedAbsent;
        /// <summary>
        /// Counts are written as doubles so Write emits them as integers, and a null TolMm is
        /// written as null.
        /// </summary>
        public Dictionary<string, object> ToDict()
        {
            return new Dictionary<string, object> {
                { "n", (double)N }, { "test", Test }, { "file", File }, { "date", Date },
                { "count", (double)Count }, { "type", Type },
                { "tol_mm", TolMm == null ? (object)null : TolMm.Value },
                { "total", Total }, { "skipped", (double)Skipped },
                { "closed_absent", ClosedAbsent } };
        }
        /// <summary>
        /// Missing counts read back as 0, while TolMm stays null when the key is absent.
        /// </summary>
        public static ClashRound From(Dictionary<string, object> d)
        {
            return new ClashRound {
                N = (int)(MiniJson.N(d, "n") ?? 0), Test = MiniJson.S(d, "test"),
                File = MiniJson.S(d, "file"), Date = MiniJson.S(d, "date"),
                Count = (int)(MiniJson.N(d, "count") ?? 0), Type = MiniJson.S(d, "type"),
                TolMm = MiniJson.N(d, "tol_mm"), Total = MiniJson.S(d, "total"),
                Skipped = (int)(MiniJson.N(d, "skipped") ?? 0),
                ClosedAbsent = MiniJson.B(d, "closed_absent")
            };
        }
    }
}
