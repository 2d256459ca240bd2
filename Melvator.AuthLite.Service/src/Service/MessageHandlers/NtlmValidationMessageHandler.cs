/*
 * Checks NTLM challenge responses against a password hash from the data store, or against one
 * supplied in the request when the store has none. The factory reads the timestamp window from
 * configuration and the LmCompatibilityLevel from the registry in Configure, then copies both into
 * each handler it creates. Configure must run before CreateNewMessageHandler for those settings to
 * apply; otherwise handlers get one day and level 5. The handler picks NTLMv2 or NTLMv1 from the
 * shape of the peer response, recomputes the expected response and compares it with the one
 * received. It records Good or Bad with the session key and writes audit entries, and validation
 * exceptions become Bad responses rather than propagating.
 */
using System;
using System.Text;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Protocol;
using log4net;
using Melvator.Configuration;
using System.Security.Cryptography;
using Melvator.YubiAuth;
using Melvator.Util;
using Microsoft.Win32;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.SSPI;
using Melvator.AuthLite.Audit;
using Mono.Security.Cryptography;

namespace Melvator.AuthLite.Service.MessageHandlers {
	public class NtlmValidationMessageHandlerFactory : IMessageHandlerFactory, IDisposable, IConfigurable {

		private static readonly ILog log = LogManager.GetLogger(typeof(NtlmValidationMessageHandlerFactory));
		/// <summary>
		/// Also the handler's own default, so a handler built without the factory still accepts
		/// timestamps up to one day old.
		/// </summary>
		internal static readonly TimeSpan DEFAULT_NTLM_TIMESTAMP_WINDOW = TimeSpan.FromDays(1);
		/// <summary>
		/// DoNtlmV1 rejects every level of 5 or higher, so with this default NTLMv1 is refused
		/// unless the registry holds a lower value.
		/// </summary>
		internal const int DEFAULT_LM_COMPATIBILITY_LEVEL = 5;

		private TimeSpan validTimestampWindow = DEFAULT_NTLM_TIMESTAMP_WINDOW;
		private int lmCompatibilityLevel = DEFAULT_LM_COMPATIBILITY_LEVEL;
		public int LmCompatibilityLevel
		{
			get { return this.lmCompatibilityLevel; }
			set { this.lmCompatibilityLevel = value; }
		}

		public NtlmValidationMessageHandlerFactory() { }
		~NtlmValidationMessageHandlerFactory()
		{
			this.Dispose();
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Replaces the LmCompatibilityLevel set through the property, because the registry value
		/// or the default always overwrites it here. The window setting is read in milliseconds, so
		/// a configured 3600000 gives a one-hour window.
		/// </summary>
		public void Configure(IConfiguration config)
		{
			long validTimestampWindowMillisec = ConfigUtil.GetLong(config, "ValidTimestampWindow", (long)DEFAULT_NTLM_TIMESTAMP_WINDOW.TotalMilliseconds);
			this.validTimestampWindow = TimeSpan.FromMilliseconds(validTimestampWindowMillisec);

			// Opened read-only. A missing key falls back to level 5, and so does a missing value
			// through GetValue's default argument.
			RegistryKey lsa = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa", false);
			try {
				if(lsa == null) {
					log.DebugFormat("Lsa registry key not found.  Defaulting LmCompatibilityLevel to: {0}", DEFAULT_LM_COMPATIBILITY_LEVEL);
					this.lmCompatibilityLevel = DEFAULT_LM_COMPATIBILITY_LEVEL;
				} else {
					this.lmCompatibilityLevel = Convert.ToInt32(lsa.GetValue("LmCompatibilityLevel", DEFAULT_LM_COMPATIBILITY_LEVEL));
				}
			} finally {
				// Runs in finally so the key is released even if Convert.ToInt32 throws on a
				// non-numeric registry value.
				if(lsa != null) {
					lsa.Dispose();
				}
			}
			log.DebugFormat("LmCompatibilityLevel: {0}", lmCompatibilityLevel);
		}
		
		/// <summary>
		/// Copies the factory's current values into the new handler, so later changes to the
		/// factory do not reach handlers already created.
		/// </summary>
		public IMessageHandler CreateNewMessageHandler(IAuthContext context)
		{
			NtlmValidationMessageHandler handler = new NtlmValidationMessageHandler();
			handler.ValidTimestampWindow = this.validTimestampWindow;
			handler.LmCompatibilityLevel = lmCompatibilityLevel;
			return handler;
		}
	}

	public class NtlmValidationMessageHandler : MessageHandlerBase {
		private static readonly ILog log = LogManager.GetLogger(typeof(NtlmValidationMessageHandler));
		private const string AUDIT_SUBSYSTEM = "NtlmValidation";
		private TimeSpan validTimestampWindow = NtlmValidationMessageHandlerFactory.DEFAULT_NTLM_TIMESTAMP_WINDOW;

		public TimeSpan ValidTimestampWindow
		{
			get { return this.validTimestampWindow; }
			set { this.validTimestampWindow = value; }
		}

		/// <summary>
		/// Set by the factory. A handler built directly keeps 0, which is below the level-5
		/// threshold that DoNtlmV1 checks.
		/// </summary>
		private int lmCompatibilityLevel;
		public int LmCompatibilityLevel
		{
			get { return this.lmCompatibilityLevel; }
			set { this.lmCompatibilityLevel = value; }
		}

		/// <summary>
		/// The base call runs first, then the request is validated and the result is wrapped in a
		/// new message's NtlmValidationResponsMessage.
		/// </summary>
		public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);
			AuthLiteNtlmValidationRequest request = message.NtlmValidationRequestMessage;
			AuthLiteNtlmValidationResponse responseMsg = ValidateRequest(request);
			return new AuthLiteMessage(){NtlmValidationResponsMessage = responseMsg};
		}

		/// <summary>
		/// Only NtlmValidationException and NtlmException are turned into Bad with a null session
		/// key; any other exception reaches the caller. Failures thrown from
		/// ValidateResponseParameters are audited there and again in these catch blocks.
		/// </summary>
		public AuthLiteNtlmValidationResponse ValidateRequest(AuthLiteNtlmValidationRequest request)
		{
			log.DebugFormat("Validating NTLM request: {0}", request);
			AuthLiteNtlmValidationResponse response = new AuthLiteNtlmValidationResponse();

			try {
				// The protocol version comes from the content of PeerResponse, not from
				// LmCompatibilityLevel; the level only gates the NTLMv1 path.
				if(NtlmV2Response.IsNtlmV2Response(request.PeerResponse)) {
					this.DoNtlmV2(request, response);
				} else {
					this.DoNtlmV1(request, response);
				}
			} catch(NtlmValidationException e) {
				log.Debug("NTLM Validation Failed.", e);
				AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Authentication failed.");
				response.Status = AuthLiteHashValidationStatus.Bad;
				response.UserSessionKey = null;
			} catch(NtlmException e) {
				log.Debug("NTLM Error.", e);
				AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Authentication failed.");
				response.Status = AuthLiteHashValidationStatus.Bad;
				response.UserSessionKey = null;
			}
			
			return response;
		}

		private void DoNtlmV1(AuthLiteNtlmValidationRequest request, AuthLiteNtlmValidationResponse response)
		{

			// The check comes before the hash lookup, so at level 5 or higher NTLMv1 is rejected
			// even for known users.
			if(lmCompatibilityLevel >= 5) {
				throw new NtlmValidationException(String.Format("NTLMv1 not permitted with LmCompatibilityLevel: {0}", lmCompatibilityLevel));
			}

			// A stored hash takes priority and is hex-decoded. The request's hash is used only
			// when no record exists and the supplied hash is non-empty; with neither, the user is
			// treated as unknown.
			AuthLiteHash serverHash = Context.DataStore.RetrieveHash(request.Username, request.Domain);
			byte[] ntowfv1;//the NT One way function result
			if(serverHash != null) {
				log.Debug("User hash found.  Using retreived hash as NTOWFv1.");
				ntowfv1 = Hex.Decode(serverHash.PasswordHash);
			} else if(request.PasswordHash != null && request.PasswordHash.Length > 0) {
				log.Debug("No user hash found.  Using given hash as NTOWFv1.");
				ntowfv1 = request.PasswordHash;
			} else {
				throw new NtlmValidationException("Unknown user.");
			}

			byte[] userSessionKey;
			byte[] expectedResponse;

			// An absent, empty or all-zero peer challenge counts as none. For example, eight zero
			// bytes select the path without extended session security.
			if(request.PeerChallenge == null || request.PeerChallenge.Length == 0 || Array.TrueForAll<byte>(request.PeerChallenge, delegate(byte b) {return b == 0;})) {
				log.Debug("No peer challenge present.  Calculating NTLMv1 response without extended session security.");
				expectedResponse = Common.ComputeNTLMv1ResponseNoExtendedSessionSecurity(ntowfv1, request.ClientUsername, request.ClientDomain, request.AuthenticatorChallenge);
				if(ntowfv1 == null) {
					userSessionKey = new byte[16];
				} else {
					// Without extended session security, the session key is MD4 of the NTOWFv1
					// hash, giving 16 bytes.
					using(MD4 md4 = MD4.Create()) {
						userSessionKey = md4.ComputeHash(ntowfv1);
					}
				}
			} else {
				log.Debug("Peer challenge present.  Calculating NTLMv1 resposne with extended session security.");
				// With a peer challenge, the session key comes from the out parameter of
				// Common.ComputeNTLMv1Response instead of the MD4 step above.
				expectedResponse = Common.ComputeNTLMv1Response(ntowfv1, request.ClientUsername, request.ClientDomain, request.AuthenticatorChallenge, request.PeerChallenge, out userSessionKey);
			}

			if(log.IsDebugEnabled) {
				log.DebugFormat("Comparing expected response with received response: {0} == {1}", ByteUtil.ToSafeHexString(expectedResponse), ByteUtil.ToSafeHexString(request.PeerResponse));
			}

			// Whole-array comparison. The session key is returned only on a match and is cleared
			// to null on a mismatch.
			if(ByteUtil.AreEqual(request.PeerResponse, expectedResponse)) {
				if(log.IsDebugEnabled) {
					log.DebugFormat("Responses match.  Session base key: {0}", ByteUtil.ToSafeHexString(userSessionKey));
				}
				AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain, "User authenticated with NTLMv1.");
				response.Status = AuthLiteHashValidationStatus.Good;
				response.UserSessionKey = userSessionKey;
			} else {
				AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Authentication failed.");
				response.Status = AuthLiteHashValidationStatus.Bad;
				response.UserSessionKey = null;
			}

		}

		/// <summary>
		/// The timestamp and target-info pairs are validated before the hash lookup, so those
		/// failures are reported even for unknown users.
		/// </summary>
		private void DoNtlmV2(AuthLiteNtlmValidationRequest request, AuthLiteNtlmValidationResponse response)
		{
			NtlmV2Response ntlmResponse = NtlmV2Response.Parse(request.PeerResponse);
			log.DebugFormat("Parsed NTLM3 response: {0}", ntlmResponse);

			this.ValidateResponseParameters(request, ntlmResponse);

			AuthLiteHash serverHash = Context.DataStore.RetrieveHash(request.Username, request.Domain);
			byte[] ntowfv2;
			if(serverHash != null) {
				log.DebugFormat("User hash found.  Computing NTOWFv2 internally with retrieved hash.");
				// The data store is looked up with Username/Domain, but NTOWFv2 is derived from
				// ClientUsername/ClientDomain, the names the client used.
				ntowfv2 = Common.ComputeNTOWFv2(Hex.Decode(serverHash.PasswordHash), request.ClientUsername, request.ClientDomain);
			} else if(request.PasswordHash != null && request.PasswordHash.Length > 0) {
				log.DebugFormat("No user hash found.  Computing NTOWFv2 with given hash.");
				ntowfv2 = Common.ComputeNTOWFv2(request.PasswordHash, request.ClientUsername, request.ClientDomain);
			} else {
				throw new NtlmValidationException("Unknown user.");
			}

			if(log.IsDebugEnabled) {
				log.DebugFormat("Computed NTOWFv2: {0}", ByteUtil.ToSafeHexString(ntowfv2));
			}
			
			byte[] ntlmv3Response;
			byte[] userSessionKey;

			// BitConverter writes the 64-bit timestamp in the machine's byte order, giving eight
			// bytes for the response computation.
			byte[] timestampBytes = BitConverter.GetBytes(ntlmResponse.Timestamp);

			// Every input except the server challenge and NTOWFv2 is taken from the parsed client
			// response, so the recomputation covers the blob exactly as received.
			Common.ComputeNTLMv3Response(ntlmResponse.ResponseType, ntlmResponse.HiResponseType, ntowfv2, request.AuthenticatorChallenge, ntlmResponse.ClientChallenge, timestampBytes, ntlmResponse.RawPairs, out ntlmv3Response, out userSessionKey);

			if(log.IsDebugEnabled) {
				log.DebugFormat("Comparing calculated response to received response: {0} == {1}", ByteUtil.ToSafeHexString(ntlmv3Response, 0, ntlmResponse.Response.Length), ByteUtil.ToSafeHexString(ntlmResponse.Response));
			}

			// The computed buffer is tested for starting with the received Response, matching the
			// log above, which prints only the first Response.Length computed bytes.
			if(ByteUtil.StartsWith(ntlmv3Response, ntlmResponse.Response)) {
				if(log.IsDebugEnabled) {
					log.DebugFormat("Responses match.  Session base key: {0}", ByteUtil.ToSafeHexString(userSessionKey));
				}
				AuditLog.Success(AUDIT_SUBSYSTEM, request.Username, request.Domain, "User authenticated with NLTMv2.");
				response.Status = AuthLiteHashValidationStatus.Good;
				response.UserSessionKey = userSessionKey;
			} else {
				AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Authentication failed.");
				response.Status = AuthLiteHashValidationStatus.Bad;
				response.UserSessionKey = null;
			}
		}

		/// <summary>
		/// Each target-info pair in the request must appear in the response with the same type and
		/// a value equal apart from case. Response pairs the request does not name are ignored. The
		/// first response pair of a matching type decides: if its value differs, validation fails
		/// even when a later pair of that type would match.
		/// </summary>
		private void ValidateResponseParameters(AuthLiteNtlmValidationRequest request, NtlmV2Response response)
		{
			
			if(!this.ValidateTimestamp(response.Timestamp)) {
				AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, "Authentication response timestamp was too old.");
				throw new NtlmValidationException("Authentication response timestamp was too old.");
			}

			bool pairTypeFound;
			foreach(NtlmTargetInfoPair requestPair in request.TargetInfoPairs) {
				log.DebugFormat("Validating target info pair: {0}:{1}", requestPair.PairType, requestPair.PairValue);
				pairTypeFound = false;
				foreach(Pair<NtlmPairType> responsePair in response.Pairs) {
					// Types are compared as numbers because the two pair types are separate enums.
					if((ushort)responsePair.Type == (int)requestPair.PairType) {
						pairTypeFound = true;
						if(String.Compare(responsePair.GetAsString(), requestPair.PairValue, StringComparison.InvariantCultureIgnoreCase) == 0) {
							break;
						}
						string msg = String.Format("Request pair value did not match response pair value.  Request: {0}:{1} Response: {2}:{3}", requestPair.PairType, requestPair.PairValue, responsePair.Type, responsePair.GetAsString());
						AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, msg);
						throw new NtlmValidationException(msg);
					}
				}
				if(!pairTypeFound) {
					string msg = String.Format("Required validation pair was not present in response: {0}:{1}", requestPair.PairType, requestPair.PairValue);
					AuditLog.Failure(AUDIT_SUBSYSTEM, request.Username, request.Domain, msg);
					throw new NtlmValidationException(msg);
				}
			}

		}

		/// <summary>
		/// Converts the file-time stamp to local time and compares it with local now. With the
		/// one-day default, a stamp 23 hours old passes and one 25 hours old fails; a stamp ahead
		/// of now gives a negative difference, which also passes.
		/// </summary>
		private bool ValidateTimestamp(long responseTimestamp)
		{
			DateTime now = DateTime.Now;
			DateTime responseDate = DateTime.FromFileTime(responseTimestamp);
			log.DebugFormat("Validating that response timestamp is within the acceptable window. Now: {0}; Timestamp: {1}; Window: {2}", now.ToFileTimeUtc(), responseDate.ToFileTimeUtc(), this.validTimestampWindow.Ticks);
			return (now - responseDate) <= this.validTimestampWindow;
		}
	}
}
