using System;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using Melvator.YubiAuth;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.Interop;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.SSPI;
using Melvator.AuthLite.Audit;
using log4net;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    /// Checks a submitted password hash against the stored record when one exists, otherwise
    /// against the domain through LSA interop, and audits each result.
    /// </summary>
    public class HashValidationMessageHandler : CsaLibraryMessageHandlerBase
    {
        private const string AUDIT_SUBSYSTEM = "HashValidation";
        private static readonly ILog log = LogManager.GetLogger(typeof(HashValidationMessageHandler));

        private const AuthLiteKey.Fields RETRIEVE_FIELDS = AuthLiteKey.Fields.Key | AuthLiteKey.Fields.WindowsPassword;

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="T:HashValidationMessageHandler"/> is reclaimed by garbage collection.
        /// </summary>
        public override void Dispose()
        {
          base.Dispose();
        }

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A message to reply with.</returns>
        public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);

            AuthLiteHashValidationRequest request;
            AuthLiteHashValidationResponse response;

            request = message.HashValidationRequestMessage;

            response = HashValidationRequested(request);

            return new AuthLiteMessage { HashValidationResponseMessage = response };
        }

        /// <summary>
        /// Handles a hash validation request message.  Sends a response indicating whether the provided hash
        /// can be validated against a stored hash in the underlying data store.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected AuthLiteHashValidationResponse HashValidationRequested(AuthLiteHashValidationRequest request)
        {
            string responseDomain;
            AuthLiteHashValidationStatus validationStatus;
            AuthLiteHash storedHash;

            log.InfoFormat("Validating password hash for {0}\\{1} (as {2}).", request.Domain, request.Username, request.ValidateUserType);

            // A stored record marks an Integrated user. A missing record goes to the split path or
            // fails, depending on ValidateUserType.
            storedHash = Context.DataStore.RetrieveHash(request.Username, request.Domain);

            if (storedHash == null)
            {
                // No record of user.  Could be split with split checking disabled.  
                if (request.ValidateUserType >= AuthLiteHashValidationUserType.Split)
                {
                    // Validate as split user.
                    log.Debug("Password hash not found in data store.  Validating as Split user.");

                    // The request hash is hashed once more before being passed to the interop
                    // test, which takes hash-of-hash input.
                    byte[] hash = Melvator.AuthLite.SSPI.Common.NtPasswordHashHash(request.PasswordHash);
                    uint rawStatus;
                    uint ntStatus;

                    InteropClient.TestPasswordHashHash(InteropHandle, request.Domain, request.Username, hash,
                        (uint)hash.Length, out rawStatus, out ntStatus);

                    // A nonzero ntStatus means the interop call itself failed. That throws instead
                    // of returning a Failure response.
                    if (ntStatus != 0)
                    {
                      // To grant the AuthLite service the right to authenticate hashes, you need to follow these instructions:
                      // http://support.microsoft.com/kb/811889/EN-US/
                      // Specifically, under the "Windows Server 2003" section substitute "AuthLite Service" for Apache.
                      // This rights assignment is not required to use client authentication.
                      throw new Melvator.AuthLite.Auth.AuthenticationException(string.Format("Interop call to TestPasswordHashHashh returned status: {0}", ntStatus));
                    }

                    // Any raw status other than Success is collapsed to Failure below.
                    validationStatus = (AuthLiteHashValidationStatus)rawStatus;

                    log.DebugFormat("HashValidationStatus from Interop call: {0}", validationStatus);

                    if (validationStatus == AuthLiteHashValidationStatus.Success)
                    {
                        log.DebugFormat("Password hashes matched.  Returning Success.");

                        AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Hash validated successfully.");
                        // Split users take their domain from the request, while Integrated users
                        // take it from the stored record.
                        responseDomain = request.Domain;
                    }
                    else
                    {
                        log.DebugFormat("Password hashes did not match.  Returning Failure.");

                        AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Hash did not match.");
                        validationStatus = AuthLiteHashValidationStatus.Failure;
                        responseDomain = null;
                    }
                }
                else
                {
                    log.Debug("Password hash not found in data store.  Failing hash validation because only validation of Integrated users was requested.");

                    AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Record not found for user.");

                    // RecordNotFound is returned only when split validation was not requested.
                    validationStatus = AuthLiteHashValidationStatus.RecordNotFound;
                    responseDomain = null;
                }
            }
            else
            {
                log.Debug("Password hash found in data store.  Validating as Integrated user.");

                byte[] requestedHash = request.PasswordHash;

                // Validate against stored hash
                if (requestedHash == null || requestedHash.Length <= 0)
                {
                    log.DebugFormat("Password hash from request was empty.  Returning Failure.");

                    AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "No hash given for validation.");
                    validationStatus = AuthLiteHashValidationStatus.Failure;
                    responseDomain = null;
                }
                else if (storedHash.PasswordHash == null || storedHash.PasswordHash.Length <= 0)
                {
                    log.DebugFormat("Password hash from data store was empty.  Returning Failure.");

                    AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "No hash in record for user.");
                    validationStatus = AuthLiteHashValidationStatus.Failure;
                    responseDomain = null;
                }
                else
                {
                    log.DebugFormat("Decoding stored password hash.");
                    // The stored hash is hex text, while the request carries raw bytes.
                    byte[] storedHashBytes = Hex.Decode(storedHash.PasswordHash);

                    if (HashesAreEqual(storedHashBytes, requestedHash))
                    {
                        log.DebugFormat("Password hashes matched.  Returning Success.");

                        AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Hash validated successfully.");
                        validationStatus = AuthLiteHashValidationStatus.Success;
                        responseDomain = storedHash.Domain;
                    }
                    else
                    {
                        log.DebugFormat("Password hashes did not match.  Returning Failure.");

                        AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Hash did not match.");
                        validationStatus = AuthLiteHashValidationStatus.Failure;
                        responseDomain = null;
                    }
                }
            }

            AuthLiteHashValidationResponse response = new AuthLiteHashValidationResponse();
            response.Status = validationStatus;
            response.Domain = responseDomain;

            return response;
        }

        /// <summary>
        /// Returns true only for equal lengths and identical bytes. Every byte is compared, so the
        /// time taken does not depend on where the first difference is. The callers above have
        /// already rejected null or empty arrays.
        /// </summary>
        private bool HashesAreEqual(byte[] a, byte[] b)
        {
            bool valueReturn = false;

            if (a.Length == b.Length)
            {
                int diff = 0;

                for (int i = 0; i < a.Length; i++)
                {
                    diff |= a[i] ^ b[i];
                }

                valueReturn = (diff == 0);
            }

            return valueReturn;
        }
    }
}
