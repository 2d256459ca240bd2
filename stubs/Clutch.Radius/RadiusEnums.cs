// Stands in for the Clutch RADIUS library: the codes and attribute numbers of RFC 2865/2548 that AuthLite uses.
namespace Clutch.Radius.Common
{
	/// <summary>RADIUS packet codes (RFC 2865 section 3).</summary>
	public enum RadiusCodeType : byte
	{
		AccessRequest = 1,
		AccessAccept = 2,
		Accept = AccessAccept,
		AccessReject = 3
	}

	/// <summary>RADIUS attribute types (RFC 2865 section 5).</summary>
	public enum RadiusAttributeType : byte
	{
		UserName = 1,
		UserPassword = 2,
		ServiceType = 6,
		FramedProtocol = 7,
		ReplyMessage = 18,
		VendorSpecific = 26,
		ProxyState = 33,
		NasPortType = 61,
		MessageAuthenticator = 80
	}

	/// <summary>SMI network management private enterprise codes.</summary>
	public enum VendorId
	{
		Microsoft = 311
	}

	/// <summary>Values of MS-MPPE-Encryption-Policy (RFC 2548 section 2.4.4).</summary>
	public enum MppeEncryptionPolicy
	{
		EncryptionRequired = 2
	}
}
