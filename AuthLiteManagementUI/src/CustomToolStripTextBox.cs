using System.Drawing;
using System.Windows.Forms;

namespace AuthLiteManagementUI {
    /// <summary>
    /// The tool strip text box the form's search boxes are made of.  It keeps the width it is
    /// given, where the platform (Mono) would size it to its text, to nothing when empty.
    /// </summary>
    public class CustomToolStripTextBox : ToolStripTextBox {
        public override Size GetPreferredSize(Size constrainingSize) {
            return new Size(Width, base.GetPreferredSize(constrainingSize).Height);
        }
    }

    /// <summary>
    /// The tool strip text box into which an OTP is typed (or sent by a key) to find its key.
    /// </summary>
    public class FindOtpToolStripTextBox : CustomToolStripTextBox {
    }
}
