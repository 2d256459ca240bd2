namespace Melvator.Security
{
	using System;

	/// <summary>
	/// An AES-128 key whose bytes stay scrambled (as <see cref="ProtectedBytes"/> scrambles them)
	/// except between <see cref="Unprotect"/> and <see cref="Protect"/>.
	/// </summary>
	public class AesKey : IDisposable
	{
		private byte[] keyBytes;
		private bool isProtected;

		/// <param name="keyBytes">The clear key; it is copied.</param>
		public AesKey(byte[] keyBytes)
			: this(keyBytes, false)
		{
		}

		/// <param name="keyBytes">The key; it is copied.</param>
		/// <param name="alreadyProtected">True when <paramref name="keyBytes"/> is already scrambled.</param>
		protected AesKey(byte[] keyBytes, bool alreadyProtected)
		{
			this.keyBytes = (byte[])keyBytes.Clone();
			if (!alreadyProtected)
			{
				ProtectedBytes.Scramble(this.keyBytes);
			}

			this.isProtected = true;
		}

		/// <summary>
		/// The clear key bytes (not a copy).
		/// </summary>
		/// <exception cref="InvalidOperationException">The key is protected.</exception>
		public byte[] KeyBytes
		{
			get
			{
				if (this.isProtected)
				{
					throw new InvalidOperationException("The key is protected; call Unprotect first.");
				}

				return this.keyBytes;
			}
		}

		/// <summary>
		/// Puts the key bytes in clear until <see cref="Protect"/>.
		/// </summary>
		public void Unprotect()
		{
			lock (this)
			{
				if (this.isProtected)
				{
					ProtectedBytes.Scramble(this.keyBytes);
					this.isProtected = false;
				}
			}
		}

		/// <summary>
		/// Scrambles the key bytes again.
		/// </summary>
		public void Protect()
		{
			lock (this)
			{
				if (!this.isProtected)
				{
					ProtectedBytes.Scramble(this.keyBytes);
					this.isProtected = true;
				}
			}
		}

		public void Dispose()
		{
			Array.Clear(this.keyBytes, 0, this.keyBytes.Length);
		}

		/// <summary>
		/// A clear copy of the key whatever its state; the caller wipes it.
		/// </summary>
		internal byte[] GetClearCopy()
		{
			lock (this)
			{
				byte[] copy = (byte[])this.keyBytes.Clone();
				if (this.isProtected)
				{
					ProtectedBytes.Scramble(copy);
				}

				return copy;
			}
		}
	}
}
