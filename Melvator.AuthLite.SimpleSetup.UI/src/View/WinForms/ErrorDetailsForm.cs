/*
 * Builds a small dialog in code: a read-only multiline text box above one Close button, both
 * anchored so they follow the form's edges when it is resized. The button's DialogResult is OK, so
 * ShowDialog returns OK when it closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Melvator.AuthLite.SimpleSetup.UI.View.WinForms
{
    /// <summary>
    /// Shows the full text of an error, to read or copy.
    /// </summary>
    public class ErrorDetailsForm : Form
    {
        private readonly TextBox detailsTextBox = new TextBox();
        private readonly Button closeButton = new Button();

        public ErrorDetailsForm()
        {
            Text = "Error Details";
            ClientSize = new Size(520, 300);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            detailsTextBox.Multiline = true;
            detailsTextBox.ReadOnly = true;
            detailsTextBox.ScrollBars = ScrollBars.Vertical;
            // 8-pixel margins: 8 + 504 + 8 = 520, the client width, and the box ends at 8 + 252 =
            // 260, leaving room for the button.
            detailsTextBox.SetBounds(8, 8, 504, 252);
            detailsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            closeButton.Text = "&Close";
            closeButton.DialogResult = DialogResult.OK;
            // The right edge 437 + 75 = 512 lines up with the text box; the bottom edge 268 + 23 =
            // 291 leaves 9 pixels to the 300 client height.
            closeButton.SetBounds(437, 268, 75, 23);
            closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Controls.Add(detailsTextBox);
            Controls.Add(closeButton);
            // Enter and Escape both close the form through the same button.
            AcceptButton = closeButton;
            CancelButton = closeButton;
        }

        public string ErrorDetails
        {
            get { return detailsTextBox.Text; }
            set { detailsTextBox.Text = value; }
        }
    }
}
