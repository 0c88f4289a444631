using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace VelreRel
{
    /// <summary>Dampers Reorder - review table: the valve table with the damper size sources.</summary>
    public class DamperReorderTableForm : ValveTagTableForm
    {
        internal DamperReorderTableForm(List<DamperReorderCommand.Row> rows, List<KeyValuePair<FamilyInstance, string>> skipped,
            DamperReorderSettings s, View view)
            : base(rows.ConvertAll(r => new[] { ValveTagCommand.FamName(r.El), r.How, r.Tag }), skipped,
                DamperReorderCommand.SizeSources[s.SizeSource], s.Param, view, "Dampers Reorder", "damper(s)") { }
    }
}
