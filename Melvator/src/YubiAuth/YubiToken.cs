namespace Melvator.YubiAuth
{
	using System;

	/// <summary>
	/// A decoded OTP whose token passed its CRC check.
	/// </summary>
	public class YubiToken : IDisposable
	{
		private readonly ProtectedYubiToken otpData;

		internal YubiToken(ProtectedYubiToken otpData)
		{
			this.otpData = otpData;
		}

		/// <summary>
		/// The decrypted token, kept scrambled.
		/// </summary>
		public ProtectedYubiToken OtpData
		{
			get { return this.otpData; }
		}

		public void Dispose()
		{
			this.otpData.Dispose();
		}
	}
}
