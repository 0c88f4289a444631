using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VelreRel
{
    // The Pipe Slope Links Tag dialog: the Pipe Slope Tag dialog plus the links to tag.
    public class SlopeLinksTagForm : SlopeTagForm
    {

        #region Controls

        private CheckedListBox _links;
        private readonly List<string> _linkNames = new List<string>();

        #endregion

        #region Result

        internal new SlopeLinksTagSettings Result { get; private set; }

        #endregion

        #region Construction

        /// <summary>
        /// families maps each tag family name to the text listing its types, sysCount each system
        /// name to its number of linked pipes and linkCount each loaded link name to its number of
        /// pipes; selected holds the links selected in the project.
        /// </summary>
        internal SlopeLinksTagForm(SlopeLinksTagSettings s,
            Dictionary<string, string> families,
            Dictionary<string, int> sysCount,
            Dictionary<string, int> linkCount,
            List<string> selected,
            List<string> sets, Autodesk.Revit.DB.View view,
            bool activeOk)
            // No pipes are picked here; the links box goes below the tag box.
            : base(s, families, sysCount, sets, view, activeOk, 0,
                   (f, y) => ((SlopeLinksTagForm)f).AddLinks(y, s, linkCount, selected))
        {
            // OK needs at least one link ticked; ItemCheck comes before the state changes.
            var ok = (Button)AcceptButton;
            ok.Enabled = _links.CheckedIndices.Count > 0;
            _links.ItemCheck += (o, e) =>
                ok.Enabled = _links.CheckedIndices.Count + (e.NewValue == CheckState.Checked ? 1 : 0)
                             - (e.CurrentValue == CheckState.Checked ? 1 : 0) > 0;
        }

        private int AddLinks(int y, SlopeLinksTagSettings s, Dictionary<string, int> linkCount, List<string> selected)
        {
            var linkBox = Group(selected.Count > 0 ? "Links (the selected ones ticked)" : "Links", y, 110);

            _links = new CheckedListBox();
            _links.SetBounds(12, 24, 540, 76);
            _links.CheckOnClick   = true;
            _links.IntegralHeight = false;
            _links.MultiColumn    = true;
            _links.ColumnWidth    = 260;

            // The links selected in the project, else last time's; no saved link means all of
            // them, as the command reads an empty list.
            var ticked = new HashSet<string>(selected.Count > 0 ? selected : s.Links, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in linkCount.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                _linkNames.Add(kv.Key);
                _links.Items.Add(kv.Key + "   (" + kv.Value + " pipes)", ticked.Count == 0 || ticked.Contains(kv.Key));
            }
            linkBox.Controls.Add(_links);
            return 118;     // the box and the gap below it
        }

        #endregion

        #region What differs from the Pipe Slope Tag dialog

        protected override string Title { get { return "Pipe Slope Links Tag"; } }
        protected override string WhereText { get { return "Tag the linked pipes of"; } }
        protected override string ActiveNote { get { return "Every linked pipe shown in the open view."; } }
        // AddLinks has run by the time the subtitle is made.
        protected override string Scope { get { return _linkNames.Count + " loaded link(s)"; } }
        protected override string AllPipes { get { return "the pipes of the links"; } }
        protected override string Hint { get { return "The tags go into the host views on the linked pipes; then you choose Save or Cancel."; } }
        protected override int Shorter { get { return 50; } }
        protected override int Taller { get { return 70; } }

        protected override void Collect()
        {
            var links = _links.CheckedIndices.Cast<int>().Select(i => _linkNames[i]).ToList();
            Result = Choices<SlopeLinksTagSettings>();
            // Every link ticked is kept as none named: all links, new ones included.
            Result.Links = links.Count == _linkNames.Count ? new List<string>() : links;
        }

        #endregion

    }
}
