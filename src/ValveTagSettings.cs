using System.Collections.Generic;
using System.Globalization;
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

        private const string FileName = "valvetag_settings.txt";

        /// <summary>
        /// A number that does not parse falls back; a parsed one is clamped by the dampers' Int,
        /// because the form sets its lists' SelectedIndex from these without a check.
        /// </summary>
        public static ValveTagSettings Load()
        {
            var s = new ValveTagSettings();
            foreach (var kv in SettingsFile.Read(FileName))
            {
                string val = kv.Value;
                switch (kv.Key)
                {
                    case "scope": s.Scope = DamperReorderSettings.Int(val, s.Scope, 0, ValveTagCommand.Scopes.Length - 1); break;
                    case "category": if (val.Length > 0) s.Category = val; break;
                    case "families": s.Families = val.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); break;
                    case "sizefrom": s.SizeSource = DamperReorderSettings.Int(val, 0, 0, ValveTagCommand.SizeSources.Length - 1); break;
                    case "sizeorder": s.SizeOrder = DamperReorderSettings.Int(val, 0, 0, ValveTagCommand.SizeOrders.Length - 1); break;
                    case "order": s.Order = DamperReorderSettings.Int(val, 0, 0, ValveTagCommand.Orders.Length - 1); break;
                    case "abb": s.Abb = val; break;
                    case "param": if (val.Length > 0) s.Param = val; break;
                    case "pattern": if (val.Length > 0) s.Pattern = val; break;
                    case "offsizes":
                        s.OffSizes = val.Split('|').Select(x => DamperReorderSettings.Int(x.Trim(), -1, -1, int.MaxValue)).Where(x => x > 0).ToList(); break;
                }
            }
            return s;
        }

        public void Save()
        {
            SettingsFile.Write(FileName, () => new[]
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
