namespace Melvator.YubiAuth
{
	using System;
	using System.Text;

	/// <summary>
	/// Converts bytes to and from lower-case hexadecimal text.
	/// </summary>
	public static class Hex
	{
		private const string DIGITS = "0123456789abcdef";

		/// <summary>
		/// Encodes <paramref name="data"/> as lower-case hex, two digits per byte.
		/// </summary>
		public static string Encode(byte[] data)
		{
			StringBuilder builder = new StringBuilder(data.Length * 2);
			foreach (byte b in data)
			{
				builder.Append(DIGITS[b >> 4]).Append(DIGITS[b & 0xF]);
			}

			return builder.ToString();
		}

		/// <summary>
		/// Decodes hex text of either case.
		/// </summary>
		/// <exception cref="FormatException">The text has an odd length or a non-hex character.</exception>
		public static byte[] Decode(string hex)
		{
			if (hex.Length % 2 != 0)
			{
				throw new FormatException("Hex text must have an even length.");
			}

			byte[] result = new byte[hex.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = (byte)(Digit(hex[2 * i]) << 4 | Digit(hex[2 * i + 1]));
			}

			return result;
		}

		private static int Digit(char c)
		{
			int value = DIGITS.IndexOf(char.ToLowerInvariant(c));
			if (value < 0)
			{
				throw new FormatException("Not a hex digit: " + c);
			}

			return value;
		}
	}
}
