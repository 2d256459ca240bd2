namespace Melvator.YubiAuth.Tests
{
	using System;
	using System.Security.Cryptography;
	using Melvator.Security;
	using Melvator.Util;
	using NUnit.Framework;

	[TestFixture]
	public class YubiTokenDecoderTests
	{
		private static readonly byte[] AES_KEY = Hex.Decode("2b7e151628aed2a6abf7158809cf4f3c");
		private static readonly byte[] PUBLIC_ID = Hex.Decode("00000000000000000000ba9876543210");

		/// <summary>
		/// A Yubico OTP: the 14 <paramref name="token"/> bytes (UID, use counter, timestamp, session
		/// use, random) with their CRC-16 complement (LE), encrypted with the <paramref name="aesKey"/>
		/// after the <paramref name="publicId"/>. The service tests make their devices' OTPs with it.
		/// </summary>
		internal static byte[] MakeOtp(byte[] aesKey, byte[] publicId, byte[] token)
		{
			token = (byte[])token.Clone();
			int crc = 0xFFFF;
			for (int i = 0; i < 14; i++)
			{
				crc ^= token[i];
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 1) != 0 ? crc >> 1 ^ 0x8408 : crc >> 1;
				}
			}

			token[14] = (byte)~crc;
			token[15] = (byte)(~crc >> 8);
			byte[] otp = new byte[32];
			Buffer.BlockCopy(publicId, 0, otp, 0, 16);
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				aes.CreateEncryptor(aesKey, null).TransformBlock(token, 0, 16, otp, 16);
			}

			return otp;
		}

		/// <summary>
		/// UID 010203040506, use counter 0x0102 (LE), timestamp 0x0a0b0c (LE), session use 7, random.
		/// </summary>
		private static byte[] MakeOtp()
		{
			return MakeOtp(AES_KEY, PUBLIC_ID, Hex.Decode("0102030405060201" + "0c0b0a" + "07" + "beef" + "0000"));
		}

		/// <summary>
		/// The validation handler's path: the stored key is wrapped under the public ID, which
		/// unwraps it from the split OTP's protected bytes, and the token decodes to its fields.
		/// </summary>
		[Test]
		public void OtpDecodesToCountersAndPrivateId()
		{
			byte[] storedKey = CryptoUtil.EncryptAesKey(AES_KEY, new AesKey(PUBLIC_ID));

			ProtectedBytes publicId;
			byte[] encrypted;
			YubiTokenDecoder.SplitYubiString(new ProtectedBytes(MakeOtp(), false), out publicId, out encrypted);
			AesKey key = CryptoUtil.DecryptAesKey(storedKey, new ProtectedAesKey(publicId.ProtectedData, true));

			using (YubiToken token = new YubiTokenDecoder(key, true).Decode("id", encrypted))
			{
				UnprotectedYubiToken fields;
				token.OtpData.GetWorkingData(out fields);
				Assert.AreEqual(0x0201, fields.sessionCounter);
				Assert.AreEqual(7, fields.useCounter);
				Assert.AreEqual(0x0a0b0c, fields.timestamp);
				byte[] uid = new byte[6];
				Array.Copy(ByteUtil.GetBytes(fields.uniqueId), 2, uid, 0, 6);
				Assert.AreEqual(Hex.Decode("010203040506"), uid);
			}
		}

		[Test]
		public void TamperedOrMisSizedOtpFailsToDecode()
		{
			byte[] otp = MakeOtp();
			otp[20] ^= 1;
			ProtectedBytes publicId;
			byte[] encrypted;
			YubiTokenDecoder.SplitYubiString(new ProtectedBytes(otp, false), out publicId, out encrypted);
			Assert.Throws<YubiDecodeException>(() => new YubiTokenDecoder(new AesKey(AES_KEY), true).Decode("id", encrypted));

			Assert.Throws<YubiDecodeException>(() => YubiTokenDecoder.SplitYubiString(new ProtectedBytes(new byte[31], false), out publicId, out encrypted));
		}
	}
}
