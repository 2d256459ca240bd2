/*
 * Answers a key request by hashing the public ID, loading the stored record under that hash,
 * checking the request's username and domain against it, and returning a copy of the stored AES
 * key decrypted with the public ID. The private helpers pass state through the publicIdHash and
 * userData fields, so they must run in that order. An unknown ID or an identity mismatch becomes a
 * status in the response; other exceptions pass to the caller.
 */
using System;
using Melvator.YubiAuth;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.DataStore;
using Melvator.Security;
using Melvator.Util;

namespace Melvator.AuthLite.Service.MessageHandlers
{
	/// <summary>
	/// Message handler for processing AuthLite key request packets.
	/// </summary>
	public class KeyRequestMessageHandler : KeyMessageHandlerBase
	{
		#region Private Members

		private static readonly log4net.ILog log =
			log4net.LogManager.GetLogger(typeof(KeyRequestMessageHandler));

		/// <summary>
		/// Only these fields are loaded: ValidateIdentity needs the username and domain, and
		/// KeyRequested needs the encrypted AES key.
		/// </summary>
		private const AuthLiteKey.Fields RETRIEVE_FIELDS =
			AuthLiteKey.Fields.Username |
			AuthLiteKey.Fields.Domain | AuthLiteKey.Fields.AesKey;

		private string publicIdHash;
		private AuthLiteKey userData;

		#endregion

		#region Public Methods And Overrides

		/// <inheritdoc/>
		public override void Dispose()
		{
			// Releases the record loaded by the last KeyRequested call.
			DisposeUtil.SafeDispose(userData);

			base.Dispose();
		}

		#endregion

		#region Protected Methods

		/// <inheritdoc/>
		protected override AuthLiteKeyResponse KeyRequested(
			AuthLiteKeyRequest request)
		{
			AuthLiteKeyResponse response;

			try
			{
				HashPublicId(request.PublicId);
				RetrieveUserData();
				ValidateIdentity(request.Username, request.Domain);

				response = new AuthLiteKeyResponse();
				response.Status = AuthLiteKeyStatus.Success;

				// Decrypt the AES key using the public ID
				AesKey aesKey = CryptoUtil.DecryptAesKey(
					Hex.Decode(userData.AesKey),
					new AesKey(request.PublicId));

				// The key is unprotected only long enough to clone its bytes. The clone gives the
				// response its own array, so the finally block can re-protect and dispose the key
				// without affecting what is sent back.
				aesKey.Unprotect();

				try
				{
					response.AesKey = (byte[])aesKey.KeyBytes.Clone();
				}
				finally
				{
					aesKey.Protect();
					aesKey.Dispose();
				}
			}
			catch (UnknownPublicIdException)
			{
				response = new AuthLiteKeyResponse();
				response.Status = AuthLiteKeyStatus.UnknownPublicId;

				log.InfoFormat("Unknown public ID for request: {0}", request);
			}
			catch (AuthenticationException)
			{
				response = new AuthLiteKeyResponse();
				response.Status = AuthLiteKeyStatus.AuthenticationFailure;

				log.InfoFormat("Authentication exception for request: {0}", request);
			}
			
			return response;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Generates a persistence-safe string from the public ID.
		/// </summary>
		/// <param name="publicId"></param>
		private void HashPublicId(byte[] publicId)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Hashing public ID: {0}", Hex.Encode(publicId));
			}

			// Records are looked up by this MD5 hex string of the raw public ID, the same hash the
			// provisioning handler stores them under.
			publicIdHash = CryptoUtil.ComputeMd5HashString(publicId);

			log.DebugFormat("Computed public ID hash: {0}", publicIdHash);
		}

		/// <summary>
		/// Retrieves stored user data for the request.
		/// </summary>
		private void RetrieveUserData()
		{
			log.DebugFormat("Retrieving user data for public ID: {0}", publicIdHash);

			userData = Context.DataStore.RetrieveAuthLiteKey(publicIdHash, RETRIEVE_FIELDS);

			// A null result means no record exists for the hash, which KeyRequested reports as
			// UnknownPublicId.
			if (userData == null)
			{
				throw new UnknownPublicIdException(
					"Unknown public ID: " + publicIdHash);
			}
		}

		/// <summary>
		/// Validates the request's user identity against the retrieved record.
		/// </summary>
		/// <param name="username"></param>
		/// <param name="domain"></param>
		private void ValidateIdentity(string username, string domain)
		{
			log.DebugFormat("Checking identity of request against retrieved user data: {0}/{1} vs. {2}/{3}",
				domain, username, userData.Domain, userData.Username);

			// Both parts must match, ignoring case under the invariant culture. For example,
			// alice/corp matches a stored ALICE/Corp, but a different domain alone fails the
			// check.
			if (String.Compare(username, userData.Username, StringComparison.InvariantCultureIgnoreCase) != 0
				|| String.Compare(domain, userData.Domain, StringComparison.InvariantCultureIgnoreCase) != 0)
			{
				throw new AuthenticationException(
					"Identity does not match that associated with key.");
			}
		}

		#endregion
	}
}
