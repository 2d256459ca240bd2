/*
 * Validates OTPs through the fixture's core. The tests cover acceptance, replay detection by
 * counter, error statuses, and the replay window that the Aggressive strategy gets once
 * StandardValidationHandlerFactory has an OtpReplayWindow. One test also creates a handler
 * straight from the factory and calls it with StoreContext, which holds only the data store.
 */
namespace Melvator.AuthLite.Service.MessageHandlers.Tests
{
	using System.Threading;
	using Melvator.AuthLite.AccessControl;
	using Melvator.AuthLite.Auth;
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.Tests;
	using Melvator.YubiAuth;
	using NUnit.Framework;

	[TestFixture]
	public class ValidationTests : ServiceCoreFixture
	{
		[Test]
		public void OtpIsAcceptedOnceThenReplayDetected()
		{
			NewToken(1, "alice", true);

			AuthLiteValidationResponse response = Validate(Otp(1, 1, 0));
			Assert.AreEqual(AuthLiteValidationStatus.Success, response.Status);
			Assert.AreEqual("alice", response.Username);
			Assert.AreEqual(DOMAIN, response.Domain);
			Assert.AreEqual(Hex.Decode("010203040506"), response.PrivateId);
			// The token has no protection key and is reported as Enterprise.
			Assert.AreEqual(AuthLiteUserType.Enterprise, response.UserType);
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(Otp(1, 1, 0)).Status);
		}

		[Test]
		public void UnknownPublicIdAndBadOtpAreReported()
		{
			NewToken(1, "alice", false);

			Assert.AreEqual(AuthLiteValidationStatus.UnknownPublicId, Validate(Otp(2, 1, 0)).Status);
			// Device 1's public ID with an OTP encrypted under device 2's key fails to decrypt
			// properly and gives BadOtp.
			Assert.AreEqual(AuthLiteValidationStatus.BadOtp, Validate(Otp(AesKey(2), PublicId(1), 1, 0)).Status);
			// 31 zero bytes are too short to be an OTP and give BadOtp, not UnknownPublicId.
			Assert.AreEqual(AuthLiteValidationStatus.BadOtp, Validate(new byte[31]).Status);
		}

		[Test]
		public void AggressiveStrategyMayReplayInsideTheWindow()
		{
			// The int is stored as a registry DWORD.
			Register(typeof(AuthLiteValidationRequest), new StandardValidationHandlerFactory(), "OtpReplayWindow", 60000);
			NewToken(1, "alice", false);
			byte[] otp = Otp(1, 1, 0);

			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(otp, AuthLiteValidationStrategy.Aggressive).Status);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(otp, AuthLiteValidationStrategy.Aggressive).Status);
			// A standard check of the replay closes the window.
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(otp, AuthLiteValidationStrategy.Standard).Status);
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(otp, AuthLiteValidationStrategy.Aggressive).Status);
		}

		[Test]
		public void ReplayWindowNeedsAWindowAndTheSameOtpAndExpires()
		{
			NewToken(1, "alice", false);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 1, 0), AuthLiteValidationStrategy.Aggressive).Status);
			// With no window configured, Aggressive refuses a replay like Standard does.
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(Otp(1, 1, 0), AuthLiteValidationStrategy.Aggressive).Status);

			Register(typeof(AuthLiteValidationRequest), new StandardValidationHandlerFactory(), "OtpReplayWindow", 300);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 2, 0), AuthLiteValidationStrategy.Aggressive).Status);
			// Counter 1 with session use 5 is a different OTP below the stored counter 2, so the
			// window does not cover it.
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(Otp(1, 1, 5), AuthLiteValidationStrategy.Aggressive).Status);
			Thread.Sleep(400);
			// After the 400 ms sleep, replaying counter 2 is refused.
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(Otp(1, 2, 0), AuthLiteValidationStrategy.Aggressive).Status);
		}

		[Test]
		public void CleanupKeepsTheWindowsOfHandlersMadeBeforeIt()
		{
			StandardValidationHandlerFactory factory = new StandardValidationHandlerFactory();
			// The cleanup interval of 20 is far shorter than the 200 ms sleep below, so cleanup
			// has run several times before either validation.
			Register(typeof(AuthLiteValidationRequest), factory, "OtpReplayWindow", 60000, "OtpReplayWindowCleanupInterval", 20);
			NewToken(1, "alice", false);
			byte[] otp = Otp(1, 1, 0);
			IMessageHandler early = factory.CreateNewMessageHandler(null);
			Thread.Sleep(200);

			AuthLiteMessage request = new AuthLiteMessage { ValidationRequestMessage = new AuthLiteValidationRequest { Otp = otp, Strategy = AuthLiteValidationStrategy.Aggressive } };
			// The early handler accepts the OTP despite the cleanup runs, and the core's handler
			// from the same factory then accepts its replay inside the window.
			Assert.AreEqual(AuthLiteValidationStatus.Success, early.HandleMessage(request, new StoreContext { DataStore = Store }).ValidationResponseMessage.Status);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(otp, AuthLiteValidationStrategy.Aggressive).Status);
			factory.Dispose();
		}

		[Test]
		public void CounterComparesTheUseCounterBeforeTheSessionUse()
		{
			NewToken(1, "alice", false);

			// Counter 255 with session use 9 is stored; Otp writes the counter little-endian.
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 0x00FF, 9)).Status);
			// A lower counter is a replay even with a higher session use.
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(Otp(1, 0x00FE, 200)).Status);
			// The same counter with a lower session use is a replay, and session use 10 after it
			// passes.
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(Otp(1, 0x00FF, 8)).Status);
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 0x00FF, 10)).Status);
			// Counter 256 with session use 0 passes, and going back to counter 255, even with
			// session use 255, is a replay.
			Assert.AreEqual(AuthLiteValidationStatus.Success, Validate(Otp(1, 0x0100, 0)).Status);
			Assert.AreEqual(AuthLiteValidationStatus.ReplayDetected, Validate(Otp(1, 0x00FF, 255)).Status);
		}

		/// <summary>
		/// The data store alone, for a handler called outside the core.
		/// </summary>
		private class StoreContext : IAuthContext
		{
			public IDataStore DataStore { get; set; }

			/// <summary>
			/// The handler runs here without security or a domain name.
			/// </summary>
			public ISecurity Security => null;

			public string PrimaryDomainName => null;

			public AuthLiteMessage ProcessMessage(AuthLiteMessage request) => null;
		}
	}
}
