using System;
using System.Collections.Generic;
using Melvator.YubiAuth;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.Audit;
using Melvator.Security;
using Melvator.Util;

namespace Melvator.AuthLite.Service.MessageHandlers
{
	#region StandardProvisioningMessageHandlerFactory Class

	/// <summary>
	/// Creates standard provisioning handlers.
	/// </summary>
	public class StandardProvisioningMessageHandlerFactory
		: SimpleMessageHandlerFactory<StandardProvisioningMessageHandler>
	{
	}

	#endregion

	/// <summary>
	/// Provides message handlers for use in driving AuthLite key provisioning.
	/// </summary>
	public class StandardProvisioningMessageHandler : ProvisioningMessageHandlerBase
	{
		#region Private Members

		private static readonly log4net.ILog log =
			log4net.LogManager.GetLogger(typeof(StandardProvisioningMessageHandler));

		protected const string AUDIT_SUBSYSTEM = "OtpProvisioning";

		protected AuthLiteProvisionRequest request;
		protected string publicIdHash;
		protected AuthLiteKey userData;
		protected AuthLiteHash hashData;

		#endregion

		#region Public Methods And Overrides

		/// <inheritdoc/>
		public override void Dispose()
		{
			DisposeUtil.SafeDispose(userData);

			base.Dispose();
		}

		#endregion

		#region Protected Methods

		/// <inheritdoc/>
		protected override AuthLiteProvisionResponse ProvisionRequest(
			AuthLiteProvisionRequest request)
		{
			this.request = request;

			HashPublicId();
			RetrieveUserData();

			if (request.SubType == AuthLiteProvisionSubType.AssociateToken ||
				request.SubType == AuthLiteProvisionSubType.AssociateTokenAndSetPassword)
			{
				if (userData != null)
				{
					log.Debug("Switch AssociateExistingKey");
					return AssociateExistingKey();
				}
			}
			if (request.AesKey == null && request.Otp != null)
			{
				log.Debug("Switch UpdatePasswordHash");
				return UpdatePasswordHash();
			}
			else if (request.Otp != null)
			{
				log.Debug("Switch InitializeExistingToken");
				return InitializeExistingToken();
			}
			else if (userData != null)
			{
				log.Debug("Switch ResetAesKeyForExistingToken");
				return ResetAesKeyForExistingToken();
			}
			else
			{
				log.Debug("Switch SetUpNewToken");
				return SetUpNewToken();
			}
		}
		
		/// <summary>
		/// Associates an existing key with a user.
		/// </summary>
		/// <returns></returns>
		protected virtual AuthLiteProvisionResponse AssociateExistingKey()
		{
			// The public may not have been present when first retrieved.
			userData.PublicId = publicIdHash;

			AuthLiteProvisionResponse response;

			try
			{
				// Disallow if the key is already associated with a different user.
				if (userData.Username != null ||
					userData.Domain != null)
				{
					AuditLog.Failure(AUDIT_SUBSYSTEM, ModHex.Encode(request.PublicId), request.Domain,
						"This key is already associated to a user");

					log.DebugFormat("User {0}/{1} tried to associate to key {2} which is already associated to user {3}/{4}",
						request.Domain, request.Username, ModHex.Encode(request.PublicId),
						userData.Domain, userData.Username);

					throw new AuthenticationException("Tried to associate to an already associated key");
				}

				userData.Domain = request.Domain;
				userData.Username = request.Username;

				response = new AuthLiteProvisionResponse();
				response.Status = AuthLiteProvisionStatus.Success;

				if (request.SubType ==
					AuthLiteProvisionSubType.AssociateTokenAndSetPassword)
				{
					// Make sure we got everything we need...
					if (request.PasswordHash != null
						&& request.PasswordHash.Length > 0
						&& request.Otp != null
						&& request.Otp.Length > 0)
					{
						hashData = new AuthLiteHash();
						hashData.Username = request.Username;
						hashData.Domain = request.Domain;
						hashData.PasswordHash = Hex.Encode(request.PasswordHash);

						ProtectedBytes publicId;
						byte[] encryptedToken;

						YubiTokenDecoder.SplitYubiString(new ProtectedBytes(request.Otp, false), out publicId, out encryptedToken);

						log.DebugFormat("Decrypting user AES key.");
						byte[] storedEncryptedAesKey = Hex.Decode(userData.AesKey);
						AesKey aesKey;
						using (AesKey aesProtectionKey = GetAesProtectionKey())
						{
							aesKey = CryptoUtil.DecryptAesKey(storedEncryptedAesKey, aesProtectionKey);
						}

						log.DebugFormat("Decrypting and decoding OTP.");
						YubiTokenDecoder decoder = new YubiTokenDecoder(aesKey, true);
						using (YubiToken yubiToken = decoder.Decode(publicIdHash, encryptedToken))
						{
							// Extract a deterministic piece of data from the decrypted token.
							UnprotectedYubiToken workingYubiToken;
							yubiToken.OtpData.GetWorkingData(out workingYubiToken);

							byte[] tokenUniqueId;

							using (workingYubiToken)
							{
								tokenUniqueId = ByteUtil.GetBytes(workingYubiToken.uniqueId);
							}

							// The first two bytes are random; the last four are deterministic
							response.PrivateId = new byte[6];
							Array.ConstrainedCopy(tokenUniqueId, 2, response.PrivateId, 0, response.PrivateId.Length);
						}

						// Stored only once the OTP has decoded under the key.
						CreateHashData();
					}
					else
					{
						throw new ArgumentException(
							"This operation requires an OTP and plain password hash");
					}
				}

				// The association is stored only after the request has passed every check above,
				// so a failed request leaves the key free for a retry.
				StoreUserData(AuthLiteKey.Fields.Username | AuthLiteKey.Fields.Domain);

				if (response.Status == AuthLiteProvisionStatus.Success)
				{
					AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain,
						"Token associated.");
				}
			}
			catch (AuthenticationException)
			{
				response = new AuthLiteProvisionResponse();
				response.Status = AuthLiteProvisionStatus.BadState;
			}

			return response;
		}

		/// <summary>
		/// Retrieves any pre-existing user data for the request public ID.
		/// </summary>
		private void RetrieveUserData()
		{
			log.DebugFormat("Retrieving user data for public ID: {0}", publicIdHash);

			userData = Context.DataStore.RetrieveAuthLiteKey(publicIdHash,
				AuthLiteKey.Fields.Username | AuthLiteKey.Fields.Domain | AuthLiteKey.Fields.AesKey);
		}

		/// <summary>
		/// Creates a new user record for the public ID.
		/// </summary>
		private void CreateUserData()
		{
			log.DebugFormat("Creating new user data for public ID: {0}", userData.PublicId);

			Context.DataStore.CreateAuthLiteKey(userData.PublicId, userData,
				AuthLiteKey.Fields.All);
		}

		/// <summary>
		/// Creates a new password hash record if needed, or updates the password
		/// hash on the existing record.
		/// </summary>
		private void CreateHashData()
		{
			AuthLiteHash existingRecord = Context.DataStore.RetrieveHash(
				hashData.Username, hashData.Domain);

			if (existingRecord == null)
			{
				log.DebugFormat("Creating new hash data for {0}\\{1}", hashData.Domain, hashData.Username);

				Context.DataStore.CreateHash(hashData);
			}
			else
			{
				hashData = existingRecord;

				UpdatePasswordHash();
			}
		}

		/// <summary>
		/// Updates select fields on the stored user data.
		/// </summary>
		/// <param name="fieldsToStore"></param>
		protected void StoreUserData(AuthLiteKey.Fields fieldsToStore)
		{
			log.DebugFormat("Storing user data for public ID: {0}", userData.PublicId);
			
			Context.DataStore.StoreAuthLiteKey(userData.PublicId,
				userData, fieldsToStore);
		}

		/// <summary>
		/// Generates a persistence-safe hex string from the public ID.
		/// </summary>
		private void HashPublicId()
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Hashing public ID: {0}", Hex.Encode(request.PublicId));
			}

			publicIdHash = CryptoUtil.ComputeMd5HashString(request.PublicId);

			log.DebugFormat("Computed public ID hash: {0}", publicIdHash);
		}

		/// <summary>
		/// Gets the AES protection key, which defaults to the public ID if not
		/// provided.
		/// </summary>
		/// <returns></returns>
		protected AesKey GetAesProtectionKey()
		{
			byte[] aesProtectionKeyBytes;

			if (request.AesProtectionKey != null
				&& request.AesProtectionKey.Length > 0)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug("Using supplied AES protection key.");
				}

				aesProtectionKeyBytes = request.AesProtectionKey;
			}
			else
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("No AES protection key supplied  Using public ID: {0}",
						Hex.Encode(request.PublicId));
				}

				aesProtectionKeyBytes = request.PublicId;
			}

			return new ProtectedAesKey(aesProtectionKeyBytes, false);
		}

		/// <summary>
		/// Sets up a new token and associated user.
		/// </summary>
		/// <returns></returns>
		protected virtual AuthLiteProvisionResponse SetUpNewToken()
		{
			log.Info("Setting up new token.");
			
			// Use the AES protection key to encrypt the AES key
			using (AesKey aesProtectionKey = GetAesProtectionKey())
			{
				userData = new AuthLiteKey();
				userData.PublicId = publicIdHash;
				userData.AesKey = Hex.Encode(
					CryptoUtil.EncryptAesKey(request.AesKey, aesProtectionKey));
				userData.Username = request.Username;
				userData.Domain = request.Domain;
				userData.OtpCounter = 0;
				userData.Timestamp = 0;
			}

			CreateUserData();

			if (request.PasswordHash != null)
			{
				hashData = new AuthLiteHash();
				hashData.Username = request.Username;
				hashData.Domain = request.Domain;
				hashData.PasswordHash = Hex.Encode(request.PasswordHash);

				CreateHashData();
			}
			
			AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain,
					"New token provisioned.");
			
			return new AuthLiteProvisionResponse()
			{
				Status = AuthLiteProvisionStatus.Success
			};
		}

		/// <summary>
		/// Resets the AES key for an existing token, or re-encrypts it with a new
		/// AES protection key.
		/// </summary>
		/// <returns></returns>
		protected virtual AuthLiteProvisionResponse ResetAesKeyForExistingToken()
		{
			log.Info("Resetting AES key for existing token.");
		
			AuthLiteProvisionResponse response;

			try
			{
				// Makes sure this account matches the public ID
				if (String.Compare(request.Username, userData.Username,
					StringComparison.InvariantCultureIgnoreCase) != 0
					|| String.Compare(request.Domain, userData.Domain,
					StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain,
						"Login did not match token public ID.");

					log.DebugFormat("Login did not match public ID.");

					throw new AuthenticationException("Login did not match public ID.");
				}

				userData.PublicId = publicIdHash;

				// Reset the AES key for the existing token?
				if (request.AesKey != null && request.AesKey.Length > 0)
				{
					log.DebugFormat("Resetting to brand new AES key.");
					
					using (AesKey aesProtectionKey = GetAesProtectionKey())
					{
						userData.AesKey = Hex.Encode(CryptoUtil.EncryptAesKey(request.AesKey,
							aesProtectionKey));
						userData.OtpCounter = 0;
						userData.Timestamp = 0;
					}

					StoreUserData(AuthLiteKey.Fields.AesKey |
						AuthLiteKey.Fields.OtpCounter | AuthLiteKey.Fields.Timestamp);

					AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain,
						"Token reset to new AES key.");
				}
				// Otherwise re-encrypt the existing one with the new AES protection key
				else
				{
					log.DebugFormat("Re-encrypting old AES key with AES protection key.");
					
					// Get all records with the same user ID.  This includes the current token.
					IList<AuthLiteKey> allUserRecords = Context.DataStore.RetrieveAuthLiteKeys(
						userData.Username, userData.Domain, AuthLiteKey.Fields.PublicId | AuthLiteKey.Fields.AesKey);

					log.DebugFormat("Re-encrypting {0} AES keys for user {1}\\{2} with new AES protection keys.",
						allUserRecords.Count, userData.Domain, userData.Username);
					
					using (AesKey oldNonDefaultKeyWrappingKey = new ProtectedAesKey(request.AesProtectionKey, false))
					using (AesKey newNonDefaultKeyWrappingKey = new ProtectedAesKey(request.UpdateAesProtectionKey, false))
					{
						foreach (AuthLiteKey currRecord in allUserRecords)
						{
							log.DebugFormat("Re-encrypting for public ID: {0}", currRecord.PublicId);

							byte[] currEncryptedAesKey = Hex.Decode(currRecord.AesKey);
							
							AesKey currAesKey = CryptoUtil.DecryptAesKey(currEncryptedAesKey, oldNonDefaultKeyWrappingKey);
							
							try
							{
								currAesKey.Unprotect();
								
								currRecord.AesKey = Hex.Encode(CryptoUtil.EncryptAesKey(currAesKey.KeyBytes, newNonDefaultKeyWrappingKey));
								
								currAesKey.Protect();
							}
							finally
							{
								DisposeUtil.SafeDispose(currAesKey);
							}
							
							log.DebugFormat("Storing re-encrypted AES key for public ID: {0}", currRecord.PublicId);
							
							Context.DataStore.StoreAuthLiteKey(currRecord.PublicId, currRecord, AuthLiteKey.Fields.AesKey);
						}
					}
					
					AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain,
						"Existing AES keys protected with new key.");
				}
				
				response = new AuthLiteProvisionResponse();
				response.Status = AuthLiteProvisionStatus.Success;
			}
			catch (AuthenticationException)
			{
				response = new AuthLiteProvisionResponse();
				response.Status = AuthLiteProvisionStatus.UserAssociationMismatch;
			}

			return response;
		}

		/// <summary>
		/// Initializes the provided AES key for an existing token.
		/// </summary>
		/// <returns></returns>
		protected virtual AuthLiteProvisionResponse InitializeExistingToken()
		{
			log.Info("Initializing existing token.");
			
			AuthLiteProvisionResponse response;
			
			try
			{
				if (userData != null)
				{
					log.Info("Key already associated.");

					AuditLog.Failure(AUDIT_SUBSYSTEM,
						userData.Username, userData.Domain,
						"Key already associated.");
					
					response = new AuthLiteProvisionResponse();
					response.Status = AuthLiteProvisionStatus.BadState;
				}
				else
				{
					userData = new AuthLiteKey();

					// Validate the OTP with the provided AES key
					ProtectedBytes publicId;
					byte[] encryptedToken;
					
					YubiTokenDecoder.SplitYubiString(new ProtectedBytes(request.Otp, false), out publicId, out encryptedToken);

					YubiTokenDecoder decoder = new YubiTokenDecoder(
						new ProtectedAesKey(request.AesKey, false), true);
					using (YubiToken yubiToken = decoder.Decode(publicIdHash, encryptedToken))
					{
						// Stash the counters
						UnprotectedYubiToken workingYubiToken;
						yubiToken.OtpData.GetWorkingData(out workingYubiToken);

						using (workingYubiToken)
						{
							userData.OtpCounter =
							(workingYubiToken.sessionCounter << 8) |
								workingYubiToken.useCounter;
							userData.Timestamp = Convert.ToInt32(workingYubiToken.timestamp);
						}
					}

					userData.PublicId = publicIdHash;
					using (AesKey aesProtectionKey = GetAesProtectionKey())
					{
						userData.AesKey = Hex.Encode(
							CryptoUtil.EncryptAesKey(request.AesKey, aesProtectionKey));
					}
					userData.Username = request.Username;
					userData.Domain = request.Domain;

					CreateUserData();

					if (request.PasswordHash != null)
					{
						hashData = new AuthLiteHash();
						hashData.Username = request.Username;
						hashData.Domain = request.Domain;
						hashData.PasswordHash = Hex.Encode(request.PasswordHash);

						CreateHashData();
					}
			
					AuditLog.Success(AUDIT_SUBSYSTEM, userData.Username, userData.Domain,
						"Token initialized into AuthLite.");
			
					response = new AuthLiteProvisionResponse();
					response.Status = AuthLiteProvisionStatus.Success;
				}
			}
			catch (YubiDecodeException)
			{
				AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain,
					"Invalid OTP.");

				response = new AuthLiteProvisionResponse();
				response.Status = AuthLiteProvisionStatus.BadOtp;
			}

			return response;
		}

		/// <summary>
		/// Updates or wipes the password hash on an existing token based on the
		/// supplied password hash.
		/// </summary>
		/// <returns></returns>
		protected virtual AuthLiteProvisionResponse UpdatePasswordHash()
		{
			log.Info("Preparing to update password hash.");

			AuthLiteProvisionResponse response;

			try
			{
				// A public ID with no stored token matches no login.
				if (userData == null)
				{
					throw new AuthenticationException("No token for public ID.");
				}

				if (String.Compare(request.Username, userData.Username,
					StringComparison.InvariantCultureIgnoreCase) != 0
					|| String.Compare(request.Domain, userData.Domain,
					StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain,
						"Login did not match token public ID.");

					log.DebugFormat("Login did not match public ID {0}\\{1} {2}\\{3}",
						request.Domain, request.Username, userData.Domain, userData.Username);

					throw new AuthenticationException("Login did not match public ID.");
				}
				
				// Wiping
				if (request.PasswordHash == null || request.PasswordHash.Length == 0)
				{
					log.Info("Removing password hash record.");

					Context.DataStore.RemoveHash(request.Username, request.Domain);

					AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain,
						"Removed password hash record.");
				}
				// Updating
				else
				{
					log.Info("Updating password hash on existing record.");

					string passwordHash = Hex.Encode(request.PasswordHash);
					AuthLiteHash existingData = Context.DataStore.RetrieveHash(
						userData.Username, userData.Domain);

					// A token whose user has no hash record yet gets a new one.
					if (existingData == null)
					{
						Context.DataStore.CreateHash(new AuthLiteHash { Username = userData.Username, Domain = userData.Domain, PasswordHash = passwordHash });
					}
					else
					{
						existingData.PasswordHash = passwordHash;

						Context.DataStore.StoreHash(existingData);
					}

					AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain,
						"Updated password hash record.");

				}

				response = new AuthLiteProvisionResponse();
				response.Status = AuthLiteProvisionStatus.Success;
			}
			catch (AuthenticationException)
			{
				response = new AuthLiteProvisionResponse();
				response.Status = AuthLiteProvisionStatus.UserAssociationMismatch;
			}

			return response;
		}
		#endregion
	}

	#region DomainControllerProvisioningHandlerFactory Class

	/// <summary>
	/// Creates domain controller provisioning handlers.
	/// </summary>
	public class DomainControllerProvisioningHandlerFactory
		: SimpleMessageHandlerFactory<DomainControllerProvisioningHandler>
	{
	}

	#endregion

	#region DomainControllerProvisioningHandler Class

	/// <summary>
	/// Disabled features for a gateway server in a d.c. OTP proxy configuration.
	/// </summary>
	public class DomainControllerProvisioningHandler : StandardProvisioningMessageHandler
	{
		#region Private Members

		private static readonly log4net.ILog log =
			log4net.LogManager.GetLogger(typeof(DomainControllerProvisioningHandler));

		#endregion

		#region Protected Methods

		/// <summary>
		/// Doesn't work on the domain controller.
		/// </summary>
		/// <returns></returns>
		protected override AuthLiteProvisionResponse ResetAesKeyForExistingToken()
		{
			return new AuthLiteProvisionResponse()
			{
				Status = AuthLiteProvisionStatus.UserAssociationMismatch,
			};
		}

		#endregion
	}

	#endregion
}
