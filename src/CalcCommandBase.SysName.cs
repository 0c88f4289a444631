using Autodesk.Revit.DB;

namespace VelreRel
{
    public abstract partial class CalcCommandBase
    {
        // The element's system for the report: its system name, else its piping or duct system
        // type, else "?". Never throws, since the report row is built outside the run's try.
        private static string SysName(Element e)
        {
            foreach (BuiltInParameter b in new[] { BuiltInParameter.RBS_SYSTEM_NAME_PARAM,
                BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM })
            {
                try
                {
                    Parameter p = e.get_Parameter(b);
                    if (p == null) continue;
                    string s = p.AsValueString();
                    if (string.IsNullOrEmpty(s)) s = p.AsString();
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
                catch { }
            }
            return "?";
        }
    }
}
