/*
 * NUnit checks of AuthUtil: user name splitting, splitting a 64-character ModHex OTP from the
 * password after it, and the NT hash of a known password.
 */
namespace Melvator.Util.Tests
{
	using Melvator.YubiAuth;
	using NUnit.Framework;

	[TestFixture]
	public class AuthUtilTests
	{
		/// <summary>
		/// In the last case the domain before the backslash is empty, so ParseUsername turns it
		/// into null.
		/// </summary>
		[TestCase(@"CORP\bob", "CORP", "bob")]
		[TestCase("bob@corp.example", "corp.example", "bob")]
		[TestCase("bob", null, "bob")]
		[TestCase(@"\bob", null, "bob")]
		public void ParseUsernameForms(string fullName, string expectedDomain, string expectedUser)
		{
			string domain;
			string user;
			AuthUtil.ParseUsername(fullName, out domain, out user);
			Assert.AreEqual(expectedDomain, domain);
			Assert.AreEqual(expectedUser, user);
		}

		[Test]
		public void CombinedOtpAndPasswordSplit()
		{
			// 32 + 16 + 16 gives 64 ModHex characters, exactly where the parser cuts the OTP.
			string otp = new string('c', 32) + "dteifhkjnlrubvgt" + "ccccccccccccccbb";
			string extractedOtp;
			string password;

			Assert.IsTrue(AuthUtil.TryParseCombinedTwoFactorString(otp + "S3cret!", out extractedOtp, out password));
			Assert.AreEqual(otp, extractedOtp);
			Assert.AreEqual("S3cret!", password);

			// With no password after the OTP the length is not above 64, so parsing fails.
			Assert.IsFalse(AuthUtil.TryParseCombinedTwoFactorString(otp, out extractedOtp, out password));
			// The leading x puts a non-ModHex character into the first 64, and failure leaves the
			// outputs null.
			Assert.IsFalse(AuthUtil.TryParseCombinedTwoFactorString("x" + otp + "pw", out extractedOtp, out password));
			Assert.IsNull(password);
		}

		[Test]
		public void NtPasswordHashOfKnownPassword()
		{
			Assert.AreEqual("88323d4fbf6258dd0f1e22eb939a2da0", Hex.Encode(AuthUtil.NtPasswordHash("password")));
		}
	}
}
