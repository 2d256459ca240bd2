/*
 * Proxies a RADIUS request to a configured remote server when that server's Matcher accepts it.
 * The local User-Password is decrypted with the local secret and re-encrypted under the remote
 * preshared key and a fresh random request authenticator. It is then sent over UDP with the other
 * attributes. The reply is checked for length, identifier and Response Authenticator; Accept then
 * maps to SuccessAndStop and any other code to FailureAndStop. A request the Matcher rejects, or
 * any exception along the way, including a timeout or a failed check, gives FailureAndContinue so
 * the next link can try.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Clutch.Radius;
using Clutch.Radius.Common;
using Melvator.AuthLite.Audit;
using Melvator.AuthLite.Protocol;
using Melvator.Configuration;

namespace Melvator.AuthLite.Service.Connectors.Radius {
	internal class RemoteRadiusAuthenticator : Authenticator, IDisposable, IConfigurable {

#region Logging

		private static readonly ILog log = LogManager.GetLogger(typeof(RemoteRadiusAuthenticator));

#endregion

		private RemoteRadiusServer server;
		/// <summary>
		/// A byte, so identifiers wrap from 255 back to 0.
		/// </summary>
		private byte nextPacketId = 0;

		/// <summary>
		/// Passes no parent connector; this constructor takes a server object that is already
		/// built.
		/// </summary>
		public RemoteRadiusAuthenticator(RemoteRadiusServer server) : base(null) {
			this.server = server;
		}

		public RemoteRadiusAuthenticator(ClutchRadiusConnector parentConnector) : base(parentConnector) {
			server = new RemoteRadiusServer();
		}

		/// <summary>
		/// Reads the remote server's settings (ServerName, ServerPort, PresharedKey, MatcherType, timeouts).
		/// </summary>
		public void Configure(IConfiguration config) {
			server.Configure(config);
		}

		public void Dispose() {
		}

		public override AuthenticatorResult Authenticate(RadiusAuthenticationContext context) {
			log.DebugFormat("Matching against remote server: {0}", server.ServerName);
			bool matches = server.Matcher.Matches(context);
			if(!matches) {
				return AuthenticatorResult.FailureAndContinue;
			}
			log.DebugFormat("Matched!  Performing remote authentication against server: {0}", server.ServerName);
			AuthenticatorResult authenticatorResult;
			try {
				authenticatorResult = RemoteAuthenticate(context);
			}
			catch(Exception e) {
				log.Error(string.Format("An error occurred while authentication against server: {0}", server.ServerName), e);
				return AuthenticatorResult.FailureAndContinue;
			}
			return authenticatorResult;
		}

		private AuthenticatorResult RemoteAuthenticate(RadiusAuthenticationContext localContext) {
			RadiusAuthenticationContext remoteContext = new RadiusAuthenticationContext();
			// The remote key is used as its ASCII bytes.
			remoteContext.SharedSecret = Encoding.ASCII.GetBytes(server.PresharedKey);
			// The plaintext is stored on the local user so CreateRemoteRequestPacket can
			// re-encrypt it, so this must run before the packet is built.
			localContext.User.Password = RadiusUtil.DecryptPassword(RadiusUtil.GetDataAttribute(localContext.RequestPacket, RadiusAttributeType.UserPassword),
				localContext.RequestPacket.Authenticator, localContext.SharedSecret);
			remoteContext.RequestPacket = CreateRemoteRequestPacket(localContext, remoteContext);
			remoteContext.ResponsePacket = new RadiusPacketBuffer();
			SendAndReceive(remoteContext);
			// Throws on a bad reply instead of returning a flag; Authenticate catches it and
			// continues the chain.
			ValidateResponse(remoteContext);
			if(remoteContext.ResponsePacket.CodeType == RadiusCodeType.Accept) {
				return AuthenticatorResult.SuccessAndStop;
			}
			return AuthenticatorResult.FailureAndStop;
		}

		private void SendAndReceive(RadiusAuthenticationContext context) {
			// Serialize fills Data and DataLength, which the send below uses.
			context.RequestPacket.Serialize();
			using(UdpClient udc = new UdpClient()) {
				udc.Client.SendTimeout = server.SendTimeout;
				udc.Client.ReceiveTimeout = server.ReceiveTimeout;
				udc.Connect(server.ServerName, server.ServerPort);
				udc.Send(context.RequestPacket.Data, context.RequestPacket.DataLength);
				// Placeholder endpoint; Receive overwrites it with the sender's address.
				IPEndPoint remoteIp = new IPEndPoint(IPAddress.Any, 0);
				byte[] data = udc.Receive(ref remoteIp);
				Buffer.BlockCopy(data, 0, context.ResponsePacket.Data, 0, data.Length);
				context.ResponsePacket.DataLength = data.Length;
				context.ResponsePacket.RemoteEndPoint = remoteIp;
			}
			// Parse runs only after the reply bytes and their length are in the response buffer.
			context.ResponsePacket.Parse();
		}

		private void ValidateResponse(RadiusAuthenticationContext context) {
			RadiusPacketBuffer request = context.RequestPacket;
			RadiusPacketBuffer response = context.ResponsePacket;
			byte[] data = response.Data;
			int length = response.DataLength;
			// 20 bytes is the fixed RADIUS header: code, identifier, a two-byte length and a
			// 16-byte authenticator (RFC 2865).
			if(data == null || length < 20) {
				throw new CryptographicException("Response from remote RADIUS server is too short.");
			}
			// The length is big-endian; for example, bytes 0x00 0x2C give 44. It must lie between
			// 20 and the bytes received, and bytes past it are not hashed.
			int declaredLength = (data[2] << 8) | data[3];
			if(declaredLength < 20 || declaredLength > length) {
				throw new CryptographicException("Response from remote RADIUS server has an invalid length.");
			}
			// A reply to a different request identifier is refused.
			if(data[1] != request.Identifier) {
				throw new CryptographicException("Response from remote RADIUS server does not match the request identifier.");
			}
			byte[] requestAuthenticator = request.Authenticator;
			byte[] secret = context.SharedSecret;
			// RFC 2865 Response Authenticator: MD5 over the reply up to its declared length, with
			// bytes 4-19 replaced by the request authenticator, followed by the shared secret.
			byte[] hashInput = new byte[declaredLength + secret.Length];
			Buffer.BlockCopy(data, 0, hashInput, 0, declaredLength);
			Buffer.BlockCopy(requestAuthenticator, 0, hashInput, 4, 16);
			Buffer.BlockCopy(secret, 0, hashInput, declaredLength, secret.Length);
			byte[] expected;
			using(MD5 md5 = MD5.Create()) {
				expected = md5.ComputeHash(hashInput);
			}
			int diff = 0;
			// All 16 bytes are compared before deciding, so the time taken does not depend on
			// where a mismatch occurs.
			for(int i = 0; i < 16; i++) {
				diff |= expected[i] ^ data[4 + i];
			}
			if(diff != 0) {
				throw new CryptographicException("Response authenticator from remote RADIUS server is invalid.");
			}
		}

		private RadiusPacketBuffer CreateRemoteRequestPacket(RadiusAuthenticationContext localContext, RadiusAuthenticationContext remoteContext) {
			RadiusPacketBuffer packet = new RadiusPacketBuffer();
			packet.CodeType = RadiusCodeType.AccessRequest;
			packet.Identifier = nextPacketId++;
			byte[] authenticator = new byte[16];
			// Random 16-byte Request Authenticator; it also keys the password encryption below, so
			// both must use the same bytes.
			using(RandomNumberGenerator rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(authenticator);
			}
			packet.Authenticator = authenticator;
			packet.Attributes.Add(new RadiusAttribute(RadiusAttributeType.UserName, localContext.User.UserName));
			byte[] encryptedPassword = RadiusUtil.EncryptPassword(localContext.User.Password, authenticator, remoteContext.SharedSecret);
			packet.Attributes.Add(new RadiusAttribute(RadiusAttributeType.UserPassword, encryptedPassword));
			// Every other attribute from the local request is copied across; the name and password
			// are rebuilt because the password must be encrypted under this server's secret and
			// new authenticator. A Message-Authenticator is left out: it was made with the local
			// secret and authenticator, so the remote server would discard the request.
			packet.Attributes.AddRange(
				localContext.RequestPacket.Attributes.FindAll(
					delegate(RadiusAttribute a) {
						return (
							a.AttributeType != RadiusAttributeType.UserName &&
							a.AttributeType != RadiusAttributeType.UserPassword &&
							a.AttributeType != RadiusAttributeType.MessageAuthenticator);
					}));
			return packet;
		}
	}
}
