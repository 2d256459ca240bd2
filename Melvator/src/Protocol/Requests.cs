namespace Melvator.AuthLite.Protocol
{
	using System.Collections.Generic;

	public class AuthLiteKeyRequest
	{
		public byte[] PublicId { get; set; }

		public string Username { get; set; }

		public string Domain { get; set; }
	}

	public class AuthLiteKeyResponse
	{
		public AuthLiteKeyStatus Status { get; set; }

		public byte[] AesKey { get; set; }
	}

	public class AuthLiteSettingsRequest
	{
		public string SettingName { get; set; }
	}

	public class AuthLiteSettingsResponse
	{
		public string SettingName { get; set; }

		public string SettingValue { get; set; }
	}

	public class AuthLiteProvisionRequest
	{
		public AuthLiteProvisionSubType SubType { get; set; }

		public byte[] PublicId { get; set; }

		public string Username { get; set; }

		public string Domain { get; set; }

		public byte[] AesKey { get; set; }

		/// <summary>
		/// The key that wraps the AES key; the public ID when absent.
		/// </summary>
		public byte[] AesProtectionKey { get; set; }

		/// <summary>
		/// The new wrapping key when all of a user's keys are re-protected.
		/// </summary>
		public byte[] UpdateAesProtectionKey { get; set; }

		public byte[] Otp { get; set; }

		public byte[] PasswordHash { get; set; }
	}

	public class AuthLiteProvisionResponse
	{
		public AuthLiteProvisionStatus Status { get; set; }

		public byte[] PrivateId { get; set; }
	}

	public class AuthLiteValidationRequest
	{
		/// <summary>
		/// The 32 OTP bytes: public ID and encrypted token.
		/// </summary>
		public byte[] Otp { get; set; }

		public AuthLiteValidationStrategy Strategy { get; set; }

		public byte[] AesProtectionKey { get; set; }
	}

	public class AuthLiteValidationResponse
	{
		public AuthLiteValidationStatus Status { get; set; }

		public string Username { get; set; }

		public string Domain { get; set; }

		public byte[] PrivateId { get; set; }

		public AuthLiteUserType UserType { get; set; }
	}

	public class AuthLiteHashValidationRequest
	{
		public string Username { get; set; }

		public string Domain { get; set; }

		/// <summary>
		/// The NT hash of the password.
		/// </summary>
		public byte[] PasswordHash { get; set; }

		public AuthLiteHashValidationUserType ValidateUserType { get; set; }
	}

	public class AuthLiteHashValidationResponse
	{
		public AuthLiteHashValidationStatus Status { get; set; }

		public string Domain { get; set; }
	}

	public class AuthLiteMsChap2ValidationRequest
	{
		public string Username { get; set; }

		public string Domain { get; set; }

		/// <summary>
		/// The OTP text the client typed as user name; MS-CHAPv2 hashes it into the challenge.
		/// </summary>
		public string Otp { get; set; }

		public byte[] AuthenticatorChallenge { get; set; }

		public byte[] PeerChallenge { get; set; }

		public byte[] NtResponse { get; set; }
	}

	public class AuthLiteMsChap2ValidationResponse
	{
		public AuthLiteMsChap2ValidationStatus Status { get; set; }

		public byte[] PasswordHash { get; set; }

		public byte[] AuthenticatorResponse { get; set; }

		public byte[] MppeSendingKey { get; set; }

		public byte[] MppeReceivingKey { get; set; }
	}

	public class AuthLiteNtlmValidationRequest
	{
		public string Username { get; set; }

		public string Domain { get; set; }

		/// <summary>
		/// The names the client computed its response with.
		/// </summary>
		public string ClientUsername { get; set; }

		public string ClientDomain { get; set; }

		/// <summary>
		/// The NT hash to use when the data store holds none for the user.
		/// </summary>
		public byte[] PasswordHash { get; set; }

		public byte[] AuthenticatorChallenge { get; set; }

		public byte[] PeerChallenge { get; set; }

		public byte[] PeerResponse { get; set; }

		/// <summary>
		/// Target info pairs the NTLMv2 response must carry with these values.
		/// </summary>
		public List<NtlmTargetInfoPair> TargetInfoPairs { get; set; } = new List<NtlmTargetInfoPair>();
	}

	public class NtlmTargetInfoPair
	{
		/// <summary>
		/// The NTLM AV_PAIR identifier.
		/// </summary>
		public int PairType { get; set; }

		public string PairValue { get; set; }
	}

	public class AuthLiteNtlmValidationResponse
	{
		public AuthLiteHashValidationStatus Status { get; set; }

		public byte[] UserSessionKey { get; set; }
	}
}
