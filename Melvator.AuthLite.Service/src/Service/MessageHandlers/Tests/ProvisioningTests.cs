/*
 * Sends provisioning requests through the fixture's core, then uses validations or store reads to
 * show what each request changed. Requests combine an AES key, an OTP, protection keys, a password
 * hash and a SubType. The tests cover creating and resetting keys, rewrapping them, initialising a
 * token from its OTP, setting or clearing hashes, and associating unowned tokens. The last test
 * swaps in the domain-controller factory.
 */
namespace Melvator.AuthLite.Service.MessageHandlers.Tests
{
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.Tests;
	using Melvator.YubiAuth;
	using NUnit.Framework;

	[TestFixture]
	public class ProvisioningTests : ServiceCoreFixture
	{
		[Test]
		public void NewTokenIsStoredWithItsPasswordHash()
		{
			NewToken(1, "alice", true);

			// The stored hash is the hex of PasswordHash, lowercased because the test does not
			// rely on the stored case.
			Assert.AreEqual("a46ecfd7d3e5be03630ec990b6f5164d", Store.RetrieveHash("alice", DOMAIN).PasswordHash.ToLowerInvariant());
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 1, 0)).Status);
		}

		[Test]
		public void AesKeyResetReplacesTheKeyAndRestartsTheCounter()
		{
			NewToken(1, "alice", false);
			// Counter 5 is accepted, so the stored counter is now 5.
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 5, 0)).Status);
			AuthLiteProvisionRequest reset = new AuthLiteProvisionRequest { PublicId = PublicId(1), AesKey = AesKey(90), Username = "mallory", Domain = DOMAIN };
			Assert.AreEqual(AuthLiteProvisionStatus.UserAssociationMismatch, Provision(reset).Status);

			// The owner's name in another case is accepted for the reset.
			reset.Username = "ALICE";
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(reset).Status);

			// Counter 6 would be new, but it is encrypted under the replaced key.
			Assert.AreEqual(AuthLiteValidationStatus.BadOtp, Validate(Otp(1, 6, 0)).Status);
			// Counter 1 is below the old 5 and still succeeds, so the reset also reset the
			// counter.
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(AesKey(90), PublicId(1), 1, 0)).Status);
		}

		[Test]
		public void ReprotectionRewrapsEveryKeyOfTheUser()
		{
			byte[] oldKey = AesKey(200), newKey = AesKey(220);
			foreach (byte device in new byte[] { 3, 4 })
			{
				// Both of carol's devices are wrapped under oldKey.
				Provision(new AuthLiteProvisionRequest { PublicId = PublicId(device), AesKey = AesKey(device), Username = "carol", Domain = DOMAIN, AesProtectionKey = oldKey });
			}

			// The request names only device 3 and gives both the current and the new protection
			// key.
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(new AuthLiteProvisionRequest
			{
				PublicId = PublicId(3), Username = "carol", Domain = DOMAIN, AesProtectionKey = oldKey, UpdateAesProtectionKey = newKey,
			}).Status);

			AuthLiteValidationResponse response = Validate(Otp(3, 1, 0), protectionKey: newKey);
			Assert.AreEqual(AuthLiteValidationStatus.Success, response.Status);
			// A token used with a protection key reports Personal, while unprotected tokens in
			// ValidationTests report Enterprise.
			Assert.AreEqual(AuthLiteUserType.Personal, response.UserType);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(4, 1, 0), protectionKey: newKey).Status);
			// Device 4 also works under newKey, and oldKey now fails with counter 2, which a
			// replay check alone would accept.
			Assert.AreEqual(AuthLiteValidationStatus.BadOtp, Validate(Otp(4, 2, 0), protectionKey: oldKey).Status);
		}

		[Test]
		public void ExistingTokenIsInitialisedFromItsOtp()
		{
			byte[] otp = Otp(5, 7, 3);
			// Counter 7 and session use 3; the protection key is the device's own public ID.
			AuthLiteProvisionRequest request = new AuthLiteProvisionRequest { PublicId = PublicId(5), AesKey = AesKey(5), Otp = otp, Username = "dave", Domain = DOMAIN, AesProtectionKey = PublicId(5) };

			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(request).Status);
			// The provisioning OTP set the stored counter, so reusing it is a replay, while
			// session use 4 below passes.
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(otp).Status);
			Assert.AreEqual("dave", Validate(Otp(5, 7, 4)).Username);
			// Initialising the same token a second time is refused.
			Assert.AreEqual(AuthLiteProvisionStatus.BadState, Provision(request).Status);

			request.PublicId = request.AesProtectionKey = PublicId(6);
			// Device 6's OTP is encrypted under device 1's key, so it fails and nothing is stored
			// for device 6.
			request.Otp = Otp(AesKey(1), PublicId(6), 1, 0);
			Assert.AreEqual(AuthLiteProvisionStatus.BadOtp, Provision(request).Status);
			Assert.AreEqual(1, Store.ListAuthLiteKeys().Count);
		}

		[Test]
		public void ExistingTokenWithoutProtectionKeyIsWrappedUnderItsPublicId()
		{
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(new AuthLiteProvisionRequest
			{
				PublicId = PublicId(5), AesKey = AesKey(5), Otp = Otp(5, 7, 3), Username = "dave", Domain = DOMAIN,
			}).Status);
			Assert.AreEqual("dave", Validate(Otp(5, 7, 4)).Username);
		}

		[Test]
		public void PasswordUpdateNeedsAStoredTokenAndCreatesAMissingHash()
		{
			// The request proves the token with an OTP; before any token exists it fails as a
			// mismatch.
			AuthLiteProvisionRequest request = new AuthLiteProvisionRequest { PublicId = PublicId(1), Otp = Otp(1, 1, 0), Username = "alice", Domain = DOMAIN, PasswordHash = ClientPassHash };
			Assert.AreEqual(AuthLiteProvisionStatus.UserAssociationMismatch, Provision(request).Status);

			NewToken(1, "alice", false);
			// Once the token exists without a hash, the update creates the missing hash.
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(request).Status);
			Assert.AreEqual("44136dbffcfb998afcdb4bb752de8487", Store.RetrieveHash("alice", DOMAIN).PasswordHash.ToLowerInvariant());
		}

		[Test]
		public void PasswordHashIsUpdatedAndWiped()
		{
			NewToken(1, "alice", true);
			AuthLiteProvisionRequest request = new AuthLiteProvisionRequest { PublicId = PublicId(1), Otp = Otp(1, 1, 0), Username = "mallory", Domain = DOMAIN, PasswordHash = ClientPassHash };
			Assert.AreEqual(AuthLiteProvisionStatus.UserAssociationMismatch, Provision(request).Status);

			request.Username = "alice";
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(request).Status);
			Assert.AreEqual("44136dbffcfb998afcdb4bb752de8487", Store.RetrieveHash("alice", DOMAIN).PasswordHash.ToLowerInvariant());

			// A null hash removes the stored hash instead of keeping it.
			request.PasswordHash = null;
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(request).Status);
			Assert.IsNull(Store.RetrieveHash("alice", DOMAIN));
		}

		[Test]
		public void UnassociatedTokenIsAssociatedOnce()
		{
			// Without a user name, the key is stored unowned.
			Provision(new AuthLiteProvisionRequest { PublicId = PublicId(7), AesKey = AesKey(7) });
			// AssociateToken gives only the public ID and owner, with no OTP.
			AuthLiteProvisionRequest associate = new AuthLiteProvisionRequest { SubType = AuthLiteProvisionSubType.AssociateToken, PublicId = PublicId(7), Username = "frank", Domain = DOMAIN };
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(associate).Status);
			Assert.AreEqual("frank", Validate(Otp(7, 1, 0)).Username);

			associate.Username = "grace";
			// A token that already has an owner cannot be associated again.
			Assert.AreEqual(AuthLiteProvisionStatus.BadState, Provision(associate).Status);

			Provision(new AuthLiteProvisionRequest { PublicId = PublicId(8), AesKey = AesKey(8) });
			AuthLiteProvisionResponse response = Provision(new AuthLiteProvisionRequest
			{
				SubType = AuthLiteProvisionSubType.AssociateTokenAndSetPassword, PublicId = PublicId(8), Username = "gina", Domain = DOMAIN,
				Otp = Otp(8, 1, 0), PasswordHash = PasswordHash,
			});
			Assert.AreEqual(AuthLiteProvisionStatus.Success, response.Status);
			// The private ID comes from the OTP and equals bytes 1 to 6 that Otp puts at the start
			// of every token.
			Assert.AreEqual(Hex.Decode("010203040506"), response.PrivateId);
			Assert.IsNotNull(Store.RetrieveHash("gina", DOMAIN));
		}

		[Test]
		public void FailedAssociationLeavesTheKeyFreeForARetry()
		{
			Provision(new AuthLiteProvisionRequest { PublicId = PublicId(8), AesKey = AesKey(8) });
			AuthLiteProvisionRequest associate = new AuthLiteProvisionRequest
			{
				SubType = AuthLiteProvisionSubType.AssociateTokenAndSetPassword, PublicId = PublicId(8), Username = "gina", Domain = DOMAIN,
				Otp = Otp(AesKey(1), PublicId(8), 1, 0), PasswordHash = PasswordHash,
			};
			// An OTP under the wrong key comes back as an error message instead of a status, and
			// no hash is stored.
			Assert.IsNotNull(Send(new AuthLiteMessage { ProvisionRequestMessage = associate }).ErrorMessage);
			Assert.IsNull(Store.RetrieveHash("gina", DOMAIN));

			associate.Otp = Otp(8, 1, 0);
			// The failed attempt left the key unowned, so the retry with the right OTP succeeds.
			Assert.AreEqual(AuthLiteProvisionStatus.Success, Provision(associate).Status);
		}

		[Test]
		public void DomainControllerVariantRefusesTheReset()
		{
			// Replaces the standard provisioning factory for the rest of the test.
			Core.AddHandlerFactory(typeof(AuthLiteProvisionRequest), new DomainControllerProvisioningHandlerFactory());
			NewToken(1, "alice", false);

			Assert.AreEqual(AuthLiteProvisionStatus.UserAssociationMismatch, Provision(new AuthLiteProvisionRequest
			{
				PublicId = PublicId(1), AesKey = AesKey(90), Username = "alice", Domain = DOMAIN,
			}).Status);
			// The refused reset leaves the old key working.
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 1, 0)).Status);
		}
	}
}
