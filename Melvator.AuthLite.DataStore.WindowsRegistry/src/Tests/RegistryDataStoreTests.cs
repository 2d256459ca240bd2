/*
 * Tests the registry data store for keys, password hashes and settings, using a fresh GUID-named
 * key of the current user's hive for each test. The key tests show that reads and writes touch
 * only the fields in the mask passed. The other tests show which calls need the entry to exist
 * already, and which return null or throw when it does not.
 */
namespace Melvator.AuthLite.DataStore.WindowsRegistry.Tests
{
	using System;
	using System.Linq;
	using Microsoft.Win32;
	using NUnit.Framework;

	[TestFixture]
	public class RegistryDataStoreTests
	{
		private string basePath;
		private RegistryDataStore store;

		[SetUp]
		public void SetUp()
		{
			this.basePath = @"Software\AuthLiteTests\" + Guid.NewGuid().ToString("N");
			this.store = new RegistryDataStore(Registry.CurrentUser, this.basePath + @"\Keys", this.basePath + @"\Hashes", this.basePath + @"\Settings");
		}

		[TearDown]
		public void TearDown()
		{
			this.store.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(this.basePath);
		}

		[Test]
		public void KeysAreStoredAndReadByFieldMask()
		{
			var key = new AuthLiteKey { AesKey = "00112233", Username = "alice", Domain = "CORP", OtpCounter = 7, Timestamp = 99, SecretId = "abcdef" };
			this.store.CreateAuthLiteKey("id1", key, AuthLiteKey.Fields.Key);
			// id2 is written with only its user and domain.
			this.store.CreateAuthLiteKey("id2", new AuthLiteKey { Username = "bob", Domain = "corp" }, AuthLiteKey.Fields.Username | AuthLiteKey.Fields.Domain);

			// Fields outside the mask come back null, while PublicId is filled from the ID asked
			// for.
			AuthLiteKey partial = this.store.RetrieveAuthLiteKey("id1", AuthLiteKey.Fields.OtpCounter | AuthLiteKey.Fields.PublicId);
			Assert.AreEqual(7, partial.OtpCounter);
			Assert.AreEqual("id1", partial.PublicId);
			Assert.IsNull(partial.Username);
			Assert.IsNull(partial.AesKey);

			// The mask limits the write to the counter: the username passed is not stored, and the
			// other fields keep their values.
			this.store.StoreAuthLiteKey("id1", new AuthLiteKey { OtpCounter = 8, Username = "ignored" }, AuthLiteKey.Fields.OtpCounter);
			AuthLiteKey full = this.store.RetrieveAuthLiteKey("id1", AuthLiteKey.Fields.All);
			Assert.AreEqual(8, full.OtpCounter);
			Assert.AreEqual("alice", full.Username);
			Assert.AreEqual(99, full.Timestamp);

			// The user and domain search ignores case: ALICE and corp find id1, stored as alice
			// and CORP, but not bob's id2.
			Assert.AreEqual(new[] { "id1" }, this.store.RetrieveAuthLiteKeys("ALICE", "corp", AuthLiteKey.Fields.PublicId).Select(k => k.PublicId).ToArray());
			CollectionAssert.AreEquivalent(new[] { "id1", "id2" }, this.store.ListAuthLiteKeys());

			this.store.RemoveAuthLiteKey("id1");
			Assert.IsNull(this.store.RetrieveAuthLiteKey("id1", AuthLiteKey.Fields.All));
			// Removing or storing a key that is no longer there throws, unlike removing a hash
			// below.
			Assert.Throws<DataStoreException>(() => this.store.RemoveAuthLiteKey("id1"));
			Assert.Throws<DataStoreException>(() => this.store.StoreAuthLiteKey("id1", key, AuthLiteKey.Fields.Key));
		}

		[Test]
		public void HashesAreStoredListedAndRemoved()
		{
			this.store.CreateHash(new AuthLiteHash { Username = "alice", Domain = "corp", PasswordHash = "h1" });
			// StoreHash overwrites the hash that CreateHash added.
			this.store.StoreHash(new AuthLiteHash { Username = "alice", Domain = "corp", PasswordHash = "h2" });

			Assert.AreEqual("h2", this.store.RetrieveHash("alice", "corp").PasswordHash);
			Assert.IsNull(this.store.RetrieveHash("bob", "corp"));
			// A null username returns null rather than throwing.
			Assert.IsNull(this.store.RetrieveHash(null, "corp"));
			// ListHashes maps each domain to its users.
			Assert.AreEqual(new[] { "alice" }, this.store.ListHashes()["corp"].ToArray());

			this.store.RemoveHash("alice", "corp");
			// Removing a hash that is already gone does nothing.
			this.store.RemoveHash("alice", "corp");
			Assert.IsNull(this.store.RetrieveHash("alice", "corp"));
			// The domain stays listed with no users after its last hash is removed.
			Assert.AreEqual(0, this.store.ListHashes()["corp"].Count);
		}

		[Test]
		public void SettingsMustNotExistToCreateAndMustExistToStore()
		{
			Assert.Throws<DataStoreException>(() => this.store.StoreSetting(new AuthLiteSetting("NonAuthLiteUsers", "x")));
			this.store.CreateSetting(new AuthLiteSetting("NonAuthLiteUsers", "x"));
			Assert.Throws<DataStoreException>(() => this.store.CreateSetting(new AuthLiteSetting("NonAuthLiteUsers", "y")));
			this.store.StoreSetting(new AuthLiteSetting("NonAuthLiteUsers", "z"));

			Assert.AreEqual("z", this.store.RetrieveSetting("NonAuthLiteUsers").Value);
			Assert.IsNull(this.store.RetrieveSetting("Missing"));
			Assert.AreEqual(new[] { "NonAuthLiteUsers" }, this.store.ListSettings().ToArray());
		}

		[Test]
		public void ADwordSettingReadsAsItsDecimalText()
		{
			// Left open: under Mono, closing a second handle on the key closes the store's too.
			Registry.CurrentUser.OpenSubKey(this.basePath + @"\Settings", true).SetValue("AccessControlCacheTimeout", 1200000, RegistryValueKind.DWord);
			// A DWORD value written outside the store reads back as its decimal text.
			Assert.AreEqual("1200000", this.store.RetrieveSetting("AccessControlCacheTimeout").Value);
		}
	}
}
