/*
 * Builds a read-only view of one list view item. The username is the item's own text; domain, mode
 * and last-modified text come from the sub-items at their AuthLiteColumns indexes; key ID, OTP
 * counter and timestamp come from the item's key data.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AuthLiteManagementUI {
    /// <summary>
    /// Shows one key's fields, under the large image of its mode (split or integrated).
    /// </summary>
    public class KeyPropertyDialog : FieldDialog {
        public KeyPropertyDialog(AuthLiteKeyListViewItem item, Image splitImage, Image integratedImage)
            : base("Key Properties") {
            PictureBox picture = new PictureBox();
            picture.Image = item.IsIntegrated ? integratedImage : splitImage;
            // An empty label keeps the image in the field column, on a row 64 pixels high.
            AddControl("", picture, 64);
            AddField("Username:", item.Text, true);
            AddField("Domain:", item.SubItems[(int)AuthLiteColumns.Domain].Text, true);
            AddField("Key ID:", item.Data.PublicId, true);
            AddField("Mode:", item.SubItems[(int)AuthLiteColumns.KeyMode].Text, true);
            AddField("OTP Counter:", Convert.ToString(item.Data.OtpCounter), true);
            AddField("Timestamp:", Convert.ToString(item.Data.Timestamp), true);
            AddField("Last Modified:", item.SubItems[(int)AuthLiteColumns.LastModified].Text, true);
            AddButtons(false);
        }
    }
}
