/*
 * Wraps a Revit sheet so a list control shows it as its sheet number and name.
 */
using System.Windows.Forms;

namespace VelreRel;

/// <summary>One sheet in the pick list.</summary>
public class SheetItem
{
    public Autodesk.Revit.DB.ViewSheet Sheet;
    public SheetItem(Autodesk.Revit.DB.ViewSheet s) { Sheet = s; }
    public override string ToString() { return Sheet.SheetNumber + "   -   " + Sheet.Name; }
}
