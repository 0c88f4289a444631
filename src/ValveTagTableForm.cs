// ============================================================
// OBNEVAN Valve Tagging — review table (ListView)
// Columns: Family | Size (value used) | Tag parameter
// Skipped valves are listed at the bottom, shown in red.
// ============================================================
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;
using Color = System.Drawing.Color;
using View = Autodesk.Revit.DB.View;

namespace VelreRel
{
    public class ValveTagTableForm : Form
    {
        /// <summary>
        /// Turns each row into a three-string array of family name, How and Tag, then chains to the
        /// general constructor with a fixed title and the noun "valve(s)".
        /// </summary>
        internal ValveTagTableForm(List<ValveTagCommand.Row> rows,
            List<KeyValuePair<FamilyInstance, string>> skipped,
            ValveTagSettings s, View view)
            : this(rows.ConvertAll(r => new[] { ValveTagCommand.FamName(r.El), r.How, r.Tag }), skipped,
                ValveTagCommand.SizeSources[s.SizeSource], s.Param, view, "Valve Tagging", "valve(s)") { }

        /// <summary>The table itself, shared with the dampers' twin: rows of family, size and tag.</summary>
        internal ValveTagTableForm(List<string[]> rows, List<KeyValuePair<FamilyInstance, string>> skipped,
            string sizeSource, string param, View view, string title, string noun)
        {
            Text = "VelreRel - " + title;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(740, 520);
            Font = new Font("Segoe UI", 9f);

            // HideSelection is off so the selected row stays highlighted after focus moves to the
            // button.
            var lv = new ListView
            {
                View = System.Windows.Forms.View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false
            };
            lv.SetBounds(12, 12, 716, 440);
            lv.Columns.Add("Family", 250);
            // The caller's size source must be a valid index into its SizeSources, or building the header throws.
            lv.Columns.Add("Size  (by " + sizeSource + ")", 270);
            lv.Columns.Add(param, 170);

            // Each row array needs at least three entries, or the indexing throws; any entries
            // after the third are ignored.
            foreach (var row in rows)
            {
                var it = new ListViewItem(row[0]);
                it.SubItems.Add(row[1]);
                it.SubItems.Add(row[2]);
                lv.Items.Add(it);
            }
            // The Size column of a skipped entry holds its type name followed by the skip reason
            // in parentheses, and the tag column holds a fixed marker instead of a value.
            foreach (var sk in skipped)
            {
                var it = new ListViewItem(ValveTagCommand.FamName(sk.Key)) { ForeColor = Color.Firebrick };
                it.SubItems.Add(ValveTagCommand.TypeName(sk.Key) + "   (" + sk.Value + ")");
                it.SubItems.Add("SKIPPED");
                lv.Items.Add(it);
            }

            Controls.Add(lv);

            // With 12 rows, 2 skipped, noun "valve(s)" and param "Mark", this reads "12 valve(s)
            // in 'Mark'   ·   2 skipped   ·   close this to choose Save or Cancel"; the skipped
            // part is left out when nothing was skipped.
            var info = new Label
            {
                ForeColor = Color.Gray,
                Text = rows.Count + " " + noun + " in '" + param + "'" +
                       (skipped.Count > 0 ? "   ·   " + skipped.Count + " skipped" : "") +
                       "   ·   close this to choose Save or Cancel."
            };
            info.SetBounds(12, 466, 580, 32);
            Controls.Add(info);

            // One button serves as both accept and cancel, so Enter, Esc and a click all close the
            // form with OK.
            var btnBack = new Button { Text = "BACK", DialogResult = DialogResult.OK };
            btnBack.SetBounds(623, 462, 105, 32);
            Controls.Add(btnBack);
            AcceptButton = btnBack;
            CancelButton = btnBack;

            // The second text passes the view name, its scale as "1:N" (for example "1:50") and
            // the row count, which leaves out skipped entries.
            ObnevanTheme.Apply(this, title + " - table",
                view.Name + "   ·   1:" + view.Scale + "   ·   " + rows.Count + " " + noun);
        }
    }
}
