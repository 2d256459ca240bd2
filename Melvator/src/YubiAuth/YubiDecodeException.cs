namespace Melvator.YubiAuth
{
	using System;

	/// <summary>
	/// Thrown when an OTP is malformed or its token fails the CRC check.
	/// </summary>
	[Serializable]
	public class YubiDecodeException : Exception
	{
		public YubiDecodeException(string message)
			: base(message)
		{
		}
	}
}
