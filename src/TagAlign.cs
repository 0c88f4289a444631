/*
 * Keeps the Tag Align options and persists them as key=value lines in a per-user file. Load starts
 * from the field defaults and overrides only keys it recognises, while Save writes every option in
 * a fixed order. Both swallow any exception, so a read or write failure never stops the caller.
 * AnnotationFilter limits interactive picking to whole annotation elements, and AlignTarget
 * carries the per-tag figures for one candidate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace VelreRel
{
    // The Tag Align settings, kept as key=value lines in the user's application data folder.
    public class TagAlignSettings
    {
        /// <summary>
        /// Load accepts only these four values; anything else keeps "UL".
        /// </summary>
        public string Corner       = "UL";     // UL UR LL LR
        public double Angle        = 90;
        public bool   KeepSel      = true;
        public bool   NoSnap       = false;
        /// <summary>
        /// Load takes any text here unchecked.
        /// </summary>
        public string Just     = "auto";
        public bool   ConstLanding = false;
        public double LandingMm    = 10;

        public bool   Intermittent = false;
        public double HSpaceMm     = 4;
        public double VSpaceMm     = 1.5;
        public bool   Switch       = false;
        public bool   Attached     = false;

        /// <summary>
        /// Each access creates the folder if needed, so even Load creates it before checking for
        /// the file.
        /// </summary>
        private static string FilePath
        {
            get {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "tagalign_settings.txt");
            }
        }

        /// <summary>
        /// Parses with the invariant culture and returns d when the text does not parse; for
        /// example, "abc" keeps the current value.
        /// </summary>
        private static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        public static TagAlignSettings Load()
        {
            var s = new TagAlignSettings();
            try
            {
                // find the file and read its lines
                if (!File.Exists(FilePath)) return s;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    int eq = raw.IndexOf('=');
                    // Skips lines without '=' and lines whose key is empty, such as "=5". Keys are
                    // matched case-sensitively, and a repeated key lets the later line win.
                    if (eq <= 0) continue;
                    var k = raw.Substring(0, eq).Trim();
                    var v = raw.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // a corner the rule knows, or the default stays
                        case "corner":         if (new[] { "UL", "UR", "LL", "LR" }.Contains(v)) s.Corner = v; break;
                        // Clamped to 0..90: "120" reads as 90 and "-5" as 0, while unparseable
                        // text keeps the default 90.
                        case "angle":          s.Angle = Math.Max(0, Math.Min(90, Num(v, s.Angle))); break;
                        // Only "1" means true; "true" or "yes" reads as false.
                        case "switch":         s.Switch = v == "1"; break;
                        case "attached":       s.Attached = v == "1"; break;
                        case "keepsel":        s.KeepSel = v == "1"; break;
                        case "nosnap":         s.NoSnap = v == "1"; break;
                        case "just":           s.Just = v; break;
                        case "constlanding":   s.ConstLanding = v == "1"; break;
                        case "landing":        s.LandingMm = Num(v, s.LandingMm); break;
                        case "vspace":         s.VSpaceMm = Num(v, s.VSpaceMm); break;
                        case "intermittent":   s.Intermittent = v == "1"; break;
                        case "hspace":         s.HSpaceMm = Num(v, s.HSpaceMm); break;
                    }
                }
            }
            catch { /* a bad file quietly falls back to the defaults */ }
            // If an exception stops the loop, the options read before it are kept and the rest
            // stay at their defaults.
            return s;
        }

        public void Save()
        {
            try
            {
                // Uses the invariant culture so the numbers match what Num parses back.
                Func<double, string> n = d => d.ToString(CultureInfo.InvariantCulture);
                Func<bool, string>   b = x => x ? "1" : "0";
                var sb = new StringBuilder();

                sb.AppendLine("corner=" + Corner);
                sb.AppendLine("angle=" + n(Angle));

                sb.AppendLine("switch=" + b(Switch));
                sb.AppendLine("attached=" + b(Attached));

                sb.AppendLine("keepsel=" + b(KeepSel));
                sb.AppendLine("nosnap=" + b(NoSnap));
                sb.AppendLine("just=" + Just);
                sb.AppendLine("constlanding=" + b(ConstLanding));
                sb.AppendLine("landing=" + n(LandingMm));
                sb.AppendLine("vspace=" + n(VSpaceMm));

                sb.AppendLine("intermittent=" + b(Intermittent));
                sb.AppendLine("hspace=" + n(HSpaceMm));

                // Replaces the whole file, so keys Save does not write are dropped.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { /* a read only profile must never break an align */ }
        }
    }

    // Lets only tags, room / space tags and text notes be picked.
    public class AnnotationFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            return e is IndependentTag || e is SpatialElementTag || e is TextNote;
        }

        public bool AllowReference(Reference r, XYZ p)
        {
            // Returning false rejects sub-element references, so only whole elements pass through
            // AllowElement.
            return false;
        }
    }

    // One tag, with the figures the four corners are judged on.
    internal class AlignTarget
    {
        public Element       El;
        public Reference     Ref;
        public double        Depth;
        public double        Angle;
        /// <summary>
        /// Starts empty so points can be added without a null check.
        /// </summary>
        public List<XYZ>     Ends  = new List<XYZ>();
        public bool          IsTag;
        public AlignItem Item  = new AlignItem();
    }
}
