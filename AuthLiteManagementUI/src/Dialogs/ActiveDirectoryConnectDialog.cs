using System.Windows.Forms;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;

namespace AuthLiteManagementUI {
    /// <summary>
    /// Asks for the domain controller, credentials and AuthLite partition to connect to.  Fields
    /// left blank take the configuration's defaults (this machine, the current user, the
    /// partition under the computer's domain).
    /// </summary>
    public class ActiveDirectoryConnectDialog : FieldDialog {
        readonly TextBox dcNameTextBox;
        readonly TextBox usernameTextBox;
        readonly TextBox passwordTextBox;
        readonly TextBox partitionTextBox;

        public ActiveDirectoryConnectDialog() : base("Connect to Active Directory") {
            dcNameTextBox = AddField("Domain controller:", "", false);
            usernameTextBox = AddField("Username:", "", false);
            passwordTextBox = AddField("Password:", "", false);
            passwordTextBox.UseSystemPasswordChar = true;
            partitionTextBox = AddField("Partition:", "", false);
            AddButtons(true);
        }

        /// <summary>
        /// The configuration made from the dialog's fields.
        /// </summary>
        public ActiveDirectoryDataStoreConfiguration Config {
            get {
                ActiveDirectoryDataStoreConfiguration config = new ActiveDirectoryDataStoreConfiguration();
                config.DomainControllerName = dcNameTextBox.Text;
                config.DomainControllerUsername = usernameTextBox.Text;
                config.DomainControllerPassword = passwordTextBox.Text;
                config.PartitionName = partitionTextBox.Text;
                return config;
            }
        }
    }
}
