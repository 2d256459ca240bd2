/*
 * Sends hash, MS-CHAPv2 and NTLM validation requests through the fixture's core and checks
 * statuses, hashes and session keys. A user is checked either against a hash stored in the
 * registry store or against the fixture's accounts file, which lists TESTDOM\bob with the hash of
 * "clientPass". Options are changed per test by re-registering a factory from registry values, or,
 * for LmCompatibilityLevel, by setting the property and adding the factory directly. The helpers
 * fill every request field except the ones a test varies.
 */
namespace Melvator.AuthLite.Service.MessageHandlers.Tests
{
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.Tests;
	using Melvator.YubiAuth;
	using NUnit.Framework;

	/// <summary>
	/// Hash, MS-CHAPv2 and NTLM validation. The vectors are those of RFC 2759 (user "User", password
	/// "clientPass") and of the NTLM specification (user "User", domain "Domain", password "Password").
	/// </summary>
	[TestFixture]
	public class CredentialValidationTests : ServiceCoreFixture
	{
		private static readonly byte[] AuthenticatorChallenge = Hex.Decode("5b5d7c7d7b3f2f3e3c2c602132262628");
		private static readonly byte[] PeerChallenge = Hex.Decode("21402324255e262a28295f2b3a337c7e");
		/// <summary>
		/// The vector's 24-byte NT response, made with "clientPass".
		/// </summary>
		private static readonly byte[] ClientPassResponse = Hex.Decode("82309ecd8d708b5ea08faa3981cd83544233114a3d85d6df");
		/// <summary>
		/// The 8-byte server challenge sent as AuthenticatorChallenge in every NTLM request.
		/// </summary>
		private static readonly byte[] ServerChallenge = Hex.Decode("0123456789abcdef");
		/// <summary>
		/// A 16-byte proof, then the blob: version, reserved bytes, an 8-byte timestamp at bytes 24
		/// to 31, the client challenge at bytes 32 to 39, and the target info pairs.
		/// </summary>
		private static readonly byte[] NtlmV2Response = Hex.Decode("68cd0ab851e51c96aabc927bebef6a1c01010000000000000000000000000000aaaaaaaaaaaaaaaa00000000"
			+ "02000c0044006f006d00610069006e0001000c005300650072007600650072000000000000000000");

		[Test]
		public void HashIsCheckedForIntegratedAndSplitUsers()
		{
			NewToken(1, "alice", true);

			// Integrated looks at the stored hash, and the reply names the domain the user was
			// found in.
			AuthLiteHashValidationResponse response = HashValidation("alice", PasswordHash, AuthLiteHashValidationUserType.Integrated);
			Assert.AreEqual(AuthLiteHashValidationStatus.Success, response.Status);
			Assert.AreEqual(DOMAIN, response.Domain);
			// The right user with the wrong hash fails under All.
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, HashValidation("alice", ClientPassHash, AuthLiteHashValidationUserType.All).Status);
			// bob has no stored hash: the LSA stand-in checks him as a split user.
			Assert.AreEqual(AuthLiteHashValidationStatus.Success, HashValidation("bob", ClientPassHash, AuthLiteHashValidationUserType.Split).Status);
			// bob is found through the accounts file, so a hash other than the one listed for him
			// fails.
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, HashValidation("bob", PasswordHash, AuthLiteHashValidationUserType.All).Status);
			// Integrated does not look at the accounts file, so bob is not found at all.
			Assert.AreEqual(AuthLiteHashValidationStatus.RecordNotFound, HashValidation("bob", ClientPassHash, AuthLiteHashValidationUserType.Integrated).Status);
		}

		[Test]
		public void MsChap2IsCheckedAgainstTheStoredHashOrPassedThrough()
		{
			// The stored hex string is ClientPassHash, so alice matches the vector's password.
			Store.CreateHash(new AuthLiteHash { Username = "alice", Domain = DOMAIN, PasswordHash = "44136dbffcfb998afcdb4bb752de8487" });

			AuthLiteMsChap2ValidationResponse response = MsChap2("alice", ClientPassResponse);
			Assert.AreEqual(AuthLiteMsChap2ValidationStatus.Success, response.Status);
			// Both expected values come from the vector; the authenticator response is 20 bytes.
			Assert.AreEqual(Hex.Decode("41aa4970ad491ef9f811d08c997091b6"), response.PasswordHash);
			Assert.AreEqual(Hex.Decode("407a5589115fd0d6209f510fe9c04566932cda56"), response.AuthenticatorResponse);
			Assert.AreEqual(16, response.MppeSendingKey.Length);
			// An all-zero NT response fails against the same stored hash.
			Assert.AreEqual(AuthLiteMsChap2ValidationStatus.Failure, MsChap2("alice", new byte[24]).Status);

			// bob has no stored hash, yet the accounts-file hash gives the same result as alice's
			// stored hash.
			Assert.AreEqual(Hex.Decode("41aa4970ad491ef9f811d08c997091b6"), MsChap2("bob", ClientPassResponse).PasswordHash);
			Assert.AreEqual(AuthLiteMsChap2ValidationStatus.Failure, MsChap2("bob", new byte[24]).Status);
		}

		[Test]
		public void MsChap2SingleFactorChecksTheEmptyPassword()
		{
			// Single-factor mode checks a different password, not the account's own.
			Register(typeof(AuthLiteMsChap2ValidationRequest), new MsChap2ValidationMessageHandlerFactory(), "AllowSingleFactorAuthentication", "true");

			Assert.AreEqual(AuthLiteMsChap2ValidationStatus.Success, MsChap2("bob", Hex.Decode("27d3bf1874e1b27ce9585ca461711ea131290b097ab89651")).Status);
			// The clientPass response that passes by default fails once the option is on.
			Assert.AreEqual(AuthLiteMsChap2ValidationStatus.Failure, MsChap2("bob", ClientPassResponse).Status);
		}

		[Test]
		public void NtlmV2IsCheckedInsideTheTimestampWindow()
		{
			// The vector's timestamp is 0 (year 1601): far outside the default window of one day.
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, Ntlm(NtlmV2Response, null).Status);

			// This window is wide enough that the vector's zero timestamp falls inside it.
			Register(typeof(AuthLiteNtlmValidationRequest), new NtlmValidationMessageHandlerFactory(), "ValidTimestampWindow", "20000000000000");
			AuthLiteNtlmValidationResponse response = Ntlm(NtlmV2Response, null);
			Assert.AreEqual(AuthLiteHashValidationStatus.Success, response.Status);
			Assert.AreEqual(Hex.Decode("8de40ccadbc14a82f15cb0ad0de95ca3"), response.UserSessionKey);
			byte[] otherClientChallenge = (byte[])NtlmV2Response.Clone();
			// Flipping one bit of the client challenge at byte 32 leaves the proof stale, so the
			// check fails.
			otherClientChallenge[32] ^= 1;
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, Ntlm(otherClientChallenge, null).Status);
		}

		[Test]
		public void NtlmV2NeedsTheRequiredTargetInfoPairs()
		{
			Register(typeof(AuthLiteNtlmValidationRequest), new NtlmValidationMessageHandlerFactory(), "ValidTimestampWindow", "20000000000000");

			// Each pair a request names must match the blob: this type 2 value passes, while a
			// different value or type 4 fails.
			Assert.AreEqual(AuthLiteHashValidationStatus.Success, Ntlm(NtlmV2Response, null, new NtlmTargetInfoPair { PairType = 2, PairValue = "DOMAIN" }).Status);
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, Ntlm(NtlmV2Response, null, new NtlmTargetInfoPair { PairType = 1, PairValue = "Other" }).Status);
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, Ntlm(NtlmV2Response, null, new NtlmTargetInfoPair { PairType = 4, PairValue = "Domain" }).Status);
		}

		[Test]
		public void NtlmV1IsRefusedUnlessLmCompatibilityLevelAllowsIt()
		{
			byte[] response = Hex.Decode("67c43011f30298a2ad35ece64f16331c44bdbed927841f94");
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, Ntlm(response, null).Status);

			// LmCompatibilityLevel is set as a property here and not through the registry.
			NtlmValidationMessageHandlerFactory factory = new NtlmValidationMessageHandlerFactory();
			factory.LmCompatibilityLevel = 2;
			Core.AddHandlerFactory(typeof(AuthLiteNtlmValidationRequest), factory);
			AuthLiteNtlmValidationResponse result = Ntlm(response, null);
			Assert.AreEqual(AuthLiteHashValidationStatus.Success, result.Status);
			Assert.AreEqual(Hex.Decode("d87262b0cde4b1cb7499becccdf10784"), result.UserSessionKey);
			// With extended session security the response answers MD5(server + client challenge).
			Assert.AreEqual(AuthLiteHashValidationStatus.Success, Ntlm(Hex.Decode("7537f803ae367128ca458204bde7caf81e97ed2683267232"), Hex.Decode("aaaaaaaaaaaaaaaa")).Status);
			// The plain v1 response fails once a peer challenge is given, since with it the
			// response must answer the MD5-derived challenge.
			Assert.AreEqual(AuthLiteHashValidationStatus.Failure, Ntlm(response, Hex.Decode("aaaaaaaaaaaaaaaa")).Status);
		}

		private AuthLiteHashValidationResponse HashValidation(string user, byte[] hash, AuthLiteHashValidationUserType type)
		{
			return Send(new AuthLiteMessage { HashValidationRequestMessage = new AuthLiteHashValidationRequest { Username = user, Domain = DOMAIN, PasswordHash = hash, ValidateUserType = type } })
				.HashValidationResponseMessage;
		}

		private AuthLiteMsChap2ValidationResponse MsChap2(string user, byte[] ntResponse)
		{
			// Otp carries "User", the vector's user name, which goes into the challenge hash.
			return Send(new AuthLiteMessage
			{
				MsChap2ValidationRequestMessage = new AuthLiteMsChap2ValidationRequest
				{
					Username = user, Domain = DOMAIN, Otp = "User", AuthenticatorChallenge = AuthenticatorChallenge, PeerChallenge = PeerChallenge, NtResponse = ntResponse,
				},
			}).MsChap2ValidationResponseMessage;
		}

		/// <summary>
		/// "User" of "Domain" has no stored hash; the request carries the NT hash of "Password".
		/// </summary>
		private AuthLiteNtlmValidationResponse Ntlm(byte[] peerResponse, byte[] peerChallenge, params NtlmTargetInfoPair[] pairs)
		{
			// Both the target and the client are "User" of "Domain", and PasswordHash is the hash
			// of "Password".
			AuthLiteNtlmValidationRequest request = new AuthLiteNtlmValidationRequest
			{
				Username = "User", Domain = "Domain", ClientUsername = "User", ClientDomain = "Domain", PasswordHash = PasswordHash,
				AuthenticatorChallenge = ServerChallenge, PeerChallenge = peerChallenge, PeerResponse = peerResponse,
			};
			// With no pairs given, target info is not checked against any required values.
			request.TargetInfoPairs.AddRange(pairs);
			return Send(new AuthLiteMessage { NtlmValidationRequestMessage = request }).NtlmValidationResponsMessage;
		}
	}
}
