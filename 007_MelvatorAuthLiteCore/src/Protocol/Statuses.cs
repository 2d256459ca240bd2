namespace Melvator.AuthLite.Protocol
{
	using System.Xml.Serialization;

	/// <summary>
	/// Error codes of <see cref="AuthLiteErrorMessage"/>.
	/// </summary>
	public enum AuthLiteProtocolCodes
	{
		GeneralFailure = 1,
		InvalidMessage = 2,
		CredentialAuthenticationFailure = 3,
	}

	public enum AuthLiteKeyStatus
	{
		Success,
		UnknownPublicId,
		AuthenticationFailure,
	}

	public enum AuthLiteProvisionStatus
	{
		Success,
		BadState,
		UserAssociationMismatch,
		BadOtp,
	}

	public enum AuthLiteProvisionSubType
	{
		/// <summary>
		/// Set up, reset or initialise a token, or update a password hash, as the request's fields say.
		/// </summary>
		None,
		AssociateToken,
		AssociateTokenAndSetPassword,
	}

	/// <summary>
	/// Undefined is taken as Standard. Aggressive allows a replay inside the server's replay window.
	/// </summary>
	public enum AuthLiteValidationStrategy
	{
		Undefined,
		Standard,
		Aggressive,
		OtpOnly,
		MsChapV2,
	}

	public enum AuthLiteValidationStatus
	{
		Success,
		BadOtp,
		ReplayDetected,
		UnknownPublicId,
		NotMyUser,
		[XmlIgnore] Ok = Success,
	}

	/// <summary>
	/// Enterprise users have a password hash in the data store; personal users don't.
	/// </summary>
	public enum AuthLiteUserType
	{
		Personal,
		Enterprise,
	}

	/// <summary>
	/// Which users a hash validation may check: integrated users from the data store, split users
	/// through LSA, or both.
	/// </summary>
	public enum AuthLiteHashValidationUserType
	{
		Integrated,
		Split,
		All,
	}

	/// <summary>
	/// Success is 0, the value LSA reports for a matching hash.
	/// </summary>
	public enum AuthLiteHashValidationStatus
	{
		Success,
		Failure,
		RecordNotFound,
		[XmlIgnore] Good = Success,
		[XmlIgnore] Bad = Failure,
	}

	public enum AuthLiteMsChap2ValidationStatus
	{
		Success,
		Failure,
		[XmlIgnore] Ok = Success,
	}
}
