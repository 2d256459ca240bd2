namespace AuthLiteManagementUI {
    /// <summary>
    /// Names the program and its maker.
    /// </summary>
    public class AboutDialog : FieldDialog {
        public AboutDialog() : base("About AuthLite Data Manager") {
            AddField("Program:", "AuthLite Data Manager", true);
            AddField("Made by:", "Melvator Software", true);
            AddButtons(false);
        }
    }
}
