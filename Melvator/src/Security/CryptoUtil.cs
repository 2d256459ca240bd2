namespace Melvator.Security
{
	using System;
	using System.Security.Cryptography;
	using Melvator.YubiAuth;

	/// <summary>
	/// AES key wrapping and hashing helpers.
	/// </summary>
	public static class CryptoUtil
	{
		/// <summary>
		/// Encrypts a 16-byte AES key under <paramref name="wrappingKey"/> (AES-128-ECB, no padding).
		/// </summary>
		public static byte[] EncryptAesKey(byte[] aesKey, AesKey wrappingKey)
		{
			return TransformBlock(wrappingKey, aesKey, true);
		}

		/// <summary>
		/// Decrypts a key made by <see cref="EncryptAesKey"/>; the result is protected.
		/// </summary>
		public static AesKey DecryptAesKey(byte[] encryptedAesKey, AesKey wrappingKey)
		{
			byte[] clear = TransformBlock(wrappingKey, encryptedAesKey, false);
			try
			{
				return new AesKey(clear);
			}
			finally
			{
				Array.Clear(clear, 0, clear.Length);
			}
		}

		/// <summary>
		/// The MD5 hash of <paramref name="data"/> as lower-case hex.
		/// </summary>
		public static string ComputeMd5HashString(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
			{
				return Hex.Encode(md5.ComputeHash(data));
			}
		}

		/// <summary>
		/// AES-128-ECB without padding of whole 16-byte blocks.
		/// </summary>
		internal static byte[] TransformBlock(AesKey key, byte[] data, bool encrypt)
		{
			byte[] keyBytes = key.GetClearCopy();
			try
			{
				using (Aes aes = Aes.Create())
				{
					aes.Mode = CipherMode.ECB;
					aes.Padding = PaddingMode.None;
					using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(keyBytes, null) : aes.CreateDecryptor(keyBytes, null))
					{
						return transform.TransformFinalBlock(data, 0, data.Length);
					}
				}
			}
			finally
			{
				Array.Clear(keyBytes, 0, keyBytes.Length);
			}
		}
	}
}
