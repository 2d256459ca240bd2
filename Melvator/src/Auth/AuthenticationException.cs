namespace Melvator.AuthLite.Auth
{
	using System;

	/// <summary>
	/// The request's credentials or identity could not be accepted.
	/// </summary>
	public class AuthenticationException : Exception
	{
		public AuthenticationException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// No key is stored for the OTP's public ID.
	/// </summary>
	public class UnknownPublicIdException : AuthenticationException
	{
		public UnknownPublicIdException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// The OTP's counter is not above the stored one.
	/// </summary>
	public class ReplayException : AuthenticationException
	{
		public ReplayException()
			: base("OTP replay detected.")
		{
		}
	}
}
