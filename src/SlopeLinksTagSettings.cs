/*
 * Keeps pipe-slope tagging options as key=value lines in a text file under a VelreRel folder in
 * the user's roaming application data. Load starts from the field defaults and overwrites only the
 * keys it finds, so missing keys and unparsable numbers keep their defaults. Save writes the
 * fields back, leaving out links when Links is null. A derived class can override FileName to use
 * its own file, and the generic Load fills an instance of that type. Both methods swallow every
 * exception, so an unreadable file just leaves the values as they were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    /// <summary>
    /// Options for tagging sloped pipes, kept as key=value lines in a small text file
    /// under the user's application data folder.
    /// </summary>
    public class SlopeLinksTagSettings
    {
        public string TagFamily = "Pipe Slope Tag";
        public string Set = "";
        public List<string> Links = new List<string>();
        public List<string> Systems = new List<string> { "CGP", "CPP", "CDP", "WP", "SP", "STP" };
        public double MinSlope = 0.25, MaxSlope = 2.0;
        public double MinLenMm = 750, ClearMm = 1.5;
        public bool FixExisting = true;
        public bool Flip;

        protected virtual string FileName { get { return "slopelinkstag_settings.txt"; } }

        private string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                // Runs on every access, so Save works on first run; it does nothing when the
                // folder already exists.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, FileName);
            }
        }

        private static double Num(string v, double d)
        {
            double x;
            // Invariant culture matches Save's formatting. A bad value returns the current one,
            // e.g. "minslope=abc" keeps 0.25.
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        private static List<string> Split(string v)
        {
            // Blank entries are dropped: "CGP| |WP|" gives CGP and WP.
            return v.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        public static SlopeLinksTagSettings Load()
        {
            return Load(new SlopeLinksTagSettings());
        }

        /// <summary>Reads the file of o (SlopeTagSettings has its own) into o.</summary>
        protected static T Load<T>(T o) where T : SlopeLinksTagSettings
        {
            try
            {
                if (!File.Exists(o.FilePath)) return o;
                foreach (var raw in File.ReadAllLines(o.FilePath))
                {
                    int eq = raw.IndexOf('=');
                    // Skips lines with no '=' or an empty key. Only the first '=' splits, so
                    // values may contain more.
                    if (eq <= 0) continue;
                    string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // An empty family keeps the current name, but an empty set is stored as
                        // empty.
                        case "family": if (v.Length > 0) o.TagFamily = v; break;
                        case "set": o.Set = v; break;
                        // A null Links ignores this key, and Save omits it, so null survives a
                        // save and load.
                        case "links": if (o.Links != null) o.Links = Split(v); break;
                        // An empty value replaces the default list with an empty one; "cgp|wp"
                        // loads as CGP and WP.
                        case "systems": o.Systems = Split(v).Select(x => x.ToUpperInvariant()).ToList(); break;
                        case "minslope": o.MinSlope = Num(v, o.MinSlope); break;
                        case "maxslope": o.MaxSlope = Num(v, o.MaxSlope); break;
                        case "minlen": o.MinLenMm = Num(v, o.MinLenMm); break;
                        case "clear": o.ClearMm = Num(v, o.ClearMm); break;
                        // Only "1" counts as true; "true" reads as false.
                        case "fix": o.FixExisting = v == "1"; break;
                        case "flip": o.Flip = v == "1"; break;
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
                // The null links line is filtered out by the Where below.
                File.WriteAllLines(FilePath, new[]
                {
                    "family=" + TagFamily,
                    "set=" + Set,
                    Links == null ? null : "links=" + string.Join("|", Links),
                    "systems=" + string.Join("|", Systems),
                    "minslope=" + n(MinSlope),
                    "maxslope=" + n(MaxSlope),
                    "minlen=" + n(MinLenMm),
                    "clear=" + n(ClearMm),
                    "fix=" + (FixExisting ? "1" : "0"),
                    "flip=" + (Flip ? "1" : "0")
                }.Where(x => x != null));
            }
            catch { }
        }
    }
}
