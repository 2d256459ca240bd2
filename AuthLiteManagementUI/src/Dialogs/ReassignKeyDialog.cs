/*
 * Prefills the username and domain from the first of the given keys, so the collection must hold
 * at least one. On OK, each key's user and domain are written to the data store in turn. A data
 * store failure shows its message and keeps the dialog open, and keys written before the failure
 * stay reassigned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Melvator.AuthLite.DataStore;

namespace AuthLiteManagementUI {
    /// <summary>
    /// Assigns the given keys to the user and domain entered, in the data store.
    /// </summary>
    public class ReassignKeyDialog : FieldDialog {
        readonly IDataStore dataStore;
        readonly ICollection<AuthLiteKeyListViewItem> items;
        readonly TextBox usernameTextBox;
        readonly TextBox domainTextBox;

        public ReassignKeyDialog(IDataStore dataStore, ICollection<AuthLiteKeyListViewItem> items)
            : base(string.Format("Reassign {0} keys", items.Count)) {
            this.dataStore = dataStore;
            this.items = items;
            AuthLiteKey first = new List<AuthLiteKeyListViewItem>(items)[0].Data;
            usernameTextBox = AddField("Username:", first.Username, false);
            domainTextBox = AddField("Domain:", first.Domain, false);
            AddButtons(true);
            okButton.Click += delegate(object sender, EventArgs e) {
                try {
                    Reassign(usernameTextBox.Text, domainTextBox.Text);
                } catch (DataStoreException ex) {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The OK button has already set the dialog result to OK before this handler
                    // runs; resetting it to None keeps the dialog open for another try.
                    DialogResult = DialogResult.None;
                }
            };
        }

        /// <summary>
        /// Stores <paramref name="username"/> and <paramref name="domain"/> as every key's user.
        /// </summary>
        internal void Reassign(string username, string domain) {
            foreach (AuthLiteKeyListViewItem item in items) {
                // A fresh key carries only the new user, and the mask limits the write to those
                // two fields, so the counter and other stored fields stay as they were.
                AuthLiteKey key = new AuthLiteKey();
                key.Username = username;
                key.Domain = domain;
                dataStore.StoreAuthLiteKey(item.Data.PublicId, key, AuthLiteKey.Fields.Username | AuthLiteKey.Fields.Domain);
            }
        }
    }
}
