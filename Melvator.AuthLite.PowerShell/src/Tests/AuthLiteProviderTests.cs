/*
 * Runs cmdlets against the AUTHLITE: drive through AuthLiteHost.Program and checks what they
 * print, turning each "Name : Value" block of output into a dictionary. The fixture's SetUp runs
 * once: it writes two keys, one hash and one setting into a fresh HKCU key, builds the host, and
 * hands the host's drive a store over that key. Every test then reads that one shared data set,
 * and none of them changes it. Run records the exit code and the error text in fields, which the
 * assertions read after each call. TearDown deletes the HKCU key, and deletes the HKLM key only if
 * SetUp found it absent.
 */
namespace Melvator.AuthLite.PowerShell.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Melvator.AuthLite.DataStore;
    using Melvator.AuthLite.DataStore.WindowsRegistry;
    using Microsoft.Win32;
    using NUnit.Framework;

    /// <summary>
    /// Runs the AUTHLITE: drive through the PowerShell stand-in host as a user would. The drive is made by the
    /// host as usual; its registry store is then swapped for one on a test key under HKCU.
    /// </summary>
    [TestFixture]
    public class AuthLiteProviderTests
    {
        // The key of this OTP: MD5 of its first 32 ModHex characters decoded (00..00ff123456789a).
        const string Otp = "ccccccccccccccccccccvvbdefghijkldteffuvbklnrtuvcbdefghijklnrtuvc";
        /// <summary>
        /// Alice's public id. OtpListsOnlyTheKeyOfThatOtp expects the OTP above to resolve to this
        /// record.
        /// </summary>
        const string AliceId = "27455b6c00698fe3fa58cdb2da5211a4";
        /// <summary>
        /// Bob's public id. The "0123*" filter matches it by its leading characters.
        /// </summary>
        const string BobId = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// A new GUID per fixture instance keeps each run's keys apart from other runs and from
        /// leftovers, and TearDown removes the whole tree with one call.
        /// </summary>
        readonly string basePath = @"Software\AuthLiteTests\" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The machine node is the root's only child, as RootListsTheMachineNode asserts, so every
        /// table path starts here.
        /// </summary>
        readonly string machine = @"AUTHLITE:\" + Environment.MachineName;
        /// <summary>
        /// Lets TearDown delete the HKLM key only when this run's host left it behind.
        /// </summary>
        bool hadMachineStore;
        AuthLiteHost.Program host;
        int exitCode;
        string errors;

        [TestFixtureSetUp]
        public void SetUp()
        {
            // This is read before the host is created, so it reflects the registry as it was
            // before this fixture ran.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Melvator Software"))
            {
                this.hadMachineStore = k != null;
            }

            // All three tables sit under basePath, so the one DeleteSubKeyTree in TearDown clears
            // them.
            RegistryDataStore store = new RegistryDataStore(Registry.CurrentUser, this.basePath + @"\Keys", this.basePath + @"\Hashes", this.basePath + @"\Settings");
            // Alice gets every field, so the property tests can read AesKey, SecretId, OtpCounter
            // 5 and Timestamp 1234.
            store.CreateAuthLiteKey(AliceId, new AuthLiteKey { Domain = "CORP", Username = "alice", AesKey = "00112233445566778899aabbccddeeff", SecretId = "a1b2c3d4e5f6", OtpCounter = 5, Timestamp = 1234 }, AuthLiteKey.Fields.All);
            // Bob has only a domain and a user name, which is enough for the listing and filter
            // tests.
            store.CreateAuthLiteKey(BobId, new AuthLiteKey { Domain = "CORP", Username = "bob" }, AuthLiteKey.Fields.All);
            // The hash's domain is lower case, and its record name is "corp+alice", as the
            // Get-Item and -Name tests expect.
            store.CreateHash(new AuthLiteHash { Domain = "corp", Username = "alice", PasswordHash = "88323d4fbf6258dd0f1e22eb939a2da0" });
            store.CreateSetting(new AuthLiteSetting("NonAuthLiteUsers", "D:(A;;GA;;;BA)"));

            // The host loads the provider from the file of the assembly that defines
            // AuthLiteProvider.
            this.host = new AuthLiteHost.Program(typeof(AuthLiteProvider).Assembly.Location);
            // The drive's own store is disposed before the swap, and from then on every cmdlet
            // reads the HKCU store above.
            AuthLiteDriveInfo drive = (AuthLiteDriveInfo)this.host.GetDrive("AUTHLITE");
            drive.Store.Dispose();
            drive.Store = store;
        }

        [TestFixtureTearDown]
        public void TearDown()
        {
            Registry.CurrentUser.DeleteSubKeyTree(this.basePath);
            if (!this.hadMachineStore)
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Melvator Software");
            }
        }

        /// <summary>
        /// Each call uses new writers and overwrites exitCode and errors, so an assertion on them
        /// refers only to the latest call.
        /// </summary>
        private string Run(params string[] args)
        {
            StringWriter output = new StringWriter(), error = new StringWriter();
            this.exitCode = this.host.Run(args, output, error);
            this.errors = error.ToString();
            return output.ToString();
        }

        /// <summary>The printed objects, each a map of its "Name : Value" lines.</summary>
        private List<Dictionary<string, string>> Objects(params string[] args)
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            Dictionary<string, string> current = null;
            // The output is split on '\n', so on CRLF output every line still ends in '\r'.
            foreach (string line in Run(args).Split('\n'))
            {
                int sep = line.IndexOf(" : ");
                // Any line without " : ", such as the blank line between listed objects, closes
                // the current object, and the next property line starts a new one.
                if (sep < 0)
                {
                    current = null;
                    continue;
                }
                if (current == null) list.Add(current = new Dictionary<string, string>());
                // The text is split at the first " : ". For "Username : alice\r", the key is
                // "Username" and the value is "alice". A repeated name within one object
                // overwrites the earlier value.
                current[line.Substring(0, sep).Trim()] = line.Substring(sep + 3).TrimEnd('\r');
            }
            // Every test that uses Objects therefore fails on any error output or non-zero exit,
            // so tests that expect an error call Run directly.
            Assert.AreEqual("", this.errors);
            Assert.AreEqual(0, this.exitCode);
            return list;
        }

        private static string[] Column(List<Dictionary<string, string>> objects, string name)
        {
            // Every object must have the named property, or the indexer throws.
            return objects.Select(o => o[name]).ToArray();
        }

        [Test]
        public void RootListsTheMachineNode()
        {
            var objects = Objects("Get-ChildItem", @"AUTHLITE:\");
            Assert.AreEqual(new[] { Environment.MachineName }, Column(objects, "Domain"));
            Assert.AreEqual("DataStore", objects[0]["Type"]);
        }

        [Test]
        public void MachineNodeListsTheThreeTables()
        {
            Assert.AreEqual(new[] { "Keys", "Hashes", "Settings" }, Column(Objects("Get-ChildItem", this.machine), "Domain"));
        }

        [Test]
        public void RecurseFromTheRootListsEveryRecord()
        {
            var objects = Objects("Get-ChildItem", @"AUTHLITE:\", "-Recurse");
            // The count is 8: one machine node, three tables, two keys, one hash and one setting.
            Assert.AreEqual(8, objects.Count);
            CollectionAssert.AreEquivalent(new[] { AliceId, BobId }, objects.Where(o => o.ContainsKey("PublicId")).Select(o => o["PublicId"]));
            Assert.IsTrue(objects.Any(o => o.ContainsKey("PasswordHash")));
            Assert.IsTrue(objects.Any(o => o.ContainsKey("Name") && o["Name"] == "NonAuthLiteUsers"));
        }

        [Test]
        public void KeysListEachKeyWithItsUser()
        {
            var objects = Objects("Get-ChildItem", this.machine + @"\Keys");
            CollectionAssert.AreEquivalent(new[] { AliceId + @" CORP\alice", BobId + @" CORP\bob" }, objects.Select(o => o["PublicId"] + " " + o["Domain"] + @"\" + o["Username"]));
        }

        [Test]
        public void FilterMatchesASubstringOrAWildcard()
        {
            Assert.AreEqual(new[] { "bob" }, Column(Objects("Get-ChildItem", this.machine + @"\Keys", "-Filter", "BOB"), "Username"));
            Assert.AreEqual(new[] { "alice" }, Column(Objects("Get-ChildItem", this.machine + @"\Keys", "-Filter", @"CORP\a*"), "Username"));
            Assert.AreEqual(new[] { "bob" }, Column(Objects("Get-ChildItem", this.machine + @"\Keys", "-Filter", "0123*"), "Username"));
        }

        [Test]
        public void OtpListsOnlyTheKeyOfThatOtp()
        {
            // -OTP takes the whole ModHex OTP, and only the key it resolves to is listed.
            Assert.AreEqual(new[] { AliceId }, Column(Objects("Get-ChildItem", this.machine + @"\Keys", "-OTP", Otp), "PublicId"));
        }

        [Test]
        public void HashesAndSettingsListTheirRecords()
        {
            var hashes = Objects("Get-ChildItem", this.machine + @"\Hashes");
            Assert.AreEqual(new[] { "alice 88323d4fbf6258dd0f1e22eb939a2da0" }, hashes.Select(o => o["Username"] + " " + o["PasswordHash"]).ToArray());
            var settings = Objects("Get-ChildItem", this.machine + @"\Settings");
            Assert.AreEqual(new[] { "NonAuthLiteUsers D:(A;;GA;;;BA)" }, settings.Select(o => o["Name"] + " " + o["Value"]).ToArray());
        }

        [Test]
        public void NameListsTheRecordNames()
        {
            // Run is used directly because -Name prints bare names, one per line, with no " : " to
            // parse.
            Assert.AreEqual("corp+alice" + Environment.NewLine, Run("Get-ChildItem", this.machine + @"\Hashes", "-Name"));
        }

        [Test]
        public void GetItemWritesAKeyAHashAndASetting()
        {
            // A record's path name is the public id for a key, domain+user for a hash and the
            // setting name for a setting.
            Assert.AreEqual("a1b2c3d4e5f6", Objects("Get-Item", this.machine + @"\Keys\" + AliceId)[0]["SecretId"]);
            Assert.AreEqual("88323d4fbf6258dd0f1e22eb939a2da0", Objects("Get-Item", this.machine + @"\Hashes\corp+alice")[0]["PasswordHash"]);
            Assert.AreEqual("D:(A;;GA;;;BA)", Objects("Get-Item", this.machine + @"\Settings\NonAuthLiteUsers")[0]["Value"]);
        }

        [Test]
        public void GetItemPropertyWritesAllOrTheNamedProperties()
        {
            var key = Objects("Get-ItemProperty", this.machine + @"\Keys\" + AliceId)[0];
            Assert.AreEqual("alice", key["Username"]);
            Assert.AreEqual("00112233445566778899aabbccddeeff", key["AesKey"]);
            var hash = Objects("Get-ItemProperty", this.machine + @"\Hashes\corp+alice", "-Name", "PasswordHash")[0];
            // With -Name, only PSPath and the named property are written.
            CollectionAssert.AreEquivalent(new[] { "PSPath", "PasswordHash" }, hash.Keys);
            Assert.AreEqual("D:(A;;GA;;;BA)", Objects("Get-ItemProperty", this.machine + @"\Settings\NonAuthLiteUsers", "-Name", "Value")[0]["Value"]);
        }

        [Test]
        public void ListedHashResolvesAndPropertiesShowEveryValueAndName()
        {
            string listed = Objects("Get-ChildItem", this.machine + @"\Hashes")[0]["PSPath"];
            // PSPath is provider-qualified. The text after "::" is a drive path that must lead
            // back to the same hash.
            Assert.AreEqual("88323d4fbf6258dd0f1e22eb939a2da0", Objects("Get-Item", listed.Substring(listed.IndexOf("::") + 2))[0]["PasswordHash"]);
            var key = Objects("Get-ItemProperty", this.machine + @"\Keys\" + AliceId)[0];
            Assert.AreEqual("5 1234", key["OtpCounter"] + " " + key["Timestamp"]);
            // Several properties can be named in one comma-separated -Name argument.
            var named = Objects("Get-ItemProperty", this.machine + @"\Keys\" + AliceId, "-Name", "Username,Domain,OtpCounter")[0];
            CollectionAssert.AreEquivalent(new[] { "PSPath", "Username", "Domain", "OtpCounter" }, named.Keys);
            Assert.AreEqual("alice CORP 5", named["Username"] + " " + named["Domain"] + " " + named["OtpCounter"]);
        }

        [Test]
        public void GetContentPrintsASettingsValue()
        {
            // Get-Content addresses the setting's Value below the record path and prints the bare
            // value followed by a newline.
            Assert.AreEqual("D:(A;;GA;;;BA)" + Environment.NewLine, Run("Get-Content", this.machine + @"\Settings\NonAuthLiteUsers\Value"));
            Assert.AreEqual(0, this.exitCode);
        }

        [Test]
        public void TestPathIsTrueForRecordsAndFalseForAMissingOne()
        {
            foreach (string record in new[] { @"\Keys\" + AliceId, @"\Hashes\corp+alice", @"\Settings\NonAuthLiteUsers" })
            {
                // The record path is passed as the assertion message, so a failure shows which
                // table broke.
                Assert.AreEqual("True" + Environment.NewLine, Run("Test-Path", this.machine + record), record);
            }

            // A missing key prints False rather than writing an error.
            Assert.AreEqual("False" + Environment.NewLine, Run("Test-Path", this.machine + @"\Keys\ffffffffffffffffffffffffffffffff"));
        }

        [Test]
        public void AnUnknownPropertyWritesAnErrorRecord()
        {
            // Run is used because an error is expected: nothing reaches the output, the error
            // names the property, and the exit code is 1.
            Assert.AreEqual("", Run("Get-ItemProperty", this.machine + @"\Keys\" + AliceId, "-Name", "Colour"));
            StringAssert.Contains("Colour not found", this.errors);
            Assert.AreEqual(1, this.exitCode);
        }
    }
}
