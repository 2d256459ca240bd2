/*
 * Runs key requests and settings requests through the fixture's core. The key test provisions
 * device 1 for alice and asks for its AES key under different names and public IDs. The settings
 * test writes a setting straight to the store, then reads it and a missing name back.
 */
namespace Melvator.AuthLite.Service.MessageHandlers.Tests
{
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.Tests;
	using NUnit.Framework;

	[TestFixture]
	public class KeyAndSettingsTests : ServiceCoreFixture
	{
		[Test]
		public void KeyRequestGivesTheAesKeyToItsOwnerOnly()
		{
			NewToken(1, "alice", false);
			// "Alice" differs in case from the provisioned "alice" and still succeeds.
			AuthLiteKeyRequest request = new AuthLiteKeyRequest { PublicId = PublicId(1), Username = "Alice", Domain = DOMAIN };

			AuthLiteKeyResponse response = Send(new AuthLiteMessage { KeyRequestMessage = request }).KeyResponseMessage;
			Assert.AreEqual(AuthLiteKeyStatus.Success, response.Status);
			Assert.AreEqual(AesKey(1), response.AesKey);

			request.Username = "mallory";
			Assert.AreEqual(AuthLiteKeyStatus.AuthenticationFailure, Send(new AuthLiteMessage { KeyRequestMessage = request }).KeyResponseMessage.Status);
			// Device 2 was never provisioned, so the public ID is unknown.
			request.PublicId = PublicId(2);
			Assert.AreEqual(AuthLiteKeyStatus.UnknownPublicId, Send(new AuthLiteMessage { KeyRequestMessage = request }).KeyResponseMessage.Status);
		}

		[Test]
		public void SettingsRequestReadsTheDataStore()
		{
			Store.CreateSetting(new AuthLiteSetting("Greeting", "hello"));

			Assert.AreEqual("hello", Setting("Greeting").SettingValue);
			// A missing setting comes back with a null value and the asked-for name.
			Assert.IsNull(Setting("Missing").SettingValue);
			Assert.AreEqual("Missing", Setting("Missing").SettingName);
		}

		private AuthLiteSettingsResponse Setting(string name)
		{
			return Send(new AuthLiteMessage { SettingsRequestMessage = new AuthLiteSettingsRequest { SettingName = name } }).SettingsResponseMessage;
		}
	}
}
