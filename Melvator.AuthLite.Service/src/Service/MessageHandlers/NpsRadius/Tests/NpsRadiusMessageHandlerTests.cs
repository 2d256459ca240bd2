/*
 * Runs NPS RADIUS Access-Requests through the fixture's core and checks the message type that
 * comes back, plus the attributes written into the request or the response. SetUp provisions
 * device 2 for alice with the hash of "Password". NextOtp hands out OTPs of that device with a
 * rising counter, so no OTP is replayed within a test. Pap, MsChapV2 and Nps build the attribute
 * lists. Handler options are changed by re-registering a factory configured from registry values,
 * or by storing an SDDL in NonAuthLiteUsers and starting bypass security.
 */
namespace Melvator.AuthLite.Service.MessageHandlers.NpsRadius.Tests
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Text;
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.Tests;
	using Melvator.Util;
	using Melvator.YubiAuth;
	using NUnit.Framework;

	[TestFixture]
	public class NpsRadiusMessageHandlerTests : ServiceCoreFixture
	{
		/// <summary>
		/// The domain-qualified name that accepted requests are expected to carry back in UserName,
		/// StrippedUserName or FullyQualifiedUserName.
		/// </summary>
		private const string ALICE = DOMAIN + @"\alice";
		/// <summary>
		/// Use counter of the last OTP from NextOtp; it only grows, so each OTP it makes has a
		/// higher counter than the one before.
		/// </summary>
		private int counter;

		[SetUp]
		public void SetUpAlice()
		{
			// Device 2 matters: NextOtp and the disabled-handler test build their OTPs for device
			// 2.
			NewToken(2, "alice", true);
		}

		[Test]
		public void PapTwoFactorChecksTheOtpThenThePassword()
		{
			// The user name is the OTP alone, so the handler must find alice through the token;
			// the request's StrippedUserName is set to the full domain name.
			AuthLiteNpsRadiusMessage response = Pap(NextOtp(), "Password");
			Assert.AreEqual(NpsRadiusCode.AccessAccept, response.MessageType);
			Assert.AreEqual(ALICE, Text(response.Response, NpsRadiusAttributeType.UserName));
			Assert.AreEqual(ALICE, Text(response.Request, NpsRadiusAttributeType.StrippedUserName));

			// A fresh OTP is used here, so the reject can only come from the wrong password and
			// not from a replay.
			response = Pap(NextOtp(), "Wrong");
			Assert.AreEqual(NpsRadiusCode.AccessReject, response.MessageType);
			Assert.IsNotNull(response.Response[NpsRadiusAttributeType.RejectReasonCode]);
		}

		[Test]
		public void CombinedOtpAndPasswordMustBelongToTheGivenUser()
		{
			// Here the OTP and password share the password field under a named user; trailing NUL
			// padding after "Password" still passes.
			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap(ALICE, NextOtp() + "Password\0\0").MessageType);
			// The same OTP and password fail under another domain, and under a bare name while
			// EmptyDomainPermitted is off.
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap(@"OTHER\alice", NextOtp() + "Password").MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap("alice", NextOtp() + "Password").MessageType);

			// Register writes the value under the message type's config key and adds a freshly
			// configured factory, which then handles the requests that follow.
			Register(typeof(AuthLiteNpsRadiusMessage), new NpsRadiusMessageHandlerFactory(), "EmptyDomainPermitted", "true");
			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap("alice", NextOtp() + "Password").MessageType);
		}

		[Test]
		public void OneFactorPapTakesTheOtpAsPassword()
		{
			Register(typeof(AuthLiteNpsRadiusMessage), new NpsRadiusMessageHandlerFactory(), "PapMode", "OneFactor");

			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap(ALICE, NextOtp()).MessageType);
			// A valid OTP of alice's token is refused when it is sent in the name of another user.
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap(DOMAIN + @"\mallory", NextOtp()).MessageType);
		}

		[Test]
		public void MsChapV2RequestHasItsOtpThenItsResponseChecked()
		{
			byte[] challenge = Hex.Decode("5b5d7c7d7b3f2f3e3c2c602132262628");
			string otp = NextOtp();
			// The response is built for the NT hash of "Password", with the OTP as the user name
			// that goes into the challenge hash.
			byte[] right = MsChap2Response(otp, challenge, PasswordHash);

			AuthLiteNpsRadiusMessage response = MsChapV2(otp, challenge, right);
			Assert.AreEqual(NpsRadiusCode.AccessAccept, response.MessageType);
			Assert.AreEqual(ALICE, Text(response.Request, NpsRadiusAttributeType.FullyQualifiedUserName));
			// The success attribute's first byte is the Ident, 7 as MsChap2Response wrote it in
			// byte 0, and the rest is the ASCII "S=" string.
			byte[] success = ByteUtil.ExtractSegment(response.Response[NpsRadiusMessageHandler.MS_CHAP2_SUCCESS].VendorAttributeData);
			Assert.AreEqual(7, success[0]);
			Assert.AreEqual(AuthenticatorResponse(otp, challenge, right), Encoding.ASCII.GetString(success, 1, success.Length - 1));
			Assert.IsNotNull(response.Response[NpsRadiusMessageHandler.MS_MPPE_SEND_KEY]);
			Assert.IsNotNull(response.Response[NpsRadiusMessageHandler.MS_MPPE_RECV_KEY]);

			otp = NextOtp();
			// The OTP is new, but the response is made from the hash of "clientPass", so only the
			// MS-CHAPv2 check can cause this reject.
			Assert.AreEqual(NpsRadiusCode.AccessReject, MsChapV2(otp, challenge, MsChap2Response(otp, challenge, ClientPassHash)).MessageType);
		}

		[Test]
		public void EapSessionStartedByTheIdentityLetsLaterPacketsThrough()
		{
			// Everyone is denied by the bypass list, so only the EAP session can let the later
			// packets through.
			StartSecurity("D:(D;;GA;;;WD)");
			string otp = NextOtp();
			// An EAP-Response/Identity: code 2, identifier 0, a big-endian length in bytes 2 and 3
			// (only the low byte is set), type 1, then the OTP as the identity.
			byte[] identity = new byte[5 + otp.Length];
			identity[0] = 2;
			identity[3] = (byte)identity.Length;
			identity[4] = 1;
			Encoding.ASCII.GetBytes(otp, 0, otp.Length, identity, 5);
			// A six-byte EAP response, identifier 2 and type 26, that carries no OTP.
			byte[] later = { 2, 2, 0, 6, 26, 2 };

			// The first packet's user name is the OTP, so the handler resolves alice and hands the
			// session on to NPS with a Challenge.
			AuthLiteNpsRadiusMessage response = Nps(Attribute(NpsRadiusAttributeType.UserName, otp), new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.EapMessage, ByteValue = identity });
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, response.MessageType);
			Assert.AreEqual(ALICE, Text(response.Request, NpsRadiusAttributeType.StrippedUserName));
			// The later packet under alice's name passes, while bob gets the same packet rejected
			// by the deny-all list.
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Nps(Attribute(NpsRadiusAttributeType.UserName, ALICE), new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.EapMessage, ByteValue = later }).MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessReject, Nps(Attribute(NpsRadiusAttributeType.UserName, DOMAIN + @"\bob"), new NpsRadiusAttribute { AttributeType = NpsRadiusAttributeType.EapMessage, ByteValue = later }).MessageType);
		}

		[Test]
		public void DisabledHandlerLeavesTheRequestAlone()
		{
			Register(typeof(AuthLiteNpsRadiusMessage), new NpsRadiusMessageHandlerFactory(), "Enabled", "false");

			// The OTP is built with counter 1 rather than by NextOtp, so the Validate call below
			// can show that the disabled handler did not consume it.
			AuthLiteNpsRadiusMessage response = Pap(ModHex.Encode(Otp(2, 1, 0)), "Password");
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, response.MessageType);
			Assert.IsNull(response.Request[NpsRadiusAttributeType.StrippedUserName]);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(2, 1, 0)).Status);
		}

		[Test]
		public void UndecodableOtpIsDiscarded()
		{
			// A trailing space makes the user name undecodable as ModHex, which gets the
			// dictionary-discard code instead of a plain reject.
			Assert.AreEqual(NpsRadiusCode.AccessReject_DictionaryDiscard, Pap(NextOtp() + " ", "Password").MessageType);
		}

		[Test]
		public void BypassListLetsThroughOrRejectsPlainUserNames()
		{
			// An allow-all list lets bob's plain name pass to NPS unchanged.
			StartSecurity("D:(A;;GA;;;WD)");
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Pap(DOMAIN + @"\bob", "Password").MessageType);

			// The setting exists by now, so this call goes through StoreSetting and the fixture
			// replaces the security object.
			StartSecurity("D:(D;;GA;;;WD)");
			Assert.AreEqual(NpsRadiusCode.AccessReject, Pap(DOMAIN + @"\bob", "Password").MessageType);
			// A user name that looks like an OTP skips the list.
			Assert.AreEqual(NpsRadiusCode.AccessAccept, Pap(NextOtp(), "Password").MessageType);
		}

		[Test]
		public void RequestsWithoutAMechanismAreLeftToNps()
		{
			// A message at the Authorization extension point, with no attributes at all.
			AuthLiteMessage other = new AuthLiteMessage { NpsRadiusMessage = new AuthLiteNpsRadiusMessage { ExtensionPoint = NpsRadiusExtensionPoint.Authorization } };
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Send(other).NpsRadiusMessage.MessageType);
			// A password without a user name, and an OTP user name without a password, are both
			// left to NPS.
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Nps(Attribute(NpsRadiusAttributeType.UserPassword, "Password")).MessageType);
			Assert.AreEqual(NpsRadiusCode.AccessChallenge, Nps(Attribute(NpsRadiusAttributeType.UserName, NextOtp())).MessageType);
		}

		/// <summary>
		/// Writes the SDDL to the NonAuthLiteUsers setting, creating it on the first call and
		/// overwriting it after that, then starts bypass security through the fixture.
		/// </summary>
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
			// Device 2, counter 1, 2, 3 and so on, session use 0; Otp keeps only the low 16 bits
			// of the counter.
			return ModHex.Encode(Otp(2, ++counter, 0));
		}

		/// <summary>
		/// Sets the MS-CHAP challenge and MS-CHAP2-Response vendor attributes through
		/// NpsRadiusAttributes, then sends the list as one request.
		/// </summary>
		private AuthLiteNpsRadiusMessage MsChapV2(string otp, byte[] challenge, byte[] mschapv2Response)
		{
			List<NpsRadiusAttribute> attributes = new List<NpsRadiusAttribute> { Attribute(NpsRadiusAttributeType.UserName, otp) };
			new NpsRadiusAttributes(attributes).SetValue(NpsRadiusMessageHandler.MS_CHAP_CHALLENGE, challenge);
			new NpsRadiusAttributes(attributes).SetValue(NpsRadiusMessageHandler.MS_CHAP2_RESPONSE, mschapv2Response);
			return Nps(attributes.ToArray());
		}

		/// <summary>
		/// "S=" and the authenticator response (RFC 2759, 8.7) to a client's response for "Password".
		/// </summary>
		private static string AuthenticatorResponse(string otp, byte[] challenge, byte[] mschapv2Response)
		{
			// Traces RFC 2759 on the test side. The challenge hash is the first 8 bytes of SHA1
			// over the peer challenge, the authenticator challenge and the OTP as user name. It
			// then hashes twice with the two magic strings.
			SHA1 sha1 = SHA1.Create();
			// Bytes 2 to 17 of the 50-byte response are the peer challenge, where MsChap2Response
			// puts it.
			byte[] challengeHash = sha1.ComputeHash(mschapv2Response.Skip(2).Take(16).Concat(challenge).Concat(Encoding.ASCII.GetBytes(otp)).ToArray()).Take(8).ToArray();
			// Always hashes the NT hash of "Password" again, and takes bytes 26 to 49 of the
			// response as the 24-byte NT response.
			byte[] digest = sha1.ComputeHash(AuthUtil.NtPasswordHash(PasswordHash).Concat(mschapv2Response.Skip(26).Take(24)).Concat(Encoding.ASCII.GetBytes("Magic server to client signing constant")).ToArray());
			digest = sha1.ComputeHash(digest.Concat(challengeHash).Concat(Encoding.ASCII.GetBytes("Pad to make it do more than one iteration")).ToArray());
			// The 20-byte digest becomes 40 uppercase hex digits after "S=".
			return "S=" + Hex.Encode(digest).ToUpperInvariant();
		}

		private AuthLiteNpsRadiusMessage Pap(string userName, string password)
		{
			return Nps(Attribute(NpsRadiusAttributeType.UserName, userName), Attribute(NpsRadiusAttributeType.UserPassword, password));
		}

		private AuthLiteNpsRadiusMessage Nps(params NpsRadiusAttribute[] attributes)
		{
			// Only the message type is set; the extension point keeps its default.
			AuthLiteNpsRadiusMessage request = new AuthLiteNpsRadiusMessage { MessageType = NpsRadiusCode.AccessRequest };
			request.RequestRadiusAttributes.AddRange(attributes);
			return Send(new AuthLiteMessage { NpsRadiusMessage = request }).NpsRadiusMessage;
		}

		private static NpsRadiusAttribute Attribute(NpsRadiusAttributeType type, string text)
		{
			// Text reads attribute values back with the same UTF-8 encoding.
			return new NpsRadiusAttribute { AttributeType = type, ByteValue = Encoding.UTF8.GetBytes(text) };
		}

		private static string Text(NpsRadiusAttributes attributes, NpsRadiusAttributeType type)
		{
			return Encoding.UTF8.GetString(attributes[type].ByteValue);
		}
	}
}
