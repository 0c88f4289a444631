using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VelreRel
{
    /// <summary>
    /// Options for the drainage flow arrows, and for the water arrows in a file of their own,
    /// kept as key=value lines under the user's application data folder. In water mode Drain
    /// and Vent hold the cold and hot systems, VentRiserMm the smallest riser size and FlatPct
    /// the shortest riser length in mm.
    /// </summary>
    public class DrainArrowsSettings
    {
        /// <summary>
        /// These defaults apply when the file is missing or a key is absent or unreadable.
        /// </summary>
        public string Family = "PDP-ARROW";
        public List<string> Drain = new List<string>();
        public List<string> Vent = new List<string>();
        public bool FromLink;
        public string LinkName = "";
        public string Master = "";
        public bool OnMaster;
        public bool UseSet;
        public string SetName = "";
        public bool Water;
        public double VentRiserMm = 50, GapMm = 30, SizeTolPct = 10, FlatPct = 0.5, MinLenMm = 300;
        public bool FixExisting = true;
        /// <summary>"auto", "reading+", "reading-", "pipe+" or "pipe-".</summary>
        public string Rule = "reading+";

        static readonly string[] Rules = { "auto", "reading+", "reading-", "pipe+", "pipe-" };

        private static string FilePath(bool water)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, water ? "waterarrows_settings.txt" : "drainarrows_settings.txt");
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

        /// <summary>
        /// Reads the drain file or, with water, the water file. The water defaults differ: the
        /// drain system list starts empty and FlatPct holds a riser length of 1500 mm.
        /// </summary>
        public static DrainArrowsSettings Load(bool water)
        {
            var o = new DrainArrowsSettings { Water = water };
            if (!water) o.Drain = new List<string> { "CGP", "CPP", "CDP", "WP", "SP", "STP" };
            else o.FlatPct = 1500;
            try
            {
                string path = FilePath(water);
                if (!File.Exists(path)) return o;
                foreach (var raw in File.ReadAllLines(path))
                {
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        case "family": if (v.Length > 0) o.Family = v; break;
                        case "drain": o.Drain = Split(v); break;
                        case "vent": o.Vent = Split(v); break;
                        case "fromlink": o.FromLink = v == "1"; break;
                        case "link": o.LinkName = v; break;
                        case "master": o.Master = v; break;
                        case "onmaster": o.OnMaster = v == "1"; break;
                        case "useset": o.UseSet = v == "1"; break;
                        case "set": o.SetName = v; break;
                        case "ventriser": o.VentRiserMm = Num(v, o.VentRiserMm); break;
                        case "gap": o.GapMm = Num(v, o.GapMm); break;
                        case "sizetol": o.SizeTolPct = Num(v, o.SizeTolPct); break;
                        case "flat": o.FlatPct = Num(v, o.FlatPct); break;
                        case "minlen": o.MinLenMm = Num(v, o.MinLenMm); break;
                        case "fix": o.FixExisting = v == "1"; break;
                        // An unknown rule keeps the default rather than falling into "auto".
                        case "rule": if (Rules.Contains(v.ToLowerInvariant())) o.Rule = v.ToLowerInvariant(); break;
                    }
                }
            }
            catch { }
            return o;
        }

        /// <summary>Writes the file that Water names.</summary>
        public void Save()
        {
            try
            {
                Func<double, string> n = d => d.ToString(CultureInfo.InvariantCulture);
                Func<bool, string> b = x => x ? "1" : "0";
                File.WriteAllLines(FilePath(Water), new[]
                {
                    "family=" + Family,
                    "drain=" + string.Join("|", Drain),
                    "vent=" + string.Join("|", Vent),
                    "fromlink=" + b(FromLink),
                    "link=" + LinkName,
                    "master=" + Master,
                    "onmaster=" + b(OnMaster),
                    "useset=" + b(UseSet),
                    "set=" + SetName,
                    "ventriser=" + n(VentRiserMm),
                    "gap=" + n(GapMm),
                    "sizetol=" + n(SizeTolPct),
                    "flat=" + n(FlatPct),
                    "minlen=" + n(MinLenMm),
                    "fix=" + b(FixExisting),
                    "rule=" + Rule
                });
            }
            catch { }
        }
    }
}
