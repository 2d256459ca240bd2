namespace Melvator.Security
{
	/// <summary>
	/// An <see cref="AesKey"/> that may be made from bytes already scrambled, such as
	/// <see cref="ProtectedBytes.ProtectedData"/>.
	/// </summary>
	public class ProtectedAesKey : AesKey
	{
		/// <param name="keyBytes">The key; it is copied.</param>
		/// <param name="alreadyProtected">True when <paramref name="keyBytes"/> is already scrambled.</param>
		public ProtectedAesKey(byte[] keyBytes, bool alreadyProtected)
			: base(keyBytes, alreadyProtected)
		{
		}
	}
}
