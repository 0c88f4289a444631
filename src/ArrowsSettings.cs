using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VelreRel
{
    /// <summary>
    /// What the drainage / water arrows and the MP pipe arrows both keep: the two system lists,
    /// the sheet set, the numbers of the rules, the rule and the fix choice, with their keys in
    /// the settings file. Each subclass adds its own keys, file and defaults.
    /// </summary>
    public abstract class ArrowsSettings
    {
        /// <summary>
        /// These defaults apply when the file is missing or a key is absent or unreadable.
        /// </summary>
        public List<string> Drain = new List<string>();
        public List<string> Vent = new List<string>();
        public bool UseSet;
        public string SetName = "";
        public double VentRiserMm = 50, GapMm = 30, SizeTolPct = 10, FlatPct = 0.5, MinLenMm = 300;
        public bool FixExisting = true;
        /// <summary>"reading+", "reading-", "pipe+" or "pipe-"; the drainage arrows also take "auto".</summary>
        public string Rule = "reading+";

        protected static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }

        protected static string N(double d) { return d.ToString(CultureInfo.InvariantCulture); }
        protected static string B(bool x) { return x ? "1" : "0"; }

        private static List<string> Split(string v)
        {
            return v.Split('|').Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>Reads one key of the subclass's own; false when the key is not one of them.</summary>
        protected abstract bool ReadOwn(string k, string v);

        /// <summary>
        /// Reads the file's keys over the defaults already set. An unknown rule keeps the
        /// default; rules lists the rules this kind of arrows takes.
        /// </summary>
        protected void Read(string file, string[] rules)
        {
            foreach (var kv in SettingsFile.Read(file))
            {
                string k = kv.Key, v = kv.Value;
                if (ReadOwn(k, v)) continue;
                switch (k)
                {
                    case "drain": Drain = Split(v); break;
                    case "vent": Vent = Split(v); break;
                    case "useset": UseSet = v == "1"; break;
                    case "set": SetName = v; break;
                    case "ventriser": VentRiserMm = Num(v, VentRiserMm); break;
                    case "gap": GapMm = Num(v, GapMm); break;
                    case "sizetol": SizeTolPct = Num(v, SizeTolPct); break;
                    case "flat": FlatPct = Num(v, FlatPct); break;
                    case "minlen": MinLenMm = Num(v, MinLenMm); break;
                    case "fix": FixExisting = v == "1"; break;
                    case "rule": if (rules.Contains(v.ToLowerInvariant())) Rule = v.ToLowerInvariant(); break;
                }
            }
        }

        /// <summary>Writes the subclass's own lines, then the shared keys.</summary>
        protected void Write(string file, params string[] own)
        {
            SettingsFile.Write(file, () => own.Concat(new[]
            {
                "drain=" + string.Join("|", Drain),
                "vent=" + string.Join("|", Vent),
                "useset=" + B(UseSet),
                "set=" + SetName,
                "ventriser=" + N(VentRiserMm),
                "gap=" + N(GapMm),
                "sizetol=" + N(SizeTolPct),
                "flat=" + N(FlatPct),
                "minlen=" + N(MinLenMm),
                "fix=" + B(FixExisting),
                "rule=" + Rule
            }));
        }
    }
}
