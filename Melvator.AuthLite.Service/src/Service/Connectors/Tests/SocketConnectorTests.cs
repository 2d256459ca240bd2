/*
 * Sends length-prefixed UTF-8 XML over TCP to a SocketConnector whose AuthLiteServiceCore has only
 * a settings handler factory, and checks the framed XML replies. Exchange writes a 4-byte length
 * and the payload, closes its sending side, then reads a 4-byte length and that many bytes of
 * UTF-8 XML. Each test starts a new connector, and StopConnector stops it afterwards. The error
 * tests read the Code of the ErrorMessage element the connector returns.
 */
namespace Melvator.AuthLite.Service.Connectors.Tests
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using System.Xml;
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.Protocol;
	using Melvator.AuthLite.Service.MessageHandlers;
	using Melvator.AuthLite.Service.Tests;
	using NUnit.Framework;

	/// <summary>
	/// Requests framed as clients send them (4-byte little-endian length, UTF-8 XML) to a socket
	/// connector on 127.0.0.1:7455 that an <see cref="AuthLiteServiceCore"/> answers.
	/// </summary>
	[TestFixture]
	public class SocketConnectorTests : ServiceCoreFixture
	{
		private SocketConnector connector;

		[SetUp]
		public void StartConnector()
		{
			connector = new SocketConnector();
			AuthLiteServiceCore core = new AuthLiteServiceCore(connector, Store);
			// Only settings requests have a handler, so the KeyRequestMessage below gets error
			// code 1.
			core.AddHandlerFactory(typeof(AuthLiteSettingsRequest), new SettingsMessageHandlerFactory());
			connector.Start();
		}

		[TearDown]
		public void StopConnector()
		{
			connector.Stop();
		}

		[Test]
		public void RequestIsAnsweredOverTheSocket()
		{
			// A non-ASCII value checks that UTF-8 survives the round trip.
			Store.CreateSetting(new AuthLiteSetting("Greeting", "héllo"));

			XmlDocument response = Exchange(Encoding.UTF8.GetBytes("<AuthLiteMessage><SettingsRequestMessage><SettingName>Greeting</SettingName></SettingsRequestMessage></AuthLiteMessage>"));
			Assert.AreEqual("héllo", response.SelectSingleNode("/AuthLiteMessage/SettingsResponseMessage/SettingValue").InnerText);
		}

		[Test]
		public void FramingErrorsGetErrorResponses()
		{
			Assert.AreEqual("1", ErrorCode(Exchange(new byte[0])));
			// Both a zero-length payload and one of 8193 bytes get code 1.
			Assert.AreEqual("1", ErrorCode(Exchange(new byte[8193])));
			// The length announces more than arrives before the client stops sending.
			Assert.AreEqual("1", ErrorCode(Exchange(Encoding.UTF8.GetBytes("<AuthLiteMessage/>"), 100)));
			// Two bytes cannot form the 4-byte length, and they get code 2.
			Assert.AreEqual("2", ErrorCode(Exchange(null, 0, new byte[] { 5, 0 })));
		}

		[Test]
		public void UnreadablePayloadOrUnknownMessageTypeGetErrorResponses()
		{
			Assert.AreEqual("2", ErrorCode(Exchange(Encoding.UTF8.GetBytes("not xml"))));
			// The 0xff byte is not valid UTF-8, and it gets code 2.
			Assert.AreEqual("2", ErrorCode(Exchange(new byte[] { 0x3c, 0x41, 0xff, 0x2f, 0x3e })));
			Assert.AreEqual("1", ErrorCode(Exchange(Encoding.UTF8.GetBytes("<AuthLiteMessage/>"))));
			Assert.AreEqual("1", ErrorCode(Exchange(Encoding.UTF8.GetBytes("<AuthLiteMessage><KeyRequestMessage/></AuthLiteMessage>"))));
		}

		private static string ErrorCode(XmlDocument response)
		{
			return response.SelectSingleNode("/AuthLiteMessage/ErrorMessage/Code").InnerText;
		}

		/// <summary>
		/// Sends <paramref name="payload"/> after its length (or <paramref name="length"/>, or the raw
		/// <paramref name="header"/>), stops sending and reads the framed response.
		/// </summary>
		private static XmlDocument Exchange(byte[] payload, int length = -1, byte[] header = null)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", SocketConnector.AUTH_LITE_PORT))
			{
				NetworkStream stream = client.GetStream();
				BinaryWriter writer = new BinaryWriter(stream);
				// BitConverter uses the machine's byte order, which is little-endian on common
				// platforms, and BinaryReader.ReadInt32 reads little-endian.
				writer.Write(header ?? BitConverter.GetBytes(length < 0 ? payload.Length : length));
				if (payload != null)
				{
					writer.Write(payload);
				}
				// Closing the sending side lets the connector reach end of stream when fewer bytes
				// arrive than the length announced.
				client.Client.Shutdown(SocketShutdown.Send);
				BinaryReader reader = new BinaryReader(stream);
				byte[] response = reader.ReadBytes(reader.ReadInt32());
				XmlDocument document = new XmlDocument();
				document.LoadXml(Encoding.UTF8.GetString(response));
				return document;
			}
		}
	}
}
