using Autodesk.Revit.Attributes;

namespace VelreRel
{
    /// <summary>
    /// Water flow arrows: the drainage arrows command in water mode. Cold (the Drain list) and hot
    /// (the Vent list) water flow away from the feed riser; title "OBNEVAN WS ARROW", its own
    /// settings file and the WaterArrows report folder.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WaterArrowsCommand : DrainArrowsCommand
    {
        protected override bool Water => true;
    }
}
