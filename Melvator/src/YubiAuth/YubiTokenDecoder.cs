namespace Melvator.YubiAuth
{
	using System;
	using Melvator.Security;

	/// <summary>
	/// Decrypts and checks the token part of an OTP with a device's AES key.
	/// </summary>
	/// <remarks>
	/// The OTP bytes (32) are the public ID (16, front-padded with zeros) followed by the
	/// AES-128-ECB encrypted token (16): private UID (6), use counter (2), timestamp (3),
	/// session use (1), random (2) and CRC-16 (2).
	/// </remarks>
	public class YubiTokenDecoder
	{
		private const int PART_LENGTH = 16;
		private const ushort CRC_RESIDUAL = 0xF0B8;

		private readonly AesKey key;
		private readonly bool disposeKey;

		/// <param name="key">The device's AES key.</param>
		/// <param name="disposeKey">True to dispose <paramref name="key"/> once a token has been
		/// decoded.</param>
		public YubiTokenDecoder(AesKey key, bool disposeKey)
		{
			this.key = key;
			this.disposeKey = disposeKey;
		}

		/// <summary>
		/// Splits a 32-byte OTP into its public ID (kept protected) and its encrypted token.
		/// </summary>
		/// <exception cref="YubiDecodeException">The OTP is not 32 bytes.</exception>
		public static void SplitYubiString(ProtectedBytes otp, out ProtectedBytes publicId, out byte[] encryptedToken)
		{
			UnprotectedBytes clear;
			otp.GetWorkingData(out clear);
			using (clear)
			{
				if (clear.Data.Length != 2 * PART_LENGTH)
				{
					throw new YubiDecodeException("The OTP must be 32 bytes, was " + clear.Data.Length);
				}

				byte[] id = new byte[PART_LENGTH];
				Buffer.BlockCopy(clear.Data, 0, id, 0, PART_LENGTH);
				publicId = new ProtectedBytes(id, false);
				Array.Clear(id, 0, id.Length);
				encryptedToken = new byte[PART_LENGTH];
				Buffer.BlockCopy(clear.Data, PART_LENGTH, encryptedToken, 0, PART_LENGTH);
			}
		}

		/// <summary>
		/// Gives a stored public ID in the lower-case hex form of
		/// <see cref="CryptoUtil.ComputeMd5HashString"/>.
		/// </summary>
		/// <param name="publicId">The public ID hash in hex.</param>
		/// <param name="trim">True to remove surrounding white space as well.</param>
		public static string NormalizePublicId(string publicId, bool trim)
		{
			if (publicId == null)
			{
				return null;
			}

			return (trim ? publicId.Trim() : publicId).ToLowerInvariant();
		}

		/// <summary>
		/// Decrypts <paramref name="encryptedToken"/> and checks its CRC.
		/// </summary>
		/// <param name="publicIdHash">The public ID hash of the device, for messages.</param>
		/// <param name="encryptedToken">The 16 encrypted token bytes.</param>
		/// <exception cref="YubiDecodeException">The token is not 16 bytes or fails its CRC.</exception>
		public YubiToken Decode(string publicIdHash, byte[] encryptedToken)
		{
			if (encryptedToken == null || encryptedToken.Length != PART_LENGTH)
			{
				throw new YubiDecodeException("The encrypted token must be 16 bytes: " + publicIdHash);
			}

			byte[] token = CryptoUtil.TransformBlock(this.key, encryptedToken, false);
			try
			{
				if (Crc16(token) != CRC_RESIDUAL)
				{
					throw new YubiDecodeException("The token failed its CRC check: " + publicIdHash);
				}

				return new YubiToken(new ProtectedYubiToken(token));
			}
			finally
			{
				Array.Clear(token, 0, token.Length);
				if (this.disposeKey)
				{
					this.key.Dispose();
				}
			}
		}

		/// <summary>
		/// CRC-16 (ISO 13239, reflected polynomial 0x8408, initial 0xFFFF). Over a token that
		/// carries its own complemented CRC the result is the residual 0xF0B8.
		/// </summary>
		private static ushort Crc16(byte[] data)
		{
			int crc = 0xFFFF;
			foreach (byte b in data)
			{
				crc ^= b;
				for (int i = 0; i < 8; i++)
				{
					crc = (crc & 1) != 0 ? crc >> 1 ^ 0x8408 : crc >> 1;
				}
			}

			return (ushort)crc;
		}
	}
}
