namespace Melvator.AuthLite.AccessControl
{
	/// <summary>
	/// The result of checking whether a user may sign in without AuthLite.
	/// </summary>
	public enum AccessCheckStatus
	{
		/// <summary>
		/// The user is not listed: both factors are required.
		/// </summary>
		ContinueProcessingRadius,

		/// <summary>
		/// The user may bypass AuthLite.
		/// </summary>
		DoNotContinueProcessingRadius,

		/// <summary>
		/// A deny entry matched the user.
		/// </summary>
		RejectRadiusRequest,
	}
}
