namespace Melvator.AuthLite.Protocol
{
	using System;
	using System.IO;
	using System.Text;
	using System.Xml;
	using System.Xml.Serialization;

	/// <summary>
	/// Reads and writes <see cref="AuthLiteMessage"/> payloads as UTF-8 XML. Thread-safe once
	/// initialised.
	/// </summary>
	public class AuthLiteProtocol
	{
		private XmlSerializer serializer;

		/// <summary>
		/// Builds the serializer.
		/// </summary>
		public virtual void Initialize()
		{
			if (serializer == null)
			{
				serializer = new XmlSerializer(typeof(AuthLiteMessage));
			}
		}

		/// <exception cref="AuthLiteProtocolException">The payload is not an AuthLite message.</exception>
		public virtual AuthLiteMessage ReadMessage(Stream stream)
		{
			AuthLiteMessage message;
			try
			{
				using (XmlReader reader = XmlReader.Create(new StreamReader(stream, new UTF8Encoding(false, true))))
				{
					message = (AuthLiteMessage)serializer.Deserialize(reader);
				}
			}
			catch (Exception e)
			{
				throw new AuthLiteProtocolException("Could not read AuthLite message.", e);
			}
			if (message == null)
			{
				throw new AuthLiteProtocolException("Empty AuthLite message.", null);
			}
			return message;
		}

		public virtual void WriteMessage(Stream stream, AuthLiteMessage message)
		{
			using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
			{
				serializer.Serialize(writer, message);
			}
		}
	}

	public class AuthLiteProtocolException : Exception
	{
		public AuthLiteProtocolException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	/// <summary>
	/// A message whose HMAC did not check.
	/// </summary>
	public class AuthLiteSecureProtocolException : AuthLiteProtocolException
	{
		public AuthLiteSecureProtocolException(string message)
			: base(message, null)
		{
		}
	}
}
