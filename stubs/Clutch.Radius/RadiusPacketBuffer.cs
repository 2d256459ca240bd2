// Stands in for the Clutch RADIUS library: a RADIUS packet (RFC 2865 section 3) and the datagram buffer it is read from and written to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Clutch.Radius.Common;

namespace Clutch.Radius
{
	/// <summary>The attributes of a packet, in order.</summary>
	public class RadiusAttributeList : List<RadiusAttribute>
	{
		/// <summary>The first attribute of the given type, or null.</summary>
		public RadiusAttribute Find(RadiusAttributeType type)
		{
			return Find(a => a.AttributeType == type);
		}
	}

	/// <summary>
	/// A RADIUS packet: <see cref="Parse"/> reads the header and attributes from <see cref="Data"/>,
	/// <see cref="Serialize()"/> writes them into it.
	/// </summary>
	public class RadiusPacketBuffer
	{
		public const int MaxPacketLength = 4096;
		private const int HeaderLength = 20;

		private readonly byte[] data = new byte[MaxPacketLength];
		private readonly RadiusAttributeList attributes = new RadiusAttributeList();

		public RadiusPacketBuffer()
		{
			ConnectionId = Guid.NewGuid();
			Authenticator = new byte[16];
		}

		public Guid ConnectionId { get; private set; }

		public IPEndPoint RemoteEndPoint { get; set; }

		/// <summary>The datagram bytes; <see cref="DataLength"/> of them are in use.</summary>
		public byte[] Data { get { return data; } }

		public int DataLength { get; set; }

		public RadiusCodeType CodeType { get; set; }

		public byte Identifier { get; set; }

		public byte[] Authenticator { get; set; }

		/// <summary>The Length field of the packet last parsed or serialized.</summary>
		public int Length { get; private set; }

		public RadiusAttributeList Attributes { get { return attributes; } }

		/// <summary>
		/// A reply to this request: same identifier and endpoint, and the request authenticator, which
		/// <see cref="Serialize(byte[])"/> turns into the response authenticator.
		/// </summary>
		public RadiusPacketBuffer CreateResponse()
		{
			var response = new RadiusPacketBuffer();
			response.ConnectionId = ConnectionId;
			response.RemoteEndPoint = RemoteEndPoint;
			response.Identifier = Identifier;
			response.Authenticator = (byte[])Authenticator.Clone();
			return response;
		}

		/// <summary>Reads the packet from Data; a malformed packet raises <see cref="InvalidDataException"/>.</summary>
		public void Parse()
		{
			if (DataLength < HeaderLength)
				throw new InvalidDataException("RADIUS packet is shorter than its header.");
			int length = (data[2] << 8) | data[3];
			if (length < HeaderLength || length > DataLength)
				throw new InvalidDataException("RADIUS packet length field is invalid.");
			CodeType = (RadiusCodeType)data[0];
			Identifier = data[1];
			Authenticator = new byte[16];
			Buffer.BlockCopy(data, 4, Authenticator, 0, 16);
			attributes.Clear();
			for (int i = HeaderLength; i < length; i += data[i + 1])
			{
				if (i + 2 > length || data[i + 1] < 2 || i + data[i + 1] > length)
					throw new InvalidDataException("RADIUS attribute length is invalid.");
				attributes.Add(RadiusAttribute.Parse(data, i, data[i + 1]));
			}
			Length = length;
		}

		/// <summary>Writes the packet into Data with its Authenticator as it stands (a request).</summary>
		public void Serialize()
		{
			int i = HeaderLength;
			foreach (var attribute in attributes)
			{
				if (i + attribute.LengthField > MaxPacketLength)
					throw new InvalidOperationException("RADIUS packet exceeds 4096 bytes.");
				data[i] = attribute.TypeField;
				data[i + 1] = (byte)attribute.LengthField;
				Buffer.BlockCopy(attribute.StringValue, 0, data, i + 2, attribute.StringValue.Length);
				i += attribute.LengthField;
			}
			data[0] = (byte)CodeType;
			data[1] = Identifier;
			data[2] = (byte)(i >> 8);
			data[3] = (byte)i;
			Buffer.BlockCopy(Authenticator, 0, data, 4, 16);
			DataLength = Length = i;
		}

		/// <summary>
		/// Writes a response into Data: its Authenticator becomes MD5(Code, Identifier, Length, request
		/// authenticator, attributes, shared secret).
		/// </summary>
		public void Serialize(byte[] sharedSecret)
		{
			Serialize();
			using (var md5 = MD5.Create())
			{
				md5.TransformBlock(data, 0, DataLength, null, 0);
				md5.TransformFinalBlock(sharedSecret, 0, sharedSecret.Length);
				Authenticator = md5.Hash;
			}
			Buffer.BlockCopy(Authenticator, 0, data, 4, 16);
		}
	}
}
