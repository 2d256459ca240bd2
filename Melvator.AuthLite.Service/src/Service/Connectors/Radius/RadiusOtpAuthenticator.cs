using System;
using System.Net.Sockets;
using log4net;
using Clutch.Radius;
using Clutch.Radius.Common;
using Melvator.AuthLite.Audit;
using Melvator.AuthLite.Protocol;
using Melvator.Configuration;
using Melvator.YubiAuth;

namespace Melvator.AuthLite.Service.Connectors.Radius {
	internal class RadiusOtpAuthenticator : Authenticator, IConfigurable {
		private const string AUDIT_SUBSYSTEM = "RadiusOtpAuthenticator";
		/// <summary>
		/// NAS-Port-Type "Virtual" (RFC 2865 5.41), the port type a VPN server sends.
		/// </summary>
		private const int NAS_PORT_TYPE_VIRTUAL = 5;
		/// <summary>
		/// Off by default; Configure sets it from PermitLaxDomainHandling, defaulting to false.
		/// </summary>
		private bool laxDomainHandling = false;

#region Logging

		private static readonly ILog log = LogManager.GetLogger(typeof(RadiusOtpAuthenticator));

#endregion

		public RadiusOtpAuthenticator(ClutchRadiusConnector parentConnector) : base(parentConnector) {
		}

		public bool PermitLaxDomainHandling {
			get { return laxDomainHandling; }
			set { laxDomainHandling = value; }
		}

		public void Configure(IConfiguration config) {
			laxDomainHandling = ConfigUtil.GetBool(config, "PermitLaxDomainHandling", false);
		}

		public override AuthenticatorResult Authenticate(RadiusAuthenticationContext context) {
			// Null when the request carries no NAS-Port-Type, and then the port-type check below
			// is skipped.
			RadiusAttribute nasPortType = context.RequestPacket.Attributes.Find(RadiusAttributeType.NasPortType);
			byte[] encryptedData = RadiusUtil.GetDataAttribute(context.RequestPacket, RadiusAttributeType.UserPassword);
			string password;
			if(encryptedData == null) {
				log.DebugFormat("No User-Password supplied for user: {0}", context.User.UserName);
				password = null;
			}
			else if(encryptedData.Length <= 0) {
				log.DebugFormat("Received zero-length User-Password for user: {0}", context.User.UserName);
				password = null;
			}
			else if(nasPortType != null && nasPortType.IntegerValue == NAS_PORT_TYPE_VIRTUAL) {
				log.DebugFormat("NAS-Port-Type indicates a VPN.  Failing to authenticate this dangerous scenario: {0}", nasPortType.IntegerValue);
				password = null;
			}
			else {
				if(log.IsDebugEnabled) {
					log.DebugFormat("Decrypting password: Encrypted={0}; Authenticator={1}", Hex.Encode(encryptedData), Hex.Encode(context.RequestPacket.Authenticator));
				}
				// Reversing the User-Password hiding needs the same shared secret and request
				// authenticator the client used.
				password = RadiusUtil.DecryptPassword(encryptedData, context.RequestPacket.Authenticator, context.SharedSecret);
				log.Debug("Received User-Password.");
			}
			AuthenticatorResult result;
			if(password == null) {
				result = AuthenticatorResult.FailureAndContinue;
			}
			else {
				AuthLiteMessage authLiteValidationRequest = new AuthLiteMessage();
				authLiteValidationRequest.ValidationRequestMessage = new AuthLiteValidationRequest();
				authLiteValidationRequest.ValidationRequestMessage.Otp = ModHex.Decode(password);
				// The variable is replaced by the handler's reply, and the validation response is
				// read from that reply.
				authLiteValidationRequest = ParentConnector.FireMessageReceived(authLiteValidationRequest);
				log.DebugFormat("OTP validation response: {0}", authLiteValidationRequest.ValidationResponseMessage.Status);
				if(authLiteValidationRequest.ValidationResponseMessage.Status != AuthLiteValidationStatus.Ok) {
					result = AuthenticatorResult.FailureAndStop;
				}
				else {
					string userText = authLiteValidationRequest.ValidationResponseMessage.Username;
					string domainText = authLiteValidationRequest.ValidationResponseMessage.Domain;
					string fullUserName;
					// Example: Domain "CORP" and Username "alice" give "CORP\alice"; a null or
					// empty domain gives "alice".
					if(domainText != null && domainText.Length > 0) {
						fullUserName = domainText + '\\' + userText;
					}
					else {
						fullUserName = userText;
					}

					log.DebugFormat("Comparing received username with username for the OTP: {0} == {1}", context.User.UserName, fullUserName);
					log.DebugFormat("Lax Domain Processing: {0}", laxDomainHandling);
					// The comparison ignores case under the invariant culture, so "corp\ALICE"
					// matches "CORP\alice".
					if(string.Compare(context.User.UserName, fullUserName, StringComparison.InvariantCultureIgnoreCase) == 0) {
						result = AuthenticatorResult.SuccessAndStop;
					}
					else if(laxDomainHandling && string.Compare(context.User.UserName, userText, StringComparison.InvariantCultureIgnoreCase) == 0) {
						result = AuthenticatorResult.SuccessAndStop;
					}
					else {
						log.Debug("Username for OTP did not match the given username.");
						result = AuthenticatorResult.FailureAndStop;
						// The audit entry names the OTP's owner; the user name the request claimed
						// goes into the message text.
						AuditLog.Failure(AUDIT_SUBSYSTEM, userText, domainText, "Username provided with OTP did not match username in the data store: " + context.User.UserName);
					}
				}
			}
			log.DebugFormat("Returning authenticator result: {0}", result);
			return result;
		}

	}
}
