namespace Melvator.YubiAuth
{
	using Melvator.Security;

	/// <summary>
	/// A decrypted 16-byte token kept scrambled; <see cref="GetWorkingData"/> hands out its fields.
	/// </summary>
	public class ProtectedYubiToken : ProtectedBytes
	{
		internal ProtectedYubiToken(byte[] token)
			: base(token, false)
		{
		}

		/// <summary>
		/// Gives the token's fields in clear; the caller disposes <paramref name="token"/>.
		/// </summary>
		public void GetWorkingData(out UnprotectedYubiToken token)
		{
			UnprotectedBytes bytes;
			base.GetWorkingData(out bytes);
			using (bytes)
			{
				token = new UnprotectedYubiToken(bytes.Data);
			}
		}
	}
}
