using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelreRel
{
    /// <summary>
    /// The size rules Change Size rests on: reading a size out of a type name, comparing sizes,
    /// and choosing what a pipe keeps. Sizes are nominal millimetres.
    /// </summary>
    internal static class ChangeSizeRules
    {
        /// <summary>Two sizes within this many mm are the same size (32 and 32.5).</summary>
        internal const double SameTolMm = 0.6;

        /// <summary>The nominal sizes a size parameter may hold: the DN series and the plastic series.</summary>
        internal static readonly double[] DnList = { 6, 8, 10, 12, 15, 16, 20, 25, 32, 40, 50, 63, 65, 75, 80, 90,
            100, 110, 125, 150, 160, 200, 250, 300, 350, 400, 450, 500, 600 };

        /// <summary>Inch sizes to their DN.</summary>
        private static readonly Dictionary<double, double> InchDn = new Dictionary<double, double>
        {
            { 0.5, 15 }, { 0.75, 20 }, { 1, 25 }, { 1.25, 32 }, { 1.5, 40 }, { 2, 50 }, { 2.5, 65 },
            { 3, 80 }, { 4, 100 }, { 5, 125 }, { 6, 150 }, { 8, 200 }, { 10, 250 }, { 12, 300 },
        };

        private const string Number = @"(\d+(?:\.\d+)?)";
        private static readonly Regex[] MmPatterns =
        {
            new Regex(@"DN\s*" + Number, RegexOptions.IgnoreCase),
            new Regex(@"[ØøΦφ⌀]\s*" + Number),
            new Regex(Number + @"\s*mm\b", RegexOptions.IgnoreCase),
            new Regex(@"^\s*" + Number + @"\s*$"),
        };
        private static readonly Regex Inches = new Regex(@"(?:(\d+)[\s-]+)?(?:(\d+)/(\d+)|" + Number + @")\s*(?:""|''|in\b|inch)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The size a type name or a size text gives: "DN50", "Ø50", "50 mm", "50", or inches
        /// ("2\"", "1 1/2 in") as their DN. Null when the text names no size.
        /// </summary>
        internal static double? ParseSizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string t = text.Replace(',', '.');
            foreach (Regex re in MmPatterns)
            {
                Match m = re.Match(t);
                if (m.Success) return Positive(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            Match i = Inches.Match(t);
            if (!i.Success) return null;
            double inch = i.Groups[4].Success ? double.Parse(i.Groups[4].Value, CultureInfo.InvariantCulture)
                : double.Parse(i.Groups[2].Value, CultureInfo.InvariantCulture) / Math.Max(1, double.Parse(i.Groups[3].Value, CultureInfo.InvariantCulture));
            if (i.Groups[1].Success) inch += double.Parse(i.Groups[1].Value, CultureInfo.InvariantCulture);
            double dn;
            return InchDn.TryGetValue(inch, out dn) ? dn : Positive(inch * 25.4);
        }

        private static double? Positive(double v) { return v > 0 ? (double?)v : null; }

        /// <summary>Upper case, letters and digits only: "Pipe Diameter" gives "PIPEDIAMETER".</summary>
        internal static string Norm(string s)
        {
            return new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        /// <summary>True when both sizes are known and within SameTolMm of each other.</summary>
        internal static bool Same(double? a, double? b)
        {
            return a.HasValue && b.HasValue && Math.Abs(a.Value - b.Value) <= SameTolMm;
        }

        /// <summary>The most frequent known size (to 0.1 mm); on a tie the first one met. Null when none is known.</summary>
        internal static double? MostCommon(IEnumerable<double?> sizes)
        {
            var counts = sizes.Where(x => x.HasValue).Select(x => Math.Round(x.Value, 1))
                .GroupBy(x => x).OrderByDescending(g => g.Count()).ToList();
            return counts.Count == 0 ? (double?)null : counts[0].Key;
        }

        /// <summary>
        /// Families that carry on the size range of another (family name = alternative family
        /// name), from changesize_families.txt beside the settings, one "from=to" a line.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> AltFamily
        {
            get
            {
                var pairs = new List<KeyValuePair<string, string>>();
                try
                {
                    string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "changesize_families.txt");
                    if (!File.Exists(f)) return pairs;
                    foreach (string line in File.ReadAllLines(f))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0 && eq < line.Length - 1) pairs.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                    }
                }
                catch { }
                return pairs;
            }
        }

        /// <summary>
        /// The size a resized pipe keeps, given the sizes it meets at its ends (true: the end is a
        /// branch of a fitting resized through its connector, which follows the pipe). The pipe
        /// stays at oldMm when every fixed end it meets is still oldMm; otherwise newMm.
        /// </summary>
        internal static double ChoosePipeSize(double oldMm, double newMm, List<KeyValuePair<double, bool>> ends)
        {
            var fixedEnds = ends.Where(x => !x.Value).Select(x => x.Key).ToList();
            if (fixedEnds.Count > 0 && fixedEnds.All(x => Same(x, oldMm))) return oldMm;
            return newMm;
        }
    }
}
