using Autodesk.Revit.Attributes;

namespace VelreRel
{
    /// <summary>
    /// Drainage flow arrows on the pipes of a loaded link: the dialog opens with link mode on
    /// whenever a link is loaded.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DrainArrowsLinkCommand : DrainArrowsCommand
    {
        protected override bool LinkFirst => true;
    }
}
