namespace Melvator.Security
{
	using System;
	using System.Security.Cryptography;

	/// <summary>
	/// Bytes kept scrambled in memory: XORed with a random pad made once per process.
	/// </summary>
	/// <remarks>
	/// <c>ProtectedMemory</c> is not supported on every platform; the pad works everywhere.
	/// The same scheme protects <see cref="AesKey"/>, so <see cref="ProtectedData"/> can seed a
	/// <see cref="ProtectedAesKey"/> that is already protected.
	/// </remarks>
	public class ProtectedBytes : IDisposable
	{
		private static readonly byte[] pad = NewPad();

		private byte[] protectedData;

		/// <param name="data">The bytes to keep; they are copied.</param>
		/// <param name="alreadyProtected">True when <paramref name="data"/> is already scrambled.</param>
		public ProtectedBytes(byte[] data, bool alreadyProtected)
		{
			this.protectedData = (byte[])data.Clone();
			if (!alreadyProtected)
			{
				Scramble(this.protectedData);
			}
		}

		/// <summary>
		/// The scrambled bytes.
		/// </summary>
		public byte[] ProtectedData
		{
			get { return this.protectedData; }
		}

		/// <summary>
		/// Gives a clear copy of the bytes; the caller disposes <paramref name="data"/>.
		/// </summary>
		public void GetWorkingData(out UnprotectedBytes data)
		{
			byte[] clear = (byte[])this.protectedData.Clone();
			Scramble(clear);
			data = new UnprotectedBytes(clear);
		}

		public void Dispose()
		{
			if (this.protectedData != null)
			{
				Array.Clear(this.protectedData, 0, this.protectedData.Length);
			}
		}

		/// <summary>
		/// Scrambles clear bytes, or unscrambles scrambled ones, in place.
		/// </summary>
		internal static void Scramble(byte[] data)
		{
			for (int i = 0; i < data.Length; i++)
			{
				data[i] ^= pad[i % pad.Length];
			}
		}

		private static byte[] NewPad()
		{
			byte[] bytes = new byte[64];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}

			return bytes;
		}
	}
}
