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
			return Encode(data, DIGITS);
		}

		/// <summary>
		/// Decodes hex text of either case.
		/// </summary>
		/// <exception cref="FormatException">The text has an odd length or a non-hex character.</exception>
		public static byte[] Decode(string hex)
		{
			return Decode(hex, DIGITS, "hex", message => new FormatException(message));
		}

		/// <summary>
		/// Encodes two characters per byte with the 16 <paramref name="digits"/> (ModHex has its own).
		/// </summary>
		internal static string Encode(byte[] data, string digits)
		{
			StringBuilder builder = new StringBuilder(data.Length * 2);
			foreach (byte b in data)
			{
				builder.Append(digits[b >> 4]).Append(digits[b & 0xF]);
			}

			return builder.ToString();
		}

		/// <summary>
		/// Decodes text of either case written with the 16 <paramref name="digits"/>; a text of odd
		/// length or with another character raises the exception that <paramref name="error"/> makes.
		/// </summary>
		internal static byte[] Decode(string text, string digits, string name, Func<string, Exception> error)
		{
			if (text.Length % 2 != 0)
			{
				throw error(name + " text must have an even length: " + text.Length);
			}

			byte[] result = new byte[text.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = (byte)(Digit(text[2 * i]) << 4 | Digit(text[2 * i + 1]));
			}

			int Digit(char c)
			{
				int value = digits.IndexOf(char.ToLowerInvariant(c));
				if (value < 0)
				{
					throw error("Not a " + name + " digit: " + c);
				}

				return value;
			}

			return result;
		}
	}
}
