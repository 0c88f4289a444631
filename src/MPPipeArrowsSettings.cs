using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VelreRel
{
    /// <summary>
    /// Options for the chilled water and drainage flow arrows, kept as key=value lines in a small
    /// text file under the user's application data folder.
    /// </summary>
    public class MPPipeArrowsSettings
    {
        /// <summary>
        /// These defaults apply when the file is missing or a key is absent or unreadable.
        /// </summary>
        public bool DoChw = true;
        public string ChwFamily = "PDP-ARROW", DrainFamily = "PDP-ARROW";
        public List<string> Drain = new List<string>();
        public List<string> Vent = new List<string>();
        public bool UseSet;
        public string SetName = "";
        public double RiserMm = 100, VentRiserMm = 50, GapMm = 30, SizeTolPct = 15, MinLenMm = 300, FlatPct = 0.5;
        /// <summary>"reading+", "reading-", "pipe+" or "pipe-".</summary>
        public string Rule = "reading+";
        public bool FixExisting = true;

        static readonly string[] Rules = { "reading+", "reading-", "pipe+", "pipe-" };

        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "mppipearrows_settings.txt");
            }
        }

        private static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        private static List<string> Split(string v)
        {
            return v.Split('|').Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToList();
        }

        public static MPPipeArrowsSettings Load()
        {
            var o = new MPPipeArrowsSettings();
            try
            {
                if (!File.Exists(FilePath)) return o;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        case "dochw": o.DoChw = v == "1"; break;
                        case "chwfamily": if (v.Length > 0) o.ChwFamily = v; break;
                        case "drainfamily": if (v.Length > 0) o.DrainFamily = v; break;
                        case "drain": o.Drain = Split(v); break;
                        case "vent": o.Vent = Split(v); break;
                        case "useset": o.UseSet = v == "1"; break;
                        case "set": o.SetName = v; break;
                        case "riser": o.RiserMm = Num(v, o.RiserMm); break;
                        case "ventriser": o.VentRiserMm = Num(v, o.VentRiserMm); break;
                        case "gap": o.GapMm = Num(v, o.GapMm); break;
                        case "sizetol": o.SizeTolPct = Num(v, o.SizeTolPct); break;
                        case "minlen": o.MinLenMm = Num(v, o.MinLenMm); break;
                        case "flat": o.FlatPct = Num(v, o.FlatPct); break;
                        // An unknown rule keeps the default.
                        case "rule": if (Rules.Contains(v.ToLowerInvariant())) o.Rule = v.ToLowerInvariant(); break;
                        case "fix": o.FixExisting = v == "1"; break;
                    }
                }
            }
            catch { }
            return o;
        }

        public void Save()
        {
            try
            {
                Func<double, string> n = d => d.ToString(CultureInfo.InvariantCulture);
                Func<bool, string> b = x => x ? "1" : "0";
                File.WriteAllLines(FilePath, new[]
                {
                    "dochw=" + b(DoChw),
                    "chwfamily=" + ChwFamily,
                    "drainfamily=" + DrainFamily,
                    "drain=" + string.Join("|", Drain),
                    "vent=" + string.Join("|", Vent),
                    "useset=" + b(UseSet),
                    "set=" + SetName,
                    "riser=" + n(RiserMm),
                    "ventriser=" + n(VentRiserMm),
                    "gap=" + n(GapMm),
                    "sizetol=" + n(SizeTolPct),
                    "minlen=" + n(MinLenMm),
                    "flat=" + n(FlatPct),
                    "rule=" + Rule,
                    "fix=" + b(FixExisting)
                });
            }
            catch { }
        }
    }
}
