/*
 * Sends RADIUS packets over loopback UDP to a ClutchRadiusConnector and checks its answers. Before
 * each test, the connector is set up from a fresh HKCU registry key on a free port, and an
 * AuthLiteServiceCore with validation and MS-CHAPv2 handler factories is built over it. NewRequest
 * and Request build Access-Requests with a random authenticator and a password encrypted under the
 * local secret. Exchange serializes and sends them, and Parse checks each reply's response
 * authenticator. The socket remote stands in for the upstream RADIUS server; RemoteServer answers
 * on it only in the test that starts it. The last two tests call RadiusUtil directly and do not
 * touch the connector.
 */
namespace Melvator.AuthLite.Service.Connectors.Radius.Tests
{
	using System;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;
	using Clutch.Radius;
	using Clutch.Radius.Common;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.MessageHandlers;
	using Melvator.AuthLite.Service.Tests;
	using Melvator.Configuration;
	using Melvator.Util;
	using Melvator.YubiAuth;
	using Microsoft.Win32;
	using NUnit.Framework;

	/// <summary>
	/// RADIUS requests sent over UDP to a <see cref="ClutchRadiusConnector"/> configured from registry
	/// values and joined to an <see cref="AuthLiteServiceCore"/> as the service joins it. Its chain is
	/// MsChap2Authenticator, RadiusOtpAuthenticator (lax domains), then RemoteRadiusAuthenticator.
	/// </summary>
	[TestFixture]
	public class ClutchRadiusConnectorTests : ServiceCoreFixture
	{
		/// <summary>
		/// Authenticator and matcher types are given in the configuration as full type names under
		/// this namespace.
		/// </summary>
		private const string NS = "Melvator.AuthLite.Service.Connectors.Radius.";
		/// <summary>
		/// This matches RadiusGlobalPresharedKey below. Request encrypts passwords with it, and
		/// Parse and the MPPE key check use it to verify replies.
		/// </summary>
		private static readonly byte[] Secret = Encoding.ASCII.GetBytes("local-secret");
		private string configPath;
		private ClutchRadiusConnector radius;
		private int port;
		/// <summary>
		/// In tests that start no RemoteServer thread, nothing answers forwarded requests, so the
		/// connector gives up after the configured 1000 ms ReceiveTimeout.
		/// </summary>
		private UdpClient remote;

		[SetUp]
		public void StartConnector()
		{
			// Binding port 0 lets the OS choose a free port, which is then written to the
			// configuration as the remote ServerPort.
			remote = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			// With this timeout, RemoteServer returns through its SocketException branch when no
			// more requests come, instead of blocking the thread Join waits on.
			remote.Client.ReceiveTimeout = 5000;
			using (UdpClient probe = new UdpClient(0))
			{
				// The probe only picks a free port number and is closed right away, so the
				// connector can bind that port in Start.
				port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			}
			// Each test gets its own key, and StopConnector deletes it.
			configPath = @"Software\AuthLiteTests\" + Guid.NewGuid().ToString("N");
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(configPath))
			{
				key.SetValue("RadiusGlobalPresharedKey", "local-secret");
				key.SetValue("RadiusServerPort", port);
				// SetValues takes alternating names and values. The remote authenticator's
				// AlwaysMatchesSelector matcher lets it take any request that reaches it.
				SetValues(key.CreateSubKey(@"Authenticators\1"), "AuthenticatorType", NS + "RemoteRadiusAuthenticator", "ServerName", "127.0.0.1",
					"ServerPort", ((IPEndPoint)remote.Client.LocalEndPoint).Port, "PresharedKey", "remote-secret", "ReceiveTimeout", 1000,
					"MatcherType", NS + "Match.AlwaysMatchesSelector");
				SetValues(key.CreateSubKey(@"Authenticators\2"), "AuthenticatorType", NS + "RadiusOtpAuthenticator", "PermitLaxDomainHandling", "true");
				SetValues(key.CreateSubKey(@"Authenticators\3"), "AuthenticatorType", NS + "MsChap2Authenticator");
			}
			radius = new ClutchRadiusConnector();
			using (IConfiguration config = new RegistryConfiguration(Registry.CurrentUser.OpenSubKey(configPath)))
			{
				// The connector is configured, and the core is built with its handler factories,
				// all before Start, so the first request finds them in place.
				ConfigUtil.Configure(config, radius);
			}
			AuthLiteServiceCore core = new AuthLiteServiceCore(radius, Store);
			core.AddHandlerFactory(typeof(AuthLiteValidationRequest), new StandardValidationHandlerFactory());
			core.AddHandlerFactory(typeof(AuthLiteMsChap2ValidationRequest), new MsChap2ValidationMessageHandlerFactory());
			radius.Start();
		}

		[TearDown]
		public void StopConnector()
		{
			((IDisposable)radius).Dispose();
			// Closing the remote socket frees its port, and the next test's SetUp binds a new one.
			remote.Close();
			// Passing false makes the delete a no-op when the key is already gone.
			Registry.CurrentUser.DeleteSubKeyTree(configPath, false);
		}

		[Test]
		public void OtpInUserPasswordMustBelongToTheUserName()
		{
			// Each request below uses a different second argument to Otp, so no OTP is sent twice.
			NewToken(1, "alice", false);

			// Both DOMAIN\alice and a bare, upper-case "ALICE" are accepted with
			// PermitLaxDomainHandling set.
			Assert.AreEqual(RadiusCodeType.AccessAccept, Pap(DOMAIN + @"\alice", Otp(1, 1, 0), null).CodeType);
			Assert.AreEqual(RadiusCodeType.AccessAccept, Pap("ALICE", Otp(1, 2, 0), null).CodeType);
			// A valid OTP sent under another user's name is rejected, with a generic ReplyMessage.
			RadiusPacketBuffer reject = Pap(DOMAIN + @"\bob", Otp(1, 3, 0), null);
			Assert.AreEqual(RadiusCodeType.AccessReject, reject.CodeType);
			Assert.AreEqual("Authentication failed.", reject.Attributes.Find(RadiusAttributeType.ReplyMessage).TextValue);
			// A VPN's port type (Virtual) is left to the remote server, which does not answer here.
			Assert.AreEqual(RadiusCodeType.AccessReject, Pap("alice", Otp(1, 4, 0), 5).CodeType);
		}

		[Test]
		public void MsChap2WithTheOtpAsUserNameGetsSuccessAndMppeKeys()
		{
			NewToken(2, "carol", true);
			byte[] challenge = Hex.Decode("5b5d7c7d7b3f2f3e3c2c602132262628");

			// The ModHex OTP is both the User-Name and the user name inside the MS-CHAPv2
			// response, which is computed from PasswordHash.
			RadiusPacketBuffer request = MsChap2Request(ModHex.Encode(Otp(2, 1, 0)), challenge, PasswordHash);
			RadiusPacketBuffer accept = Exchange(request);
			Assert.AreEqual(RadiusCodeType.AccessAccept, accept.CodeType);
			// MS-CHAP2-Success (vendor type 26) is one ident byte followed by the "S="
			// authenticator response.
			Assert.IsTrue(ByteUtil.StartsWith(Microsoft(accept, 26), Encoding.ASCII.GetBytes("\u0007S=")));
			// Types 10, 7 and 8 are MS-CHAP-Domain, MS-MPPE-Encryption-Policy and
			// MS-MPPE-Encryption-Types.
			Assert.AreEqual(DOMAIN, Encoding.UTF8.GetString(Microsoft(accept, 10)));
			Assert.AreEqual(Hex.Decode("00000002"), Microsoft(accept, 7));
			Assert.AreEqual(Hex.Decode("0000000c"), Microsoft(accept, 8));
			byte[][] keys = new byte[2][];
			for (int i = 0; i < 2; i++)
			{
				byte[] value = Microsoft(accept, (byte)(16 + i));
				// Types 16 and 17 are the MPPE send and receive keys. Each value starts with a
				// two-byte salt, and the rest is decrypted with the request authenticator and the
				// local secret.
				keys[i] = RadiusUtil.DecryptMppeKey(value.Skip(2).ToArray(), request.Authenticator, Secret, BitConverter.ToInt16(value, 0));
				Assert.AreEqual(16, keys[i].Length);
			}
			Assert.AreNotEqual(keys[0], keys[1]);

			// A fresh OTP with the wrong password hash (ClientPassHash) is still rejected.
			Assert.AreEqual(RadiusCodeType.AccessReject, Exchange(MsChap2Request(ModHex.Encode(Otp(2, 2, 0)), challenge, ClientPassHash)).CodeType);
		}

		[Test]
		public void RequestNoLocalAuthenticatorTakesIsForwardedAndItsAnswerChecked()
		{
			// With forgeAfter 2, the server answers three requests and forges the third answer:
			// the first request is accepted, the second is rejected for other-pass, and the
			// connector rejects the third.
			Thread server = new Thread(() => RemoteServer(2));
			server.Start();

			// The local Message-Authenticator is not forwarded: the remote server would discard it.
			RadiusPacketBuffer request = Request("dave", "remote-pass", 5, "state-1");
			request.Attributes.Add(new RadiusAttribute(RadiusAttributeType.MessageAuthenticator, new byte[16]));
			RadiusPacketBuffer accept = Exchange(request);
			Assert.AreEqual(RadiusCodeType.AccessAccept, accept.CodeType);
			// The Proxy-State of the client's request comes back in the reply to it.
			Assert.AreEqual("state-1", accept.Attributes.Find(RadiusAttributeType.ProxyState).TextValue);
			Assert.AreEqual(RadiusCodeType.AccessReject, Pap("dave", "other-pass", 5, null).CodeType);
			// The remote server accepts, but its response authenticator is forged.
			Assert.AreEqual(RadiusCodeType.AccessReject, Pap("dave", "remote-pass", 5, null).CodeType);
			// Join waits until the server has sent its third answer, or has timed out after 5000
			// ms without a request.
			server.Join();
		}

		[Test]
		public void EachReplyCarriesItsOwnRequestsProxyState()
		{
			NewToken(1, "alice", false);
			// Forwarded to the remote server, which does not answer: rejected after its timeout.
			RadiusPacketBuffer first = Request("dave", "remote-pass", 5, "state-1");
			// The first request is sent from its own socket and not awaited, so it is still
			// waiting on the silent remote server when the second request arrives.
			first.Serialize();
			using (UdpClient client = new UdpClient())
			{
				client.Client.ReceiveTimeout = 3000;
				client.Send(first.Data, first.DataLength, new IPEndPoint(IPAddress.Loopback, port));
				// The pause lets the first request reach the connector before the second one.
				Thread.Sleep(100);

				// The second request's reply comes first, then the first one's after the remote
				// timeout. The client's 3000 ms timeout outlasts the 1000 ms remote timeout, and
				// each reply keeps its own Proxy-State.
				Assert.AreEqual("state-2", Exchange(Request("alice", Otp(1, 1, 0), null, "state-2")).Attributes.Find(RadiusAttributeType.ProxyState).TextValue);
				Assert.AreEqual("state-1", Parse(client, first.Authenticator, Secret).Attributes.Find(RadiusAttributeType.ProxyState).TextValue);
			}
		}

		[Test]
		public void OnlyAccessRequestsWithUserNameAreAnswered()
		{
			RadiusPacketBuffer request = Request("x", Otp(1, 1, 0), null, null);
			// Code 4 is not Access-Request, so no reply comes, and Exchange returns null after its
			// 3000 ms timeout.
			request.CodeType = (RadiusCodeType)4;
			Assert.IsNull(Exchange(request));

			request = Request("x", Otp(1, 1, 0), null, null);
			request.Attributes.RemoveAll(a => a.AttributeType == RadiusAttributeType.UserName);
			// Without User-Name, the request is rejected, and the ReplyMessage names the missing
			// attribute.
			RadiusPacketBuffer reject = Exchange(request);
			Assert.AreEqual(RadiusCodeType.AccessReject, reject.CodeType);
			StringAssert.Contains("User-Name", reject.Attributes.Find(RadiusAttributeType.ReplyMessage).TextValue);
		}

		[Test]
		public void PasswordEncryptionRoundTripsAndChainsBlocks()
		{
			byte[] authenticator = Hex.Decode("0102030405060708090a0b0c0d0e0f10");
			byte[] encrypted = RadiusUtil.EncryptPassword("seventeen-chars!!", authenticator, Secret);
			// 17 characters are padded with zeros to two 16-byte blocks, 32 bytes in all.
			Assert.AreEqual(32, encrypted.Length);
			// Second block: plaintext XOR MD5(secret + first cipher block) (RFC 2865 5.2).
			byte[] pad = MD5.Create().ComputeHash(Secret.Concat(encrypted.Take(16)).ToArray());
			Assert.AreEqual((byte)('!' ^ pad[0]), encrypted[16]);
			// Byte 17 of the plaintext is zero padding, so the cipher byte equals the pad byte.
			Assert.AreEqual(pad[1], encrypted[17]);
			Assert.AreEqual("seventeen-chars!!", RadiusUtil.DecryptPassword(encrypted, authenticator, Secret));

			// A 129-character password and authenticators of 15 or 17 bytes are refused, and so is
			// ciphertext that is not a whole number of 16-byte blocks.
			Assert.Throws<ArgumentException>(() => RadiusUtil.EncryptPassword(new string('p', 129), authenticator, Secret));
			Assert.Throws<ArgumentException>(() => RadiusUtil.EncryptPassword("p", new byte[15], Secret));
			Assert.Throws<ArgumentException>(() => RadiusUtil.DecryptPassword(new byte[17], authenticator, Secret));
			Assert.Throws<ArgumentException>(() => RadiusUtil.DecryptPassword(new byte[16], new byte[17], Secret));
		}

		[Test]
		public void MppeKeyEncryptionRoundTripsUnderItsSalt()
		{
			byte[] authenticator = Hex.Decode("0102030405060708090a0b0c0d0e0f10");
			byte[] key = Hex.Decode("00112233445566778899aabbccddeeff");
			byte[] encrypted = RadiusUtil.EncryptMppeKey(key, authenticator, Secret, -32000);
			// A length byte plus the 16-byte key makes 17 bytes, padded to 32.
			Assert.AreEqual(32, encrypted.Length);
			Assert.AreEqual(key, RadiusUtil.DecryptMppeKey(encrypted, authenticator, Secret, -32000));
			// The salt enters the encryption, so another salt gives other bytes.
			Assert.AreNotEqual(encrypted, RadiusUtil.EncryptMppeKey(key, authenticator, Secret, -32001));
			// A key longer than the data left after truncation: its length byte runs past the end.
			byte[] truncated = RadiusUtil.EncryptMppeKey(new byte[40], authenticator, Secret, -32000).Take(32).ToArray();
			Assert.Throws<ArgumentException>(() => RadiusUtil.DecryptMppeKey(truncated, authenticator, Secret, -32000));
		}

		private RadiusPacketBuffer Pap(string user, byte[] otp, int? nasPortType)
		{
			return Exchange(Request(user, otp, nasPortType, null));
		}

		private RadiusPacketBuffer Pap(string user, string password, int? nasPortType, string proxyState)
		{
			return Exchange(Request(user, password, nasPortType, proxyState));
		}

		/// <summary>
		/// The password is encrypted under the authenticator that NewRequest has already filled in,
		/// so that authenticator must stay unchanged until the request is sent.
		/// </summary>
		private static RadiusPacketBuffer Request(string user, string password, int? nasPortType, string proxyState)
		{
			RadiusPacketBuffer request = NewRequest(user);
			request.Attributes.Add(new RadiusAttribute(RadiusAttributeType.UserPassword, RadiusUtil.EncryptPassword(password, request.Authenticator, Secret)));
			if (nasPortType != null) request.Attributes.Add(new RadiusAttribute(RadiusAttributeType.NasPortType, nasPortType.Value));
			if (proxyState != null) request.Attributes.Add(new RadiusAttribute(RadiusAttributeType.ProxyState, proxyState));
			return request;
		}

		private static RadiusPacketBuffer Request(string user, byte[] otp, int? nasPortType, string proxyState)
		{
			return Request(user, ModHex.Encode(otp), nasPortType, proxyState);
		}

		private static RadiusPacketBuffer NewRequest(string user)
		{
			RadiusPacketBuffer request = new RadiusPacketBuffer();
			request.CodeType = RadiusCodeType.AccessRequest;
			// Every request uses identifier 9. The Proxy-State test tells two pending requests
			// apart only by socket and Proxy-State.
			request.Identifier = 9;
			// The random request authenticator drives password encryption and reply verification.
			new RNGCryptoServiceProvider().GetBytes(request.Authenticator);
			request.Attributes.Add(new RadiusAttribute(RadiusAttributeType.UserName, user));
			return request;
		}

		/// <summary>
		/// An MS-CHAPv2 request (RFC 2548, 2759) for the password with the given NT hash.
		/// </summary>
		private static RadiusPacketBuffer MsChap2Request(string otp, byte[] challenge, byte[] ntHash)
		{
			RadiusPacketBuffer request = NewRequest(otp);
			// Vendor types 11 and 25 are MS-CHAP-Challenge and MS-CHAP2-Response.
			request.Attributes.Add(new VendorSpecificAttribute(11, VendorId.Microsoft, challenge));
			request.Attributes.Add(new VendorSpecificAttribute(25, VendorId.Microsoft, MsChap2Response(otp, challenge, ntHash)));
			return request;
		}

		private static byte[] Microsoft(RadiusPacketBuffer packet, byte type)
		{
			// Takes the first vendor-specific attribute with that type field; the vendor id is not
			// compared.
			return ((VendorSpecificAttribute)packet.Attributes.Find(a => a.IsVendorSpecific && ((VendorSpecificAttribute)a).VendorSpecificTypeField == type)).VendorSpecificStringValue;
		}

		/// <summary>
		/// Sends the request to the connector and reads its reply, null when none comes.
		/// </summary>
		private RadiusPacketBuffer Exchange(RadiusPacketBuffer request)
		{
			// Serialize fills Data and DataLength, which Send reads next.
			request.Serialize();
			using (UdpClient client = new UdpClient())
			{
				client.Client.ReceiveTimeout = 3000;
				client.Send(request.Data, request.DataLength, new IPEndPoint(IPAddress.Loopback, port));
				try
				{
					return Parse(client, request.Authenticator, Secret);
				}
				catch (SocketException)
				{
					// A receive timeout means no reply, which the test for unanswered packets
					// expects as null.
					return null;
				}
			}
		}

		/// <summary>
		/// Reads a reply and checks its response authenticator.
		/// </summary>
		private static RadiusPacketBuffer Parse(UdpClient client, byte[] requestAuthenticator, byte[] secret)
		{
			IPEndPoint from = null;
			byte[] data = client.Receive(ref from);
			RadiusPacketBuffer packet = new RadiusPacketBuffer();
			Buffer.BlockCopy(data, 0, packet.Data, 0, data.Length);
			packet.DataLength = data.Length;
			packet.RemoteEndPoint = from;
			packet.Parse();
			// The expected reply is rebuilt with the request's authenticator in place and the
			// received code and attributes. Serializing it with the secret computes the response
			// authenticator, so a forged reply or a wrong secret fails the assertion.
			RadiusPacketBuffer check = packet.CreateResponse();
			Buffer.BlockCopy(requestAuthenticator, 0, check.Authenticator, 0, 16);
			check.CodeType = packet.CodeType;
			check.Attributes.AddRange(packet.Attributes);
			check.Serialize(secret);
			Assert.AreEqual(check.Authenticator, packet.Authenticator, "response authenticator");
			return packet;
		}

		/// <summary>
		/// Answers requests as a remote RADIUS server: Access-Accept for "remote-pass", else
		/// Access-Reject (also for a Message-Authenticator, which it can't verify); the last answer
		/// gets a forged response authenticator.
		/// </summary>
		private void RemoteServer(int forgeAfter)
		{
			// The loop runs forgeAfter + 1 times: with 2, that is three answers.
			for (int n = 0; n <= forgeAfter; n++)
			{
				IPEndPoint from = null;
				byte[] data;
				try
				{
					data = remote.Receive(ref from);
				}
				catch (SocketException)
				{
					return;
				}
				RadiusPacketBuffer request = new RadiusPacketBuffer();
				Buffer.BlockCopy(data, 0, request.Data, 0, data.Length);
				request.DataLength = data.Length;
				request.Parse();
				RadiusPacketBuffer response = request.CreateResponse();
				response.RemoteEndPoint = from;
				byte[] secret = Encoding.ASCII.GetBytes("remote-secret");
				// The password is decrypted with the remote secret, so this passes only if the
				// connector re-encrypted it for the upstream server.
				string password = RadiusUtil.DecryptPassword(RadiusUtil.GetDataAttribute(request, RadiusAttributeType.UserPassword), request.Authenticator, secret);
				bool verifiable = request.Attributes.Find(RadiusAttributeType.MessageAuthenticator) == null;
				response.CodeType = password == "remote-pass" && verifiable ? RadiusCodeType.AccessAccept : RadiusCodeType.AccessReject;
				response.Serialize(secret);
				// Byte 4 is the first byte of the response authenticator, after code, identifier
				// and the two-byte length. Flipping one of its bits forges the reply after
				// signing.
				if (n == forgeAfter) response.Data[4] ^= 1;
				remote.Send(response.Data, response.DataLength, from);
			}
		}
	}
}
