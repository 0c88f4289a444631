/*
 * Holds the AUTO TAG PARTS options as public fields with defaults. It saves them as key=value
 * lines in autotag_settings.txt, in a VelreRel folder under the user's roaming application data.
 * Load starts from the defaults and overwrites only the keys it knows, and Save writes every
 * field. Both swallow every exception, so an unreadable file gives defaults and a failed write
 * goes unnoticed. Numbers are written and read with the invariant culture, so the file reads the
 * same in any locale.
 */
using System;
using System.Globalization;
using System.IO;

namespace VelreRel
{
    /// <summary>
    /// What the last AUTO TAG PARTS run used - read back as the next one's defaults.
    /// Tag types are stored by name.
    /// </summary>
    public class AutoTagSettings
    {
        public bool FreeEnd = true;
        public bool AlignPass = true;
        public bool MixKinds = false;
        public string TagH = "";
        public string TagV = "";
        public string TagE = "";
        public string TagA = "";
        public string Layout = "columns";
        public string Existing = "relayout";
        public double LeadMm = 10.0;
        public double GapMm = 2.0;
        public double ColGapMm = 14.0;
        public double RowGapMm = 2.5;
        public double ClusterMm = 30.0;
        public double MaxLeadMm = 150.0;
        public int RowsPerCol = 12;
        public double MinLenMm = 300.0;
        public double RiserTolMm = 150.0;
        /// <summary>
        /// A comma-separated list kept as a single string, stored and read back as written.
        /// </summary>
        public string DrainWords = "drain,waste,soil,sanitary,sewer,storm,rain,cond,vent";

        static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "VelreRel");
                // This runs on every access, so Save can write on a first run. CreateDirectory
                // does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "autotag_settings.txt");
            }
        }

        static double Num(string v, double d)
        {
            double x;
            // Text that doesn't parse, such as "abc", returns d, so the field keeps its current
            // value.
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        public static AutoTagSettings Load()
        {
            AutoTagSettings s = new AutoTagSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // Lines with no '=' or with '=' first are skipped. The split is at the first
                    // '=', so a value may itself contain '='.
                    int at = line.IndexOf('=');
                    if (at <= 0) continue;
                    string k = line.Substring(0, at).Trim();
                    string v = line.Substring(at + 1).Trim();
                    // Keys are matched case-sensitively and unknown keys are ignored. If a key
                    // repeats, the last line wins.
                    switch (k)
                    {
                        case "tagh": s.TagH = v; break;
                        case "tagv": s.TagV = v; break;
                        case "tage": s.TagE = v; break;
                        case "taga": s.TagA = v; break;
                        case "layout": s.Layout = v; break;
                        case "existing": s.Existing = v; break;
                        // Any value other than exactly "1" reads as false.
                        case "freeend": s.FreeEnd = v == "1"; break;
                        case "mixkinds": s.MixKinds = v == "1"; break;
                        case "alignpass": s.AlignPass = v == "1"; break;
                        case "lead": s.LeadMm = Num(v, s.LeadMm); break;
                        case "gap": s.GapMm = Num(v, s.GapMm); break;
                        case "colgap": s.ColGapMm = Num(v, s.ColGapMm); break;
                        case "rowgap": s.RowGapMm = Num(v, s.RowGapMm); break;
                        case "cluster": s.ClusterMm = Num(v, s.ClusterMm); break;
                        case "maxlead": s.MaxLeadMm = Num(v, s.MaxLeadMm); break;
                        // The cast truncates, so "12.7" gives 12 rows.
                        case "rows": s.RowsPerCol = (int)Num(v, s.RowsPerCol); break;
                        case "minlen": s.MinLenMm = Num(v, s.MinLenMm); break;
                        case "risertol": s.RiserTolMm = Num(v, s.RiserTolMm); break;
                        case "drain": s.DrainWords = v; break;
                    }
                }
            }
            catch { }
            // After an error, s keeps the keys read so far, with defaults for the rest.
            return s;
        }

        public void Save()
        {
            try
            {
                // Uses the invariant culture so Num in Load parses these values back.
                Func<double, string> n = delegate (double d) { return d.ToString(CultureInfo.InvariantCulture); };
                System.Text.StringBuilder t = new System.Text.StringBuilder();
                t.AppendLine("tagh=" + TagH);  t.AppendLine("tagv=" + TagV);
                t.AppendLine("tage=" + TagE);  t.AppendLine("taga=" + TagA);
                t.AppendLine("layout=" + Layout);      t.AppendLine("existing=" + Existing);
                t.AppendLine("freeend=" + (FreeEnd ? "1" : "0"));
                t.AppendLine("mixkinds=" + (MixKinds ? "1" : "0"));
                t.AppendLine("alignpass=" + (AlignPass ? "1" : "0"));
                t.AppendLine("lead=" + n(LeadMm));
                t.AppendLine("gap=" + n(GapMm));
                t.AppendLine("colgap=" + n(ColGapMm));
                t.AppendLine("rowgap=" + n(RowGapMm));
                t.AppendLine("cluster=" + n(ClusterMm));
                t.AppendLine("maxlead=" + n(MaxLeadMm));
                t.AppendLine("rows=" + RowsPerCol);
                t.AppendLine("minlen=" + n(MinLenMm));
                t.AppendLine("risertol=" + n(RiserTolMm));
                t.AppendLine("drain=" + DrainWords);
                // The whole file is rewritten, so keys written by other code would be lost.
                File.WriteAllText(FilePath, t.ToString());
            }
            catch { }
        }
    }
}
