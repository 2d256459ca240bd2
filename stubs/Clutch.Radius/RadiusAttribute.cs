// Stands in for the Clutch RADIUS library: RADIUS attributes (RFC 2865 section 5) and vendor-specific ones (26).
using System;
using System.Collections.Generic;
using System.Text;
using Clutch.Radius.Common;

namespace Clutch.Radius
{
	/// <summary>One attribute: a type byte and up to 253 value bytes.</summary>
	public class RadiusAttribute
	{
		private readonly byte type;
		private readonly byte[] value;

		public RadiusAttribute(RadiusAttributeType type, byte[] value)
		{
			if (value.Length > 253)
				throw new ArgumentException("An attribute value cannot exceed 253 bytes.", "value");
			this.type = (byte)type;
			this.value = value;
		}

		public RadiusAttribute(RadiusAttributeType type, string value) : this(type, Encoding.UTF8.GetBytes(value)) { }

		public RadiusAttribute(RadiusAttributeType type, int value) : this(type, ToBytes(value)) { }

		private RadiusAttribute(byte type, byte[] value)
		{
			this.type = type;
			this.value = value;
		}

		public byte TypeField { get { return type; } }

		public int LengthField { get { return value.Length + 2; } }

		/// <summary>The attribute's type, null when it is not one of <see cref="RadiusAttributeType"/>.</summary>
		public RadiusAttributeType? AttributeType
		{
			get { return Enum.IsDefined(typeof(RadiusAttributeType), type) ? (RadiusAttributeType?)type : null; }
		}

		/// <summary>The raw value bytes.</summary>
		public byte[] StringValue { get { return value; } }

		public string TextValue { get { return Encoding.UTF8.GetString(value); } }

		/// <summary>The value as a 32-bit big-endian integer; 0 when it is not 4 bytes long.</summary>
		public int IntegerValue { get { return value.Length == 4 ? ToInt(value, 0) : 0; } }

		public virtual bool IsVendorSpecific { get { return false; } }

		internal static RadiusAttribute Parse(byte[] data, int offset, int length)
		{
			var value = new byte[length - 2];
			Buffer.BlockCopy(data, offset + 2, value, 0, value.Length);
			if (data[offset] == (byte)RadiusAttributeType.VendorSpecific && value.Length >= 6 && value[5] == value.Length - 4)
				return new VendorSpecificAttribute(value);
			return new RadiusAttribute(data[offset], value);
		}

		internal static byte[] ToBytes(int value)
		{
			return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}

		internal static int ToInt(byte[] data, int offset)
		{
			return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
		}
	}

	/// <summary>A Vendor-Specific attribute holding one sub-attribute: vendor id (4), vendor type (1), vendor length (1), data.</summary>
	public class VendorSpecificAttribute : RadiusAttribute
	{
		public VendorSpecificAttribute(byte vendorType, VendorId vendor, byte[] data) : base(RadiusAttributeType.VendorSpecific, Wrap(vendorType, vendor, data)) { }

		public VendorSpecificAttribute(byte vendorType, VendorId vendor, string data) : this(vendorType, vendor, Encoding.UTF8.GetBytes(data)) { }

		public VendorSpecificAttribute(byte vendorType, VendorId vendor, int data) : this(vendorType, vendor, ToBytes(data)) { }

		/// <summary>The data is the parts one after another.</summary>
		public VendorSpecificAttribute(byte vendorType, VendorId vendor, byte[][] parts) : this(vendorType, vendor, Concat(parts)) { }

		internal VendorSpecificAttribute(byte[] value) : base(RadiusAttributeType.VendorSpecific, value) { }

		public override bool IsVendorSpecific { get { return true; } }

		public int VendorIdCode { get { return ToInt(StringValue, 0); } }

		public byte VendorSpecificTypeField { get { return StringValue[4]; } }

		public byte[] VendorSpecificStringValue
		{
			get
			{
				var data = new byte[StringValue.Length - 6];
				Buffer.BlockCopy(StringValue, 6, data, 0, data.Length);
				return data;
			}
		}

		private static byte[] Wrap(byte vendorType, VendorId vendor, byte[] data)
		{
			if (data.Length > 247)
				throw new ArgumentException("Vendor-specific data cannot exceed 247 bytes.", "data");
			return Concat(new byte[][] { ToBytes((int)vendor), new byte[] { vendorType, (byte)(data.Length + 2) }, data });
		}

		private static byte[] Concat(byte[][] parts)
		{
			var all = new List<byte>();
			foreach (var part in parts)
				all.AddRange(part);
			return all.ToArray();
		}
	}
}
