/*
 * Tests the management form against a registry store that holds four keys and two password hashes.
 * The store lives under a fresh GUID-named key of the current user's hive. The form is never
 * shown: reflection swaps its data store for the test store and reaches its private fields,
 * workers and methods. Work done on a background worker is awaited by pumping window messages
 * until the worker is idle, so its completion runs before the assertions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.WindowsRegistry;
using Melvator.Security;
using Melvator.YubiAuth;
using Microsoft.Win32;
using NUnit.Framework;

namespace AuthLiteManagementUI.Tests {
    /// <summary>
    /// Runs the form's jobs on keys in a test registry store, without showing the form.
    /// </summary>
    [TestFixture]
    public class AuthLiteManagementFormTests {
        /// <summary>
        /// These flags reach the form's private fields and methods by name, so renaming one breaks
        /// these tests at run time rather than at compile time.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        const string Otp = "ccccccccccccccccccccvvccccbbcdejdteffujehknhfjbrjnlnldnhcujvddbi";
        // The ID of a key is the MD5 of its OTP's first 16 bytes, as the service computes it.
        static readonly string DaveId = CryptoUtil.ComputeMd5HashString(ModHex.Decode(Otp.Substring(0, 32)));

        string basePath;
        RegistryDataStore store;
        AuthLiteManagementForm form;

        [SetUp]
        public void SetUp() {
            // A new GUID per test keeps each test's keys apart, and TearDown deletes the whole
            // tree.
            basePath = @"Software\AuthLiteTests\" + Guid.NewGuid().ToString("N");
            store = new RegistryDataStore(Registry.CurrentUser, basePath + @"\Keys", basePath + @"\Hashes", basePath + @"\Settings");
            AddKey("k1", "alice", "CORP", 12);
            AddKey("k2", "alice", "CORP", 3);
            AddKey("k3", "bob", "CORP", 9);
            AddKey(DaveId, "dave", "LAB", 250);
            store.CreateHash(new AuthLiteHash { Username = "alice", Domain = "CORP", PasswordHash = "h1" });
            store.CreateHash(new AuthLiteHash { Username = "bob", Domain = "CORP", PasswordHash = "h2" });

            form = new AuthLiteManagementForm();
            // The form's store is replaced before the first refresh, so the list loads the test
            // keys.
            typeof(AuthLiteManagementForm).GetField("dataStore", Private).SetValue(form, store);
            form.RefreshData();
            WaitFor("dataStoreWorker");
        }

        [TearDown]
        public void TearDown() {
            form.Dispose();
            store.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(basePath);
        }

        void AddKey(string id, string username, string domain, int counter) {
            store.CreateAuthLiteKey(id, new AuthLiteKey { Username = username, Domain = domain, OtpCounter = counter }, AuthLiteKey.Fields.Key);
        }

        T Get<T>(string field) {
            return (T)typeof(AuthLiteManagementForm).GetField(field, Private).GetValue(form);
        }

        void Call(string method, params object[] args) {
            typeof(AuthLiteManagementForm).GetMethod(method, Private).Invoke(form, args);
        }

        void WaitFor(string worker) {
            // IsBusy clears only once the worker's completion, posted to this thread's message
            // queue, is processed, so the loop pumps messages with DoEvents.
            while (Get<BackgroundWorker>(worker).IsBusy) {
                Application.DoEvents();
            }
        }

        List<AuthLiteKeyListViewItem> Items(params string[] ids) {
            // Picks from the form's allItems list, not the list view, so the pick does not depend
            // on a running search.
            return Get<List<AuthLiteKeyListViewItem>>("allItems").FindAll(i => Array.IndexOf(ids, i.Data.PublicId) >= 0);
        }

        string[] Listed() {
            List<string> ids = new List<string>();
            foreach (AuthLiteKeyListViewItem item in Get<ListView>("usersListView").Items) {
                ids.Add(item.Data.PublicId);
            }
            return ids.ToArray();
        }

        string[] Search(string text, AuthLiteColumns field) {
            typeof(AuthLiteManagementForm).GetField("currentSearchField", Private).SetValue(form, field);
            Get<ToolStripTextBox>("quickSearchTextBox").Text = text;
            Call("DoSearch");
            // The search runs on searchWorker, and the list is read only after it finishes.
            WaitFor("searchWorker");
            return Listed();
        }

        [Test]
        public void DeletingKeysRemovesTheHashOfAUserLeftWithoutKeys() {
            // Bob's only key is k3, so deleting it removes his hash; alice still has k2, so her
            // hash survives and two keys stay listed.
            Call("DeleteSelectedKeys", Items("k1", "k3"));
            Assert.IsNull(store.RetrieveAuthLiteKey("k1", AuthLiteKey.Fields.All));
            Assert.IsNull(store.RetrieveAuthLiteKey("k3", AuthLiteKey.Fields.All));
            Assert.IsNull(store.RetrieveHash("bob", "CORP"));
            Assert.AreEqual("h1", store.RetrieveHash("alice", "CORP").PasswordHash);
            Assert.AreEqual(2, Listed().Length);

            // With k2 gone, alice has no keys left, and her hash goes too.
            Call("DeleteSelectedKeys", Items("k2"));
            Assert.IsNull(store.RetrieveHash("alice", "CORP"));
        }

        [Test]
        public void ReassignStoresTheNewUserOfEachKey() {
            // Reassign is called directly, without showing the dialog or pressing OK.
            using (ReassignKeyDialog dialog = new ReassignKeyDialog(store, Items("k1", "k3"))) {
                dialog.Reassign("erin", "LAB");
            }
            foreach (string id in new[] { "k1", "k3" }) {
                AuthLiteKey key = store.RetrieveAuthLiteKey(id, AuthLiteKey.Fields.All);
                Assert.AreEqual(new[] { "erin", "LAB" }, new[] { key.Username, key.Domain });
            }
            // Only user and domain are written: k1 keeps its counter of 12, and k2, which is not
            // in the selection, keeps alice.
            Assert.AreEqual(12, store.RetrieveAuthLiteKey("k1", AuthLiteKey.Fields.All).OtpCounter);
            Assert.AreEqual("alice", store.RetrieveAuthLiteKey("k2", AuthLiteKey.Fields.All).Username);
        }

        [Test]
        public void QuickSearchListsTheKeysMatchingInTheChosenField() {
            // Matching ignores case: ALI finds both of alice's keys.
            CollectionAssert.AreEquivalent(new[] { "k1", "k2" }, Search("ALI", AuthLiteColumns.Username));
            CollectionAssert.AreEquivalent(new[] { "k3" }, Search("bob", AuthLiteColumns.All));
            Assert.AreEqual(1, Search("lab", AuthLiteColumns.Domain).Length);
            Assert.AreEqual(1, Search("split", AuthLiteColumns.KeyMode).Length);
            // Counters are matched as text: 25 is found within 250 but not in 12, 3 or 9.
            Assert.AreEqual(1, Search("25", AuthLiteColumns.OtpCounter).Length);
            // Lab matches dave's domain but no username, so the chosen field limits the search.
            CollectionAssert.IsEmpty(Search("lab", AuthLiteColumns.Username));

            // Ending the search lists all four keys again.
            Call("DoneWithSearch");
            Assert.AreEqual(4, Listed().Length);
        }

        [Test]
        public void ASearchStartedWhileAnotherRunsListsItsOwnMatches() {
            // The first search is started without waiting for it, so the second starts while it
            // may still run; only bob's key may show at the end.
            Get<ToolStripTextBox>("quickSearchTextBox").Text = "alice";
            Call("DoSearch");
            CollectionAssert.AreEquivalent(new[] { "k3" }, Search("bob", AuthLiteColumns.All));
        }

        [Test]
        public void ADirectoryThatCannotBeReadShowsNoKeysOfTheStoreBefore() {
            // The handler runs against a directory that cannot be read; the list must then be
            // empty rather than keep the registry keys.
            Call("connectCurrentPartitionToolStripMenuItem_Click", null, EventArgs.Empty);
            WaitFor("dataStoreWorker");
            CollectionAssert.IsEmpty(Listed());
        }

        [Test]
        public void OtpCounterColumnSortsByNumberAndClickedAgainReverses() {
            ColumnClickEventArgs counterColumn = new ColumnClickEventArgs((int)AuthLiteColumns.OtpCounter);
            Call("usersListView_ColumnClick", null, counterColumn);
            // Counters 3, 9, 12 and 250 sort as numbers; sorted as text, 12 would come before 250,
            // 3 and 9.
            Assert.AreEqual(new[] { "k2", "k3", "k1", DaveId }, Listed());
            Call("usersListView_ColumnClick", null, counterColumn);
            Assert.AreEqual(new[] { DaveId, "k1", "k3", "k2" }, Listed());
        }

        [Test]
        public void FindOtpListsTheKeyOfTheOtpsPublicId() {
            // The whole OTP goes in, and the form derives the public ID from it the way DaveId is
            // derived above.
            Get<ToolStripTextBox>("findOtpTextBox").Text = Otp;
            Call("FindOtp");
            WaitFor("searchWorker");
            string[] found = Listed();
            Assert.AreEqual(1, found.Length);
            Assert.AreEqual("dave", store.RetrieveAuthLiteKey(found[0], AuthLiteKey.Fields.All).Username);
        }
    }
}
