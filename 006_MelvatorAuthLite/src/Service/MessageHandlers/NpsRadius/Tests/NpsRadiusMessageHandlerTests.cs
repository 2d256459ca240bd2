namespace Melvator.AuthLite.Service.MessageHandlers.NpsRadius.Tests
{
	using System.Collections.Generic;
	using System.Text;
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.Tests;
	using Melvator.YubiAuth;
	using NUnit.Framework;

	[TestFixture]
	public class NpsRadiusMessageHandlerTests : ServiceCoreFixture
	{
		private const string ALICE = DOMAIN + @"\alice";
		private int counter;

		[SetUp]
		public void SetUpAlice()
		{
			NewToken(2, "alice", true);
		}

		[Test]
		public void PapTwoFactorChecksTheOtpThenThePassword()
		{
			AuthLiteNpsRadiusMessage response = Pap(NextOtp(), "Password");
			Assert.AreEqual(NpsRadiusCode.AccessAccept, response.MessageType);
			Assert.AreEqual(ALICE, Text(response.Response, NpsRadiusAttributeType.UserName));
			Assert.AreEqual(ALICE, Text(response.Request, NpsRadiusAttributeType.StrippedUserName));

			response = Pap(NextOtp(), "Wrong");
			Assert.AreEqual(NpsRadiusCode.AccessReject, response.MessageType);
			Assert.IsNotNull(response.Response[NpsRadiusAttributeType.RejectReasonCode]);
		}

		[Test]
		public void CombinedOtpAndPasswordMustBelongToTheGivenUser()
		{
			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap(ALICE, NextOtp() + "Password\0\0").MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap(@"OTHER\alice", NextOtp() + "Password").MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap("alice", NextOtp() + "Password").MessageType);

			Register(typeof(AuthLiteNpsRadiusMessage), new NpsRadiusMessageHandlerFactory(), "EmptyDomainPermitted", "true");
			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap("alice", NextOtp() + "Password").MessageType);
		}

		[Test]
		public void OneFactorPapTakesTheOtpAsPassword()
		{
			Register(typeof(AuthLiteNpsRadiusMessage), new NpsRadiusMessageHandlerFactory(), "PapMode", "OneFactor");

			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap(ALICE, NextOtp()).MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap(DOMAIN + @"\mallory", NextOtp()).MessageType);
		}

		[Test]
		public void MsChapV2RequestOnlyHasItsOtpChecked()
		{
			List<NpsRadiusAttribute> attributes = new List<NpsRadiusAttribute> { Attribute(NpsRadiusAttributeType.UserName, NextOtp()) };
			new NpsRadiusAttributes(attributes).SetValue(NpsRadiusMessageHandler.MS_CHAP_CHALLENGE, new byte[16]);
			new NpsRadiusAttributes(attributes).SetValue(NpsRadiusMessageHandler.MS_CHAP2_RESPONSE, new byte[50]);

			AuthLiteNpsRadiusMessage response = Nps(attributes.ToArray());
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, response.MessageType);
			Assert.IsEmpty(response.ResponseRadiusAttributes);
			Assert.AreEqual(ALICE, Text(response.Request, NpsRadiusAttributeType.FullyQualifiedUserName));
			Assert.AreEqual(NpsRadiusCode.AccessReject, Nps(attributes.ToArray()).MessageType);
		}

		[Test]
		public void EapSessionStartedByTheIdentityLetsLaterPacketsThrough()
		{
			StartSecurity("D:(D;;GA;;;WD)");
			string otp = NextOtp();
			byte[] identity = new byte[5 + otp.Length];
			identity[0] = 2;
			identity[3] = (byte)identity.Length;
			identity[4] = 1;
			Encoding.ASCII.GetBytes(otp, 0, otp.Length, identity, 5);
			byte[] later = { 2, 2, 0, 6, 26, 2 };

			AuthLiteNpsRadiusMessage response = Nps(Attribute(NpsRadiusAttributeType.UserName, otp), new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.EapMessage, ByteValue = identity });
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, response.MessageType);
			Assert.AreEqual(ALICE, Text(response.Request, NpsRadiusAttributeType.StrippedUserName));
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Nps(Attribute(NpsRadiusAttributeType.UserName, ALICE), new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.EapMessage, ByteValue = later }).MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessReject, Nps(Attribute(NpsRadiusAttributeType.UserName, DOMAIN + @"\bob"), new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.EapMessage, ByteValue = later }).MessageType);
		}

		[Test]
		public void DisabledHandlerLeavesTheRequestAlone()
		{
			Register(typeof(AuthLiteNpsRadiusMessage), new NpsRadiusMessageHandlerFactory(), "Enabled", "false");

			AuthLiteNpsRadiusMessage response = Pap(ModHex.Encode(Otp(2, 1, 0)), "Password");
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, response.MessageType);
			Assert.IsNull(response.Request[NpsRadiusAttributeType.StrippedUserName]);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(2, 1, 0)).Status);
		}

		[Test]
		public void UndecodableOtpIsDiscarded()
		{
			Assert.AreEqual(NpsRadiusCode.AccessReject_DictionaryDiscard, Pap(NextOtp() + " ", "Password").MessageType);
		}

		[Test]
		public void BypassListLetsThroughOrRejectsPlainUserNames()
		{
			StartSecurity("D:(A;;GA;;;WD)");
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Pap(DOMAIN + @"\bob", "Password").MessageType);

			StartSecurity("D:(D;;GA;;;WD)");
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap(DOMAIN + @"\bob", "Password").MessageType);
			// A user name that looks like an OTP skips the list.
			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap(NextOtp(), "Password").MessageType);
		}

		[Test]
		public void RequestsWithoutAMechanismAreLeftToNps()
		{
			AuthLiteMessage other = new AuthLiteMessage { NpsRadiusMessage = new AuthLiteNpsRadiusMessage { ExtensionPoint = NpsRadiusExtensionPoint.Authorization } };
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Send(other).NpsRadiusMessage.MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Nps(Attribute(NpsRadiusAttributeType.UserPassword, "Password")).MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Nps(Attribute(NpsRadiusAttributeType.UserName, NextOtp())).MessageType);
		}

		private void StartSecurity(string sddl)
		{
			AuthLiteSetting setting = new AuthLiteSetting("NonAuthLiteUsers", sddl);
			if (Store.RetrieveSetting(setting.Name) == null)
			{
				Store.CreateSetting(setting);
			}
			else
			{
				Store.StoreSetting(setting);
			}
			StartSecurity();
		}

		private string NextOtp()
		{
			return ModHex.Encode(Otp(2, ++counter, 0));
		}

		private AuthLiteNpsRadiusMessage Pap(string userName, string password)
		{
			return Nps(Attribute(NpsRadiusAttributeType.UserName, userName), Attribute(NpsRadiusAttributeType.UserPassword, password));
		}

		private AuthLiteNpsRadiusMessage Nps(params NpsRadiusAttribute[] attributes)
		{
			AuthLiteNpsRadiusMessage request = new AuthLiteNpsRadiusMessage { MessageType = NpsRadiusCode.AccessRequest };
			request.RequestRadiusAttributes.AddRange(attributes);
			return Send(new AuthLiteMessage { NpsRadiusMessage = request }).NpsRadiusMessage;
		}

		private static NpsRadiusAttribute Attribute(NpsRadiusAttributeType type, string text)
		{
			return new NpsRadiusAttribute { AttributeType = type, ByteValue = Encoding.UTF8.GetBytes(text) };
		}

		private static string Text(NpsRadiusAttributes attributes, NpsRadiusAttributeType type)
		{
			return Encoding.UTF8.GetString(attributes[type].ByteValue);
		}
	}
}
