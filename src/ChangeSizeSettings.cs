/*
 * Load starts from the field defaults and changes a field only from a recognised line with a
 * readable value, so a missing, partial or broken file still gives usable settings. Save writes
 * the four keys in the invariant culture, so Load parses them the same in any locale, and neither
 * method lets a file error escape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace VelreRel
{
    /// <summary>
    /// What the Change Size dialog remembers, kept as key=value lines in a small text file under
    /// the user's application data folder.
    /// </summary>
    public class ChangeSizeSettings
    {
        /// <summary>
        /// These defaults stay whenever the file lacks a key or holds an unreadable or out-of-range
        /// value.
        /// </summary>
        public double NewSizeMm = 32;
        public double OldSizeMm = 25;
        public bool OldAuto = true;
        public double ConnectTolMm = 1.0;

        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                // The folder is created on every access so the first Save can write; a failure
                // here lands in the caller's catch.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "changesize_settings.txt");
            }
        }

        private static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        public static ChangeSizeSettings Load()
        {
            var s = new ChangeSizeSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    int eq = raw.IndexOf('=');
                    // A line with no '=' or with '=' first has no key and is skipped; a repeated
                    // key keeps its last value.
                    if (eq <= 0) continue;
                    string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // Sizes outside the dialog's 5 to 1000 mm keep the default; the tolerance
                        // is clamped to the dialog's 0.1 to 20 mm.
                        case "new": { double x = Num(v, s.NewSizeMm); if (x >= 5 && x <= 1000) s.NewSizeMm = x; break; }
                        case "old": { double x = Num(v, s.OldSizeMm); if (x >= 5 && x <= 1000) s.OldSizeMm = x; break; }
                        // Only exactly "1" turns auto on; any other text, "true" included, turns
                        // it off.
                        case "auto": s.OldAuto = v == "1"; break;
                        // For example, tol=50 becomes 20 and tol=0 becomes 0.1.
                        case "tol": s.ConnectTolMm = Math.Max(0.1, Math.Min(20, Num(v, s.ConnectTolMm))); break;
                    }
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                Func<double, string> n = d => d.ToString(CultureInfo.InvariantCulture);
                // The whole file is replaced, so any key not listed here is dropped.
                File.WriteAllLines(FilePath, new List<string>
                {
                    "new=" + n(NewSizeMm), "old=" + n(OldSizeMm), "auto=" + (OldAuto ? "1" : "0"), "tol=" + n(ConnectTolMm),
                });
            }
            catch { }
        }
    }
}
