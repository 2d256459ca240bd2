/*
 * Round-trip and rejection checks for ModHex decoding, front padding and classification.
 */
namespace Melvator.YubiAuth.Tests
{
	using NUnit.Framework;

	[TestFixture]
	public class ModHexTests
	{
		[Test]
		public void FrontPaddedOtpDecodesWithZeroPadding()
		{
			// Padding gives ccccvvbc; with c as 0, v as f and b as 1, the pairs decode to 00 00 FF
			// 10.
			byte[] bytes = ModHex.Decode(ModHex.FrontPad("vvbc", 8));
			Assert.AreEqual(new byte[] { 0, 0, 0xFF, 0x10 }, bytes);
			Assert.AreEqual("ccccvvbc", ModHex.Encode(bytes));
		}

		[Test]
		public void BadCharactersOrOddLengthFailToDecode()
		{
			// The a is outside the alphabet, and the next call has an odd length.
			Assert.Throws<ModHexEncodingException>(() => ModHex.Decode("cbda"));
			Assert.Throws<ModHexEncodingException>(() => ModHex.Decode("cbd"));
			Assert.AreEqual(ModHexClass.NotModHex, ModHex.Classify("cbda"));
			Assert.AreEqual(ModHexClass.YubikeyModHex, ModHex.Classify("cbdefghijklnrtuv"));
		}
	}
}
