namespace AuthLiteManagementUI {
    partial class AuthLiteManagementForm {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AuthLiteManagementForm));
            System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("Domains", 4, 4);
            System.Windows.Forms.TreeNode treeNode2 = new System.Windows.Forms.TreeNode("AuthLite", 2, 2, new System.Windows.Forms.TreeNode[] {
            treeNode1});
            this.mainMenuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.connectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.connectCurrentPartitionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.connectToToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.localRegistryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.reassignKeysToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.importKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dEBUGToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.add600HashesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.add2000HashesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mainStatusStrip = new System.Windows.Forms.StatusStrip();
            this.connectionStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.mainToolStrip = new System.Windows.Forms.ToolStrip();
            this.toolStripRefreshButton = new System.Windows.Forms.ToolStripButton();
            this.deleteKeysButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.findOtpTextBox = new AuthLiteManagementUI.FindOtpToolStripTextBox();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSearchButton = new System.Windows.Forms.ToolStripButton();
            this.searchToolStripLabel = new System.Windows.Forms.ToolStripLabel();
            this.quickSearchTextBox = new AuthLiteManagementUI.CustomToolStripTextBox();
            this.quickSearchFieldDropdown = new System.Windows.Forms.ToolStripDropDownButton();
            this.allFieldsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.usernameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.domainToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.keyIDToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.modeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.oTPCounterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lastModifiedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.changeViewToolStripSplitButton = new System.Windows.Forms.ToolStripSplitButton();
            this.iconsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.listToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.detailToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.usersTreeView = new System.Windows.Forms.TreeView();
            this.smallUserImages = new System.Windows.Forms.ImageList(this.components);
            this.usersListView = new System.Windows.Forms.ListView();
            this.usernameColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.domainnameColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.keyIdColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.modeColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.otpCounterColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.lastModifiedColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.largeUserImages = new System.Windows.Forms.ImageList(this.components);
            this.dataStoreWorker = new System.ComponentModel.BackgroundWorker();
            this.searchWorker = new System.ComponentModel.BackgroundWorker();
            this.keyContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.reassignToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.propertiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.importExportWorker = new System.ComponentModel.BackgroundWorker();
            this.importFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.mainMenuStrip.SuspendLayout();
            this.mainStatusStrip.SuspendLayout();
            this.mainToolStrip.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.keyContextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenuStrip
            // 
            this.mainMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.viewToolStripMenuItem,
            this.helpToolStripMenuItem,
            this.dEBUGToolStripMenuItem});
            this.mainMenuStrip.Location = new System.Drawing.Point(0, 0);
            this.mainMenuStrip.Name = "mainMenuStrip";
            this.mainMenuStrip.Size = new System.Drawing.Size(821, 24);
            this.mainMenuStrip.TabIndex = 0;
            this.mainMenuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectToolStripMenuItem,
            this.disconnectToolStripMenuItem,
            this.toolStripSeparator3,
            this.reassignKeysToolStripMenuItem1,
            this.deleteKeysToolStripMenuItem,
            this.exportKeysToolStripMenuItem,
            this.importKeysToolStripMenuItem,
            this.toolStripSeparator5,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // connectToolStripMenuItem
            // 
            this.connectToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectCurrentPartitionToolStripMenuItem,
            this.connectToToolStripMenuItem,
            this.localRegistryToolStripMenuItem});
            this.connectToolStripMenuItem.Name = "connectToolStripMenuItem";
            this.connectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.connectToolStripMenuItem.Text = "&Connect";
            // 
            // connectCurrentPartitionToolStripMenuItem
            // 
            this.connectCurrentPartitionToolStripMenuItem.Name = "connectCurrentPartitionToolStripMenuItem";
            this.connectCurrentPartitionToolStripMenuItem.Size = new System.Drawing.Size(248, 22);
            this.connectCurrentPartitionToolStripMenuItem.Text = "&Current Active Directory Partition";
            this.connectCurrentPartitionToolStripMenuItem.Click += new System.EventHandler(this.connectCurrentPartitionToolStripMenuItem_Click);
            // 
            // connectToToolStripMenuItem
            // 
            this.connectToToolStripMenuItem.Name = "connectToToolStripMenuItem";
            this.connectToToolStripMenuItem.Size = new System.Drawing.Size(248, 22);
            this.connectToToolStripMenuItem.Text = "&Other Active Directory Partition...";
            this.connectToToolStripMenuItem.Click += new System.EventHandler(this.connectToToolStripMenuItem_Click);
            // 
            // localRegistryToolStripMenuItem
            // 
            this.localRegistryToolStripMenuItem.Name = "localRegistryToolStripMenuItem";
            this.localRegistryToolStripMenuItem.Size = new System.Drawing.Size(248, 22);
            this.localRegistryToolStripMenuItem.Text = "&Local Registry";
            this.localRegistryToolStripMenuItem.Click += new System.EventHandler(this.localRegistryToolStripMenuItem_Click);
            // 
            // disconnectToolStripMenuItem
            // 
            this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
            this.disconnectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.disconnectToolStripMenuItem.Text = "&Disconnect";
            this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(162, 6);
            // 
            // reassignKeysToolStripMenuItem1
            // 
            this.reassignKeysToolStripMenuItem1.Name = "reassignKeysToolStripMenuItem1";
            this.reassignKeysToolStripMenuItem1.Size = new System.Drawing.Size(165, 22);
            this.reassignKeysToolStripMenuItem1.Text = "Re&assign keys...";
            this.reassignKeysToolStripMenuItem1.Click += new System.EventHandler(this.reassignKeysToolStripMenuItem1_Click);
            // 
            // deleteKeysToolStripMenuItem
            // 
            this.deleteKeysToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("deleteKeysToolStripMenuItem.Image")));
            this.deleteKeysToolStripMenuItem.Name = "deleteKeysToolStripMenuItem";
            this.deleteKeysToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.deleteKeysToolStripMenuItem.Text = "D&elete keys...";
            this.deleteKeysToolStripMenuItem.Click += new System.EventHandler(this.deleteKeysToolStripMenuItem_Click);
            // 
            // exportKeysToolStripMenuItem
            // 
            this.exportKeysToolStripMenuItem.Name = "exportKeysToolStripMenuItem";
            this.exportKeysToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.exportKeysToolStripMenuItem.Text = "Ex&port keys...";
            this.exportKeysToolStripMenuItem.Click += new System.EventHandler(this.exportKeysToolStripMenuItem_Click);
            // 
            // importKeysToolStripMenuItem
            // 
            this.importKeysToolStripMenuItem.Name = "importKeysToolStripMenuItem";
            this.importKeysToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.importKeysToolStripMenuItem.Text = "&Import keys...";
            this.importKeysToolStripMenuItem.Click += new System.EventHandler(this.importKeysToolStripMenuItem_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(162, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.refreshToolStripMenuItem});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Size = new System.Drawing.Size(41, 20);
            this.viewToolStripMenuItem.Text = "&View";
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(142, 22);
            this.refreshToolStripMenuItem.Text = "&Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
            this.aboutToolStripMenuItem.Text = "&About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // dEBUGToolStripMenuItem
            // 
            this.dEBUGToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.add600HashesToolStripMenuItem,
            this.add2000HashesToolStripMenuItem});
            this.dEBUGToolStripMenuItem.Name = "dEBUGToolStripMenuItem";
            this.dEBUGToolStripMenuItem.Size = new System.Drawing.Size(52, 20);
            this.dEBUGToolStripMenuItem.Text = "DEBUG";
            this.dEBUGToolStripMenuItem.Visible = false;
            // 
            // add600HashesToolStripMenuItem
            // 
            this.add600HashesToolStripMenuItem.Name = "add600HashesToolStripMenuItem";
            this.add600HashesToolStripMenuItem.Size = new System.Drawing.Size(169, 22);
            this.add600HashesToolStripMenuItem.Text = "Add 600 Hashes";
            this.add600HashesToolStripMenuItem.Click += new System.EventHandler(this.add600HashesToolStripMenuItem_Click);
            // 
            // add2000HashesToolStripMenuItem
            // 
            this.add2000HashesToolStripMenuItem.Name = "add2000HashesToolStripMenuItem";
            this.add2000HashesToolStripMenuItem.Size = new System.Drawing.Size(169, 22);
            this.add2000HashesToolStripMenuItem.Text = "Add 2000 Hashes";
            this.add2000HashesToolStripMenuItem.Click += new System.EventHandler(this.add2000HashesToolStripMenuItem_Click);
            // 
            // mainStatusStrip
            // 
            this.mainStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectionStatusLabel,
            this.toolStripStatusLabel,
            this.statusProgressBar});
            this.mainStatusStrip.Location = new System.Drawing.Point(0, 467);
            this.mainStatusStrip.Name = "mainStatusStrip";
            this.mainStatusStrip.Size = new System.Drawing.Size(821, 22);
            this.mainStatusStrip.TabIndex = 1;
            this.mainStatusStrip.Text = "statusStrip1";
            // 
            // connectionStatusLabel
            // 
            this.connectionStatusLabel.ForeColor = System.Drawing.Color.Yellow;
            this.connectionStatusLabel.Name = "connectionStatusLabel";
            this.connectionStatusLabel.Size = new System.Drawing.Size(764, 17);
            this.connectionStatusLabel.Spring = true;
            this.connectionStatusLabel.Text = "Disconnected.";
            this.connectionStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Size = new System.Drawing.Size(42, 17);
            this.toolStripStatusLabel.Text = "Ready.";
            this.toolStripStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // statusProgressBar
            // 
            this.statusProgressBar.Name = "statusProgressBar";
            this.statusProgressBar.Size = new System.Drawing.Size(100, 16);
            this.statusProgressBar.Visible = false;
            // 
            // mainToolStrip
            // 
            this.mainToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripRefreshButton,
            this.deleteKeysButton,
            this.toolStripSeparator1,
            this.toolStripLabel1,
            this.findOtpTextBox,
            this.toolStripSeparator4,
            this.toolStripSearchButton,
            this.searchToolStripLabel,
            this.quickSearchTextBox,
            this.quickSearchFieldDropdown,
            this.toolStripSeparator2,
            this.changeViewToolStripSplitButton});
            this.mainToolStrip.Location = new System.Drawing.Point(0, 24);
            this.mainToolStrip.Name = "mainToolStrip";
            this.mainToolStrip.Size = new System.Drawing.Size(821, 25);
            this.mainToolStrip.TabIndex = 2;
            this.mainToolStrip.Text = "toolStrip1";
            // 
            // toolStripRefreshButton
            // 
            this.toolStripRefreshButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripRefreshButton.Image = ((System.Drawing.Image)(resources.GetObject("toolStripRefreshButton.Image")));
            this.toolStripRefreshButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripRefreshButton.Name = "toolStripRefreshButton";
            this.toolStripRefreshButton.Size = new System.Drawing.Size(23, 22);
            this.toolStripRefreshButton.Text = "Refresh";
            this.toolStripRefreshButton.Click += new System.EventHandler(this.toolStripRefreshButton_Click);
            // 
            // deleteKeysButton
            // 
            this.deleteKeysButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.deleteKeysButton.Enabled = false;
            this.deleteKeysButton.Image = ((System.Drawing.Image)(resources.GetObject("deleteKeysButton.Image")));
            this.deleteKeysButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.deleteKeysButton.Name = "deleteKeysButton";
            this.deleteKeysButton.Size = new System.Drawing.Size(23, 22);
            this.deleteKeysButton.Text = "Delete Keys";
            this.deleteKeysButton.Click += new System.EventHandler(this.deleteKeysButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(54, 22);
            this.toolStripLabel1.Text = "Find OTP:";
            // 
            // findOtpTextBox
            // 
            this.findOtpTextBox.Name = "findOtpTextBox";
            this.findOtpTextBox.Size = new System.Drawing.Size(100, 25);
            this.findOtpTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.findOtpTextBox_KeyDown);
            this.findOtpTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.findOtpTextBox_KeyUp);
            this.findOtpTextBox.Click += new System.EventHandler(this.findOtpTextBox_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripSearchButton
            // 
            this.toolStripSearchButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripSearchButton.Image = ((System.Drawing.Image)(resources.GetObject("toolStripSearchButton.Image")));
            this.toolStripSearchButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripSearchButton.Name = "toolStripSearchButton";
            this.toolStripSearchButton.Size = new System.Drawing.Size(23, 22);
            this.toolStripSearchButton.Text = "Search";
            this.toolStripSearchButton.Click += new System.EventHandler(this.toolStripSearchButton_Click);
            // 
            // searchToolStripLabel
            // 
            this.searchToolStripLabel.Name = "searchToolStripLabel";
            this.searchToolStripLabel.Size = new System.Drawing.Size(44, 22);
            this.searchToolStripLabel.Text = "Search:";
            // 
            // quickSearchTextBox
            // 
            this.quickSearchTextBox.Name = "quickSearchTextBox";
            this.quickSearchTextBox.Size = new System.Drawing.Size(100, 25);
            this.quickSearchTextBox.ToolTipText = "Search";
            this.quickSearchTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.quickSearchTextBox_KeyDown);
            this.quickSearchTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.quickSearchTextBox_KeyUp);
            this.quickSearchTextBox.Click += new System.EventHandler(this.quickSearchTextBox_Click);
            // 
            // quickSearchFieldDropdown
            // 
            this.quickSearchFieldDropdown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.quickSearchFieldDropdown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.allFieldsToolStripMenuItem,
            this.usernameToolStripMenuItem,
            this.domainToolStripMenuItem,
            this.keyIDToolStripMenuItem,
            this.modeToolStripMenuItem,
            this.oTPCounterToolStripMenuItem,
            this.lastModifiedToolStripMenuItem});
            this.quickSearchFieldDropdown.Image = ((System.Drawing.Image)(resources.GetObject("quickSearchFieldDropdown.Image")));
            this.quickSearchFieldDropdown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.quickSearchFieldDropdown.Name = "quickSearchFieldDropdown";
            this.quickSearchFieldDropdown.Size = new System.Drawing.Size(61, 22);
            this.quickSearchFieldDropdown.Text = "All Fields";
            this.quickSearchFieldDropdown.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.quickSearchField_DropDownItemClicked);
            // 
            // allFieldsToolStripMenuItem
            // 
            this.allFieldsToolStripMenuItem.Checked = true;
            this.allFieldsToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.allFieldsToolStripMenuItem.Name = "allFieldsToolStripMenuItem";
            this.allFieldsToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.allFieldsToolStripMenuItem.Tag = "All";
            this.allFieldsToolStripMenuItem.Text = "&All Fields";
            // 
            // usernameToolStripMenuItem
            // 
            this.usernameToolStripMenuItem.Name = "usernameToolStripMenuItem";
            this.usernameToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.usernameToolStripMenuItem.Tag = "Username";
            this.usernameToolStripMenuItem.Text = "&Username";
            // 
            // domainToolStripMenuItem
            // 
            this.domainToolStripMenuItem.Name = "domainToolStripMenuItem";
            this.domainToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.domainToolStripMenuItem.Tag = "Domain";
            this.domainToolStripMenuItem.Text = "&Domain";
            // 
            // keyIDToolStripMenuItem
            // 
            this.keyIDToolStripMenuItem.Name = "keyIDToolStripMenuItem";
            this.keyIDToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.keyIDToolStripMenuItem.Tag = "PublicId";
            this.keyIDToolStripMenuItem.Text = "&Key ID";
            // 
            // modeToolStripMenuItem
            // 
            this.modeToolStripMenuItem.Name = "modeToolStripMenuItem";
            this.modeToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.modeToolStripMenuItem.Tag = "KeyMode";
            this.modeToolStripMenuItem.Text = "&Mode";
            // 
            // oTPCounterToolStripMenuItem
            // 
            this.oTPCounterToolStripMenuItem.Name = "oTPCounterToolStripMenuItem";
            this.oTPCounterToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.oTPCounterToolStripMenuItem.Tag = "OtpCounter";
            this.oTPCounterToolStripMenuItem.Text = "&OTP Counter";
            // 
            // lastModifiedToolStripMenuItem
            // 
            this.lastModifiedToolStripMenuItem.Name = "lastModifiedToolStripMenuItem";
            this.lastModifiedToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.lastModifiedToolStripMenuItem.Tag = "LastModified";
            this.lastModifiedToolStripMenuItem.Text = "&Last Modified";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // changeViewToolStripSplitButton
            // 
            this.changeViewToolStripSplitButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.changeViewToolStripSplitButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.iconsToolStripMenuItem,
            this.listToolStripMenuItem,
            this.detailToolStripMenuItem,
            this.tilesToolStripMenuItem});
            this.changeViewToolStripSplitButton.Image = ((System.Drawing.Image)(resources.GetObject("changeViewToolStripSplitButton.Image")));
            this.changeViewToolStripSplitButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.changeViewToolStripSplitButton.Name = "changeViewToolStripSplitButton";
            this.changeViewToolStripSplitButton.Size = new System.Drawing.Size(32, 22);
            this.changeViewToolStripSplitButton.Text = "toolStripSplitButton1";
            this.changeViewToolStripSplitButton.ToolTipText = "Views";
            this.changeViewToolStripSplitButton.ButtonClick += new System.EventHandler(this.changeViewToolStripSplitButton_ButtonClick);
            this.changeViewToolStripSplitButton.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.changeViewToolStripSplitButton_DropDownItemClicked);
            // 
            // iconsToolStripMenuItem
            // 
            this.iconsToolStripMenuItem.Name = "iconsToolStripMenuItem";
            this.iconsToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
            this.iconsToolStripMenuItem.Tag = "LargeIcon";
            this.iconsToolStripMenuItem.Text = "Ico&ns";
            this.iconsToolStripMenuItem.Visible = false;
            // 
            // listToolStripMenuItem
            // 
            this.listToolStripMenuItem.Name = "listToolStripMenuItem";
            this.listToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
            this.listToolStripMenuItem.Tag = "SmallIcon";
            this.listToolStripMenuItem.Text = "&List";
            this.listToolStripMenuItem.Visible = false;
            // 
            // detailToolStripMenuItem
            // 
            this.detailToolStripMenuItem.Checked = true;
            this.detailToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.detailToolStripMenuItem.Name = "detailToolStripMenuItem";
            this.detailToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
            this.detailToolStripMenuItem.Tag = "Details";
            this.detailToolStripMenuItem.Text = "&Details";
            // 
            // tilesToolStripMenuItem
            // 
            this.tilesToolStripMenuItem.Name = "tilesToolStripMenuItem";
            this.tilesToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
            this.tilesToolStripMenuItem.Tag = "Tile";
            this.tilesToolStripMenuItem.Text = "&Tiles";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 49);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.usersTreeView);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.usersListView);
            this.splitContainer1.Size = new System.Drawing.Size(821, 418);
            this.splitContainer1.SplitterDistance = 167;
            this.splitContainer1.TabIndex = 3;
            // 
            // usersTreeView
            // 
            this.usersTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.usersTreeView.HideSelection = false;
            this.usersTreeView.ImageIndex = 0;
            this.usersTreeView.ImageList = this.smallUserImages;
            this.usersTreeView.Location = new System.Drawing.Point(0, 0);
            this.usersTreeView.Name = "usersTreeView";
            treeNode1.ImageIndex = 4;
            treeNode1.Name = "Domains";
            treeNode1.SelectedImageIndex = 4;
            treeNode1.Text = "Domains";
            treeNode2.ImageIndex = 2;
            treeNode2.Name = "AuthLite";
            treeNode2.SelectedImageIndex = 2;
            treeNode2.Text = "AuthLite";
            this.usersTreeView.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode2});
            this.usersTreeView.SelectedImageIndex = 0;
            this.usersTreeView.Size = new System.Drawing.Size(167, 418);
            this.usersTreeView.TabIndex = 0;
            this.usersTreeView.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.usersTreeView_NodeMouseDoubleClick);
            this.usersTreeView.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.usersTreeView_MouseDoubleClick);
            this.usersTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.usersTreeView_AfterSelect);
            this.usersTreeView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.usersTreeView_NodeMouseClick);
            // 
            // smallUserImages
            // 
            this.smallUserImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("smallUserImages.ImageStream")));
            this.smallUserImages.TransparentColor = System.Drawing.Color.Transparent;
            this.smallUserImages.Images.SetKeyName(0, "split_key_16.png");
            this.smallUserImages.Images.SetKeyName(1, "integrated_key_16.png");
            this.smallUserImages.Images.SetKeyName(2, "melvator_logo_16.png");
            this.smallUserImages.Images.SetKeyName(3, "address_16.png");
            this.smallUserImages.Images.SetKeyName(4, "globe_16.png");
            this.smallUserImages.Images.SetKeyName(5, "users_16.png");
            this.smallUserImages.Images.SetKeyName(6, "user_32.png");
            this.smallUserImages.Images.SetKeyName(7, "search_32.png");
            this.smallUserImages.Images.SetKeyName(8, "clear_search_32.png");
            // 
            // usersListView
            // 
            this.usersListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.usernameColumnHeader,
            this.domainnameColumnHeader,
            this.keyIdColumnHeader,
            this.modeColumnHeader,
            this.otpCounterColumnHeader,
            this.lastModifiedColumnHeader});
            this.usersListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.usersListView.FullRowSelect = true;
            this.usersListView.HideSelection = false;
            this.usersListView.LargeImageList = this.largeUserImages;
            this.usersListView.Location = new System.Drawing.Point(0, 0);
            this.usersListView.Name = "usersListView";
            this.usersListView.Size = new System.Drawing.Size(650, 418);
            this.usersListView.SmallImageList = this.smallUserImages;
            this.usersListView.TabIndex = 0;
            this.usersListView.TileSize = new System.Drawing.Size(300, 80);
            this.usersListView.UseCompatibleStateImageBehavior = false;
            this.usersListView.View = System.Windows.Forms.View.Details;
            this.usersListView.ItemActivate += new System.EventHandler(this.usersListView_ItemActivate);
            this.usersListView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.usersListView_MouseClick);
            this.usersListView.SelectedIndexChanged += new System.EventHandler(this.usersListView_SelectedIndexChanged);
            this.usersListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.usersListView_ColumnClick);
            this.usersListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.usersListView_KeyUp);
            // 
            // usernameColumnHeader
            // 
            this.usernameColumnHeader.Text = "Username";
            this.usernameColumnHeader.Width = 80;
            // 
            // domainnameColumnHeader
            // 
            this.domainnameColumnHeader.Text = "Domain";
            this.domainnameColumnHeader.Width = 80;
            // 
            // keyIdColumnHeader
            // 
            this.keyIdColumnHeader.Text = "Key ID";
            this.keyIdColumnHeader.Width = 215;
            // 
            // modeColumnHeader
            // 
            this.modeColumnHeader.Text = "Mode";
            // 
            // otpCounterColumnHeader
            // 
            this.otpCounterColumnHeader.Text = "OTP Counter";
            this.otpCounterColumnHeader.Width = 80;
            // 
            // lastModifiedColumnHeader
            // 
            this.lastModifiedColumnHeader.Text = "Last Modified";
            this.lastModifiedColumnHeader.Width = 112;
            // 
            // largeUserImages
            // 
            this.largeUserImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("largeUserImages.ImageStream")));
            this.largeUserImages.TransparentColor = System.Drawing.Color.Transparent;
            this.largeUserImages.Images.SetKeyName(0, "split_key_64.png");
            this.largeUserImages.Images.SetKeyName(1, "integrated_key_64.png");
            // 
            // dataStoreWorker
            // 
            this.dataStoreWorker.WorkerReportsProgress = true;
            this.dataStoreWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.dataStoreWorker_DoWork);
            this.dataStoreWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.dataStoreWorker_RunWorkerCompleted);
            this.dataStoreWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.dataStoreWorker_ProgressChanged);
            // 
            // searchWorker
            // 
            this.searchWorker.WorkerReportsProgress = true;
            this.searchWorker.WorkerSupportsCancellation = true;
            this.searchWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.searchWorker_DoWork);
            this.searchWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.searchWorker_RunWorkerCompleted);
            // 
            // keyContextMenu
            // 
            this.keyContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.reassignToolStripMenuItem,
            this.deleteToolStripMenuItem,
            this.exportToolStripMenuItem,
            this.toolStripSeparator6,
            this.propertiesToolStripMenuItem});
            this.keyContextMenu.Name = "keyContextMenu";
            this.keyContextMenu.Size = new System.Drawing.Size(141, 98);
            this.keyContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.keyContextMenu_Opening);
            // 
            // reassignToolStripMenuItem
            // 
            this.reassignToolStripMenuItem.Name = "reassignToolStripMenuItem";
            this.reassignToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            this.reassignToolStripMenuItem.Text = "Re&assign...";
            this.reassignToolStripMenuItem.Click += new System.EventHandler(this.reassignToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("deleteToolStripMenuItem.Image")));
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            this.deleteToolStripMenuItem.Text = "&Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // exportToolStripMenuItem
            // 
            this.exportToolStripMenuItem.Name = "exportToolStripMenuItem";
            this.exportToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            this.exportToolStripMenuItem.Text = "Ex&port...";
            this.exportToolStripMenuItem.Click += new System.EventHandler(this.exportToolStripMenuItem_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(137, 6);
            // 
            // propertiesToolStripMenuItem
            // 
            this.propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
            this.propertiesToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            this.propertiesToolStripMenuItem.Text = "P&roperties";
            this.propertiesToolStripMenuItem.Click += new System.EventHandler(this.propertiesToolStripMenuItem_Click);
            // 
            // exportFileDialog
            // 
            this.exportFileDialog.DefaultExt = "xml";
            this.exportFileDialog.FileName = "AuthLite Data.xml";
            this.exportFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            this.exportFileDialog.Title = "Export AuthLite Keys";
            // 
            // importExportWorker
            // 
            this.importExportWorker.WorkerReportsProgress = true;
            this.importExportWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.importExportWorker_DoWork);
            this.importExportWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.importExportWorker_RunWorkerCompleted);
            this.importExportWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.importExportWorker_ProgressChanged);
            // 
            // importFileDialog
            // 
            this.importFileDialog.DefaultExt = "xml";
            this.importFileDialog.FileName = "AuthLite Data.xml";
            this.importFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            this.importFileDialog.Title = "Import AuthLite Data";
            // 
            // AuthLiteManagementForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(821, 489);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.mainToolStrip);
            this.Controls.Add(this.mainStatusStrip);
            this.Controls.Add(this.mainMenuStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.mainMenuStrip;
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "AuthLiteManagementForm";
            this.Text = "AuthLite Data Manager";
            this.Load += new System.EventHandler(this.AuthLiteManagementForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AuthLiteManagementForm_FormClosing);
            this.mainMenuStrip.ResumeLayout(false);
            this.mainMenuStrip.PerformLayout();
            this.mainStatusStrip.ResumeLayout(false);
            this.mainStatusStrip.PerformLayout();
            this.mainToolStrip.ResumeLayout(false);
            this.mainToolStrip.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.keyContextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip mainMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.StatusStrip mainStatusStrip;
        private System.Windows.Forms.ToolStrip mainToolStrip;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListView usersListView;
        private System.Windows.Forms.ColumnHeader usernameColumnHeader;
        private System.Windows.Forms.ColumnHeader domainnameColumnHeader;
        private System.Windows.Forms.ColumnHeader keyIdColumnHeader;
        private System.Windows.Forms.ColumnHeader modeColumnHeader;
        private System.Windows.Forms.ColumnHeader otpCounterColumnHeader;
        private System.ComponentModel.BackgroundWorker dataStoreWorker;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
        private System.Windows.Forms.ToolStripSplitButton changeViewToolStripSplitButton;
        private System.Windows.Forms.ToolStripMenuItem detailToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem iconsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem listToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tilesToolStripMenuItem;
        private System.Windows.Forms.ImageList smallUserImages;
        private System.Windows.Forms.ImageList largeUserImages;
        private System.Windows.Forms.ColumnHeader lastModifiedColumnHeader;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripDropDownButton quickSearchFieldDropdown;
        private System.Windows.Forms.ToolStripMenuItem allFieldsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem usernameToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem domainToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem keyIDToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem modeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem oTPCounterToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem lastModifiedToolStripMenuItem;
        private System.ComponentModel.BackgroundWorker searchWorker;
        private AuthLiteManagementUI.CustomToolStripTextBox quickSearchTextBox;
        private System.Windows.Forms.ToolStripStatusLabel connectionStatusLabel;
        private System.Windows.Forms.ToolStripProgressBar statusProgressBar;
        private System.Windows.Forms.ToolStripMenuItem connectToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem disconnectToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripLabel searchToolStripLabel;
        private System.Windows.Forms.ToolStripMenuItem dEBUGToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem add600HashesToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton deleteKeysButton;
        private System.Windows.Forms.ToolStripMenuItem deleteKeysToolStripMenuItem;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private AuthLiteManagementUI.FindOtpToolStripTextBox findOtpTextBox;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.TreeView usersTreeView;
        private System.Windows.Forms.ToolStripButton toolStripSearchButton;
        private System.Windows.Forms.ToolStripButton toolStripRefreshButton;
        private System.Windows.Forms.ContextMenuStrip keyContextMenu;
        private System.Windows.Forms.ToolStripMenuItem propertiesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripMenuItem reassignToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem reassignKeysToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem connectCurrentPartitionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem localRegistryToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem connectToToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exportKeysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem importKeysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exportToolStripMenuItem;
        private System.Windows.Forms.SaveFileDialog exportFileDialog;
        private System.ComponentModel.BackgroundWorker importExportWorker;
        private System.Windows.Forms.ToolStripMenuItem add2000HashesToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog importFileDialog;
    }
}
