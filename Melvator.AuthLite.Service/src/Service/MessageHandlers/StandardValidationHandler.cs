/*
 * Validates 32-byte OTPs. Each OTP is split into a public ID and an encrypted part, and the MD5
 * hex of the public ID keys the user's record in the data store. The stored AES key is decrypted
 * with a protection key from the request or with the public ID bytes, then used to decrypt the
 * OTP, whose counter must exceed the stored one before the new counter is written back. Under the
 * Aggressive strategy a nonzero window lets the identical OTP be accepted again until the window
 * expires. Windows live in a dictionary and lock shared through InitializeReplayWindows, which
 * must be called before any window path runs. Per-request state is kept in instance fields that
 * each step fills for the next.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.DataStore;
using System.Security.Cryptography;
using Melvator.YubiAuth;
using Melvator.Security;
using log4net;
using Melvator.Configuration;
using Melvator.Util;
using Melvator.AuthLite.Audit;
using System.Threading;

namespace Melvator.AuthLite.Service.MessageHandlers {

	public class StandardValidationHandler : MessageHandlerBase, IMessageHandler {

		private static readonly ILog log = LogManager.GetLogger(typeof(StandardValidationHandler));
		/// <summary>
		/// Lookups fetch the key, user, domain and counter, but only the counter is written back.
		/// </summary>
		private static AuthLiteKey.Fields RETRIEVE_FIELDS = AuthLiteKey.Fields.AesKey | AuthLiteKey.Fields.Username | AuthLiteKey.Fields.Domain | AuthLiteKey.Fields.OtpCounter;
		private static AuthLiteKey.Fields STORE_FIELDS = AuthLiteKey.Fields.OtpCounter;
		private const string AUDIT_SUBSYSTEM = "OtpValidation";
		
		/// <summary>
		/// Shared across handlers and null until InitializeReplayWindows supplies them; every
		/// access goes through replayWindowsLock.
		/// </summary>
		private IDictionary<string, ReplayWindow> replayWindows;
		private ReaderWriterLock replayWindowsLock;

		private ProtectedBytes publicIdBytes;
		private byte[] aesEncryptedSecretOtpBytes;
		private AesKey userAesKey;
		private string publicIdHash;
		private AuthLiteKey userData;
		private bool userDataUpdated;
		private YubiToken token;

		public TimeSpan OtpReplayWindow {
			get { return this.otpReplayWindow; }
			set { this.otpReplayWindow = value; }
		}
		private TimeSpan otpReplayWindow = StandardValidationHandlerFactory.DEFAULT_OTP_REPLAY_WINDOW;
		
		/// <summary>
		/// A zero window turns off all replay-window handling, so any non-increasing counter is
		/// rejected.
		/// </summary>
		private bool ServerPermitsReplays {
			get { return this.otpReplayWindow != TimeSpan.Zero; }
		}

		public override void Dispose()
		{
			base.Dispose();
			
			DisposeUtil.SafeDispose(this.publicIdBytes);
			DisposeUtil.SafeDispose(this.userAesKey);
			DisposeUtil.SafeDispose(this.userData);
		}

		internal void InitializeReplayWindows(IDictionary<string, ReplayWindow> replayWindows, ReaderWriterLock replayWindowsLock)
		{
			this.replayWindows = replayWindows;
			this.replayWindowsLock = replayWindowsLock;
		}

		public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);
			AuthLiteValidationRequest request = message.ValidationRequestMessage;

			AuthLiteValidationResponse responseMsg = ValidateRequest(request);
			return new AuthLiteMessage { ValidationResponseMessage = responseMsg };
		}

		/// <summary>
		/// The steps must run in this order. SplitOtp fills publicIdBytes for hashing,
		/// RetrieveUserData supplies the stored AES key that DecryptOtp needs, and CheckToken sets
		/// the flag that StoreUserData reads.
		/// </summary>
		private AuthLiteValidationResponse ValidateRequest(AuthLiteValidationRequest request)
		{
			AuthLiteValidationResponse responseMsg;
			
			string otpString = ModHex.Encode(request.Otp);
			log.InfoFormat("Validating request: {0}", request);

			// The strategy is rewritten in place, so Undefined behaves exactly like Standard.
			if(request.Strategy == AuthLiteValidationStrategy.Undefined) {
				request.Strategy = AuthLiteValidationStrategy.Standard;
			}
			
			try {
				// A length other than 32, for example 44, raises YubiDecodeException and ends as
				// BadOtp.
				if(request.Otp.Length != 32) {
					log.ErrorFormat("The OTP string must be 32 bytes, was {0}", request.Otp.Length);
					throw new YubiDecodeException("The OTP string must be 32 bytes");
				}
				SplitOtp(new ProtectedBytes(request.Otp, false));
				
				HashPublicId();
				RetrieveUserData();

				// A non-empty protection key from the request wins; otherwise the public ID's own
				// bytes decrypt the stored AES key.
				if(request.AesProtectionKey != null && request.AesProtectionKey.Length > 0) {
					if(log.IsDebugEnabled) {
						log.Debug("AES protection key provided.");
					}
					this.userAesKey = new ProtectedAesKey(request.AesProtectionKey, false);
				} else {
					log.DebugFormat("No AES protection key provided.  Using public id.");
					this.userAesKey = new ProtectedAesKey(this.publicIdBytes.ProtectedData, true);
				}
				
				DecryptOtp();
				CheckToken(request.Strategy);
				StoreUserData();

				responseMsg = new AuthLiteValidationResponse();
				responseMsg.Username = this.userData.Username;
				responseMsg.Domain = this.userData.Domain;
				responseMsg.Status = AuthLiteValidationStatus.Ok;

				UnprotectedYubiToken uToken;
				this.token.OtpData.GetWorkingData(out uToken);
				// The private ID is bytes 2 to 7 of the byte form of uniqueId, which gives six
				// bytes.
				using(uToken) {
				
					//We know that we're only getting 8 bytes of private ID data.
					byte[] uidSource = ByteUtil.GetBytes(uToken.uniqueId);
					responseMsg.PrivateId = new byte[6];
					Array.ConstrainedCopy(uidSource, 2, responseMsg.PrivateId, 0, responseMsg.PrivateId.Length);
					
				}
				
				// The user type depends only on whether a password hash record exists: with one
				// the user is Enterprise, without one Personal.
				AuthLiteHash uHash = Context.DataStore.RetrieveHash(responseMsg.Username, responseMsg.Domain);
				if(uHash != null) {
					responseMsg.UserType = AuthLiteUserType.Enterprise;
				} else {
					responseMsg.UserType = AuthLiteUserType.Personal;
				}

				AuditLog.Success(AUDIT_SUBSYSTEM, this.userData.Username, this.userData.Domain, String.Format("OTP validated successfully: {0}", otpString));

			} catch(UnknownPublicIdException) {
				responseMsg = new AuthLiteValidationResponse();
				responseMsg.Status = AuthLiteValidationStatus.UnknownPublicId;
				AuditLog.Failure(AUDIT_SUBSYSTEM, otpString, null, "Record not found for public ID.");
			} catch(ReplayException) {
				responseMsg = new AuthLiteValidationResponse();
				responseMsg.Status = AuthLiteValidationStatus.ReplayDetected;
				AuditLog.Failure(AUDIT_SUBSYSTEM, this.userData.Username, this.userData.Domain, String.Format("Replay detected: {0}", otpString));
			} catch(YubiDecodeException) {
				responseMsg = new AuthLiteValidationResponse();
				responseMsg.Status = AuthLiteValidationStatus.BadOtp;
				AuditLog.Failure(AUDIT_SUBSYSTEM, otpString, null, "Invalid OTP string.");
			}

			log.InfoFormat("Returning response: {0}", responseMsg);
			return responseMsg;
		}

		private void OpenReplayWindow()
		{
			// Replaces any existing window for this public ID, so a new OTP moves the window to
			// itself and restarts the expiry.
			DateTime expires = DateTime.Now + this.otpReplayWindow;
			ReplayWindow window = new ReplayWindow(this.publicIdHash, this.aesEncryptedSecretOtpBytes, expires);
			if(log.IsDebugEnabled) {
				log.DebugFormat("Opening replay window for ID hash: {0} Expires: {1}", this.publicIdHash, expires.ToString("F"));
			}

			this.replayWindowsLock.AcquireWriterLock(Timeout.Infinite);
			try {
				this.replayWindows[this.publicIdHash] = window;
			} finally {
				this.replayWindowsLock.ReleaseLock();
			}
		}

		/// <summary>
		/// UpgradeToWriterLock can let another writer in before the upgrade completes, so the key
		/// is checked again before Remove. ReleaseLock frees whichever lock is held at that point.
		/// </summary>
		private void CloseReplayWindow()
		{
			this.replayWindowsLock.AcquireReaderLock(Timeout.Infinite);
			try {
				if(replayWindows.ContainsKey(this.publicIdHash)) {
					this.replayWindowsLock.UpgradeToWriterLock(Timeout.Infinite);
					if(replayWindows.ContainsKey(this.publicIdHash)) {
						this.replayWindows.Remove(this.publicIdHash);
					}
				}
			} finally {
				this.replayWindowsLock.ReleaseLock();
			}
		}

		/// <summary>
		/// Reads the window under the reader lock but calls Check outside it. A missing entry maps
		/// to EXPIRED_WINDOW, which never allows a replay.
		/// </summary>
		private bool CheckWithinReplayWindow()
		{
			ReplayWindow window;
			this.replayWindowsLock.AcquireReaderLock(Timeout.Infinite);
			try {
				if(replayWindows.ContainsKey(this.publicIdHash)) {
					window = this.replayWindows[this.publicIdHash];
				} else {
					window = ReplayWindow.EXPIRED_WINDOW;
				}
			} finally {
				this.replayWindowsLock.ReleaseLock();
			}

			log.Debug("Checking replay window.");
			return window.Check(aesEncryptedSecretOtpBytes);
		}

		private void SplitOtp(ProtectedBytes protectedOtpBytes)
		{
			log.DebugFormat("Splitting OTP string.");
			YubiTokenDecoder.SplitYubiString(protectedOtpBytes, out this.publicIdBytes, out this.aesEncryptedSecretOtpBytes);
		}

		/// <summary>
		/// Uses the MD5 of the raw public ID bytes as a 32-character hex string, which is the
		/// data-store key and the replay-window key.
		/// </summary>
		private void HashPublicId()
		{
			byte[] idHash;
			using(HashAlgorithm md5 = new MD5CryptoServiceProvider()) {
				UnprotectedBytes uIdBytes;
				this.publicIdBytes.GetWorkingData(out uIdBytes);
				using(uIdBytes) {
					idHash = md5.ComputeHash(uIdBytes.Data);
				}
			}
			this.publicIdHash = Hex.Encode(idHash);
			log.DebugFormat("Computed public ID hash: {0}", this.publicIdHash);
		}

		private void RetrieveUserData()
		{
			log.DebugFormat("Retrieving user data for public ID: {0}", this.publicIdHash);

			// A missing record becomes UnknownPublicIdException, which ValidateRequest reports as
			// UnknownPublicId.
			AuthLiteKey keys = Context.DataStore.RetrieveAuthLiteKey(this.publicIdHash, RETRIEVE_FIELDS);
			if(keys == null) {
				throw new UnknownPublicIdException("Unknown public ID: " + this.publicIdHash);
			}

			this.userData = keys;
			this.userDataUpdated = false;
			log.DebugFormat("Retrieved user data for user: {0}/{1}", keys.Domain, keys.Username);
		}
		
		private void DecryptOtp()
		{
			log.DebugFormat("Decrypting user AES key.");
			// The stored AES key is hex text and is encrypted under userAesKey, so the protection
			// key chosen in ValidateRequest must match the one used when the key was stored.
			byte[] aesKey = Hex.Decode(this.userData.AesKey);
			AesKey decryptedAesKey = CryptoUtil.DecryptAesKey(aesKey, this.userAesKey);

			log.DebugFormat("Decrypting and decoding OTP.");
			YubiTokenDecoder tokenDecoder = new YubiTokenDecoder(decryptedAesKey, true);
			this.token = tokenDecoder.Decode(this.publicIdHash, this.aesEncryptedSecretOtpBytes);
			
		}

		/// <summary>
		/// Converts the stored counter into the received layout before comparing. For
		/// sessionCounter 0x0102 and useCounter 0x03, the received value is 0x020103, the new
		/// stored value is 0x010203, and that stored value maps back to 0x020103. Resending the
		/// same OTP therefore compares equal and counts as a replay.
		/// </summary>
		private void CheckToken(AuthLiteValidationStrategy strategy)
		{
			log.DebugFormat("Checking token for validity.");
			UnprotectedYubiToken uToken;
			this.token.OtpData.GetWorkingData(out uToken);
			using(uToken) {
				int receivedCounter = (uToken.sessionCounter & 0xFF) << 16 | uToken.sessionCounter & 0xFF00 | uToken.useCounter;
				int newCounter = (uToken.sessionCounter & 0xFFFF) << 8 | uToken.useCounter;
				int storedCounter = (((this.userData.OtpCounter & 0xFF0000) >> 8 | (this.userData.OtpCounter & 0xFF00) << 8) | this.userData.OtpCounter & 0xFF).Value;

				log.DebugFormat("Received OTP counter: {0}; Stored OTP counter: {1}", receivedCounter, storedCounter);

				// A counter that is not newer is rejected unless the strategy is Aggressive and
				// the encrypted OTP matches an open window. A Standard request closes any open
				// window, so later Aggressive replays of that OTP also fail.
				if(receivedCounter <= storedCounter) {
					bool allowReplay;

					if(strategy == AuthLiteValidationStrategy.Aggressive) {
						if(this.ServerPermitsReplays && this.CheckWithinReplayWindow()) {
							allowReplay = true;
						} else {
							allowReplay = false;
						}
					} else {
						if(this.ServerPermitsReplays) {
							this.CloseReplayWindow();
						}
						allowReplay = false;
					}

					if(allowReplay) {
						log.DebugFormat("Replay of OTP permitted within window.");
					} else {
						throw new ReplayException();
					}
				} else {
					// Only a newer counter can open a window or change the stored counter.
					if(strategy == AuthLiteValidationStrategy.Aggressive && this.ServerPermitsReplays) {
						this.OpenReplayWindow();
					}
					this.userData.OtpCounter = newCounter;
					this.userDataUpdated = true;
				}

			}
		}

		/// <summary>
		/// Runs only when CheckToken did not throw, so the store is skipped exactly when a replay
		/// was allowed.
		/// </summary>
		private void StoreUserData()
		{
			if(this.userDataUpdated) {
				log.DebugFormat("Storing user data with public ID: {0}", this.publicIdHash);
				Context.DataStore.StoreAuthLiteKey(this.publicIdHash, this.userData, STORE_FIELDS);
			} else {
				log.Debug("User data not updated.  Skipping unnecessary store operation.");
			}
		}
	}

	/// <summary>
	/// Holds one public ID's last encrypted OTP bytes and the moment after which they may no longer
	/// be replayed.
	/// </summary>
	internal class ReplayWindow
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ReplayWindow));
		/// <summary>
		/// Expires at DateTime.MinValue, so IsExpired is always true and Check returns false before
		/// the null bytes are compared.
		/// </summary>
		public static readonly ReplayWindow EXPIRED_WINDOW = new ReplayWindow(null, null, DateTime.MinValue);

		private string publicIdHash;
		private byte[] otpBytes;
		private DateTime expires;

		public ReplayWindow(string publicIdHash, byte[] otp, DateTime expires)
		{
			this.publicIdHash = publicIdHash;
			this.otpBytes = otp;
			this.expires = expires;
		}

		public bool IsExpired {
			get { return DateTime.Now >= this.expires; }
		}

		/// <summary>
		/// Passes only when the window is unexpired and the bytes are identical. A different OTP
		/// from the same key fails even inside the window.
		/// </summary>
		public bool Check(byte[] currentOtpBytes)
		{
			if(log.IsDebugEnabled) {
				log.DebugFormat("Checking replay expiration: {0}", this.expires.ToString("F"));
			}
			return !this.IsExpired && ByteUtil.AreEqual(this.otpBytes, currentOtpBytes);
		}
	}
}
