namespace Melvator.Security
{
	using System;

	/// <summary>
	/// A clear copy of <see cref="ProtectedBytes"/>, wiped when disposed.
	/// </summary>
	public class UnprotectedBytes : IDisposable
	{
		private readonly byte[] data;

		internal UnprotectedBytes(byte[] data)
		{
			this.data = data;
		}

		/// <summary>
		/// The clear bytes.
		/// </summary>
		public byte[] Data
		{
			get { return this.data; }
		}

		public void Dispose()
		{
			Array.Clear(this.data, 0, this.data.Length);
		}
	}
}
