using Autodesk.Revit.DB;

namespace VelreRel
{
    /// <summary>
    /// The system text of an element and the side (supply or return) it gives.
    /// </summary>
    public partial class MPPipeArrowsCommand
    {
        private static readonly BuiltInParameter[] SysBips =
        {
            BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
            BuiltInParameter.RBS_SYSTEM_NAME_PARAM,
            BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM,
        };

        /// <summary>
        /// System type, system name and classification joined with " | ", in upper case (IsChw
        /// tests upper-case words), "" when the element has none of them.
        /// </summary>
        internal static string SysText(Element e)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (BuiltInParameter b in SysBips)
            {
                string t = Par(e, b).Trim();
                if (t.Length > 0) parts.Add(t);
            }
            return string.Join(" | ", parts).ToUpperInvariant();
        }

        /// <summary>
        /// 'S' when the system text names supply (SUPPLY or CHWS) only, 'R' when it names return
        /// (RETURN or CHWR) only, '?' when it names both or neither. Cached per system text.
        /// </summary>
        internal char Side(Element e)
        {
            string t = SysText(e), side;
            if (!sysCache.TryGetValue(t, out side))
            {
                bool s = t.Contains("SUPPLY") || t.Contains("CHWS");
                bool r = t.Contains("RETURN") || t.Contains("CHWR");
                sysCache[t] = side = s == r ? "?" : s ? "S" : "R";
            }
            return side[0];
        }
    }
}
