namespace Melvator.AuthLite.Protocol
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Xml.Serialization;

	public enum NpsRadiusExtensionPoint
	{
		Authentication,
		Authorization,
	}

	/// <summary>
	/// RADIUS packet codes as NPS reports them; AccessReject_DictionaryDiscard tells NPS to drop the
	/// request.
	/// </summary>
	public enum NpsRadiusCode
	{
		AccessRequest = 1,
		AccessAccept = 2,
		AccessReject = 3,
		AccessChallenge = 11,
		AccessReject_DictionaryDiscard = 256,
	}

	public enum NpsRadiusAttributeType
	{
		UserName = 1,
		UserPassword = 2,
		VendorSpecific = 26,
		EapMessage = 79,
		StrippedUserName = 268,
		FullyQualifiedUserName = 269,
		RejectReasonCode = 274,
	}

	public enum NpsRadiusRejectionResponseCode
	{
		SUCCESS = 0,
		NDS_ACCESS_DENIED = 2,
	}

	/// <summary>
	/// A vendor ID and vendor type naming one vendor-specific attribute.
	/// </summary>
	public class VendorSpecificAttributeType
	{
		public VendorSpecificAttributeType(int vendorId, byte vendorType, string name)
		{
			VendorId = vendorId;
			VendorType = vendorType;
			Name = name;
		}

		public int VendorId { get; private set; }

		public byte VendorType { get; private set; }

		public string Name { get; private set; }
	}

	/// <summary>
	/// One RADIUS attribute. A vendor-specific value holds, as on the wire, the vendor ID (4 bytes,
	/// big-endian), the vendor type, the vendor length and the data.
	/// </summary>
	public class NpsRadiusAttribute
	{
		public NpsRadiusAttributeType AttributeType { get; set; }

		public byte[] ByteValue { get; set; }

		[XmlIgnore]
		public int VendorId
		{
			get { return IsVendorValue ? ByteValue[0] << 24 | ByteValue[1] << 16 | ByteValue[2] << 8 | ByteValue[3] : 0; }
		}

		[XmlIgnore]
		public byte VendorAttributeType
		{
			get { return IsVendorValue ? ByteValue[4] : (byte)0; }
		}

		[XmlIgnore]
		public ArraySegment<byte> VendorAttributeData
		{
			get { return IsVendorValue ? new ArraySegment<byte>(ByteValue, 6, ByteValue.Length - 6) : new ArraySegment<byte>(new byte[0]); }
		}

		private bool IsVendorValue
		{
			get { return AttributeType == NpsRadiusAttributeType.VendorSpecific && ByteValue != null && ByteValue.Length >= 6; }
		}
	}

	/// <summary>
	/// Looks up and sets attributes of one attribute list; a set value replaces the first attribute
	/// of the same type.
	/// </summary>
	public class NpsRadiusAttributes
	{
		private readonly List<NpsRadiusAttribute> attributes;

		public NpsRadiusAttributes(List<NpsRadiusAttribute> attributes)
		{
			this.attributes = attributes;
		}

		public NpsRadiusAttribute this[NpsRadiusAttributeType type]
		{
			get { return attributes.Find(a => a.AttributeType == type); }
		}

		public NpsRadiusAttribute this[VendorSpecificAttributeType type]
		{
			get { return attributes.Find(a => a.AttributeType == NpsRadiusAttributeType.VendorSpecific && a.VendorId == type.VendorId && a.VendorAttributeType == type.VendorType); }
		}

		public void SetValue(NpsRadiusAttributeType type, string value)
		{
			Set(this[type], type, Encoding.UTF8.GetBytes(value));
		}

		public void SetValue(NpsRadiusAttributeType type, int value)
		{
			Set(this[type], type, BigEndian(value));
		}

		public void SetValue(VendorSpecificAttributeType type, string value)
		{
			SetValue(type, Encoding.UTF8.GetBytes(value));
		}

		public void SetValue(VendorSpecificAttributeType type, int value)
		{
			SetValue(type, BigEndian(value));
		}

		public void SetValue(VendorSpecificAttributeType type, byte[] data)
		{
			byte[] value = new byte[6 + data.Length];
			Buffer.BlockCopy(BigEndian(type.VendorId), 0, value, 0, 4);
			value[4] = type.VendorType;
			value[5] = (byte)(2 + data.Length);
			Buffer.BlockCopy(data, 0, value, 6, data.Length);
			Set(this[type], NpsRadiusAttributeType.VendorSpecific, value);
		}

		private void Set(NpsRadiusAttribute existing, NpsRadiusAttributeType type, byte[] value)
		{
			if (existing == null)
			{
				attributes.Add(new NpsRadiusAttribute { AttributeType = type, ByteValue = value });
			}
			else
			{
				existing.ByteValue = value;
			}
		}

		private static byte[] BigEndian(int value)
		{
			return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}
	}

	/// <summary>
	/// A call of the NPS RADIUS extension and its answer. The answer's MessageType is the decision,
	/// its request attributes the rewritten request, its response attributes those to send back.
	/// </summary>
	public class AuthLiteNpsRadiusMessage
	{
		public AuthLiteNpsRadiusMessage()
		{
		}

		/// <summary>
		/// Starts the answer to a request with a copy of the request's attributes.
		/// </summary>
		public AuthLiteNpsRadiusMessage(AuthLiteNpsRadiusMessage request)
		{
			RequestRadiusAttributes = request.RequestRadiusAttributes.ConvertAll(a => new NpsRadiusAttribute { AttributeType = a.AttributeType, ByteValue = a.ByteValue });
		}

		public NpsRadiusExtensionPoint ExtensionPoint { get; set; }

		public NpsRadiusCode MessageType { get; set; }

		public List<NpsRadiusAttribute> RequestRadiusAttributes { get; set; } = new List<NpsRadiusAttribute>();

		public List<NpsRadiusAttribute> ResponseRadiusAttributes { get; set; } = new List<NpsRadiusAttribute>();

		[XmlIgnore]
		public NpsRadiusAttributes Request
		{
			get { return new NpsRadiusAttributes(RequestRadiusAttributes); }
		}

		[XmlIgnore]
		public NpsRadiusAttributes Response
		{
			get { return new NpsRadiusAttributes(ResponseRadiusAttributes); }
		}

		/// <summary>
		/// Drops the response attributes set so far.
		/// </summary>
		public void ClearAllAttributes()
		{
			ResponseRadiusAttributes.Clear();
		}
	}
}
