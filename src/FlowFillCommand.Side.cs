using Autodesk.Revit.DB;

namespace VelreRel
{
    public partial class FlowFillCommand
    {
        // "S" (supply), "R" (return) or "" when the element's system texts name neither side or
        // both; never null, since Run reads its Length.
        private string SideOf(Element e)
        {
            return SideWord(SysText(e));
        }
    }
}
