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
		AuthenticationFailure,
		UnknownPublicId,
		Success,
	}

	public enum AuthLiteProvisionStatus
	{
		BadState,
		UserAssociationMismatch,
		BadOtp,
		Success,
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

	/// <summary>
	/// As in every status here, the default (0) is a failure, so a status never set never reads as
	/// success.
	/// </summary>
	public enum AuthLiteValidationStatus
	{
		BadOtp,
		ReplayDetected,
		UnknownPublicId,
		NotMyUser,
		Success,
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

	public enum AuthLiteHashValidationStatus
	{
		Failure,
		Success,
		RecordNotFound,
		[XmlIgnore] Good = Success,
		[XmlIgnore] Bad = Failure,
	}

	public enum AuthLiteMsChap2ValidationStatus
	{
		Failure,
		Success,
		[XmlIgnore] Ok = Success,
	}
}
