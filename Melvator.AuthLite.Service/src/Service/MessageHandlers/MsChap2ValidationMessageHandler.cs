/*
 * Validates an MS-CHAPv2 challenge/response and, on success, returns a 16-byte hash value, an
 * authenticator response and MPPE sending and receiving keys. HandleMessage passes the request to
 * ValidateMsChap2, which looks up a stored hash for the user and domain and takes one of three
 * paths. It uses a fixed hash when single-factor mode is on and no hash is stored, the stored hash
 * when one exists, and the native client library otherwise. Each path yields a status and a
 * 16-byte value that feeds both GenerateAuthenticatorResponse and DeriveMppeKeys. Every outcome is
 * written to the audit log.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using Mono.Security.Cryptography;

using Melvator.AuthLite.Audit;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.Service;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Layout;
using Microsoft.Win32;
using Melvator.AuthLite.SSPI;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    public class MsChap2ValidationMessageHandler : CsaLibraryMessageHandlerBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MsChap2ValidationMessageHandler));

        protected const string AUDIT_SUBSYSTEM = "MsChapV2";

        /// <summary>
        /// Set by the factory for each handler; read only in ValidateMsChap2.
        /// </summary>
        private bool allowSingleFactorAuthentication;
        /// <summary>
        /// Used in place of a stored password hash on the single-factor path, so only a response
        /// computed from this fixed value passes there.
        /// </summary>
        private static readonly byte[] HASH_EMPTY_PASSWORD = new byte [] { 0x31, 0xd6, 0xcf, 0xe0, 0xd1, 0x6a, 0xe9, 0x31, 0xb7, 0x3c, 0x59, 0xd7, 0xe0, 0xc0, 0x89, 0xc0 };

        /// <summary>
        /// When set to <c>true</c>, authentication will succeed if there is no user hash associated with the
        /// authenticating username+domain.
        /// </summary>
        public bool AllowSingleFactorAuthentication
        {
            get { return allowSingleFactorAuthentication; }
            set { this.allowSingleFactorAuthentication = value; }
        }


        #region CsaLibraryMessageHandlerBase Members

        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion

        /// <summary>
        /// Handles an Authlite message
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);
            var request = message.MsChap2ValidationRequestMessage;
            var response = ValidateMsChap2(request);
            return new AuthLiteMessage {MsChap2ValidationResponseMessage = response};
        }

        protected AuthLiteMsChap2ValidationResponse ValidateMsChap2(AuthLiteMsChap2ValidationRequest request)
        {
            log.DebugFormat("Processing MS-CHAPv2 validation request: {0}", request);

            AuthLiteMsChap2ValidationStatus status;
            byte[] passwordHash;
            // A null result means the data store holds no hash for this username and domain; that
            // decides which path runs below.
            var hash = Context.DataStore.RetrieveHash(request.Username, request.Domain);

            // One factor applies only to users without a stored hash.
            if (allowSingleFactorAuthentication && hash == null)
            {
                log.DebugFormat("Performing one-factor authentication.");
                status = ValidateNtResponse(request, HASH_EMPTY_PASSWORD, out passwordHash);
            }
            else
            {
                log.DebugFormat("Performing two-factor authentication.");
                if (hash != null)
                {
                    log.DebugFormat("Hash for user {0}\\{1} found.  Validating challenge/response.", hash.Domain, hash.Username);
                    // The stored hash is kept as a hex string and is decoded to raw bytes before
                    // the response is recomputed.
                    var hashBytes = Hex.Decode(hash.PasswordHash);
                    status = ValidateNtResponse(request, hashBytes, out passwordHash);
                }
                else
                {
                    log.DebugFormat("Hash for user {0}\\{1} does not exist in data store.  Passing challenge/response to Windows.", request.Domain, request.Username);
                    // Reached only when single-factor mode is off and no hash is stored; the
                    // native library checks the response instead.
                    status = ValidateNtResponseExternal(request, out passwordHash);
                }
            }

            var response = new AuthLiteMsChap2ValidationResponse();
            response.Status = status;
            // The passwordHash out value is non-null only on success, so the authenticator
            // response and MPPE keys are built only here.
            if (status == AuthLiteMsChap2ValidationStatus.Success)
            {
                AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain, "MS-CHAPv2 challenge/response validated successfully.");
                response.PasswordHash = passwordHash;
                // The request's Otp goes in the username position, which is also what
                // ChallengeHash received during validation, so the authenticator response is built
                // from the same value.
                response.AuthenticatorResponse = GenerateAuthenticatorResponse(passwordHash, request.NtResponse, request.PeerChallenge,
                                                                               request.AuthenticatorChallenge, request.Otp);

                byte[] sendingKey, receivingKey;
                // Both keys come from the same 16-byte value returned by validation, together with
                // the client's NtResponse.
                DeriveMppeKeys(passwordHash, request.NtResponse, out sendingKey, out receivingKey);
                response.MppeSendingKey = sendingKey;
                response.MppeReceivingKey = receivingKey;
            }
            else
            {
                // On failure the response carries only the Failure status; the hash, authenticator
                // response and keys stay unset.
                AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "MS-CHAPv2 challenge/response failed validation.");
            }

            return response;
        }

        /// <summary>
        /// Calls CSALcomClientLib.CheckChallengeResponse().
        /// </summary>
        /// <param name="request">The request containing the correct challenge/response.</param>
        /// <param name="passwordHashHash">The calculated response.</param>
        /// <returns>Success if the input was sufficient to authenticate a user; failure otherwise.</returns>
        private AuthLiteMsChap2ValidationStatus ValidateNtResponseExternal(AuthLiteMsChap2ValidationRequest request, out byte[] passwordHashHash)
        {
            // The native call writes its result into this 16-byte buffer, with the count passed by
            // reference. On outcome 0 this buffer becomes the returned value.
            var bufferBytes = new byte[16];
            var bufferBytesCount = (uint)bufferBytes.Length;
            log.DebugFormat("Executing CSALcomClientLib.CheckChallengeResponse().");
            uint outcome;
            byte[] ntChallengeResponse;
            try
            {
                // The challenge hash is computed as in local validation, with the Otp in the
                // username position, so the library is given the same 8-byte challenge.
                ntChallengeResponse = ChallengeHash(request.AuthenticatorChallenge, request.PeerChallenge, request.Otp);
                InteropClient.CheckChallengeResponse(InteropHandle, Environment.MachineName, request.Domain, request.Username, ntChallengeResponse, (uint)ntChallengeResponse.Length, request.NtResponse, (uint)request.NtResponse.Length, bufferBytes, ref bufferBytesCount, out outcome);
            }
            catch (Exception e)
            {
                log.Error("Call to CSALcomClientLib.CheckChallengeResponse() threw an exception.", e);
                // Exceptions from either the challenge hash or the native call are logged and
                // rethrown, not turned into a Failure status.
                throw;
            }

            log.DebugFormat("CSALcomClientLib.CheckChallengeResponse() returned: {0}", outcome);

            AuthLiteMsChap2ValidationStatus status;
            // Any nonzero outcome counts as failure, and the out value is null.
            if (outcome == 0)
            {
                status = AuthLiteMsChap2ValidationStatus.Success;
                passwordHashHash = bufferBytes;
            }
            else
            {
                status = AuthLiteMsChap2ValidationStatus.Failure;
                passwordHashHash = null;
            }

            return status;
        }

        /// <summary>
        /// Generates an ntResponse and compares it to the given response.
        /// </summary>
        /// <param name="request">The request containing the correct challenge/response.</param>
        /// <param name="passwordHash"></param>
        /// <param name="passwordHashHash"></param>
        /// <returns>Success if the generated response matched the given response; failure otherwise.</returns>
        private AuthLiteMsChap2ValidationStatus ValidateNtResponse(AuthLiteMsChap2ValidationRequest request, byte[] passwordHash, out byte[] passwordHashHash)
        {
            AuthLiteMsChap2ValidationStatus status;


            var ntResponse = GenerateNtResponse(request.AuthenticatorChallenge, request.PeerChallenge, passwordHash, request.Otp);
            // Success requires the recomputed response to equal the client's NtResponse, as
            // ByteUtil.AreEqual decides.
            if (ByteUtil.AreEqual(ntResponse, request.NtResponse))
            {
                log.DebugFormat("Response validated.  Returning success.");
                status = AuthLiteMsChap2ValidationStatus.Success;
                // On a match the password hash is hashed again with MD4. This 16-byte digest, not
                // the password hash itself, is what the caller returns and uses to derive keys.
                using (var md4 = MD4.Create())
                {
                    passwordHashHash = md4.ComputeHash(passwordHash);
                }
            }
            else
            {
                log.DebugFormat("Response invalid.  Returning failure.");
                status = AuthLiteMsChap2ValidationStatus.Failure;
                passwordHashHash = null;
            }

            return status;
        }

        /// <summary>
        /// Generates an MS-CHAPv2 NT response
        /// </summary>
        /// <param name="authenticatorChallenge"></param>
        /// <param name="peerChallenge"></param>
        /// <param name="passwordHash"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        private byte[] GenerateNtResponse(byte[] authenticatorChallenge, byte[] peerChallenge, byte[] passwordHash, string username)
        {
            var challengeHash = ChallengeHash(authenticatorChallenge, peerChallenge, username);
            // The 8-byte challenge hash and the password hash go to SSPI.Common.DESL, and its
            // output is the response that ValidateNtResponse compares.
            var response = SSPI.Common.DESL(passwordHash, challengeHash);

            return response;
        }

        /// <summary>
        /// The ChallengeHash() function is used by both GenerateNTResponse() and GenerateAuthenticatorResponse
        /// </summary>
        /// <param name="authenticatorChallenge"></param>
        /// <param name="peerChallenge"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        private byte[] ChallengeHash(byte[] authenticatorChallenge, byte[] peerChallenge, string username)
        {
            // ASCII encoding turns any non-ASCII character into '?', so names that differ only in
            // such characters hash the same.
            var usernameBytes = System.Text.Encoding.ASCII.GetBytes(username);
            var challengeSourceBytes = new Byte[8];

            using (var sha1 = SHA1.Create())
            {
                // Order matters: SHA-1 runs over the peer challenge, then the authenticator
                // challenge, then the username bytes. Only the first 8 of its 20 output bytes are
                // kept.
                sha1.TransformBlock(peerChallenge, 0, peerChallenge.Length, null, 0);
                sha1.TransformBlock(authenticatorChallenge, 0, authenticatorChallenge.Length, null, 0);
                sha1.TransformFinalBlock(usernameBytes, 0, usernameBytes.Length);

                Buffer.BlockCopy(sha1.Hash, 0, challengeSourceBytes, 0, challengeSourceBytes.Length);
            }

            return challengeSourceBytes;
        }


        /// <summary>
        /// Generates the authenticator response.
        /// </summary>
        /// <param name="passwordHashHash"></param>
        /// <param name="ntResponse"></param>
        /// <param name="peerChallenge"></param>
        /// <param name="authenticatorChallenge"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        private byte[] GenerateAuthenticatorResponse(byte[] passwordHashHash, byte[] ntResponse, byte[] peerChallenge, byte[] authenticatorChallenge, string username)
        {
            var msChapV2 = new MsChapV2Algorithm();
            // The username is ASCII-encoded here as in ChallengeHash; MsChapV2Algorithm computes
            // the rest.
            var usernameBytes = System.Text.Encoding.ASCII.GetBytes(username);
            return msChapV2.GenerateAuthenticatorResponse(passwordHashHash, ntResponse, peerChallenge, authenticatorChallenge, usernameBytes);
        }

        private void DeriveMppeKeys(byte[] passwordHashHash, byte[] ntResponse, out byte[] sendingKey, out byte[] receivingKey)
        {
            var msChapV2 = new MsChapV2Algorithm();
            // MsChapV2Algorithm derives both keys; this method only hands them back through the
            // out parameters.
            var keys = msChapV2.DeriveKeys(passwordHashHash, ntResponse);
            sendingKey = keys.SendingKey;
            receivingKey = keys.ReceivingKey;
        }
    }
}
