/*
 * Shows report lines in a 200-pixel-high list box with only an OK button; lines are added after
 * construction, one at a time or from any sequence.
 */
using System.Collections;
using System.Windows.Forms;

namespace AuthLiteManagementUI {
    /// <summary>
    /// Lists the lines of an import or export report.
    /// </summary>
    public class ImportExportReportDialog : FieldDialog {
        readonly ListBox lines = new ListBox();

        public ImportExportReportDialog() : base("Import/Export Report") {
            // Long lines scroll sideways rather than being cut off at the 300-pixel field width.
            lines.HorizontalScrollbar = true;
            AddControl("Report:", lines, 200);
            AddButtons(false);
        }

        public void AddLine(string line) {
            lines.Items.Add(line);
        }

        public void AddLines(IEnumerable newLines) {
            foreach (object line in newLines) {
                lines.Items.Add(line);
            }
        }
    }
}
