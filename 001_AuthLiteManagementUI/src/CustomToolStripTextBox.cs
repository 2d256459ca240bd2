using System.Windows.Forms;

namespace AuthLiteManagementUI {
    /// <summary>
    /// The tool strip text box the form's search boxes are made of.
    /// </summary>
    public class CustomToolStripTextBox : ToolStripTextBox {
    }

    /// <summary>
    /// The tool strip text box into which an OTP is typed (or sent by a key) to find its key.
    /// </summary>
    public class FindOtpToolStripTextBox : CustomToolStripTextBox {
    }
}
