/*
 * Pulls the peer identity out of a raw EAP packet. The first five bytes give the code, identifier,
 * two-byte length and type. The rest is decoded as ASCII only for a Response of type Identity
 * whose declared length equals the array length. Every other case returns false with identity
 * null, after debug logging, and a null array throws ArgumentNullException.
 */
using System;
using log4net;
using Melvator.Util;

namespace Melvator.AuthLite.SSPI
{
    /// <summary>
    /// An EAP message.
    /// </summary>
    public class EapMessage
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(EapMessage));

        /// <summary>
        /// Parses the identity message.  This is an EAP Response carrying an Identity type
        /// followed by the identity string.
        /// </summary>
        public static bool TryParseIdentity(byte[] eapMessageData, out String identity)
        {
            if(eapMessageData == null)
            {
                throw new ArgumentNullException("eapMessageData");
            }

            bool foundIdentity;

            foundIdentity = false;
            identity = null;

            // Five bytes are the header that the later reads index into, so shorter input is
            // rejected before any of them.
            if (eapMessageData.Length < 5)
            {
                log.DebugFormat("EAP message was too short: {0}", eapMessageData.Length);
            }
            else
            {
                EapMessageCode code = (EapMessageCode) eapMessageData[ 0 ];

                // byte[1] is 'Identifier'(basically a counter)
                byte id = eapMessageData[1];
                log.DebugFormat("EAP Code: {0}; Identifier: {1}", code, id);
                if (code == EapMessageCode.Response)
                {
                    // Bytes 2 and 3 carry the length in network byte order, so 0x00, 0x0A reads as
                    // 10.
                    ushort length = ( ushort )NetUtil.NetworkToHostOrder( BitConverter.ToInt16(eapMessageData, 2) );
                    log.DebugFormat("Length: {0}; Actual Length: {1}", length, eapMessageData.Length);

                    // The declared length must match the actual length of the message.
                    if (length == eapMessageData.Length)
                    {
                        EapRequestResponseType type = (EapRequestResponseType) eapMessageData[4];
                        log.DebugFormat("Request/Response Type: {0}", type);

                        if (type == EapRequestResponseType.Identity)
                        {
                            log.Debug("Decoding identity string.");
                            // For a 12-byte packet, 7 identity characters are read starting at
                            // offset 5.
                            identity = System.Text.Encoding.ASCII.GetString(eapMessageData, 5, length - 5);
                            foundIdentity = true;
                        }
                    }
                }
            }

            return foundIdentity;
        }
    }
}
