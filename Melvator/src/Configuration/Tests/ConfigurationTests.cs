/*
 * Tests the registry, chained and protected configurations and the typed readers against real keys
 * under the current user's hive. Each test gets its own path with a fresh GUID, and TearDown
 * deletes that tree, so tests never see each other's values.
 */
namespace Melvator.Configuration.Tests
{
	using System;
	using System.Linq;
	using System.Security.Cryptography;
	using System.IO;
	using System.Text;
	using Microsoft.Win32;
	using NUnit.Framework;

	[TestFixture]
	public class ConfigurationTests
	{
		private string basePath;

		[SetUp]
		public void SetUp()
		{
			// The "N" format gives 32 hex digits with no dashes or braces.
			this.basePath = @"Software\AuthLiteTests\" + Guid.NewGuid().ToString("N");
		}

		[TearDown]
		public void TearDown()
		{
			// This overload throws when the path is absent, and every test here creates at least
			// one key under it.
			Registry.CurrentUser.DeleteSubKeyTree(this.basePath);
		}

		private RegistryConfiguration Open(string name)
		{
			// CreateSubKey opens the key writable, creating it if absent; the configuration then
			// owns the key.
			return new RegistryConfiguration(Registry.CurrentUser.CreateSubKey(this.basePath + @"\" + name));
		}

		[Test]
		public void ChainTakesEachValueAndChildFromTheFirstThatHasIt()
		{
			RegistryKey policy = Registry.CurrentUser.CreateSubKey(this.basePath + @"\Policy");
			policy.SetValue("Port", "1");
			RegistryKey settings = Registry.CurrentUser.CreateSubKey(this.basePath + @"\Settings");
			settings.SetValue("Port", "2");
			settings.SetValue("DataStore", "store");
			// Connectors\2 is created before \1, so the assertion below shows Children sorts by
			// name, not by creation order.
			settings.CreateSubKey(@"Connectors\2").SetValue("ConnectorType", "b");
			settings.CreateSubKey(@"Connectors\1").SetValue("ConnectorType", "a");

			using (IConfiguration config = new ChainedConfiguration(this.Open("Policy"), this.Open("Settings")))
			{
				// Policy comes first in the chain, so its Port 1 hides Settings' Port 2; DataStore
				// exists only in Settings and falls through to it.
				Assert.AreEqual("1", config["Port"]);
				Assert.AreEqual("store", config["DataStore"]);
				Assert.IsNull(config["Missing"]);
				// Only Settings has Connectors, so its child is returned, and the subkeys "1" then
				// "2" give "a", "b".
				Assert.AreEqual(new[] { "a", "b" }, config.GetRequiredChild("Connectors").Children.Select(c => c["ConnectorType"]).ToArray());
				Assert.IsNull(config.GetChild("MessageHandlers"));
				Assert.Throws<ConfigurationException>(() => config.GetRequiredChild("MessageHandlers"));
			}
		}

		[Test]
		public void ProtectedValuesAreHandedBackInClear()
		{
			// Protected with LocalMachine scope to match the scope used to unprotect; which hive
			// stores the text makes no difference to decrypting it.
			byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes("s3cret"), null, DataProtectionScope.LocalMachine);
			RegistryKey key = Registry.CurrentUser.CreateSubKey(this.basePath + @"\Settings");
			key.SetValue("PresharedKey", "protected:" + Convert.ToBase64String(secret));
			key.CreateSubKey("Child").SetValue("Plain", "text");

			using (IConfiguration config = new ProtectedConfiguration(this.Open("Settings")))
			{
				Assert.AreEqual("s3cret", config["PresharedKey"]);
				// The child also comes back wrapped, and its plain value passes through unchanged.
				Assert.AreEqual("text", config.GetChild("Child")["Plain"]);
			}
		}

		[Test]
		public void TypedValuesFallBackToDefaultsAndRejectBadText()
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(this.basePath + @"\Settings");
			key.SetValue("Enabled", "false");
			key.SetValue("Port", "x");
			key.SetValue("PapMode", "Write");
			using (IConfiguration config = this.Open("Settings"))
			{
				// bool.TryParse accepts "false" before any number parsing is tried.
				Assert.IsFalse(ConfigUtil.GetBool(config, "Enabled", true));
				Assert.AreEqual(1812, ConfigUtil.GetInt(config, "ServerPort", 1812));
				// GetEnum works with any enum type; "Write" parses to FileAccess.Write.
				Assert.AreEqual(FileAccess.Write, ConfigUtil.GetEnum(config, "PapMode", FileAccess.Read));
				// "x" is present but not a number, so GetLong throws instead of returning the
				// default 0.
				Assert.Throws<ConfigurationException>(() => ConfigUtil.GetInt(config, "Port", 0));
				Assert.Throws<ConfigurationException>(() => ConfigUtil.GetRequiredValue(config, "ServerName"));
			}
		}
	}
}
