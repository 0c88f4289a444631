using System.Collections.Generic;

namespace VelreRel
{
    /// <summary>
    /// The dialog behind <b>AUTO DIM</b>: where to dimension (plans, callouts and
    /// sections), which dimension type to use, which main risers to include and the
    /// rules for grouping pipes and finding a wall or column face to dimension to.
    /// The AUTO DIM PARTS dialog without its shortest-piece row and with its own words.
    /// </summary>
    public class AutoDimForm : AutoDimPartsForm
    {
        /// <summary>
        /// Set only when DIM is clicked, so it stays null after Cancel or closing the dialog. A
        /// plain AutoDimSettings, so Save writes the AUTO DIM file.
        /// </summary>
        internal new AutoDimSettings Result
        {
            get { return base.Result == null ? null : base.Result.CopyTo(new AutoDimSettings()); }
        }

        internal AutoDimForm(AutoDimSettings s, List<string> sets, List<string> dimTypes,
            Dictionary<string, int> riserCount, Autodesk.Revit.DB.View view, bool viewOk, int selected)
            : base(s.CopyTo(new AutoDimPartsSettings()), sets, dimTypes, riserCount, view, viewOk, selected, false) { }
    }
}
