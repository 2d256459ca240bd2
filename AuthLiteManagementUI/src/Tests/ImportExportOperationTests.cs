/*
 * Round-trips keys through an XML file. Keys read from one registry store are exported, then
 * imported into a second, empty store, and the test checks what arrives. Both stores live under
 * one GUID-named key of the current user's hive. The temp file and that key are removed after each
 * test.
 */
using System;
using System.IO;
using AuthLiteManagementUI.Task;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.WindowsRegistry;
using Microsoft.Win32;
using NUnit.Framework;

namespace AuthLiteManagementUI.Tests {
    [TestFixture]
    public class ImportExportOperationTests {
        string basePath;
        string file;
        RegistryDataStore source;
        RegistryDataStore target;

        [SetUp]
        public void SetUp() {
            basePath = @"Software\AuthLiteTests\" + Guid.NewGuid().ToString("N");
            file = Path.GetTempFileName();
            source = NewStore("Source");
            target = NewStore("Target");
        }

        [TearDown]
        public void TearDown() {
            source.Dispose();
            target.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(basePath);
            File.Delete(file);
        }

        RegistryDataStore NewStore(string name) {
            string path = basePath + @"\" + name;
            return new RegistryDataStore(Registry.CurrentUser, path + @"\Keys", path + @"\Hashes", path + @"\Settings");
        }

        [Test]
        public void ExportedKeysAndTheirHashesImportIntoAnEmptyStore() {
            foreach (string id in new[] { "k1", "k2" }) {
                // k1 and k2 carry every key field, so the round trip can be checked field by
                // field; k3 has only its AES key, user and domain.
                source.CreateAuthLiteKey(id, new AuthLiteKey { AesKey = "aes" + id, Username = "alice", Domain = "CORP", OtpCounter = 7, Timestamp = 3, SecretId = "s" + id }, AuthLiteKey.Fields.Key);
            }
            source.CreateAuthLiteKey("k3", new AuthLiteKey { AesKey = "aes3", Username = "bob", Domain = "CORP" }, AuthLiteKey.Fields.Key);
            source.CreateHash(new AuthLiteHash { Username = "alice", Domain = "CORP", PasswordHash = "h1" });
            // Carol has a hash but no key, and bob has a key but no hash.
            source.CreateHash(new AuthLiteHash { Username = "carol", Domain = "CORP", PasswordHash = "h2" });

            AuthLiteKey[] keys = { source.RetrieveAuthLiteKey("k1", AuthLiteKey.Fields.All), source.RetrieveAuthLiteKey("k2", AuthLiteKey.Fields.All), source.RetrieveAuthLiteKey("k3", AuthLiteKey.Fields.All) };
            XmlExportOperation export = new XmlExportOperation(file, source, keys);
            export.RunOperation();
            Assert.AreEqual("Exported 3 keys.", export.Summary.Message);

            XmlImportOperation import = new XmlImportOperation(file, target);
            import.RunOperation();
            // Only alice's hash arrives: carol's is not brought over because none of the exported
            // keys are hers, and bob has no hash to export.
            Assert.AreEqual("Successfully imported 3 keys and 1 hashes.", import.Summary.Message);
            // The totals count 3 keys plus 1 hash, giving 4, with one detail entry for each.
            Assert.AreEqual(4, import.Summary.TotalProcessed);
            Assert.AreEqual(4, import.Summary.Details.Count);

            CollectionAssert.AreEquivalent(new[] { "k1", "k2", "k3" }, target.ListAuthLiteKeys());
            AuthLiteKey k2 = target.RetrieveAuthLiteKey("k2", AuthLiteKey.Fields.All);
            // k2's six fields arrive unchanged, including counter 7 and timestamp 3.
            Assert.AreEqual(new object[] { "aesk2", "alice", "CORP", 7, 3, "sk2" }, new object[] { k2.AesKey, k2.Username, k2.Domain, k2.OtpCounter, k2.Timestamp, k2.SecretId });
            Assert.AreEqual("h1", target.RetrieveHash("alice", "CORP").PasswordHash);
            Assert.IsNull(target.RetrieveHash("bob", "CORP"));
            Assert.IsNull(target.RetrieveHash("carol", "CORP"));
        }
    }
}
