using System.Drawing;
using System.Windows.Forms;

namespace AuthLiteManagementUI {
    /// <summary>
    /// A fixed dialog of labelled fields above an OK button and, where asked, a Cancel button:
    /// the form the program's dialogs take.
    /// </summary>
    public class FieldDialog : Form {
        protected const int FieldLeft = 130;
        protected const int FieldWidth = 300;
        protected int nextTop = 12;
        protected readonly Button okButton = new Button();

        public FieldDialog(string title) {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            AcceptButton = CancelButton = okButton;
        }

        /// <summary>
        /// Adds a labelled text box; a read-only one can still be selected and copied.
        /// </summary>
        protected TextBox AddField(string label, string value, bool readOnly) {
            TextBox textBox = new TextBox();
            textBox.Text = value;
            textBox.ReadOnly = readOnly;
            AddControl(label, textBox, 20);
            return textBox;
        }

        protected void AddControl(string label, Control control, int height) {
            Label l = new Label();
            l.Text = label;
            l.SetBounds(12, nextTop + 3, FieldLeft - 16, 16);
            control.SetBounds(FieldLeft, nextTop, FieldWidth, height);
            Controls.Add(l);
            Controls.Add(control);
            nextTop += height + 6;
        }

        /// <summary>
        /// Places the OK button (and a Cancel button when <paramref name="withCancel"/>) below the
        /// fields and sizes the dialog to fit.
        /// </summary>
        protected void AddButtons(bool withCancel) {
            int right = FieldLeft + FieldWidth;
            if (withCancel) {
                Button cancelButton = new Button();
                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.SetBounds(right - 75, nextTop + 6, 75, 23);
                Controls.Add(cancelButton);
                CancelButton = cancelButton;
                right -= 81;
            }
            okButton.SetBounds(right - 75, nextTop + 6, 75, 23);
            Controls.Add(okButton);
            ClientSize = new Size(FieldLeft + FieldWidth + 12, nextTop + 41);
        }
    }
}
