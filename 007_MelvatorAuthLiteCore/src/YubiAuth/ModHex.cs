namespace Melvator.YubiAuth
{
	using System.Text;

	/// <summary>
	/// The YubiKey's keyboard-layout-safe hex: the digits 0..f are written as
	/// <c>cbdefghijklnrtuv</c>.
	/// </summary>
	public static class ModHex
	{
		private const string ALPHABET = "cbdefghijklnrtuv";

		/// <summary>
		/// Encodes <paramref name="data"/> as ModHex, two characters per byte.
		/// </summary>
		public static string Encode(byte[] data)
		{
			StringBuilder builder = new StringBuilder(data.Length * 2);
			foreach (byte b in data)
			{
				builder.Append(ALPHABET[b >> 4]).Append(ALPHABET[b & 0xF]);
			}

			return builder.ToString();
		}

		/// <summary>
		/// Decodes ModHex text (either case).
		/// </summary>
		/// <exception cref="ModHexEncodingException">The text has an odd length or a character
		/// outside the ModHex alphabet.</exception>
		public static byte[] Decode(string modHex)
		{
			if (modHex.Length % 2 != 0)
			{
				throw new ModHexEncodingException("ModHex text must have an even length: " + modHex.Length);
			}

			byte[] result = new byte[modHex.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = (byte)(Digit(modHex[2 * i]) << 4 | Digit(modHex[2 * i + 1]));
			}

			return result;
		}

		/// <summary>
		/// Pads <paramref name="modHex"/> at the front with <c>c</c> (zero) up to
		/// <paramref name="length"/> characters; longer text is returned unchanged.
		/// </summary>
		public static string FrontPad(string modHex, int length)
		{
			return modHex.PadLeft(length, ALPHABET[0]);
		}

		/// <summary>
		/// Returns <see cref="ModHexClass.YubikeyModHex"/> when every character is ModHex, and
		/// <see cref="ModHexClass.NotModHex"/> otherwise.
		/// </summary>
		public static ModHexClass Classify(string text)
		{
			foreach (char c in text)
			{
				if (ALPHABET.IndexOf(char.ToLowerInvariant(c)) < 0)
				{
					return ModHexClass.NotModHex;
				}
			}

			return ModHexClass.YubikeyModHex;
		}

		private static int Digit(char c)
		{
			int value = ALPHABET.IndexOf(char.ToLowerInvariant(c));
			if (value < 0)
			{
				throw new ModHexEncodingException("Not a ModHex character: " + c);
			}

			return value;
		}
	}
}
