namespace Melvator.Util
{
	using System;
	using Melvator.YubiAuth;

	/// <summary>
	/// Byte array helpers.
	/// </summary>
	public static class ByteUtil
	{
		private const string NULL_TEXT = "(null)";

		/// <summary>
		/// True when both arrays are null, or have the same length and bytes.
		/// </summary>
		public static bool AreEqual(byte[] a, byte[] b)
		{
			if (a == null || b == null)
			{
				return a == b;
			}

			return a.Length == b.Length && StartsWith(a, b);
		}

		/// <summary>
		/// True when <paramref name="data"/> begins with the bytes of <paramref name="prefix"/>.
		/// </summary>
		public static bool StartsWith(byte[] data, byte[] prefix)
		{
			if (prefix.Length > data.Length)
			{
				return false;
			}

			int difference = 0;
			for (int i = 0; i < prefix.Length; i++)
			{
				difference |= data[i] ^ prefix[i];
			}

			return difference == 0;
		}

		/// <summary>
		/// The 8 bytes of <paramref name="value"/>, most significant first.
		/// </summary>
		public static byte[] GetBytes(long value)
		{
			byte[] result = new byte[8];
			for (int i = 7; i >= 0; i--, value >>= 8)
			{
				result[i] = (byte)value;
			}

			return result;
		}

		/// <summary>
		/// A copy of <paramref name="data"/> zero-padded to <paramref name="length"/> bytes (a longer
		/// array is copied whole).
		/// </summary>
		public static byte[] Pad(byte[] data, int length)
		{
			byte[] result = new byte[Math.Max(length, data.Length)];
			Buffer.BlockCopy(data, 0, result, 0, data.Length);
			return result;
		}

		/// <summary>
		/// A copy of <paramref name="data"/> zero-padded to the next multiple of
		/// <paramref name="multiple"/> bytes.
		/// </summary>
		public static byte[] PadToMultiple(byte[] data, int multiple)
		{
			return Pad(data, (data.Length + multiple - 1) / multiple * multiple);
		}

		/// <summary>
		/// Copies the bytes of <paramref name="segment"/> into a new array.
		/// </summary>
		public static byte[] ExtractSegment(ArraySegment<byte> segment)
		{
			byte[] result = new byte[segment.Count];
			Buffer.BlockCopy(segment.Array, segment.Offset, result, 0, segment.Count);
			return result;
		}

		/// <summary>
		/// Hex of <paramref name="data"/> for logs; "(null)" for null.
		/// </summary>
		public static string ToSafeHexString(byte[] data)
		{
			return data == null ? NULL_TEXT : Hex.Encode(data);
		}

		/// <summary>
		/// Hex of <paramref name="count"/> bytes from <paramref name="offset"/> for logs; the count
		/// is cut at the end of the array, and null gives "(null)".
		/// </summary>
		public static string ToSafeHexString(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				return NULL_TEXT;
			}

			return ToSafeHexString(new ArraySegment<byte>(data, offset, Math.Min(count, data.Length - offset)));
		}

		/// <summary>
		/// Hex of the bytes of <paramref name="segment"/> for logs; "(null)" when it has no array.
		/// </summary>
		public static string ToSafeHexString(ArraySegment<byte> segment)
		{
			return segment.Array == null ? NULL_TEXT : Hex.Encode(ExtractSegment(segment));
		}
	}
}
