using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;

using Melvator.Util;
using Melvator.YubiAuth;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.ActiveDirectory;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;
using Melvator.AuthLite.DataStore.WindowsRegistry;
using System.Security.Principal;


namespace AuthLiteManagementUI {
    public partial class AuthLiteManagementForm : Form {
        IDataStore dataStore = null;
        private AuthLiteColumns columnSort = AuthLiteColumns.None;
        private System.Windows.Forms.SortOrder currentSortOrder;

        AuthLiteColumns currentSearchField = AuthLiteColumns.All;

        string currentSearch;

        bool searchAgain;

        List<AuthLiteKeyListViewItem> allItems = new List<AuthLiteKeyListViewItem>();

        List<TreeNode> domainNodes = new List<TreeNode>();

        bool IsConnected {
            get {
                return dataStore != null;
            }
        }

        public void ConnectToRegistry() {
            dataStore = new RegistryDataStore();
            dataStore.Connect();
            connectionStatusLabel.Text = string.Format("Connected to local registry.");
            connectionStatusLabel.ForeColor = System.Drawing.Color.Green;
        }

        public void ConnectToActiveDirectory(ActiveDirectoryDataStoreConfiguration config) {
            try {
                ActiveDirectoryDataStore newStore = new ActiveDirectoryDataStore();
                newStore.Config = config;
                newStore.Connect();
                dataStore = newStore;
                connectionStatusLabel.Text = string.Format("Connected to {0}.", newStore.Config.DomainControllerName);
                connectionStatusLabel.ForeColor = System.Drawing.Color.Green;
            } catch (Exception e) {
                connectionStatusLabel.Text = e.Message.Trim();
                connectionStatusLabel.ForeColor = System.Drawing.Color.Red;
            }
        }

        public void ConnectToActiveDirectoryWithDefaults() {
            ConnectToActiveDirectory(new ActiveDirectoryDataStoreConfiguration());
        }

        public void Disconnect() {
            if (IsConnected) {
                DisposeUtil.SafeDispose(dataStore);
                dataStore = null;

                ClearViews();
                EnableKeyRequiredOperations(false);

                connectionStatusLabel.Text = "Disconnected.";
                connectionStatusLabel.ForeColor = System.Drawing.Color.Yellow;
            }
        }

        public void EnableKeyRequiredOperations(bool enabled) {
            exportKeysToolStripMenuItem.Enabled = enabled;
            importKeysToolStripMenuItem.Enabled = enabled;
            reassignKeysToolStripMenuItem1.Enabled = enabled;
            deleteKeysToolStripMenuItem.Enabled = enabled;
            refreshToolStripMenuItem.Enabled = enabled;
        }

        public void ClearViews() {
            usersListView.Items.Clear();
            usersTreeView.Nodes["AuthLite"].Nodes["Domains"].Nodes.Clear();
        }

        public void LazyConnect() {
            if (!IsConnected) {
                if (GuessDataStore()) {
                    ConnectToActiveDirectoryWithDefaults();
                } else {
                    ConnectToRegistry();
                }
            }
        }

        public bool GuessDataStore() {
            return !Environment.MachineName.Equals(Environment.UserDomainName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Initializes the AuthLite Management Form.
        /// </summary>
        public AuthLiteManagementForm() {
            InitializeComponent();
        }

        private void changeViewToolStripSplitButton_ButtonClick(object sender, EventArgs e) {
            foreach (ToolStripMenuItem item in changeViewToolStripSplitButton.DropDownItems) {
                item.Checked = false;
            }
            switch (usersListView.View) {
                case View.Details:
                    usersListView.View = View.Tile;
                    ((ToolStripMenuItem)changeViewToolStripSplitButton.DropDownItems[3]).Checked = true;
                    break;
                case View.Tile:
                    usersListView.View = View.Details;
                    ((ToolStripMenuItem)changeViewToolStripSplitButton.DropDownItems[2]).Checked = true;
                    break;
                default:
                    usersListView.View = View.Details;
                    ((ToolStripMenuItem)changeViewToolStripSplitButton.DropDownItems[2]).Checked = true;
                    break;
            }
        }

        private void changeViewToolStripSplitButton_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e) {
            foreach (ToolStripMenuItem item in changeViewToolStripSplitButton.DropDownItems) {
                item.Checked = (e.ClickedItem == item);
            }
            usersListView.View = (View)Enum.Parse(typeof(View), e.ClickedItem.Tag.ToString());
        }

        public void RefreshView() {
            EnableEverything(false);
            ClearViews();
            try {
                usersListView.BeginUpdate();
                usersTreeView.BeginUpdate();
                usersListView.Items.AddRange(allItems.ToArray());
                usersTreeView.Nodes["AuthLite"].Nodes["Domains"].Nodes.AddRange(domainNodes.ToArray());
                usersTreeView.Nodes["AuthLite"].Expand();
                usersTreeView.Nodes["AuthLite"].Nodes["Domains"].Expand();
                EnableKeyRequiredOperations(true);
            } finally {
                usersListView.EndUpdate();
                usersTreeView.EndUpdate();
                EnableEverything(true);
            }
        }

        private void EnableEverything(bool enabled) {
            this.UseWaitCursor = !enabled;
            usersTreeView.Enabled = enabled;
            usersListView.Enabled = enabled;
            mainMenuStrip.Enabled = enabled;
            mainToolStrip.Enabled = enabled;
        }

        void refreshToolStripMenuItem_Click(object sender, EventArgs e) {
            RefreshData();
        }

        public void RefreshData() {
            LazyConnect();
            if (!IsConnected) {
                return;
            }

            usersListView.SelectedItems.Clear();
            columnSort = AuthLiteColumns.None;
            currentSearch = null;
            quickSearchTextBox.Text = "";

            this.UseWaitCursor = true;
            usersTreeView.Enabled = false;
            usersListView.Enabled = false;
            mainMenuStrip.Enabled = false;
            mainToolStrip.Enabled = false;

            toolStripStatusLabel.Text = "Loading data...";
            statusProgressBar.Visible = true;
            statusProgressBar.Maximum = 100;
            statusProgressBar.Step = 1;
            statusProgressBar.Value = 0;
            dataStoreWorker.RunWorkerAsync();
        }

        void dataStoreWorker_DoWork(object sender, DoWorkEventArgs e) {
            IList<string> publicIds = dataStore.ListAuthLiteKeys();

            Dictionary<string, Dictionary<string, List<AuthLiteKeyListViewItem>>> domains = new Dictionary<string, Dictionary<string, List<AuthLiteKeyListViewItem>>>();

            allItems.Clear();
            domainNodes.Clear();

            for (int i = 0; i < publicIds.Count; i++) {
                string publicId = publicIds[i];

                AuthLiteKey key = dataStore.RetrieveAuthLiteKey(publicId, AuthLiteKey.Fields.All);
                AuthLiteHash hash = null;
                if (key.Username != null && key.Domain != null) {
                    hash = dataStore.RetrieveHash(key.Username, key.Domain);
                }
                dataStoreWorker.ReportProgress((int)(((double)(i + 1) / publicIds.Count) * 100), String.Format("Loaded {0} of {1}.", i + 1, publicIds.Count));

                AuthLiteKeyListViewItem item = new AuthLiteKeyListViewItem(
                    key,
                    hash != null);
                allItems.Add(item);

                string domainName = (key.Domain ?? "<not set>").ToLower();
                Dictionary<string, List<AuthLiteKeyListViewItem>> domain;
                if (!domains.ContainsKey(domainName)) {
                    domain = new Dictionary<string, List<AuthLiteKeyListViewItem>>();
                    domains[domainName] = domain;
                } else {
                    domain = domains[domainName];
                }

                string username = (key.Username ?? "<not set>").ToLower();
                List<AuthLiteKeyListViewItem> userArray;
                if (!domain.ContainsKey(username)) {
                    userArray = new List<AuthLiteKeyListViewItem>();
                    domain[username] = userArray;
                } else {
                    userArray = domain[username];
                }
                userArray.Add(item);
            }

            domainNodes = new List<TreeNode>(domains.Count);
            foreach (string domainKey in domains.Keys) {
                Dictionary<string, List<AuthLiteKeyListViewItem>> usernames = domains[domainKey];
                foreach (List<AuthLiteKeyListViewItem> userArray in usernames.Values) {
                    userArray.Sort(
                        delegate(AuthLiteKeyListViewItem left, AuthLiteKeyListViewItem right) {
                            return String.Compare(left.Data.PublicId, right.Data.PublicId, true);
                        }
                    );
                }
                string[] userKeys = new string[usernames.Keys.Count];
                usernames.Keys.CopyTo(userKeys, 0);
                Array.Sort(userKeys);

                TreeNode domainNode = new TreeNode(domainKey, 3, 3);
                domainNode.Name = domainKey;
                foreach (string userKey in userKeys) {
                    string username = usernames[userKey][0].Data.Username ?? "<not set>";
                    TreeNode userNode = new TreeNode(username, 6, 6);
                    userNode.Name = userNode.Text;

                    foreach (AuthLiteKeyListViewItem item in usernames[userKey]) {
                        int icon = item.IsIntegrated ? 1 : 0;
                        TreeNode keyIdNode = new TreeNode(item.Data.PublicId, icon, icon);
                        keyIdNode.Name = keyIdNode.Text;
                        keyIdNode.Tag = item.Data.PublicId;
                        userNode.Nodes.Add(keyIdNode);
                    }
                    domainNode.Nodes.Add(userNode);
                }
                domainNodes.Add(domainNode);
            }
            domainNodes.Sort(
                delegate(TreeNode left, TreeNode right) {
                    return String.Compare(left.Text, right.Text, true);
                }
            );
        }

        void dataStoreWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            statusProgressBar.Value = e.ProgressPercentage;
            toolStripStatusLabel.Text = e.UserState.ToString();
        }

        void dataStoreWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (e.Cancelled) {
                toolStripStatusLabel.Text = "Cancelled.";
            } else {
                if (e.Error != null) {
                    toolStripStatusLabel.Text = e.Error.Message;
                    // Nothing was loaded from this store, so the keys of the one before are not shown.
                    allItems.Clear();
                    domainNodes.Clear();
                } else {
                    toolStripStatusLabel.Text = String.Format("Loaded {0} keys.", allItems.Count);
                }
            }
            statusProgressBar.Visible = false;
            RefreshView();
        }

        void usersListView_ColumnClick(object sender, ColumnClickEventArgs e) {
            toolStripStatusLabel.Text = String.Format("Sorting by {0}...", usersListView.Columns[e.Column].Text);
            System.Windows.Forms.ListViewItem[] items = new System.Windows.Forms.ListViewItem[usersListView.Items.Count];
            usersListView.Items.CopyTo(items, 0);
            
            if (e.Column == (int)columnSort) {
                // we've already sorted it, so now we just need to flip-flop.
                switch (currentSortOrder) {
                    case System.Windows.Forms.SortOrder.Ascending: currentSortOrder = System.Windows.Forms.SortOrder.Descending; break;
                    case System.Windows.Forms.SortOrder.Descending: currentSortOrder = System.Windows.Forms.SortOrder.Ascending; break;
                    default: currentSortOrder = System.Windows.Forms.SortOrder.Ascending; break;
                }
                Win32Interop.SetSortIcon(usersListView, e.Column, currentSortOrder);
                allItems.Reverse();
                Array.Reverse(items);
            } else {
                // a new column was selected for sorting, so we must sort ascending.
                currentSortOrder = System.Windows.Forms.SortOrder.Ascending;
                columnSort = (AuthLiteColumns)e.Column;
                Win32Interop.SetSortIcon(usersListView, e.Column, currentSortOrder);
                allItems.Sort(AuthLiteKeyListViewItem.GetSubclassComparison(columnSort));
                Array.Sort(items, AuthLiteKeyListViewItem.GetComparison(columnSort));
            }

            usersListView.BeginUpdate();
            usersListView.Items.Clear();
            usersListView.Items.AddRange(items);
            usersListView.EndUpdate();

            toolStripStatusLabel.Text = String.Format("Sorted by {0}.", usersListView.Columns[e.Column].Text);
        }

        void quickSearchField_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e) {
            foreach (ToolStripMenuItem item in quickSearchFieldDropdown.DropDownItems) {
                item.Checked = (item == e.ClickedItem);
            }
            currentSearchField = (AuthLiteColumns)Enum.Parse(typeof(AuthLiteColumns), e.ClickedItem.Tag.ToString());
            quickSearchFieldDropdown.Text = e.ClickedItem.Text;
            quickSearchTextBox.Focus();
            quickSearchTextBox.SelectAll();
        }

        public override string ToString() {
            return "Disabled due to func-eval bug";
        }

        List<AuthLiteKeyListViewItem> Filter(List<AuthLiteKeyListViewItem> items, string pattern, AuthLiteColumns column, bool exact) {
            AuthLiteKeyListViewItem sparse = new AuthLiteKeyListViewItem();
            sparse.Text = pattern;
            sparse.SubItems.AddRange(new string[] {
                    pattern,
                    pattern,
                    pattern,
                    pattern,
                    pattern
                }
            );

            List<AuthLiteKeyListViewItem> results = new List<AuthLiteKeyListViewItem>();
            foreach (AuthLiteKeyListViewItem item in items) {
                if (item.Matches(pattern, column, exact)) {
                    results.Add(item);
                }
            }

            return results;
        }

        void searchWorker_DoWork(object sender, DoWorkEventArgs e) {
            // Filters the copy of allItems handed over by the UI thread, which may sort or delete meanwhile.
            e.Result = Filter((List<AuthLiteKeyListViewItem>)e.Argument, currentSearch, currentSearchField, false);
            e.Cancel = searchWorker.CancellationPending;
        }

        void searchWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (searchAgain) {
                // DoSearch asked for a newer search while this one ran.
                searchAgain = false;
                searchWorker.RunWorkerAsync(new List<AuthLiteKeyListViewItem>(allItems));
            } else if (!e.Cancelled) {
                List<AuthLiteKeyListViewItem> results = e.Result as List<AuthLiteKeyListViewItem>;
                usersListView.BeginUpdate();
                try {
                    usersListView.Items.Clear();
                    usersListView.Items.AddRange(results.ToArray());
                    toolStripStatusLabel.Text = String.Format("Found {0} items.", results.Count);
                } finally {
                    usersListView.EndUpdate();
                }
            } else {
                toolStripStatusLabel.Text = "Search cancelled.";
            }
        }

        private void UpdateAllItems() {
            // The items in the list view (in the GUI) will always be less than or equal
            // to the number of items in the allItems list.  Therefore, we just need to
            // refresh our main listing so that when we sort, sort very fast, and sort 
            // the smallest amount of items possible.
            allItems = new List<AuthLiteKeyListViewItem>(usersListView.Items.Count);
            foreach (ListViewItem item in usersListView.Items) {
                allItems.Add((AuthLiteKeyListViewItem)item);
            }
        }

        void DoSearch() {
            if (searchWorker.IsBusy) {
                searchWorker.CancelAsync();
            }
            if (quickSearchTextBox.Text.Length > 0) {
                toolStripStatusLabel.Text = String.Format("Searching: {0}...", quickSearchTextBox.Text);
                currentSearch = quickSearchTextBox.Text;
                toolStripSearchButton.ImageIndex = 8;//clear search icon
                toolStripSearchButton.Text = "Clear Search";
                // A busy worker runs the new search when it completes.
                searchAgain = searchWorker.IsBusy;
                if (!searchAgain) {
                    searchWorker.RunWorkerAsync(new List<AuthLiteKeyListViewItem>(allItems));
                }
            }
        }

        void DoneWithSearch() {
            currentSearch = "";
            toolStripStatusLabel.Text = "Ready.";
            toolStripSearchButton.ImageIndex = 7;//search icon
            toolStripSearchButton.Text = "Search";
            quickSearchTextBox.SelectAll();

            usersListView.BeginUpdate();
            try {
                usersListView.Items.Clear();
                usersListView.Items.AddRange(allItems.ToArray());
            } finally {
                usersListView.EndUpdate();
            }
        }

        #region quickSearchTextBox
        void quickSearchTextBox_KeyDown(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Return:
                    if (quickSearchTextBox.Text.Length > 0) {
                        DoSearch();
                    } else {
                        DoneWithSearch();
                    }
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                default:
                    e.Handled = false;
                    return;
            }
        }

        void quickSearchTextBox_KeyUp(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Escape:
                    DoneWithSearch();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
            }
        }
        #endregion

        #region usersListView

        void usersListView_KeyUp(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Delete:
                    ConfirmAndDelete();
                    e.Handled = true;
                    break;
                case Keys.A:
                    if (e.Control) {
                        foreach (ListViewItem item in usersListView.Items) {
                            item.Selected = true;
                        }
                        e.Handled = true;
                    }
                    break;
            }
        }

        #endregion

        #region deleteKeysButton and deleteKeysToolStripMenuItem

        void deleteKeysButton_Click(object sender, EventArgs e) {
            ConfirmAndDelete();
        }

        void deleteKeysToolStripMenuItem_Click(object sender, EventArgs e) {
            ConfirmAndDelete();
        }

        void ConfirmAndDelete() {
            AuthLiteKeyListViewItem[] items = new AuthLiteKeyListViewItem[usersListView.SelectedItems.Count];
            usersListView.SelectedItems.CopyTo(items, 0);
            ConfirmAndDelete(items);
        }

        void ConfirmAndDelete(ICollection<AuthLiteKeyListViewItem> items) {
            string message;
            if (items.Count == 1) {
                message = string.Format("If you delete this key, the user in possession of it will no longer be able to log into their account.  Are you sure you wish to continue?");
            } else if (items.Count > 1) {
                message = string.Format("If you delete these keys, the users in possession of them will no longer be able to log into their accounts.  Are you sure you wish to continue?");
            } else {
                message = null;
            }
            if (message != null && MessageBox.Show(this, message, "Confirm Key Deletion", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.OK) {
                DeleteSelectedKeys(items);
            }
        }

        void DeleteSelectedKeys(ICollection<AuthLiteKeyListViewItem> items) {
            int i = 0;
            int total = items.Count;
            toolStripStatusLabel.Text = string.Format("Deleting {0} keys...", total);
            statusProgressBar.Visible = true;
            statusProgressBar.Step = 1;
            statusProgressBar.Maximum = total;
            statusProgressBar.Value = 0;

            Dictionary<string, string[]> hashIdsThatShouldBeDeleted = new Dictionary<string, string[]>(items.Count);
            EnableEverything(false);
            try {
                foreach (AuthLiteKeyListViewItem item in items) {
                    i++;
                    toolStripStatusLabel.Text = string.Format("Deleting key {0} of {1}...", i, total);
                    dataStore.RemoveAuthLiteKey(item.Data.PublicId);
                    allItems.Remove(item);
                    RemoveFromTreeView(item);
                    RemoveFromListView(item);
                    if (item.Data.Domain != null && item.Data.Username != null) {
                        string hashId = item.Data.Domain + '\\' + item.Data.Username;
                        hashIdsThatShouldBeDeleted[hashId] = new string[] { item.Data.Domain, item.Data.Username };
                    }
                    statusProgressBar.Value = i;
                }

                foreach (KeyValuePair<string, string[]> kvp in hashIdsThatShouldBeDeleted) {
                    string domain, username;
                    domain = kvp.Value[0];
                    username = kvp.Value[1];
                    if (allItems.TrueForAll(
                        delegate(AuthLiteKeyListViewItem item) {
                            return string.Compare(domain, item.Data.Domain, true) != 0 ||
                                string.Compare(username, item.Data.Username, true) != 0;
                        }
                    )) {
                        dataStore.RemoveHash(username, domain);
                    }
                }
                toolStripStatusLabel.Text = String.Format("Deleted {0} keys.", total);
            } finally {
                statusProgressBar.Visible = false;
                EnableEverything(true);
            }
        }

        void RemoveFromListView(AuthLiteKeyListViewItem item) {
            usersListView.Items.Remove(item);
        }

        void RemoveFromTreeView(AuthLiteKeyListViewItem item) {
            TreeNode rootNode = usersTreeView.Nodes["AuthLite"].Nodes["Domains"];
            RemoveNode(rootNode, 0, item.Data.Domain ?? "<not set>", item.Data.Username ?? "<not set>", item.Data.PublicId);
        }

        void RemoveNode(TreeNode node, int i, params string[] names) {
            string key = names[i].ToLower();
            TreeNode[] nodes = node.Nodes.Find(key, false);
            foreach (TreeNode child in nodes) {
                if (i + 1 == names.Length) {
                    //found last key, kill it.
                    child.Remove();
                } else {
                    //keep looking for our target.
                    RemoveNode(child, i + 1, names);
                }
            }
            if (i != 0 && node.Nodes.Count == 0) {
                node.Remove();
            }
        }

        #endregion

        void aboutToolStripMenuItem_Click(object sender, EventArgs e) {
            using (AboutDialog dialog = new AboutDialog()) {
                dialog.ShowDialog();
            }
        }

        void connectToToolStripMenuItem_Click(object sender, EventArgs e) {
            using (ActiveDirectoryConnectDialog dialog = new ActiveDirectoryConnectDialog()) {
                if (dialog.ShowDialog() == DialogResult.OK) {
                    Disconnect();
                    ConnectToActiveDirectory(dialog.Config);
                    if (IsConnected) RefreshData();
                }
            }
        }

        void disconnectToolStripMenuItem_Click(object sender, EventArgs e) {
            Disconnect();
        }

        void connectCurrentPartitionToolStripMenuItem_Click(object sender, EventArgs e) {
            Disconnect();
            ConnectToActiveDirectoryWithDefaults();
            if (IsConnected) RefreshData();
        }

        void localRegistryToolStripMenuItem_Click(object sender, EventArgs e) {
            Disconnect();
            ConnectToRegistry();
            RefreshData();
        }

        void add600HashesToolStripMenuItem_Click(object sender, EventArgs args) {
#if DEBUG
            AddHashes(600);
            RefreshData();
#endif
        }

        void add2000HashesToolStripMenuItem_Click(object sender, EventArgs e) {
#if DEBUG
            AddHashes(2000);
            RefreshData();
#endif
        }

        [Conditional("DEBUG")]
        void AddHashes(int count) {
            LazyConnect();
            if (IsConnected) {
                try {
                    Random rand = new Random(42);
                    byte[] buffer = new byte[16];
                    for (int i = 0; i < count; i++) {
                        AuthLiteKey key = new AuthLiteKey();
                        rand.NextBytes(buffer);
                        key.PublicId = Hex.Encode(buffer);
                        key.Username = "TestUser" + ((i % 100) + 1);
                        key.Domain = "TestDomain" + ((i % 10) + 1);
                        rand.NextBytes(buffer);
                        key.AesKey = Hex.Encode(buffer);
                        key.OtpCounter = rand.Next() >> 8;
                        key.Timestamp = 0;
                        dataStore.CreateAuthLiteKey(key.PublicId, key, AuthLiteKey.Fields.All);
                    }
                } catch (Exception ex) {
                    MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        void AuthLiteManagementForm_Load(object sender, EventArgs e) {
            mainToolStrip.ImageList = smallUserImages;
            toolStripSearchButton.ImageIndex = 7;//set the right image.
            usersTreeView.Nodes["AuthLite"].Expand();
            using (System.Drawing.Graphics g = this.CreateGraphics()) {
                System.Drawing.SizeF sizeOfText = g.MeasureString("5cf465d99a80c4aaa4c84b867df97bc4", usersListView.Font);
                int width = (int)sizeOfText.Width + largeUserImages.ImageSize.Width + 20;
                int height = (int)(sizeOfText.Height * 6.5);
                usersListView.TileSize = new System.Drawing.Size(width, height);
            }
            RefreshData();
        }

        private void usersListView_SelectedIndexChanged(object sender, EventArgs e) {
            int selectedItemCount = usersListView.SelectedIndices.Count;
            deleteKeysButton.Enabled = selectedItemCount > 0;
            deleteKeysToolStripMenuItem.Enabled = selectedItemCount > 0;
            reassignKeysToolStripMenuItem1.Enabled = selectedItemCount > 0;
            if (selectedItemCount > 1) {
                toolStripStatusLabel.Text = String.Format("Selected {0} keys.", selectedItemCount);
            } else if (toolStripStatusLabel.Text.StartsWith("Selected ")) {
                toolStripStatusLabel.Text = "Ready.";
            }
        }


        private void findOtpTextBox_KeyDown(object sender, KeyEventArgs e) {
        }

        private void findOtpTextBox_KeyUp(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Tab:
                case Keys.Return:
                    FindOtp();
                    findOtpTextBox.SelectAll();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.Escape:
                    findOtpTextBox.Text = "";
                    DoneWithSearch();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
            }
        }
        void FindOtp() {
            try {
                byte[] publicId = ModHex.Decode(findOtpTextBox.Text);
                if (publicId.Length > 16) {
                    byte[] temp = new byte[16];
                    Buffer.BlockCopy(publicId, 0, temp, 0, 16);
                    publicId = temp;
                }
                using (MD5 md5 = new MD5CryptoServiceProvider()) {
                    publicId = md5.ComputeHash(publicId);//Convert to a lookup-able id
                }
                quickSearchTextBox.Text = Hex.Encode(publicId);//This hex should be 32 chars long
                DoSearch();
            } catch (Exception ex) {
                toolStripStatusLabel.Text = ex.Message;
            }
        }

        #region Shutdown Handling

        void exitToolStripMenuItem_Click(object sender, EventArgs e) {
            Close();
        }

        void AuthLiteManagementForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e) {
            if (IsConnected) Disconnect();
        }

        #endregion

        private void usersTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e) {
            string publicId = e.Node.Tag as string;
            if (publicId != null) {
                foreach (ListViewItem item in usersListView.Items) {
                    if (item.SubItems[(int)AuthLiteColumns.PublicId].Text == publicId) {
                        item.Selected = true;
                        item.EnsureVisible();
                        break;
                    }
                }
            }
        }

        private void usersListView_ItemActivate(object sender, EventArgs e) {
            if (usersListView.SelectedItems.Count > 0) {
                AuthLiteKeyListViewItem item = usersListView.SelectedItems[0] as AuthLiteKeyListViewItem;
                if (item != null) {
                    using (KeyPropertyDialog dialog = new KeyPropertyDialog(item, largeUserImages.Images[0], largeUserImages.Images[1])) {
                        dialog.ShowDialog(this);
                    }
                }
            }
        }

        private void findOtpTextBox_Click(object sender, EventArgs e) {
            if (findOtpTextBox.Text.Length > 0) {
                findOtpTextBox.SelectAll();
            }
        }

        private void quickSearchTextBox_Click(object sender, EventArgs e) {
            if (quickSearchTextBox.Text.Length > 0) {
                quickSearchTextBox.SelectAll();
            }
        }

        private void toolStripSearchButton_Click(object sender, EventArgs e) {
            if (currentSearch == null || currentSearch == "") {
                DoSearch();
            } else {
                DoneWithSearch();
            }
        }

        private void toolStripRefreshButton_Click(object sender, EventArgs e) {
            RefreshData();
        }

        private void usersTreeView_AfterSelect(object sender, TreeViewEventArgs e) {
            e.Node.Expand();

            string[] pathComponents = e.Node.FullPath.Split(usersTreeView.PathSeparator[0]);
            int numberOfComponents = pathComponents.Length;
            List<AuthLiteKeyListViewItem> itemsThatShouldBeVisible = allItems;
            if (numberOfComponents > 2) {
                while (--numberOfComponents > 1) {//We don't care about the top two tree view nodes.
                    switch (numberOfComponents) {
                        case 2://Domain Node
                            itemsThatShouldBeVisible = Filter(itemsThatShouldBeVisible, pathComponents[numberOfComponents], AuthLiteColumns.Domain, true);
                            break;
                        case 3://Username Node
                            itemsThatShouldBeVisible = Filter(itemsThatShouldBeVisible, pathComponents[numberOfComponents], AuthLiteColumns.Username, true);
                            break;
                        default://Usually Key Id Node
                            break;
                    }
                }

                usersListView.BeginUpdate();
                usersListView.Items.Clear();
                usersListView.Items.AddRange(itemsThatShouldBeVisible.ToArray());
                usersListView.EndUpdate();

                return;
            }

            if (currentSearch != null && currentSearch.Length > 0) {
                itemsThatShouldBeVisible = Filter(itemsThatShouldBeVisible, currentSearch, currentSearchField, false);
            }

            usersListView.BeginUpdate();
            usersListView.Items.Clear();
            usersListView.Items.AddRange(itemsThatShouldBeVisible.ToArray());
            usersListView.EndUpdate();
        }

        private void usersTreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e) {
            if (e.Button == MouseButtons.Right) {
                string[] pathComps = e.Node.FullPath.Split(usersTreeView.PathSeparator[0]);
                if (pathComps.Length == 5) {//AuthLite/Domains/Domain Name/Username/Key Id
                    keyContextMenu.Tag = new string[] { pathComps[4] };
                    keyContextMenu.Show(usersTreeView, e.Location);
                }
                usersTreeView.SelectedNode = e.Node;
            }
        }

        private void usersListView_MouseClick(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Right) {
                AuthLiteKeyListViewItem item = usersListView.GetItemAt(e.X, e.Y) as AuthLiteKeyListViewItem;
                if (item != null) {
                    List<string> keys = new List<string>();
                    foreach (AuthLiteKeyListViewItem i in usersListView.SelectedItems) {
                        keys.Add(i.Data.PublicId);
                    }
                    keyContextMenu.Tag = keys.ToArray();
                    keyContextMenu.Show(usersListView, e.Location);
                }
            }
        }

        private void propertiesToolStripMenuItem_Click(object sender, EventArgs e) {
            string[] keyIds;
            if ((keyIds = keyContextMenu.Tag as string[]) != null) {
                if (keyIds.Length > 0) {
                    AuthLiteKeyListViewItem item = allItems.Find((o) => o.Data.PublicId.Equals(keyIds[0]));
                    using (KeyPropertyDialog dialog = new KeyPropertyDialog(item, largeUserImages.Images[0], largeUserImages.Images[1])) {
                        dialog.ShowDialog();
                    }
                }
            }
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e) {
            string[] publicIds;
            if ((publicIds = keyContextMenu.Tag as string[]) != null) {
                List<AuthLiteKeyListViewItem> items = FindRealListViewItemsForSparseItems(publicIds);
                ConfirmAndDelete(items);
            }
        }

        private List<AuthLiteKeyListViewItem> FindRealListViewItemsForSparseItems(string[] publicIds) {
            List<AuthLiteKeyListViewItem> items = new List<AuthLiteKeyListViewItem>(publicIds.Length);
            foreach (AuthLiteKeyListViewItem i in allItems) {
                for (int x = 0; x < publicIds.Length; x++) {
                    if (publicIds[x] == i.Data.PublicId) {
                        items.Add(i);
                        break;//this will save some time by skipping other comparisons.
                    }
                }
            }
            return items;
        }

        internal DialogResult ShowReassignmentWizard(ICollection<AuthLiteKeyListViewItem> items) {
            DialogResult dr = DialogResult.None;
            using (ReassignKeyDialog rkd = new ReassignKeyDialog(dataStore, items)) {
                dr = rkd.ShowDialog();
                if (dr == DialogResult.OK) {
                    RefreshData();
                }
            }
            return dr;
        }

        private void keyContextMenu_Opening(object sender, CancelEventArgs e) {
            string[] keyIds;
            if ((keyIds = keyContextMenu.Tag as string[]) != null) {
                if (keyIds.Length > 0) {
                    propertiesToolStripMenuItem.Enabled = keyIds.Length == 1;//If there is more than one don't show properties dialog.
                }
            }
        }

        private void reassignToolStripMenuItem_Click(object sender, EventArgs e) {
            string[] keys;
            if ((keys = keyContextMenu.Tag as string[]) != null) {
                if (keys.Length > 0) {
                    List<AuthLiteKeyListViewItem> items = allItems.FindAll(
                        delegate(AuthLiteKeyListViewItem item) {
                            return Array.Exists(keys, delegate(string publicId) { return publicId.Equals(item.Data.PublicId, StringComparison.InvariantCulture); });
                        }
                    );
                    ShowReassignmentWizard(items);
                }
            }
        }

        private void reassignKeysToolStripMenuItem1_Click(object sender, EventArgs e) {
            if (usersListView.SelectedItems.Count > 0) {
                List<AuthLiteKeyListViewItem> items = new List<AuthLiteKeyListViewItem>(usersListView.SelectedItems.Count);
                foreach (AuthLiteKeyListViewItem item in usersListView.SelectedItems) {
                    items.Add(item);
                }

                ShowReassignmentWizard(items);
            }
        }

        private void usersTreeView_MouseDoubleClick(object sender, MouseEventArgs e) {
            TreeNode node = usersTreeView.GetNodeAt(e.Location);
            if (node != null) {
                string[] pathComps = node.FullPath.Split(usersTreeView.PathSeparator[0]);
                if (pathComps.Length == 5) {//AuthLite/Domains/Domain Name/Username/Key Id
                    string keyId = pathComps[4];
                    AuthLiteKeyListViewItem item = allItems.Find(
                        delegate(AuthLiteKeyListViewItem i) {
                            return i.Data.PublicId.Equals(keyId, StringComparison.InvariantCultureIgnoreCase);
                        }
                    );
                    if (item != null) {
                        using (KeyPropertyDialog dialog = new KeyPropertyDialog(item, largeUserImages.Images[0], largeUserImages.Images[1])) {
                            dialog.ShowDialog(this);
                        }
                    }
                }
            }
        }

        private void exportKeysToolStripMenuItem_Click(object sender, EventArgs e) {//File Menu
            if (usersListView.SelectedItems.Count > 0) {
                AuthLiteKeyListViewItem[] items = new AuthLiteKeyListViewItem[usersListView.SelectedItems.Count];
                usersListView.SelectedItems.CopyTo(items, 0);
                PickFileAndExportKeys(items);
            }
        }

        private void exportToolStripMenuItem_Click(object sender, EventArgs e) {//Context Menu
            string[] publicIds = keyContextMenu.Tag as string[];
            if (publicIds.Length > 0) {
                List<AuthLiteKeyListViewItem> items = FindRealListViewItemsForSparseItems(publicIds);
                PickFileAndExportKeys(items);
            }
        }

        void PickFileAndExportKeys(ICollection<AuthLiteKeyListViewItem> items) {
            if (exportFileDialog.ShowDialog() == DialogResult.OK) {
                ExportKeys(exportFileDialog.FileName, items);
            }
        }

        void ExportKeys(string fileName, ICollection<AuthLiteKeyListViewItem> items) {
            List<AuthLiteKey> allKeys = new List<AuthLiteKey>();
            foreach (AuthLiteKeyListViewItem item in items) {
                allKeys.Add(item.Data);
            }
            ExportKeys(fileName, allKeys);
        }

        void ExportKeys(string filename, ICollection<AuthLiteKey> items) {
            LazyConnect();
            EnableEverything(false);
            toolStripStatusLabel.Text = string.Format("Exporting {0} keys...", items.Count);
            statusProgressBar.Visible = true;
            statusProgressBar.Style = ProgressBarStyle.Marquee;
            statusProgressBar.Maximum = 100;
            statusProgressBar.Step = 1;
            statusProgressBar.Value = 0;

            AuthLiteManagementUI.Task.XmlExportOperation operation = new AuthLiteManagementUI.Task.XmlExportOperation(filename, dataStore, items);
            importExportWorker.RunWorkerAsync(operation);
        }

        private void importKeysToolStripMenuItem_Click(object sender, EventArgs e) {
            if (importFileDialog.ShowDialog() == DialogResult.OK) {
                ImportKeys(importFileDialog.FileName);
            }
        }

        void ImportKeys(string filename) {
            LazyConnect();
            EnableEverything(false);
            toolStripStatusLabel.Text = string.Format("Importing keys...");
            statusProgressBar.Visible = true;
            statusProgressBar.Style = ProgressBarStyle.Marquee;
            statusProgressBar.Maximum = 100;
            statusProgressBar.Step = 1;
            statusProgressBar.Value = 0;

            AuthLiteManagementUI.Task.XmlImportOperation operation = new AuthLiteManagementUI.Task.XmlImportOperation(filename, dataStore);
            importExportWorker.RunWorkerAsync(operation);
        }

        void importExportWorker_DoWork(object sender, DoWorkEventArgs e) {
            AuthLiteManagementUI.Task.ImportExportOperation operation = e.Argument as AuthLiteManagementUI.Task.ImportExportOperation;
            e.Result = operation;
            operation.RunOperation();
        }

        void importExportWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            if (e.ProgressPercentage < 0) {
                statusProgressBar.Style = ProgressBarStyle.Marquee;
            } else {
                statusProgressBar.Style = ProgressBarStyle.Blocks;
                statusProgressBar.Value = e.ProgressPercentage;
            }
            toolStripStatusLabel.Text = e.UserState.ToString();
        }

        void importExportWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            AuthLiteManagementUI.Task.ImportExportOperation operation = e.Error == null ? e.Result as AuthLiteManagementUI.Task.ImportExportOperation : null;
            if (e.Error != null) {
                toolStripStatusLabel.Text = e.Error.Message;
            } else {
                toolStripStatusLabel.Text = operation.Summary.Message;
            }
            statusProgressBar.Style = ProgressBarStyle.Blocks;
            statusProgressBar.Visible = false;
            if (operation != null && operation.Summary.Details.Count > 0) {
                using (ImportExportReportDialog dialog = new ImportExportReportDialog()) {
                    dialog.AddLine(string.Format("{0}: {1}", operation.OperationType, operation.FilePath));
                    dialog.AddLines(operation.Summary.Details);
                    dialog.AddLine(operation.Summary.Message);
                    dialog.ShowDialog();
                }
            }
            if (operation != null && operation.OperationType == ImportExportOperationType.Import) {
                RefreshData();
            } else {
                EnableEverything(true);
            }
        }
    }
}
