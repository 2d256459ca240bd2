namespace Melvator.YubiAuth
{
	using System;

	/// <summary>
	/// The fields of a decrypted Yubico OTP token, in clear until disposed.
	/// </summary>
	public class UnprotectedYubiToken : IDisposable
	{
		/// <summary>
		/// The 6-byte private UID (token bytes 0..5), big-endian in the low 48 bits.
		/// </summary>
		public long uniqueId;

		/// <summary>
		/// Token bytes 6..7 (the device's use counter, stored little-endian) read big-endian.
		/// </summary>
		public int sessionCounter;

		/// <summary>
		/// The 24-bit timestamp (token bytes 8..10, little-endian).
		/// </summary>
		public long timestamp;

		/// <summary>
		/// Token byte 11: the uses within this power-up session.
		/// </summary>
		public int useCounter;

		internal UnprotectedYubiToken(byte[] token)
		{
			for (int i = 0; i < 6; i++)
			{
				this.uniqueId = this.uniqueId << 8 | token[i];
			}

			this.sessionCounter = token[6] << 8 | token[7];
			this.timestamp = token[8] | token[9] << 8 | token[10] << 16;
			this.useCounter = token[11];
		}

		/// <summary>
		/// Clears the fields.
		/// </summary>
		public void Dispose()
		{
			this.uniqueId = 0;
			this.sessionCounter = 0;
			this.timestamp = 0;
			this.useCounter = 0;
		}
	}
}
