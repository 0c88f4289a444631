/*
 * Keeps the tag dialog's choices and the audit thresholds between sessions as key=value lines in a
 * text file under the user's application-data folder. Load starts from the field defaults and
 * overwrites only the keys it recognizes, while Save writes every field. Numbers are written and
 * read in the invariant culture, and booleans as 1 or 0. Both methods swallow every exception.
 */
using System.Text;

namespace VelreRel
{
    // Per-user remembered TAG tuning, stored in %AppData%\VelreRel. Load /
    // save never throw — a missing or unreadable file resolves to the defaults.
    public class DuctTagSettings
    {
        // sentinel for the tag-F combo: F mirrors the h tag
        public const string SameAsH = "(same as horizontal ducts)";

        /// <summary>
        /// TagF starts as the SameAsH sentinel rather than an empty string, so a fresh install
        /// shows the "same as horizontal" choice.
        /// </summary>
        public string TagH = "", TagV = "", TagF = SameAsH, TagA = "", TagT = "", TagE = "";
        public string Layout = "columns", Existing = "relayout";
        public bool FreeEnd = true, OnePerLine = true, Together = true, AlignPass = true;
        // the rest of the tag dialog, remembered likewise
        public double LeadMm = 10, GapMm = 2.5, ColGapMm = 14, ClusterMm = 30, MaxLeadMm = 150;
        public int RowsPerCol = 12;
        public double MinHMm = 300, MinVMm = 300;
        // audit thresholds, remembered the same way
        public double MaxSlopePct = 1, RiserTolMm = 150, ElevTolMm = 50,
                      FlowTolLs = 1;

        /// <summary>
        /// Each read of this property also creates the VelreRel folder if it is absent, so Save can
        /// write without checking first.
        /// </summary>
        static string FilePath
        {
            get
            {
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ApplicationData), "VelreRel");
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, "ducttag_settings.txt");
            }
        }

        /// <summary>
        /// Returns d when v does not parse, so a corrupt value keeps the current field value: "abc"
        /// for lead leaves LeadMm at 10.
        /// </summary>
        static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out x) ? x : d;
        }

        public static DuctTagSettings Load()
        {
            var s = new DuctTagSettings();
            try
            {
                // A missing file is the normal first-run case and yields the defaults untouched.
                if (!System.IO.File.Exists(FilePath)) return s;
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                {
                    // Splits on the first '=' only, so a value may itself contain '='. A line with
                    // no '=' or one starting with '=' has no key and is skipped.
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    // Key and value are trimmed, so spaces around '=' are allowed but leading or
                    // trailing spaces in a value do not survive a round trip.
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    // Keys match case-sensitively, and unknown keys are ignored. If a key repeats,
                    // the last line wins.
                    switch (k)
                    {
                        case "tagh": s.TagH = v; break;
                        case "tagv": s.TagV = v; break;
                        case "tagf": s.TagF = v; break;
                        case "taga": s.TagA = v; break;
                        case "tagt": s.TagT = v; break;
                        case "tage": s.TagE = v; break;
                        case "layout": s.Layout = v; break;
                        case "existing": s.Existing = v; break;
                        // Only the exact text "1" reads as true. "true", "yes" or an empty value
                        // all become false.
                        case "freeend": s.FreeEnd = v == "1"; break;
                        case "oneperline": s.OnePerLine = v == "1"; break;
                        case "together": s.Together = v == "1"; break;
                        case "alignpass": s.AlignPass = v == "1"; break;
                        case "lead": s.LeadMm = Num(v, s.LeadMm); break;
                        case "gap": s.GapMm = Num(v, s.GapMm); break;
                        case "colgap": s.ColGapMm = Num(v, s.ColGapMm); break;
                        case "cluster": s.ClusterMm = Num(v, s.ClusterMm); break;
                        case "maxlead": s.MaxLeadMm = Num(v, s.MaxLeadMm); break;
                        // The cast truncates toward zero, so "12.9" gives 12 rows.
                        case "rows": s.RowsPerCol = (int)Num(v, s.RowsPerCol); break;
                        case "minh": s.MinHMm = Num(v, s.MinHMm); break;
                        case "minv": s.MinVMm = Num(v, s.MinVMm); break;
                        case "slope": s.MaxSlopePct = Num(v, s.MaxSlopePct); break;
                        case "risertol": s.RiserTolMm = Num(v, s.RiserTolMm); break;
                        case "elevtol": s.ElevTolMm = Num(v, s.ElevTolMm); break;
                        case "flowtol": s.FlowTolLs = Num(v, s.FlowTolLs); break;
                    }
                }
            }
            catch { }
            // If reading throws partway, the fields already parsed are kept and the rest stay at
            // their defaults.
            return s;
        }

        public void Save()
        {
            try
            {
                // Invariant formatting writes 2.5 as "2.5" whatever the user's locale, which is
                // the form Num parses back.
                System.Func<double, string> f = d => d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                System.Func<bool, string> b = x => x ? "1" : "0";
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("tagh=" + TagH); sb.AppendLine("tagv=" + TagV);
                sb.AppendLine("tagf=" + TagF); sb.AppendLine("taga=" + TagA);
                sb.AppendLine("tagt=" + TagT); sb.AppendLine("tage=" + TagE);
                sb.AppendLine("layout=" + Layout); sb.AppendLine("existing=" + Existing);
                sb.AppendLine("freeend=" + b(FreeEnd)); sb.AppendLine("oneperline=" + b(OnePerLine));
                sb.AppendLine("together=" + b(Together)); sb.AppendLine("alignpass=" + b(AlignPass));
                sb.AppendLine("lead=" + f(LeadMm)); sb.AppendLine("gap=" + f(GapMm));
                sb.AppendLine("colgap=" + f(ColGapMm)); sb.AppendLine("cluster=" + f(ClusterMm));
                sb.AppendLine("maxlead=" + f(MaxLeadMm)); sb.AppendLine("rows=" + RowsPerCol);
                sb.AppendLine("minh=" + f(MinHMm)); sb.AppendLine("minv=" + f(MinVMm));
                sb.AppendLine("slope=" + f(MaxSlopePct));
                sb.AppendLine("risertol=" + f(RiserTolMm));
                sb.AppendLine("elevtol=" + f(ElevTolMm));
                sb.AppendLine("flowtol=" + f(FlowTolLs));
                // The whole file is rewritten each time, so keys dropped from this list disappear
                // from the file on the next save.
                System.IO.File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }
    }
}
