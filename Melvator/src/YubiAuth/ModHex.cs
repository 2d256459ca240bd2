namespace Melvator.YubiAuth
{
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
			return Hex.Encode(data, ALPHABET);
		}

		/// <summary>
		/// Decodes ModHex text (either case).
		/// </summary>
		/// <exception cref="ModHexEncodingException">The text has an odd length or a character
		/// outside the ModHex alphabet.</exception>
		public static byte[] Decode(string modHex)
		{
			return Hex.Decode(modHex, ALPHABET, "ModHex", message => new ModHexEncodingException(message));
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
	}
}
