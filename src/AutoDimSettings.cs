using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace VelreRel
{
    /// <summary>
    /// What the last AUTO DIM run used - read back as the next one's defaults. Kept as key=value
    /// lines in a small text file under the user's application data folder.
    /// </summary>
    public class AutoDimSettings
    {
        public bool UseSet = false;
        public string SetName = "";
        /// <summary>Linear dimension type by name; empty means the model's default type.</summary>
        public string DimType = "";
        public double GapMm = 300;
        public double MaxDistMm = 3000;
        public double StrMarginMm = 500;
        /// <summary>Degrees: parallel within AngTol, slanted pipes up to SkewTol.</summary>
        public double AngTol = 1;
        public double SkewTol = 10;
        /// <summary>Riser outside diameters to dimension in plans, whole mm as text ("110").</summary>
        public List<string> Risers = new List<string>();

        protected virtual string FileName { get { return "autodim_settings.txt"; } }

        string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, FileName);
            }
        }

        /// <summary>Invariant culture, so a value Save wrote reads back the same in any locale; unreadable text keeps d.</summary>
        protected static double Num(string v, double d)
        {
            double x;
            return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : d;
        }
        protected static string N(double d) { return d.ToString(CultureInfo.InvariantCulture); }

        public static AutoDimSettings Load() { return Load(new AutoDimSettings()); }

        /// <summary>
        /// A missing or unreadable file leaves the defaults. Lines split at the first '='; unknown
        /// keys are ignored.
        /// </summary>
        protected static T Load<T>(T s) where T : AutoDimSettings
        {
            try
            {
                if (!File.Exists(s.FilePath)) return s;
                foreach (string line in File.ReadAllLines(s.FilePath))
                {
                    int at = line.IndexOf('=');
                    if (at <= 0) continue;
                    s.Read(line.Substring(0, at).Trim(), line.Substring(at + 1).Trim());
                }
            }
            catch { }
            return s;
        }

        protected virtual void Read(string k, string v)
        {
            switch (k)
            {
                case "useset": UseSet = v == "1"; break;
                case "setname": SetName = v; break;
                case "dimtype": DimType = v; break;
                case "gap": GapMm = Num(v, GapMm); break;
                case "maxdist": MaxDistMm = Num(v, MaxDistMm); break;
                case "margin": StrMarginMm = Num(v, StrMarginMm); break;
                case "angtol": AngTol = Num(v, AngTol); break;
                case "skewtol": SkewTol = Num(v, SkewTol); break;
                // "110| 50 |" gives [110, 50].
                case "risers": Risers = v.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); break;
            }
        }

        protected virtual void Write(StringBuilder t)
        {
            t.AppendLine("useset=" + (UseSet ? "1" : "0"));
            t.AppendLine("setname=" + SetName);
            t.AppendLine("dimtype=" + DimType);
            t.AppendLine("gap=" + N(GapMm));
            t.AppendLine("maxdist=" + N(MaxDistMm));
            t.AppendLine("margin=" + N(StrMarginMm));
            t.AppendLine("angtol=" + N(AngTol));
            t.AppendLine("skewtol=" + N(SkewTol));
            t.AppendLine("risers=" + string.Join("|", Risers));
        }

        /// <summary>Copies the AUTO DIM fields into t; both dialogs are built by AutoDimPartsForm.</summary>
        internal T CopyTo<T>(T t) where T : AutoDimSettings
        {
            foreach (FieldInfo f in typeof(AutoDimSettings).GetFields()) f.SetValue(t, f.GetValue(this));
            return t;
        }

        /// <summary>Write errors are swallowed: the settings are then simply not kept.</summary>
        public void Save()
        {
            try
            {
                var t = new StringBuilder();
                Write(t);
                File.WriteAllText(FilePath, t.ToString());
            }
            catch { }
        }
    }
}
