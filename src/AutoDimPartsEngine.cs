using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    /// <summary>
    /// AUTO DIM PARTS: AutoDimEngine with the part-plan rules - one chain across every bundle, near
    /// the column it starts from or at the bundle's middle; faces from a structural column, else a
    /// structural wall, else a wall; pipe pieces shorter than MinLenMm left out. Marks, faces,
    /// references, risers, failure handling and the old-output cleanup are the engine's.
    /// </summary>
    internal class AutoDimPartsEngine : AutoDimEngine
    {
        internal AutoDimPartsEngine(Document d, UIDocument ui, AutoDimPartsSettings s,
            List<string> rep, List<ElementId> pk) : base(d, ui, s, rep, pk)
        {
            Parts = true;
            MinLen = s.MinLenMm / 304.8;
        }
    }
}
