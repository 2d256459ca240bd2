namespace Melvator.YubiAuth
{
	using System;

	/// <summary>
	/// Thrown when text can't be decoded as ModHex.
	/// </summary>
	[Serializable]
	public class ModHexEncodingException : Exception
	{
		public ModHexEncodingException(string message)
			: base(message)
		{
		}
	}
}
