using System;
using System.Text;
using Melvator.AuthLite.AccessControl;
using Melvator.AuthLite.Audit;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.SSPI;
using Melvator.Configuration;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;

namespace Melvator.AuthLite.Service.MessageHandlers.NpsRadius
{
	/// <summary>
	/// Per-call state lives in instance fields, and ProcessRadiusMessage sets request and response
	/// before any helper reads them.
	/// </summary>
	public class NpsRadiusMessageHandler : MessageHandlerBase, IConfigurable
	{
		/// <summary>
		/// Subsystem name passed to every AuditLog.Failure call in this handler.
		/// </summary>
		private const string AUDIT_SUBSYSTEM = "NpsRadius";

		#region Vendor-Specific Attribute definitions

		/// <summary>
		/// Vendor-specific attribute types, each built from vendor 311 and a sub-type number. They
		/// are used to read the MS-CHAP request attributes and to write the MS-CHAP and MPPE reply
		/// attributes.
		/// </summary>
		public static readonly VendorSpecificAttributeType MS_CHAP_DOMAIN = new VendorSpecificAttributeType(
			311,
			10,
			"MS-CHAP-Domain");
		public static readonly VendorSpecificAttributeType MS_CHAP_CHALLENGE = new VendorSpecificAttributeType(
			311,
			11,
			"MS-CHAP-Challenge");
		public static readonly VendorSpecificAttributeType MS_CHAP2_RESPONSE = new VendorSpecificAttributeType(
			311,
			25,
			"MS-CHAP2-Response");
		public static readonly VendorSpecificAttributeType MS_CHAP2_SUCCESS = new VendorSpecificAttributeType(
			311, 
			26,
			"MS-CHAP2-Success");
		public static readonly VendorSpecificAttributeType MS_MPPE_ENCRYPTION_POLICY = new VendorSpecificAttributeType(
			311, 
			7,
			"MS-MPPE-Encryption-Policy");
		/// <summary>
		/// Values for MS_MPPE_ENCRYPTION_POLICY; only the required value is written, and only on
		/// MS-CHAPv2 success.
		/// </summary>
		public const int MS_MPPE_ENCRYPTION_POLICY_ENCRYPTION_ALLOWED = 1;
		public const int MS_MPPE_ENCRYPTION_POLICY_ENCRYPTION_REQUIRED = 2;
		public static readonly VendorSpecificAttributeType MS_MPPE_ENCRYPTION_TYPES = new VendorSpecificAttributeType(
			311, 
			8,
			"MS-MPPE-Encryption-Type");
		/// <summary>
		/// (1 &lt;&lt; 2) + (1 &lt;&lt; 3) is 4 + 8 = 12, the mask written as
		/// MS-MPPE-Encryption-Types on each accepted MS-CHAPv2 response.
		/// </summary>
		public const int MS_MPPE_ENCRYPTION_TYPES_128BIT_STATELESS = (1 << 2) +(1 << 3);
		public static readonly VendorSpecificAttributeType MS_MPPE_SEND_KEY = new VendorSpecificAttributeType(
			311,
			16,
			"MS-MPPE-Send-Key");
		public static readonly VendorSpecificAttributeType MS_MPPE_RECV_KEY = new VendorSpecificAttributeType(
			311,
			17,
			"MS-MPPE-Recv-Key");

		#endregion

		private static readonly ILog log = LogManager.GetLogger(
			typeof(NpsRadiusMessageHandler));

		#region Properties

		/// <summary>
		/// Defaults to true; when false, ProcessRadiusMessage returns the request copy typed
		/// AccessChallenge and does nothing else.
		/// </summary>
		private bool isEnabled = true;
		public bool IsEnabled {
			get { return isEnabled; }
			set { isEnabled = value; }
		}

		/// <summary>
		/// Read by the one-factor PAP check and by the given-username check in ValidateOtp: when
		/// true, a user name with no domain part passes without any domain comparison.
		/// </summary>
		private bool isEmptyDomainPermitted;
		public bool IsEmptyDomainPermitted {
			get { return isEmptyDomainPermitted; }
			set { isEmptyDomainPermitted = value; }
		}

		private PapMode papMode = PapMode.TwoFactor;
		/// <summary>
		/// This determines how we treat PAP requests.  You can set it to either one factor or two factor.
		/// If you use one factor and don't enforce a different authentication mechanism within the login
		/// process, authentication can be trivially bypassed with someone's YubiKey.  Make sure you
		/// understand the implications of this setting.
		/// </summary>
		public PapMode PapMode {
			get { return papMode; }
			set { papMode = value; }
		}

		/// <summary>
		/// Used on the EAP path. A session is begun once the EAP identity's OTP validates, and
		/// later EAP packets for that domain and user are recognised through ContainsSession.
		/// </summary>
		IEapSessionManager eapSessionManager;
		internal IEapSessionManager EapSessionManager
		{
			get { return eapSessionManager; }
			set { eapSessionManager = value; }
		}

		#endregion

		#region Work area properties

		/// <summary>
		/// Work area for a single ProcessRadiusMessage call. ValidateOtp fills otpStatus,
		/// realUsername, realDomain and userType, and later steps read them. These fields are only
		/// assigned, never cleared.
		/// </summary>
		AuthLiteNpsRadiusMessage request;
		AuthLiteNpsRadiusMessage response;
		string realUsername;
		string realDomain;
		string unpaddedOtp;
		AuthLiteValidationStatus otpStatus;
		AuthLiteUserType userType;

		#endregion

		#region Object methods

		/// <summary>
		/// Wraps ProcessRadiusMessage: the RADIUS part of the incoming message goes in, and the
		/// result comes back in a new AuthLiteMessage with NpsRadiusMessage set.
		/// </summary>
		public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);
			AuthLiteNpsRadiusMessage nrMessage = message.NpsRadiusMessage;
			AuthLiteNpsRadiusMessage response = ProcessRadiusMessage(nrMessage);
			AuthLiteMessage resultMessage = new AuthLiteMessage();
			resultMessage.NpsRadiusMessage = response;
			return resultMessage;
		}

		/// <summary>
		/// The response starts as a copy of the request typed AccessChallenge, and helpers then
		/// overwrite its type and attributes. Any exception, including a rethrown ModHex decoding
		/// error, turns the response into a discard and skips the user-name rewrite.
		/// </summary>
		internal virtual AuthLiteNpsRadiusMessage ProcessRadiusMessage(AuthLiteNpsRadiusMessage request)
		{
			log.DebugFormat("Processing request: {0}", request);
			this.request = request;
			response = new AuthLiteNpsRadiusMessage(request);
			response.ExtensionPoint = request.ExtensionPoint;
			response.MessageType = NpsRadiusCode.AccessChallenge;
			if (IsEnabled)
			{
				try
				{
					// Only the Authentication extension point is processed; any other point gets
					// the unknown response.
					switch (request.ExtensionPoint)
					{
						case NpsRadiusExtensionPoint.Authentication:
							ProcessAuthenticationExtensionRequest();
							break;
						default:
							log.DebugFormat("Unsupported extension point: {0}", request.ExtensionPoint);
							UnknownResponse();
							break;
					}
					// Runs after the switch so it sees the final MessageType, which decides
					// whether User-Name is also written into the response.
					SetUsernameResponseRequestAttributes();
				}
				catch (Exception ex)
				{
					log.Error("An unexpected exception occurred while processing the NPS Radius message.", ex);
					DiscardResponse();
				}
			}
			else
			{
				log.Debug("NpsRadiusMessageHandler is disabled.  No processing done.");
			}
			log.DebugFormat("Returning response: {0}", response);
			return response;
		}

		/// <summary>
		/// Clears every attribute before writing the reason code, so anything set earlier on the
		/// response is dropped.
		/// </summary>
		private void RejectionResponse(NpsRadiusRejectionResponseCode reason)
		{
			log.Debug("Setting standard AccessReject response.");
			response.MessageType = NpsRadiusCode.AccessReject;
			response.ClearAllAttributes();
			response.Response.SetValue(
				NpsRadiusAttributeType.RejectReasonCode,
				(int)reason
			);
		}

		/// <summary>
		/// Restores the initial AccessChallenge type and clears attributes; used wherever the
		/// request is not one this handler acts on.
		/// </summary>
		private void UnknownResponse()
		{
			log.Debug("Setting standard Unknown response.");
			response.MessageType = NpsRadiusCode.AccessChallenge;
			response.ClearAllAttributes();
		}

		/// <summary>
		/// Unlike the other response setters, this leaves attributes in place, so callers add reply
		/// attributes after calling it.
		/// </summary>
		private void AcceptResponse()
		{
			log.Debug("Setting standard AccessAccept response.");
			response.MessageType = NpsRadiusCode.AccessAccept;
		}

		private void DiscardResponse()
		{
			log.Debug("Setting standard Discard response.");
			response.MessageType = NpsRadiusCode.AccessReject_DictionaryDiscard;
			response.ClearAllAttributes();
		}

		#region Authentication extension processing

		private void ProcessAuthenticationExtensionRequest()
		{
			log.Debug("Processing Authentication Extension request.");
			// Only AccessRequest is handled; other message types get the unknown response.
			switch (request.MessageType)
			{
				case NpsRadiusCode.AccessRequest:
					ProcessAccessRequest();
					break;
				default:
					log.DebugFormat("Unsupported request message type: {0}", request.MessageType);
					UnknownResponse();
					break;
			}
		}

		/// <summary>
		/// Picks the mechanism from the attributes present. A User-Password means PAP. Otherwise,
		/// MS-CHAP-Challenge and MS-CHAP2-Response together mean MS-CHAPv2, and failing that an
		/// EAP-Message means EAP. A request without a User-Name gets the unknown response.
		/// </summary>
		private void ProcessAccessRequest()
		{
			log.Debug("Processing Access request.");
			
			string username = RadiusUtil.GetTextAttribute(request.RequestRadiusAttributes, NpsRadiusAttributeType.UserName);
			string password = RadiusUtil.GetTextAttribute(request.RequestRadiusAttributes, NpsRadiusAttributeType.UserPassword);
			password = StringUtil.TrimNulsChars(password);
			log.DebugFormat("Received User-Name: {0}", StringUtil.NullSafe(username));
			if (username != null)
			{
				if (password != null)
				{
					log.DebugFormat("Looks like a PAP request.  Found password: {0}", StringUtil.DebugPassword(password));
					ProcessPapRequest(username, password);
				}
				else
				{
					NpsRadiusAttribute msChapChallengeAttribute = request.Request[MS_CHAP_CHALLENGE];
					NpsRadiusAttribute msChapResponseAttribute = request.Request[MS_CHAP2_RESPONSE];
					NpsRadiusAttribute eapMessageAttribute = request.Request[NpsRadiusAttributeType.EapMessage];
					if(msChapChallengeAttribute != null && msChapResponseAttribute != null)
					{
						log.DebugFormat("Looks like MS-CHAPv2 request.");
						ProcessMsChapV2Request(
							username,
							msChapChallengeAttribute.VendorAttributeData,
							msChapResponseAttribute.VendorAttributeData);
					}
					else if (eapMessageAttribute != null)
					{
						log.Debug("Looks like an EAP request.");
						ProcessEapRequest(username, eapMessageAttribute);
					}
					else
					{
						log.Debug("Unsupported access request mechanism.  No User-Name was present.");
						UnknownResponse();
					}
				}
			}
			else
			{
				log.Debug("Unsupported access request mechanism.  No User-Name was present.");
				UnknownResponse();
			}
		}

		/// <summary>
		/// Example: a 64-character string that ModHex.Classify puts in one of the three listed
		/// classes returns true. A 63-character string or null returns false without classifying.
		/// </summary>
		private bool LooksLikeAnOtp(string potentialOtp)
		{
			if (potentialOtp != null)
			{
				potentialOtp = potentialOtp.Trim();
				// Length is measured after Trim, so surrounding whitespace does not count toward
				// the 64.
				if (potentialOtp.Length == 64)
				{
					ModHexClass otpClass = ModHex.Classify(potentialOtp);
					// Allow Yubikeys, OATH emulators (and RDP), or standard emulator strings
					if (otpClass == ModHexClass.YubikeyModHex ||
						otpClass == ModHexClass.EmulatorModHexOath ||
						otpClass == ModHexClass.EmulatorModHexTwo)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true only when the name part looks like an OTP. Otherwise the access checks run,
		/// first against any given domain and then against Context.PrimaryDomainName. Since these
		/// checks can only end processing, the method then returns false, with either a rejection
		/// or the unknown response already set. Example: "CORP\alice", where both checks return a
		/// non-ending status, gives the unknown response and false.
		/// </summary>
		private bool CheckAccess(string fqUsername)
		{
			bool? continueProcessing = null;

			string domain;
			string username;

			AuthUtil.ParseUsername(fqUsername, out domain, out username);
			if (LooksLikeAnOtp(username))
			{
				log.Debug("Username looks like an OTP.  Skipping further access checks.");
				continueProcessing = true;
			}
			// Do not continue processing an OTP as if it were a username
			if (continueProcessing == null)
			{
				if (domain != null)
				{
					// A domain given in the name is checked before the primary domain.
					CheckAccess(domain, username, ref continueProcessing);
				}

				if (continueProcessing == null)
				{
					// We don't know for sure that the user's primary domain is the one we want
					domain = Context.PrimaryDomainName;
					CheckAccess(domain, username, ref continueProcessing);
					if (continueProcessing == null)
					{
						UnknownResponse();
						continueProcessing = false;
					}
				}
			}
			// The cast never meets null, because every path above assigns true or false.
			return (bool)continueProcessing;
		}

		/// <summary>
		/// Maps the bypass check onto the shared flag. False ends processing with a response
		/// already set; null lets the caller try another domain.
		/// </summary>
		private void CheckAccess(string domain, string username, ref bool? continueProcessing)
		{
			AccessCheckStatus checkStatus = Context.Security.CheckCanBypassAuthLite(
				username,
				domain
			);
			log.DebugFormat("Access check for {0}\\{1} returned: {2}", domain, username, checkStatus);
			switch (checkStatus)
			{
				case AccessCheckStatus.DoNotContinueProcessingRadius:
					UnknownResponse();
					continueProcessing = false;
					break;
				case AccessCheckStatus.RejectRadiusRequest:
					RejectionResponse(NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED);
					continueProcessing = false;
					break;
				default:
					continueProcessing = null;
					break;
			}
		}


		#region Handling PAP requests

		/// <summary>
		/// One factor treats the password field as the OTP. Two factor takes the OTP from the
		/// User-Name or from a combined password field, and also checks the NT password hash.
		/// </summary>
		private void ProcessPapRequest(string username, string password)
		{
			switch (papMode)
			{
				case PapMode.OneFactor:
					ProcessOneFactorPapRequest(username, password);
					break;
				case PapMode.TwoFactor:
					ProcessTwoFactorPapRequest(username, password);
					break;
				default:
					// Any other mode throws, which ProcessRadiusMessage turns into a discard.
					throw new InvalidOperationException(string.Format("Unhandled PAP mode: {0}", papMode));
			}
		}

		/// <summary>
		/// The parameter named otp holds the RADIUS User-Name.
		/// </summary>
		private void ProcessTwoFactorPapRequest(string otp, string password)
		{
			log.Debug("Processing two-factor PAP request.");

			string extractedOtp;
			string extractedPassword;
			string fakeOtp = null;

			// When the password field holds OTP and password together, the User-Name becomes the
			// name the OTP must belong to. Otherwise the User-Name itself is validated as the OTP,
			// and fakeOtp stays null, which skips the name match in ValidateOtp.
			if(AuthUtil.TryParseCombinedTwoFactorString(password, out extractedOtp, out extractedPassword))
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Detected combined OTP+password: {0}", StringUtil.DebugPassword(password));
					log.DebugFormat("Extracted OTP: {0}", extractedOtp);
					log.DebugFormat("Extracted password: {0}", StringUtil.DebugPassword(extractedPassword));
				}

				fakeOtp = otp;
				otp = extractedOtp;
				password = extractedPassword;
			}

			ValidateOtp(fakeOtp, otp, AuthLiteValidationStrategy.OtpOnly);
			if (otpStatus == AuthLiteValidationStatus.Success)
			{ 
				log.DebugFormat("Computing password hash.");
				// The hash is computed only after the OTP succeeded, and is checked against the
				// real user and domain resolved from it.
				byte[] hash = Common.NtPasswordHash(password);
				ValidatePasswordHash(hash, userType);
			}
		}
		
		/// <summary>
		/// The password field arrives as otp, and the given User-Name must match the OTP's owner.
		/// Example: User-Name "corp\Alice" with real user alice in CORP is accepted. Plain "alice"
		/// is accepted only if IsEmptyDomainPermitted; otherwise its null domain compares unequal
		/// to realDomain and is denied.
		/// </summary>
		private void ProcessOneFactorPapRequest(string username, string otp)
		{
			log.Debug("Processing one-factor PAP request.");
			ValidateOtp(otp, AuthLiteValidationStrategy.OtpOnly);
			if (otpStatus == AuthLiteValidationStatus.Success)
			{
				
				string domain;
				AuthUtil.ParseUsername(username, out domain, out username);

				NpsRadiusRejectionResponseCode result;
				if (string.Compare(username, realUsername, StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					result = NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED;
				}
				else if (domain == null && isEmptyDomainPermitted)
				{
					result = NpsRadiusRejectionResponseCode.SUCCESS;
				}
				else if (string.Compare(domain, realDomain, StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					result = NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED;
				}
				else
				{
					result = NpsRadiusRejectionResponseCode.SUCCESS;
				}
				if (result == NpsRadiusRejectionResponseCode.SUCCESS)
				{
					AcceptResponse();
				}
				else
				{
					RejectionResponse(result);
				}
			}
		}

		#endregion
		
		#region Handling MS-CHAPv2 requests

		/// <summary>
		/// The parameter named otp holds the RADIUS User-Name. Both segments are vendor attribute
		/// payloads and are logged in hex only at debug level.
		/// </summary>
		private void ProcessMsChapV2Request(string otp, ArraySegment<byte> mschapChallenge, ArraySegment<byte> mschapv2Response)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("MS-CHAP challenge: {0}", ByteUtil.ToSafeHexString(mschapChallenge));
				log.DebugFormat("MS-CHAPv2 response: {0}", ByteUtil.ToSafeHexString(mschapv2Response));
			}

			// The OTP in the User-Name is validated first, then the challenge and response.
			ValidateOtp(otp, AuthLiteValidationStrategy.MsChapV2);
			if (otpStatus == AuthLiteValidationStatus.Success)
			{
				ValidateMsChapV2ChallengeResponse(mschapChallenge, mschapv2Response);
			}
		}
		
		/// <summary>
		/// Splits the MS-CHAP2-Response into identifier, flags, peer challenge and NT response.
		/// These go with the unpadded OTP and the real user through Context.ProcessMessage. On
		/// success, the reply gets the domain, the success string, the MPPE keys and the encryption
		/// policy and types.
		/// </summary>
		private void ValidateMsChapV2ChallengeResponse(ArraySegment<byte> mschapChallenge, ArraySegment<byte> mschapv2Response)
		{
			MsChapV2Algorithm msChapV2 = new MsChapV2Algorithm();

			byte identifier;
			byte flags;
			byte[] peerChallenge;
			byte[] ntResponse;
			msChapV2.ParseMsChap2Response(
				ByteUtil.ExtractSegment(mschapv2Response),
				out identifier,
				out flags,
				out peerChallenge,
				out ntResponse);

			AuthLiteMessage liteMessage = new AuthLiteMessage();
			liteMessage.MsChap2ValidationRequestMessage = new AuthLiteMsChap2ValidationRequest();
			liteMessage.MsChap2ValidationRequestMessage.Otp = unpaddedOtp;
			liteMessage.MsChap2ValidationRequestMessage.Username = realUsername;
			liteMessage.MsChap2ValidationRequestMessage.Domain = realDomain;
			liteMessage.MsChap2ValidationRequestMessage.AuthenticatorChallenge = ByteUtil.ExtractSegment(mschapChallenge);
			liteMessage.MsChap2ValidationRequestMessage.PeerChallenge = peerChallenge;
			liteMessage.MsChap2ValidationRequestMessage.NtResponse = ntResponse;
			// unpaddedOtp was stored by the preceding ValidateOtp call, before ModHex padding.
			liteMessage = Context.ProcessMessage(liteMessage);
			AuthLiteMsChap2ValidationResponse msChap2ValidationResult = liteMessage.MsChap2ValidationResponseMessage;

			// Any status other than Success rejects, and no MS-CHAP or MPPE reply attributes are
			// written.
			if (msChap2ValidationResult.Status != AuthLiteMsChap2ValidationStatus.Success)
			{
				RejectionResponse(NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED);
				return;
			}

			AcceptResponse();

			response.Response.SetValue(MS_CHAP_DOMAIN, realDomain);

			// This sets MS-CHAP2-Success to:
			//   "S=5369C759E7A32E40B4C0730279EC4BC51560C9CF"
			string responseSet = "S=" + YubiAuth.Hex.Encode(msChap2ValidationResult.AuthenticatorResponse).ToUpperInvariant();
			// The buffer is 43 bytes. The first byte is the Ident of the MS-CHAP2-Response, followed
			// by "S=" and 40 hex characters (a 20-byte authenticator response), which makes 42 ASCII bytes.
			byte[] responseAttribute = new byte[1 + 42];
			// The identifier comes from the parsed MS-CHAP2-Response, so the success attribute
			// echoes the peer's ident.
			responseAttribute[0] = identifier;
			// ASCII bytes are written from offset 1, after the identifier byte.
			Encoding.ASCII.GetBytes(responseSet, 0, responseSet.Length, responseAttribute, 1);
			response.Response.SetValue(MS_CHAP2_SUCCESS, responseAttribute);

			response.Response.SetValue(MS_MPPE_SEND_KEY, msChap2ValidationResult.MppeSendingKey);
			response.Response.SetValue(MS_MPPE_RECV_KEY, msChap2ValidationResult.MppeReceivingKey);

			// Enable MPPE encryption
			log.DebugFormat("Setting MS-MPPE-Encryption-Policy to: Encryption-Required");
			response.Response.SetValue(
				MS_MPPE_ENCRYPTION_POLICY,
				MS_MPPE_ENCRYPTION_POLICY_ENCRYPTION_REQUIRED);

			// Enable 128-bit (stateless), 40-bit (stateless), and/or
			// 56-bit (stateless) [experimental RFC-specified-only mode]
			log.DebugFormat("Setting MS-MPPE-Encryption-Types to: 128-bit stateless");
			response.Response.SetValue(
				MS_MPPE_ENCRYPTION_TYPES,
				MS_MPPE_ENCRYPTION_TYPES_128BIT_STATELESS);
		}

		#endregion

		#region Handling EAP requests
		/// <summary>
		/// A packet carrying an EAP identity starts a session; any other EAP packet is checked
		/// against sessions already begun.
		/// </summary>
		private void ProcessEapRequest(string userName, NpsRadiusAttribute eapMessageAttribute)
		{
			string eapIdentity;
			if (EapMessage.TryParseIdentity(eapMessageAttribute.ByteValue, out eapIdentity))
			{
				ProcessEapSessionStartRequest(userName, eapIdentity);
			}
			else
			{
				ProcessOtherEapRequest(userName);
			}
		}

		private void ProcessEapSessionStartRequest(string userName, string eapIdentity)
		{
			log.DebugFormat("Received EAP identity: {0}", eapIdentity);
			if (CheckAccess(userName))
			{
				string domain;
				AuthUtil.ParseUsername(userName, out domain, out userName);
				// The name part of User-Name must equal the EAP identity, ignoring case. On a
				// mismatch the response stays the initial AccessChallenge copy.
				if (string.Compare(userName, eapIdentity, true) != 0)
				{
					log.DebugFormat("User-Name did not match EAP identity: {0} != {1}", userName, eapIdentity);
					return;
				}
				// ValidateOtp runs CheckAccess again on the same name before decoding it.
				ValidateOtp(userName, AuthLiteValidationStrategy.MsChapV2);
				if (otpStatus == AuthLiteValidationStatus.Success)
				{
					// The session is keyed by the real domain and user from the OTP, which
					// ProcessOtherEapRequest later looks up by the parsed User-Name.
					EapSessionManager.BeginSession(new EapSession(realDomain, realUsername));
					UnknownResponse();
				}
			}
		}

		private void ProcessOtherEapRequest(string userName)
		{
			string domain;
			AuthUtil.ParseUsername(userName, out domain, out userName);
			// Follow-up packets of a begun session get the unknown response. Other packets go to
			// CheckAccess, which may set a response but whose return value is not used here.
			if (EapSessionManager.ContainsSession(domain, userName))
			{
				UnknownResponse();
			}
			else
			{
				// We're not interested in other EAP packets that are part of other authentication mechanisms.  Check the user
				// access and return.
				CheckAccess(userName);
			}
		}

		#endregion

		#endregion

		#region Validation

		/// <summary>
		/// Validates the OTP and, if it succeeded and a user name was given, requires that name to
		/// match the OTP's owner. Each failing check audits, sets otpStatus to NotMyUser so the
		/// caller's Success test fails, and rejects. Example: given "CORP\bob" with an OTP owned by
		/// CORP\alice fails the first check.
		/// </summary>
		private void ValidateOtp(string givenUsername, string otp, AuthLiteValidationStrategy strategy)
		{
			ValidateOtp(otp, strategy);
			// if not username is given, just leave
			if(otpStatus == AuthLiteValidationStatus.Success && givenUsername != null)
			{
				log.DebugFormat("OTP was not passed in username field.  Checking that given username matches OTP username: {0}", givenUsername);

				string givenDomain;
				// givenUsername is reused for the name part, so the audit entries below carry the
				// name without its domain.
				AuthUtil.ParseUsername(givenUsername, out givenDomain, out givenUsername);

				log.DebugFormat("Given domain: {0}; given username: {1}", givenDomain, givenUsername);
				log.DebugFormat("Real domain: {0}; real username: {1}", realDomain, realUsername);

				if (string.Compare(givenUsername, realUsername, true) != 0)
				{
					AuditLog.Failure(AUDIT_SUBSYSTEM, givenUsername, givenDomain, string.Format("The OTP did not belong to the username given ({0}\\{1})", realDomain, realUsername));
					log.Debug("Given username does not match real username.  Rejecting request.");
					otpStatus = AuthLiteValidationStatus.NotMyUser;
					RejectionResponse(NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED);
					return;
				}

				// A missing domain passes only when IsEmptyDomainPermitted; a domain that is
				// present must match realDomain, ignoring case.
				if (givenDomain == null && !IsEmptyDomainPermitted)
				{
					AuditLog.Failure(AUDIT_SUBSYSTEM, givenUsername, givenDomain, "No domain was provided; empty domains are not permitted.");
					log.Debug("No domain was given and empty domains are not permitted.  Rejecting request.");
					otpStatus = AuthLiteValidationStatus.NotMyUser;
					RejectionResponse(NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED);
					return;
				}

				if (givenDomain != null && string.Compare(givenDomain, realDomain, true) != 0)
				{
					AuditLog.Failure(AUDIT_SUBSYSTEM, givenUsername, givenDomain, string.Format("The OTP did not belong to the domain given ({0}\\{1})", realDomain, realUsername));
					log.Debug("Given domain does not match real domain.  Rejecting request.");
					otpStatus = AuthLiteValidationStatus.NotMyUser;
					RejectionResponse(NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED);
					return;
				}
			}
		}

		/// <summary>
		/// Resolves an OTP to its owner. A DOMAIN\ prefix is split off and uppercased for the audit
		/// and warning messages. The rest must pass CheckAccess, is front-padded to 64 and
		/// ModHex-decoded, then sent through Context.ProcessMessage with the given strategy.
		/// Success stores the real user, domain and type for later steps; any other status rejects.
		/// </summary>
		private void ValidateOtp(string otp, AuthLiteValidationStrategy strategy)
		{
			string inputDomain;
			// otp is reassigned to the name part, so both "CORP\" followed by an OTP and a bare
			// OTP reach CheckAccess as just the OTP text.
			AuthUtil.ParseUsername(otp, out inputDomain, out otp);
			if (inputDomain != null)
			{
				inputDomain = inputDomain.ToUpperInvariant();
			}

			if (CheckAccess(otp))
			{
				unpaddedOtp = otp;
				// unpaddedOtp keeps the text before padding, and that is what the MS-CHAPv2
				// validation request carries.
				otp = ModHex.FrontPad(otp, 64);

				byte[] otpBytes;
				try
				{
					otpBytes = ModHex.Decode(otp);
				}
				catch (ModHexEncodingException ex)
				{
					AuditLog.Failure(AUDIT_SUBSYSTEM, otp, inputDomain, "Invalid OTP.  (Was the username entered instead of the OTP?): " + ex.Message);
					// Rethrown after auditing, so ProcessRadiusMessage catches it and discards the
					// response.
					throw;
				}
				AuthLiteMessage liteMessage = new AuthLiteMessage();
				liteMessage.ValidationRequestMessage = new AuthLiteValidationRequest();
				liteMessage.ValidationRequestMessage.Otp = otpBytes;
				liteMessage.ValidationRequestMessage.Strategy = strategy;
				liteMessage = Context.ProcessMessage(liteMessage);

				log.DebugFormat("OTP validation response: {0}", liteMessage.ValidationResponseMessage.Status);
				otpStatus = liteMessage.ValidationResponseMessage.Status;
				if (liteMessage.ValidationResponseMessage.Status == AuthLiteValidationStatus.Success)
				{
					// A differing domain prefix only logs a warning; the domain from the
					// validation response is the one kept.
					if (inputDomain != null && String.Compare(liteMessage.ValidationResponseMessage.Domain, inputDomain, StringComparison.InvariantCultureIgnoreCase) != 0) 
					{
						log.WarnFormat("Received domain is not the user's actual domain.  Validation will be successful anyway.  Received: {0} Actual: {1}", liteMessage.ValidationResponseMessage.Domain, inputDomain);
					}
					inputDomain = liteMessage.ValidationResponseMessage.Domain;
					realUsername = liteMessage.ValidationResponseMessage.Username;
					realDomain = liteMessage.ValidationResponseMessage.Domain;
					userType = liteMessage.ValidationResponseMessage.UserType;
				}
				else
				{
					RejectionResponse(NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED);
				}
			}
		}

		/// <summary>
		/// Sends the NT hash for the real user and domain resolved by ValidateOtp, so it must
		/// follow a successful OTP check. The response becomes an accept or a rejection according
		/// to the hash status.
		/// </summary>
		private AuthLiteHashValidationResponse ValidatePasswordHash(byte[] hashBytes, AuthLiteUserType userType)
		{
			log.DebugFormat("Validating password hash for {0}\\{1} ({2})", realDomain, realUsername, userType);
			AuthLiteMessage liteMessage = new AuthLiteMessage();
			liteMessage.HashValidationRequestMessage = new AuthLiteHashValidationRequest();
			liteMessage.HashValidationRequestMessage.Username = realUsername;
			liteMessage.HashValidationRequestMessage.Domain = realDomain;
			liteMessage.HashValidationRequestMessage.PasswordHash = hashBytes;
			liteMessage.HashValidationRequestMessage.ValidateUserType = AuthLiteHashValidationUserType.All;
			AuthLiteMessage result = Context.ProcessMessage(liteMessage);

			AuthLiteHashValidationResponse hashValidationResponse = result.HashValidationResponseMessage;
			log.DebugFormat("Hash validation response: {0}", hashValidationResponse.Status);
			if (hashValidationResponse.Status == AuthLiteHashValidationStatus.Success)
			{
				AcceptResponse();
			}
			else
			{
				RejectionResponse(NpsRadiusRejectionResponseCode.NDS_ACCESS_DENIED);
			}
			return hashValidationResponse;
		}

		void SetUsernameResponseRequestAttributes()
		{
			if (realUsername != null && realDomain != null)
			{
				string username = String.Format("{0}\\{1}", realDomain, realUsername);
				log.DebugFormat("Replacing OTP in request with qualified user name: {0}", username);
				response.Request.SetValue(
					NpsRadiusAttributeType.StrippedUserName,
					username);
				response.Request.SetValue(
					NpsRadiusAttributeType.FullyQualifiedUserName,
					username);
				if (response.MessageType == NpsRadiusCode.AccessAccept)
				{
					response.Response.SetValue(
						NpsRadiusAttributeType.UserName,
						username);
				}
			}
		}

		#endregion

		#endregion
	}
}
