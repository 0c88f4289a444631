/*
 * Models duct sizes and stores the settings for a damper reordering step in a Revit add-in.
 * DuctSize holds either a round diameter or rectangular W and H. It gives an area, a display label
 * and a compact key, and FromKey parses that key back. Settings are kept as key=value lines in a
 * text file under the user's ApplicationData folder. Integer values are clamped on load, and read
 * or write errors are ignored. DamperReorderChoice bundles those settings with a category id, a
 * level and a list of sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace VelreRel
{
    // ============ VELIČINA KANALA ============
    public sealed class DuctSize : IEquatable<DuctSize>
    {
        public readonly bool Round;
        public readonly int W;   // promjer za kružni
        public readonly int H;   // 0 za kružni

        public DuctSize(int w, int h) { Round = false; W = w; H = h; }
        public DuctSize(int d) { Round = true; W = d; H = 0; }

        /// <summary>
        /// For round sizes W is the diameter, so Ø200 gives π·200·200/4 ≈ 31416. A rectangular 400
        /// x 200 gives 80000.
        /// </summary>
        public double Area => Round ? Math.PI * W * W / 4.0 : (double)W * H;
        public string Label => Round ? "Ø" + W : W + " x " + H;
        /// <summary>
        /// Key has no spaces or Ø so FromKey can parse it back: "O200" for round, "400x200" for
        /// rectangular.
        /// </summary>
        public string Key => Round ? "O" + W : W + "x" + H;

        /// <summary>
        /// With merge on, a rectangular size whose H exceeds W is swapped so the larger side comes
        /// first: 200x400 becomes 400x200 and then equals it. Round sizes, or merge off, return the
        /// same instance.
        /// </summary>
        public DuctSize Merged(bool merge)
            => (merge && !Round && H > W) ? new DuctSize(H, W) : this;

        public static DuctSize FromKey(string k)
        {
            if (string.IsNullOrEmpty(k)) return null;
            int a, b;
            if (k[0] == 'O')
            {
                if (!int.TryParse(k.Substring(1), out a)) return null;
                return new DuctSize(a);
            }
            // Anything without exactly two numeric parts returns null, so "400x200x10" or "400x"
            // are rejected.
            string[] p = k.Split('x');
            if (p.Length != 2 || !int.TryParse(p[0], out a) || !int.TryParse(p[1], out b)) return null;
            return new DuctSize(a, b);
        }

        public bool Equals(DuctSize o)
            => o != null && o.Round == Round && o.W == W && o.H == H;
        public override bool Equals(object o) { return Equals(o as DuctSize); }
        /// <summary>
        /// Hashes the same three fields that Equals compares, so equal sizes land in the same hash
        /// bucket.
        /// </summary>
        public override int GetHashCode() { return Round.GetHashCode() ^ (W * 7919) ^ (H * 104729); }
        public override string ToString() { return Label; }

        /// Redoslijed: po površini, pa po većoj strani, pa po prvoj dimenziji.
        public static List<DuctSize> InOrder(IEnumerable<DuctSize> sizes, int sizeOrder)
        {
            // Ties on area fall to the larger side, then to W. For example, 400x100 and 200x200
            // both have area 40000, but 200x200 sorts first because its larger side is 200.
            List<DuctSize> l = sizes.OrderBy(s => s.Area).ThenBy(s => Math.Max(s.W, s.H))
                                    .ThenBy(s => s.W).ToList();
            // Only 1 reverses the list into descending order; any other value keeps ascending.
            if (sizeOrder == 1) l.Reverse();
            return l;
        }
    }

    public class DamperReorderSettings
    {
        public int Scope = 1;
        public string Category = "Duct Accessories";
        public List<string> Families = new List<string>();

        public int SizeSource = 0;
        public int SizeOrder = 0;        // 0 uzlazno 1 silazno
        public bool Merge;
        public int Order = 0;
        public string Abb = "VD";
        public string Param = "Mark";
        public string Pattern = "{ABB}-{LVL}-{SIZE}-{NO}";
        public List<string> OffSizes = new List<string>();

        /// <summary>
        /// Reading this property creates the folder every time, so Save can write without checking
        /// first.
        /// </summary>
        static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "dampersreorder_settings.txt");
            }
        }

        /// <summary>
        /// Text that does not parse returns d. A parsed value is clamped, so "5" with a range of
        /// 0..2 gives 2. The valve tagging settings share it.
        /// </summary>
        internal static int Int(string v, int d, int min, int max)
        {
            int x;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) return d;
            return Math.Max(min, Math.Min(max, x));
        }

        public static DamperReorderSettings Load()
        {
            var s = new DamperReorderSettings();
            try
            {
                // With no file, the defaults are used. If reading fails midway, keys set so far
                // stay and the rest keep their defaults.
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key. Only the first '=' splits, so a
                    // value may itself contain '='.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        // An unparsable scope keeps its current value, while the other integer
                        // keys fall back to 0.
                        case "scope": s.Scope = Int(val, s.Scope, 0, 2); break;
                        case "category": if (val.Length > 0) s.Category = val; break;
                        case "families":
                            s.Families = val.Split('|').Select(x => x.Trim())
                                            .Where(x => x.Length > 0).ToList(); break;
                        case "sizefrom": s.SizeSource = Int(val, 0, 0, 2); break;
                        case "sizeorder": s.SizeOrder = Int(val, 0, 0, 1); break;
                        // Only the exact text "1" turns merge on.
                        case "merge": s.Merge = val == "1"; break;
                        case "order": s.Order = Int(val, 0, 0, 2); break;
                        // Unlike param and pattern, abb accepts an empty value.
                        case "abb": s.Abb = val; break;
                        case "param": if (val.Length > 0) s.Param = val; break;
                        case "pattern": if (val.Length > 0) s.Pattern = val; break;
                        case "offsizes":
                            s.OffSizes = val.Split('|').Select(x => x.Trim())
                                            .Where(x => x.Length > 0).ToList(); break;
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
                // Writes the same keys that Load reads. Lists are joined with '|', which Load
                // splits on, so an entry containing '|' comes back as two entries.
                File.WriteAllLines(FilePath, new[]
                {
                    "scope=" + Scope.ToString(CultureInfo.InvariantCulture),
                    "category=" + Category,
                    "families=" + string.Join("|", Families),
                    "sizefrom=" + SizeSource.ToString(CultureInfo.InvariantCulture),
                    "sizeorder=" + SizeOrder.ToString(CultureInfo.InvariantCulture),
                    "merge=" + (Merge ? "1" : "0"),
                    "order=" + Order.ToString(CultureInfo.InvariantCulture),
                    "abb=" + Abb,
                    "param=" + Param,
                    "pattern=" + Pattern,
                    "offsizes=" + string.Join("|", OffSizes),
                });
            }
            catch { }
        }
    }

    // koja kategorija, razina i koje veličine se sređuju
    class DamperReorderChoice
    {
        public DamperReorderSettings S;
        public long CatId;               // kategorija
        public ElementId LevelId;        // ID razine
        public string LevelName;
        public string LevelCode;
        public List<DuctSize> Sizes = new List<DuctSize>();
    }
}
