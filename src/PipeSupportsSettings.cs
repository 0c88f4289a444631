using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VelreRel
{
    /// <summary>
    /// What the last Pipe Supports run used - read back as the next one's defaults. Kept as
    /// key=value lines in a small text file under the user's application data folder.
    /// </summary>
    public class PipeSupportsSettings
    {
        /// <summary>One support under two parallel pipes together, else one per pipe.</summary>
        public bool Pair = true;
        /// <summary>Use the support selected in the model as type and template.</summary>
        public bool UseSelected = true;
        /// <summary>The chosen type as "Family : Type".</summary>
        public string FamilyKey = "";
        public double SpacingMm = 1200;
        public double PairDistMm = 300;
        public double MinLenMm = 500;
        public bool FillGaps = false;
        public bool LevelOnly = false;
        /// <summary>Ticked system names; none saved means the form ticks the chilled-water ones.</summary>
        public List<string> Systems = new List<string>();

        static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "pipesupports_settings.txt");
            }
        }

        /// <summary>Invariant culture, so a value Save wrote reads back the same in any locale; unreadable text keeps d.</summary>
        static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        /// <summary>A missing or unreadable file leaves the defaults; lines split at the first '=', unknown keys are ignored.</summary>
        public static PipeSupportsSettings Load()
        {
            var s = new PipeSupportsSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int at = line.IndexOf('=');
                    if (at <= 0) continue;
                    string k = line.Substring(0, at).Trim(), v = line.Substring(at + 1).Trim();
                    switch (k)
                    {
                        case "pair": s.Pair = v == "1"; break;
                        case "useselected": s.UseSelected = v == "1"; break;
                        case "family": s.FamilyKey = v; break;
                        case "spacing": s.SpacingMm = Num(v, s.SpacingMm); break;
                        case "pairdist": s.PairDistMm = Num(v, s.PairDistMm); break;
                        case "minlen": s.MinLenMm = Num(v, s.MinLenMm); break;
                        case "fillgaps": s.FillGaps = v == "1"; break;
                        case "levelonly": s.LevelOnly = v == "1"; break;
                        case "systems": s.Systems = v.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); break;
                    }
                }
            }
            catch { }
            return s;
        }

        /// <summary>Write errors are swallowed: the settings are then simply not kept.</summary>
        public void Save()
        {
            try
            {
                Func<double, string> n = d => d.ToString(CultureInfo.InvariantCulture);
                var t = new StringBuilder();
                t.AppendLine("pair=" + (Pair ? "1" : "0"));
                t.AppendLine("useselected=" + (UseSelected ? "1" : "0"));
                t.AppendLine("family=" + FamilyKey);
                t.AppendLine("spacing=" + n(SpacingMm));
                t.AppendLine("pairdist=" + n(PairDistMm));
                t.AppendLine("minlen=" + n(MinLenMm));
                t.AppendLine("fillgaps=" + (FillGaps ? "1" : "0"));
                t.AppendLine("levelonly=" + (LevelOnly ? "1" : "0"));
                t.AppendLine("systems=" + string.Join("|", Systems));
                File.WriteAllText(FilePath, t.ToString());
            }
            catch { }
        }
    }
}
