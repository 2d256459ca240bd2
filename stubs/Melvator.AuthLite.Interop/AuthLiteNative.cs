// Stand-in for the native AuthLite helper that adds the OTP's private ID to a Windows password,
// so that the AuthLite LSA package can tell a two-factor sign-in from a plain one.
namespace Melvator.AuthLite.Interop
{
	using Melvator.YubiAuth;

	public static class AuthLiteNative
	{
		private const uint ERROR_INVALID_PARAMETER = 87;

		/// <summary>
		/// Appends the private ID, in lower-case hex, to the password. Returns 0, or a Win32 error
		/// code when an argument is missing.
		/// </summary>
		public static uint AugmentPassword(string password, byte[] privateId, out string augmentedPassword)
		{
			augmentedPassword = null;
			if (password == null || privateId == null)
			{
				return ERROR_INVALID_PARAMETER;
			}
			augmentedPassword = password + Hex.Encode(privateId);
			return 0;
		}
	}
}
