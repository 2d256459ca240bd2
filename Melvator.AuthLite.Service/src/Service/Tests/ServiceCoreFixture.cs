namespace Melvator.AuthLite.Service.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Text;
	using Melvator.AuthLite.Auth;
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.DataStore.WindowsRegistry;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.MessageHandlers;
	using Melvator.AuthLite.Service.MessageHandlers.NpsRadius;
	using Melvator.Configuration;
	using Melvator.YubiAuth;
	using Microsoft.Win32;
	using NUnit.Framework;

	/// <summary>
	/// Joins the handler factories to an <see cref="AuthLiteServiceCore"/> the way the service does,
	/// through the core's test constructor: requests go in through a connector, the data store is a
	/// registry data store under a fresh HKCU key, and the LSA stand-in reads a temporary accounts file.
	/// </summary>
	public abstract class ServiceCoreFixture
	{
		protected const string DOMAIN = "TESTDOM";

		/// <summary>
		/// NT hash of "Password" and of "clientPass" (RFC 2759).
		/// </summary>
		protected static readonly byte[] PasswordHash = Hex.Decode("a4f49c406510bdcab6824ee7c30fd852");
		protected static readonly byte[] ClientPassHash = Hex.Decode("44ebba8d5312b8d611474411f56989ae");

		private string basePath;
		private string accountsFile;
		protected RegistryDataStore Store;
		protected TestConnector Connector;
		protected AuthLiteServiceCore Core;

		[SetUp]
		public void SetUpCore()
		{
			basePath = @"Software\AuthLiteTests\" + Guid.NewGuid().ToString("N");
			accountsFile = Path.GetTempFileName();
			File.WriteAllText(accountsFile, DOMAIN + @"\bob:" + Hex.Encode(ClientPassHash) + "\n");
			Environment.SetEnvironmentVariable("AUTHLITE_LSA_ACCOUNTS", accountsFile);
			Store = new RegistryDataStore(Registry.CurrentUser, basePath + @"\Keys", basePath + @"\Hashes", basePath + @"\Settings");
			Connector = new TestConnector();
			Core = new AuthLiteServiceCore(Connector, Store);
			Core.AddHandlerFactory(typeof(AuthLiteKeyRequest), new KeyRequestMessageHandlerFactory());
			Core.AddHandlerFactory(typeof(AuthLiteSettingsRequest), new SettingsMessageHandlerFactory());
			Core.AddHandlerFactory(typeof(AuthLiteProvisionRequest), new StandardProvisioningMessageHandlerFactory());
			Core.AddHandlerFactory(typeof(AuthLiteValidationRequest), new StandardValidationHandlerFactory());
			Core.AddHandlerFactory(typeof(AuthLiteHashValidationRequest), new HashValidationMessageHandlerFactory());
			Core.AddHandlerFactory(typeof(AuthLiteMsChap2ValidationRequest), new MsChap2ValidationMessageHandlerFactory());
			Core.AddHandlerFactory(typeof(AuthLiteNtlmValidationRequest), new NtlmValidationMessageHandlerFactory());
			Core.AddHandlerFactory(typeof(AuthLiteNpsRadiusMessage), new NpsRadiusMessageHandlerFactory());
		}

		[TearDown]
		public void TearDownCore()
		{
			Invoke("StopSecurity");
			Store.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(basePath, false);
			Environment.SetEnvironmentVariable("AUTHLITE_LSA_ACCOUNTS", null);
			File.Delete(accountsFile);
		}

		/// <summary>
		/// Starts the bypass security as StartService does (the test constructor leaves it out).
		/// </summary>
		protected void StartSecurity()
		{
			FieldInfo field = typeof(AuthLiteServiceCore).GetField("security", BindingFlags.NonPublic | BindingFlags.Instance);
			field.SetValue(Core, Activator.CreateInstance(field.FieldType, true));
			Invoke("StartSecurity");
		}

		private void Invoke(string method)
		{
			typeof(AuthLiteServiceCore).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Core, null);
		}

		/// <summary>
		/// Registers a factory configured from registry values, as the service configures it.
		/// </summary>
		protected void Register(Type messageType, object factory, params object[] namesAndValues)
		{
			SetValues(Registry.CurrentUser.CreateSubKey(basePath + @"\Config\" + messageType.Name), namesAndValues);
			using (IConfiguration config = new RegistryConfiguration(Registry.CurrentUser.OpenSubKey(basePath + @"\Config\" + messageType.Name)))
			{
				ConfigUtil.Configure(config, factory);
			}
			Core.AddHandlerFactory(messageType, (IMessageHandlerFactory)factory);
		}

		/// <summary>
		/// Sets the name/value pairs on the <paramref name="key"/>, then closes it.
		/// </summary>
		protected static void SetValues(RegistryKey key, params object[] namesAndValues)
		{
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
			}
			key.Close();
		}

		protected AuthLiteMessage Send(AuthLiteMessage request)
		{
			return Connector.Send(request);
		}

		protected AuthLiteProvisionResponse Provision(AuthLiteProvisionRequest request)
		{
			return Send(new AuthLiteMessage { ProvisionRequestMessage = request }).ProvisionResponseMessage;
		}

		protected AuthLiteValidationResponse Validate(byte[] otp, AuthLiteValidationStrategy strategy = AuthLiteValidationStrategy.Undefined, byte[] protectionKey = null)
		{
			return Send(new AuthLiteMessage { ValidationRequestMessage = new AuthLiteValidationRequest { Otp = otp, Strategy = strategy, AesProtectionKey = protectionKey } }).ValidationResponseMessage;
		}

		/// <summary>
		/// A 16-byte public ID as an OTP carries it: 10 zero bytes and a 6-byte device ID.
		/// </summary>
		protected static byte[] PublicId(byte device)
		{
			byte[] id = new byte[16];
			for (int i = 10; i < 16; i++)
			{
				id[i] = device;
			}
			return id;
		}

		protected static byte[] AesKey(byte seed)
		{
			byte[] key = new byte[16];
			for (int i = 0; i < 16; i++)
			{
				key[i] = (byte)(seed + i);
			}
			return key;
		}

		/// <summary>
		/// Provisions a new token for <paramref name="user"/>, with the hash of "Password" when
		/// <paramref name="withHash"/>.
		/// </summary>
		protected void NewToken(byte device, string user, bool withHash)
		{
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(new AuthLiteProvisionRequest
			{
				PublicId = PublicId(device), AesKey = AesKey(device), Username = user, Domain = DOMAIN, PasswordHash = withHash ? PasswordHash : null,
			}).Status);
		}

		/// <summary>
		/// An OTP of a device: its public ID and the AES-encrypted token (private ID 010203040506,
		/// use counter, timestamp, session use, random and CRC).
		/// </summary>
		protected static byte[] Otp(byte[] aesKey, byte[] publicId, int counter, int sessionUse)
		{
			byte[] token = { 1, 2, 3, 4, 5, 6, (byte)counter, (byte)(counter >> 8), 0x56, 0x34, 0x12, (byte)sessionUse, 0x11, 0x22, 0, 0 };
			return Melvator.YubiAuth.Tests.YubiTokenDecoderTests.MakeOtp(aesKey, publicId, token);
		}

		protected static byte[] Otp(byte device, int counter, int sessionUse)
		{
			return Otp(AesKey(device), PublicId(device), counter, sessionUse);
		}

		/// <summary>
		/// The MS-CHAP2-Response (RFC 2548, 2759; Ident 7) of a client whose user name is the OTP, for
		/// the password with the given NT hash. Its own DES code checks the service's computation.
		/// </summary>
		protected static byte[] MsChap2Response(string otp, byte[] challenge, byte[] ntHash)
		{
			byte[] peerChallenge = Hex.Decode("21402324255e262a28295f2b3a337c7e");
			byte[] challengeHash = SHA1.Create().ComputeHash(peerChallenge.Concat(challenge).Concat(Encoding.ASCII.GetBytes(otp)).ToArray()).Take(8).ToArray();
			byte[] key = new byte[21];
			Buffer.BlockCopy(ntHash, 0, key, 0, 16);
			byte[] response = new byte[50];
			response[0] = 7;
			Buffer.BlockCopy(peerChallenge, 0, response, 2, 16);
			using (DES des = DES.Create())
			{
				des.Mode = CipherMode.ECB;
				des.Padding = PaddingMode.None;
				for (int k = 0; k < 3; k++)
				{
					ulong bits = 0;
					for (int i = 0; i < 7; i++) bits = bits << 8 | key[7 * k + i];
					byte[] desKey = new byte[8];
					for (int i = 0; i < 8; i++) desKey[i] = (byte)(bits >> (49 - 7 * i) << 1);
					des.CreateEncryptor(desKey, null).TransformBlock(challengeHash, 0, 8, response, 26 + 8 * k);
				}
			}
			return response;
		}

		/// <summary>
		/// A connector whose requests come from the test.
		/// </summary>
		protected class TestConnector : IConnector
		{
			public event AuthLiteMessageHandler MessageReceived;

			public AuthLiteMessage Send(AuthLiteMessage request)
			{
				return MessageReceived(request);
			}

			public void Start()
			{
			}

			public void Stop()
			{
			}

			public void Dispose()
			{
			}
		}
	}
}
