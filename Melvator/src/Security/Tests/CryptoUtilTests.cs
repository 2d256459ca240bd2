namespace Melvator.Security.Tests
{
	using Melvator.YubiAuth;
	using NUnit.Framework;

	[TestFixture]
	public class CryptoUtilTests
	{
		/// <summary>
		/// FIPS-197 appendix C.1: the wrap is a single AES-128 block, and unwrapping gives the key back.
		/// </summary>
		[Test]
		public void AesKeyWrapRoundTrip()
		{
			byte[] key = Hex.Decode("00112233445566778899aabbccddeeff");
			AesKey wrappingKey = new AesKey(Hex.Decode("000102030405060708090a0b0c0d0e0f"));

			byte[] wrapped = CryptoUtil.EncryptAesKey(key, wrappingKey);
			Assert.AreEqual("69c4e0d86a7b0430d8cdb78070b4c55a", Hex.Encode(wrapped));

			using (AesKey unwrapped = CryptoUtil.DecryptAesKey(wrapped, wrappingKey))
			{
				unwrapped.Unprotect();
				Assert.AreEqual(key, unwrapped.KeyBytes);
			}
		}

		/// <summary>
		/// Stores look keys up by the public ID hash; a hash given in upper case normalizes to the
		/// form the handlers compute.
		/// </summary>
		[Test]
		public void PublicIdHashMatchesNormalizedForm()
		{
			string hash = CryptoUtil.ComputeMd5HashString(new byte[] { (byte)'a', (byte)'b', (byte)'c' });
			Assert.AreEqual("900150983cd24fb0d6963f7d28e17f72", hash);
			Assert.AreEqual(hash, YubiTokenDecoder.NormalizePublicId(" 900150983CD24FB0D6963F7D28E17F72", true));
		}
	}
}
