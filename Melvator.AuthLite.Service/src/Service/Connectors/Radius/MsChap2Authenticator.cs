/*
 * Authenticates a RADIUS request that carries MS-CHAPv2 attributes; whatever follows any DOMAIN\
 * prefix in User-Name is treated as a ModHex one-time password, not an account name. Authenticate
 * first sends the decoded OTP through the parent connector for validation, which returns the real
 * username and domain. ValidateChallengeResponse then sends the MS-CHAPv2 challenge, peer
 * challenge and NT response through the connector for a second check. On success, the password
 * hash that comes back is used to build the MS-CHAP2-Success value and the encrypted MPPE send and
 * receive keys added to the response packet.
 */
using System;
using System.Text;
using Melvator.AuthLite.Auth;
using Clutch.Radius;
using Clutch.Radius.Common;
using Melvator.YubiAuth;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.SSPI;
using Melvator.AuthLite.Interop;
using Melvator.AuthLite.Audit;


namespace Melvator.AuthLite.Service.Connectors.Radius
{
    /// <summary>
    /// Authenticates users via MS-CHAP-V2 challenge-response.
    /// </summary>
    class MsChap2Authenticator : Authenticator
    {
        /// <summary>
        /// These are vendor-specific type codes under the Microsoft vendor ID, matched through
        /// MicrosoftAttribute.
        /// </summary>
        public const byte MS_CHAP_CHALLENGE = 11;
        public const byte MS_CHAP2_RESPONSE = 25;
        public const byte MS_CHAP2_SUCCESS = 26;
        public const byte MS_MPPE_ENCRYPTION_POLICY = 7;
        public const byte MS_MPPE_ENCRYPTION_TYPES = 8;
        public const byte MS_MPPE_SEND_KEY = 16;
        public const byte MS_MPPE_RECV_KEY = 17;

        private const string AUDIT_SUBSYSTEM = "MsChapV2Radius";
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MsChap2Authenticator));
        private static readonly char[] DOMAIN_SEPS = new char[] { '\\' };

        /// <summary>
        /// Constructs the connector.
        /// </summary>
        public MsChap2Authenticator(ClutchRadiusConnector parentConnector)
            : base(parentConnector)
        {
        }
        /// <summary>
        /// Returns FailureAndContinue when there is no MS-CHAP2-Response attribute, so the next
        /// authenticator can try the packet; every other result stops the chain. A User-Name that
        /// is not valid ModHex is audited and the exception is rethrown.
        /// </summary>
        public override AuthenticatorResult Authenticate(RadiusAuthenticationContext context)
        {
            if (!CheckForMsChapAttributes(context.RequestPacket))
            {
                return AuthenticatorResult.FailureAndContinue;
            }
            string username = RadiusUtil.GetRequiredTextAttribute(context.RequestPacket, RadiusAttributeType.UserName);

            log.DebugFormat("Received User-Name: {0}", username);
            // Handle use of the Domain\username syntax.
            string[] usernameAndDomain = username.Split(DOMAIN_SEPS, 2);

            string givenDomain;
            // Split keeps at most two parts: corp\ccbb gives domain CORP and OTP text ccbb, while
            // a\b\c gives domain A and b\c. With no backslash, the whole value is the OTP and no
            // domain is given.
            if (usernameAndDomain.Length == 1)
            {
                givenDomain = null;
            }
            else
            {
                givenDomain = usernameAndDomain[0].ToUpperInvariant();
                username = usernameAndDomain[1];
                log.DebugFormat("Split User-Name into {0} and {1}", givenDomain, username);
            }

            // Send OTP to the AuthLite core to be checked, THEN authenticate the
            // user according to the response.
            string unpaddedOtp = username;
            // The unpadded text is kept because it goes as typed into the MS-CHAP2 request and
            // GenerateAuthenticatorResponse, while decoding uses this copy front-padded to 64
            // characters.
            username = ModHex.FrontPad(username, 64);
            byte[] otp;
            try
            {
                otp = ModHex.Decode(username);
            }
            catch (ModHexEncodingException mhee)
            {
                AuditLog.Failure(AUDIT_SUBSYSTEM, username, givenDomain, "Invalid OTP.  (Was the username entered instead of the OTP?): " + mhee.Message);
                throw;
            }


            AuthLiteMessage request = new AuthLiteMessage();
            request.ValidationRequestMessage = new AuthLiteValidationRequest();
            request.ValidationRequestMessage.Otp = otp;
            AuthLiteMessage response = ParentConnector.FireMessageReceived(request);
            log.DebugFormat("OTP validation response: {0}", response.ValidationResponseMessage.Status);
            AuthenticatorResult result;
            // Only an Ok status goes on to the challenge-response check; any other status fails
            // and stops.
            if (response.ValidationResponseMessage.Status == AuthLiteValidationStatus.Ok)
            {
                // Check extra stuff.
                if (givenDomain != null && string.Compare(
                    response.ValidationResponseMessage.Domain, givenDomain, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    log.WarnFormat("Received domain is not the user's actual domain.  Validation will be successful anyway.  Received: {0} Actual: {1}",
                        response.ValidationResponseMessage.Domain, givenDomain);
                }
                // A mismatched domain is only logged. From here on the domain returned by
                // validation replaces it, in the second request and in the response packet.
                givenDomain = response.ValidationResponseMessage.Domain;

                // The context's user becomes the account the OTP belongs to, not the text typed
                // into User-Name.
                context.User.UserName = response.ValidationResponseMessage.Username;

                byte[] encryptedResponse = ValidateChallengeResponse(context,
                    response.ValidationResponseMessage.Username, givenDomain, unpaddedOtp);

                if (encryptedResponse == null)
                {
                    result = AuthenticatorResult.FailureAndStop;
                }
                else
                {
                    // add other attributes
                    context.ResponsePacket.Attributes.Add(new VendorSpecificAttribute(
                        MS_CHAP2_SUCCESS, VendorId.Microsoft, encryptedResponse));
                    context.ResponsePacket.Attributes.Add(new VendorSpecificAttribute(
                        10, VendorId.Microsoft, givenDomain));
                    context.ResponsePacket.Attributes.Add(new RadiusAttribute(RadiusAttributeType.ServiceType, 2));
                    context.ResponsePacket.Attributes.Add(new RadiusAttribute(RadiusAttributeType.FramedProtocol, 1));
                    result = AuthenticatorResult.SuccessAndStop;
                }
            }
            else
            {
                // Validation failed
                result = AuthenticatorResult.FailureAndStop;
            }
            return result;
        }

        /// <summary>
        /// Wraps the native augmentation call and turns a nonzero error code into a
        /// RadiusConnectorException that carries that code.
        /// </summary>
        private string AugmentPassword(string givenPassword, AuthLiteValidationResponse authLiteResponse)
        {
            string augmented;
            uint error = AugmentPassword(givenPassword, authLiteResponse.PrivateId, out augmented);
            if (error != 0)
            {
                throw new RadiusConnectorException(String.Format("Password augmentation failed: {0}", error));
            }
            return augmented;
        }

        /// <summary>
        /// Returns the MS-CHAP2-Success value, or null when the second validation is not Ok. On
        /// success it also adds MPPE policy, types and both encrypted keys to the response packet.
        /// </summary>
        private byte[] ValidateChallengeResponse(RadiusAuthenticationContext context,
            string username, string domain, string unpaddedOtp)
        {
            // Parse attributes out of the request packet
            VendorSpecificAttribute msChapChallenge = context.RequestPacket.Attributes.Find(MicrosoftAttribute(MS_CHAP_CHALLENGE)) as VendorSpecificAttribute;
            // Authenticate has already checked that the response is present, but the challenge may
            // still be missing and is rejected below.
            VendorSpecificAttribute msChapResponse = context.RequestPacket.Attributes.Find(MicrosoftAttribute(MS_CHAP2_RESPONSE)) as VendorSpecificAttribute;

            if (msChapChallenge == null) throw new RadiusRejectionException("Missing MS-CHAP-Challenge attribute.");
            if (msChapResponse == null) throw new RadiusRejectionException("Missing MS-CHAP2-Response attribute.");

            MsChapV2Algorithm alg = new MsChapV2Algorithm();

            byte[] challenge = msChapChallenge.VendorSpecificStringValue;
            byte ident, flags;
            byte[] peerChallenge, ntResponse;
            // The identifier parsed here is echoed back as the first byte of the success value.
            alg.ParseMsChap2Response(msChapResponse.VendorSpecificStringValue,
                out ident, out flags, out peerChallenge, out ntResponse);


            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Challenge:      {0}", Hex.Encode(challenge));
                log.DebugFormat("Peer Challenge: {0}", Hex.Encode(peerChallenge));
                log.DebugFormat("NT Response:    {0}", Hex.Encode(ntResponse));
            }

            AuthLiteMessage request = new AuthLiteMessage();
            request.MsChap2ValidationRequestMessage = new AuthLiteMsChap2ValidationRequest();

            // We don't send the Windows password over the network,
            // we send the MSCHAPv2 protocol outputs.
            request.MsChap2ValidationRequestMessage.AuthenticatorChallenge = challenge;
            request.MsChap2ValidationRequestMessage.PeerChallenge = peerChallenge;
            request.MsChap2ValidationRequestMessage.NtResponse = ntResponse;
            request.MsChap2ValidationRequestMessage.Username = username;
            request.MsChap2ValidationRequestMessage.Domain = domain;
            request.MsChap2ValidationRequestMessage.Otp = unpaddedOtp;

            // This is the second trip through the connector's dispatch, this time for the MS-CHAP2
            // check.
            AuthLiteMessage response = ParentConnector.FireMessageReceived(request);

            byte[] encryptedResponse;
            if (response.MsChap2ValidationResponseMessage.Status != AuthLiteMsChap2ValidationStatus.Ok)
            {
                encryptedResponse = null;
            }
            else
            {
                // The password hash from validation drives both the authenticator response and
                // MPPE key derivation.
                byte[] ntPasswordHash = response.MsChap2ValidationResponseMessage.PasswordHash;

                string authenticatorResponse = alg.GenerateAuthenticatorResponse(ntPasswordHash, ntResponse, peerChallenge, challenge, unpaddedOtp);
                log.DebugFormat("MS-CHAP2-Success authenticator response: {0}", authenticatorResponse);

                log.DebugFormat("Setting MS-MPPE-Encryption-Policy to: Encryption-Required");
                context.ResponsePacket.Attributes.Add(new VendorSpecificAttribute(
                    MS_MPPE_ENCRYPTION_POLICY, VendorId.Microsoft, (int)(MppeEncryptionPolicy.EncryptionRequired)));
                log.DebugFormat("Setting MS-MPPE-Encryption-Types to: 128-bit stateless");
                context.ResponsePacket.Attributes.Add(new VendorSpecificAttribute(
                    MS_MPPE_ENCRYPTION_TYPES, VendorId.Microsoft, 12));

                log.DebugFormat("Creating MPPE keys.");
                MppeKeys mppeKeys = alg.DeriveKeys(ntPasswordHash, ntResponse);
                // The send key's salt comes from GetSalt(0), and the receive key's salt from
                // GetSalt of the send salt. Each key attribute carries its salt's two bytes, in
                // BitConverter's platform byte order, ahead of the key encrypted with the request
                // authenticator and shared secret.
                short salt = RadiusUtil.GetSalt(0);
                log.DebugFormat("Encrypting MPPE sending key with salt: {0}", salt);
                byte[] encryptedMppeSendingKey = RadiusUtil.EncryptMppeKey(mppeKeys.SendingKey, context.RequestPacket.Authenticator, context.SharedSecret, salt);
                context.ResponsePacket.Attributes.Add(new VendorSpecificAttribute(
                    MS_MPPE_SEND_KEY, VendorId.Microsoft, new byte[][] { 
                        BitConverter.GetBytes(salt), 
                        encryptedMppeSendingKey}));
                
                salt = RadiusUtil.GetSalt(salt);
                log.DebugFormat("Encrypting MPPE receiving key with salt: {0}", salt);
                byte[] encryptedMppeReceivingKey = RadiusUtil.EncryptMppeKey(mppeKeys.ReceivingKey, context.RequestPacket.Authenticator, context.SharedSecret, salt);
                context.ResponsePacket.Attributes.Add(new VendorSpecificAttribute(
                    MS_MPPE_RECV_KEY, VendorId.Microsoft, new byte[][] { 
                        BitConverter.GetBytes(salt), 
                        encryptedMppeReceivingKey}));


                // 43 bytes: the identifier at index 0, then the ASCII authenticator response from
                // index 1.
                encryptedResponse = new byte[43];
                encryptedResponse[0] = ident;
                System.Text.Encoding.ASCII.GetBytes(authenticatorResponse, 0, authenticatorResponse.Length, encryptedResponse, 1);
            }
            return encryptedResponse;
        }

        /// <summary>
        /// Only MS-CHAP2-Response decides whether this authenticator handles the packet.
        /// </summary>
        private bool CheckForMsChapAttributes(RadiusPacketBuffer buffer)
        {
            return buffer.Attributes.Find(MicrosoftAttribute(MS_CHAP2_RESPONSE)) != null;
        }

        /// <summary>
        /// Builds a predicate that matches a vendor-specific attribute with the Microsoft vendor ID
        /// and the given vendor type; a non-vendor attribute never matches.
        /// </summary>
        private static Predicate<RadiusAttribute> MicrosoftAttribute(byte type)
        {
            return delegate(RadiusAttribute it)
            {
                bool result = false;
                if (it.IsVendorSpecific)
                {
                    VendorSpecificAttribute vsa = (VendorSpecificAttribute)it;
                    result = vsa.VendorIdCode == (int)VendorId.Microsoft && vsa.VendorSpecificTypeField == type;
                }
                return result;
            };
        }

        /// <summary>
        /// Passes straight through to the native call; its return value is the error code that the
        /// string overload checks.
        /// </summary>
        private uint AugmentPassword(string password, byte[] data, out string augmentedPassword)
        {
            return AuthLiteNative.AugmentPassword(password, data, out augmentedPassword);
        }
    }
}
