using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace VelreRel
{
    /// <summary>
    /// The choices from the last valve tagging.
    /// Stored as a plain text file in %AppData%\VelreRel\valvetag_settings.txt.
    /// </summary>
    public class ValveTagSettings
    {
        public int Scope = 1;
        public string Category = "Pipe Accessories";
        public List<string> Families = new List<string>();
        public int SizeSource = 0;
        public int SizeOrder = 0;        // 0 smallest first, 1 largest first
        public int Order = 0;
        public string Abb = "V";
        public string Param = "Mark";
        public string Pattern = "{ABB}-{LVL}-{SIZE}-{NO}";
        /// <summary>Sizes (DN mm) the user unticked; a size not listed shows up ticked.</summary>
        public List<int> OffSizes = new List<int>();

        static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "valvetag_settings.txt");
            }
        }

        /// <summary>
        /// Text that does not parse returns d; a parsed value is clamped, because the form sets
        /// its lists' SelectedIndex from these without a check.
        /// </summary>
        static int Int(string v, int d, int min, int max)
        {
            int x;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) return d;
            return Math.Max(min, Math.Min(max, x));
        }

        public static ValveTagSettings Load()
        {
            var s = new ValveTagSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "scope": s.Scope = Int(val, s.Scope, 0, ValveTagCommand.Scopes.Length - 1); break;
                        case "category": if (val.Length > 0) s.Category = val; break;
                        case "families": s.Families = val.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); break;
                        case "sizefrom": s.SizeSource = Int(val, 0, 0, ValveTagCommand.SizeSources.Length - 1); break;
                        case "sizeorder": s.SizeOrder = Int(val, 0, 0, ValveTagCommand.SizeOrders.Length - 1); break;
                        case "order": s.Order = Int(val, 0, 0, ValveTagCommand.Orders.Length - 1); break;
                        case "abb": s.Abb = val; break;
                        case "param": if (val.Length > 0) s.Param = val; break;
                        case "pattern": if (val.Length > 0) s.Pattern = val; break;
                        case "offsizes":
                            s.OffSizes = val.Split('|').Select(x => Int(x.Trim(), -1, -1, int.MaxValue)).Where(x => x > 0).ToList(); break;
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
                File.WriteAllLines(FilePath, new[]
                {
                    "scope=" + Scope.ToString(CultureInfo.InvariantCulture),
                    "category=" + Category,
                    "families=" + string.Join("|", Families),
                    "sizefrom=" + SizeSource.ToString(CultureInfo.InvariantCulture),
                    "sizeorder=" + SizeOrder.ToString(CultureInfo.InvariantCulture),
                    "order=" + Order.ToString(CultureInfo.InvariantCulture),
                    "abb=" + Abb,
                    "param=" + Param,
                    "pattern=" + Pattern,
                    "offsizes=" + string.Join("|", OffSizes.Select(x => x.ToString(CultureInfo.InvariantCulture))),
                });
            }
            catch { }
        }
    }

    /// <summary>What the valve form returns: the settings, the category, the level and its code, and the ticked sizes in rank order.</summary>
    class ValveTagChoice
    {
        public ValveTagSettings S;
        public long CatId;
        public ElementId LevelId;
        public string LevelName;
        public string LevelCode;
        public List<int> Sizes = new List<int>();
    }
}
