namespace Melvator.Util
{
	using System.Text;
	using Melvator.YubiAuth;
	using Mono.Security.Cryptography;

	/// <summary>
	/// User name, combined OTP+password and NT hash helpers.
	/// </summary>
	public static class AuthUtil
	{
		/// <summary>
		/// The length of a front-padded ModHex OTP.
		/// </summary>
		private const int OTP_LENGTH = 64;

		/// <summary>
		/// Splits <c>DOMAIN\user</c> or <c>user@domain</c>; a bare <c>user</c> (or an empty domain
		/// part) gives a null <paramref name="domain"/>. Null gives nulls.
		/// </summary>
		public static void ParseUsername(string fullName, out string domain, out string username)
		{
			domain = null;
			username = fullName;
			if (fullName == null)
			{
				return;
			}

			int slash = fullName.IndexOf('\\');
			int at = fullName.LastIndexOf('@');
			if (slash >= 0)
			{
				domain = fullName.Substring(0, slash);
				username = fullName.Substring(slash + 1);
			}
			else if (at >= 0)
			{
				domain = fullName.Substring(at + 1);
				username = fullName.Substring(0, at);
			}

			if (domain == string.Empty)
			{
				domain = null;
			}
		}

		/// <summary>
		/// Splits a 64-character ModHex OTP followed by a (non-empty) password.
		/// </summary>
		/// <returns>False, with null outputs, when <paramref name="combined"/> is not of that form.</returns>
		public static bool TryParseCombinedTwoFactorString(string combined, out string otp, out string password)
		{
			otp = null;
			password = null;
			if (combined == null || combined.Length <= OTP_LENGTH
				|| ModHex.Classify(combined.Substring(0, OTP_LENGTH)) != ModHexClass.YubikeyModHex)
			{
				return false;
			}

			otp = combined.Substring(0, OTP_LENGTH);
			password = combined.Substring(OTP_LENGTH);
			return true;
		}

		/// <summary>
		/// The NT hash: MD4 of the UTF-16LE <paramref name="password"/>.
		/// </summary>
		public static byte[] NtPasswordHash(string password)
		{
			return NtPasswordHash(Encoding.Unicode.GetBytes(password));
		}

		/// <summary>
		/// MD4 of <paramref name="password"/> (given a hash, the hash of the hash).
		/// </summary>
		public static byte[] NtPasswordHash(byte[] password)
		{
			using (MD4 md4 = MD4.Create())
			{
				return md4.ComputeHash(password);
			}
		}
	}
}
