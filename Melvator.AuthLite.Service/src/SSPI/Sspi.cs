/*
 * Defines byte-sized EAP message codes and request/response types, and the 16-bit NTLM
 * attribute-pair type identifiers. Each value is fixed explicitly, so the enums cast directly to
 * and from raw protocol fields.
 */
using System;
using System.Security.Cryptography;

namespace Melvator.AuthLite.SSPI
{
    public enum EapMessageCode : byte
    {
        Request = 1,
        Response = 2,
        Success = 3,
        Failure = 4
    }

    public enum EapRequestResponseType : byte
    {
        Identity = 1,
        Notification = 2,
        Nak = 3,
        Md5Challenge = 4,
        OneTimePassword = 5,
        GenericTokenCard = 6,
        ExpandedTypes = 254,
        Experimental = 255
    }

    internal enum NtlmPairType : ushort
    {
        EOL = 0x0000,
        NetBiosComputerName = 0x0001,
        NetBiosDomainName = 0x0002,
        DnsComputerName = 0x0003,
        DnsDomainName = 0x0004,
        DnsTreeName = 0x0005,
        Flags = 0x0006,
        Timestamp = 0x0007,
        Restrictions = 0x0008,
        TargetName = 0x0009,
        ChannelBindings = 0x000a
    }


}
