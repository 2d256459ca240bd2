/*
 * Static helpers for RADIUS packets: reading, requiring and replacing attributes, hiding passwords
 * and MPPE keys with an MD5-keyed XOR stream, picking key salts, computing a response
 * authenticator and dumping a packet as text. The password and MPPE key methods all go through
 * Encipher, which works on whole 16-byte blocks. EncryptPassword, DecryptPassword and
 * EncryptMppeKey first pad or check their input to a multiple of 16. Each decrypt method undoes
 * its encrypt partner only when given the same authenticator and shared secret, and for MPPE keys
 * the same salt.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Clutch.Radius;
using Clutch.Radius.Common;
using Melvator.Util;
using Melvator.YubiAuth;

namespace Melvator.AuthLite.Service.Connectors.Radius
{
    public static class RadiusUtil
    {
        public static void ReplaceAttribute(RadiusPacketBuffer packet, RadiusAttribute replacement)
        {
            // Every attribute of the replacement's type is removed, not just the first, and the
            // replacement is appended at the end. A packet holding two attributes of that type
            // ends up with one, placed after all the others.
            packet.Attributes.RemoveAll(a => a.AttributeType == replacement.AttributeType);
            packet.Attributes.Add(replacement);
        }
        
        public static byte[] GetDataAttribute(RadiusPacketBuffer packet, RadiusAttributeType type)
        {
            // Returns the raw StringValue bytes, or null when Find reports no attribute of that
            // type.
            var attr = packet.Attributes.Find(type);
            return attr == null ? null : attr.StringValue;
        }
        
        public static string GetTextAttribute(RadiusPacketBuffer packet, RadiusAttributeType type, string defaultValue)
        {
            // The default applies whenever the lookup yields null, which includes a missing
            // attribute.
            return GetTextAttribute(packet, type) ?? defaultValue;
        }
        
        public static string GetTextAttribute(RadiusPacketBuffer packet, RadiusAttributeType type)
        {
            var attr = packet.Attributes.Find(type);
            return attr == null ? null : attr.TextValue;
        }

        public static RadiusAttribute GetRequiredAttribute(RadiusPacketBuffer packet, RadiusAttributeType type)
        {
            var attr = packet.Attributes.Find(type);
            // Throws when the attribute is absent, so callers of this method and
            // GetRequiredTextAttribute never get a null attribute back.
            if (attr == null)
                throw new RadiusRejectionException(String.Format("Missing required attribute: {0}", type));
            return attr;
        }
        
        public static string GetRequiredTextAttribute(RadiusPacketBuffer packet, RadiusAttributeType type)
        {
            return GetRequiredAttribute(packet, type).TextValue;
        }

        public static byte[] EncryptPassword(string password, byte[] authenticator, byte[] sharedSecret)
        {
            // The limit is checked on the string's character count before ASCII encoding, which
            // gives one byte per character; characters outside ASCII become '?'.
            if (password.Length > 128)
                throw new ArgumentException("Password length cannot exceed 128 bytes.", "password");
            if (authenticator.Length != 16)
                throw new ArgumentException("Authenticator length must be 16 bytes.", "authenticator");
            var passwordBytes = Encoding.ASCII.GetBytes(password);
            // Encipher reads 16 bytes at a time, so the length must be a multiple of 16 before
            // enciphering; DecryptPassword later cuts the text at its first zero byte.
            passwordBytes = ByteUtil.PadToMultiple(passwordBytes, 16);
            return Encipher(passwordBytes, authenticator, sharedSecret, true);
        }

        public static string DecryptPassword(byte[] encryptedPassword, byte[] authenticator, byte[] sharedSecret)
        {
            if (encryptedPassword.Length % 16 != 0)
                throw new ArgumentException("Encrypted password length must be a multiple of 16 bytes.", "encryptedPassword");
            if (authenticator.Length != 16)
                throw new ArgumentException("Authenticator length must be 16 bytes.", "authenticator");
            var passwordBytes = Encipher(encryptedPassword, authenticator, sharedSecret, false);
            // The plaintext ends at the first zero byte; if there is none, every decrypted byte is
            // kept. For example, 16 decrypted bytes holding five letters and then eleven zeros
            // give a five-character string.
            var nullIndex = Array.FindIndex(passwordBytes, b => b == 0);
            if (nullIndex < 0)
                nullIndex = passwordBytes.Length;
            return System.Text.Encoding.ASCII.GetString(passwordBytes, 0, nullIndex);
        }

        public static byte[] EncryptMppeKey(byte[] data, byte[] authenticator, byte[] sharedSecret, short salt)
        {
            // A leading byte records the key's length so DecryptMppeKey can drop the padding
            // later; a 32-byte key becomes 33 bytes before padding.
            var padded = new byte[data.Length + 1];
            padded[0] = (byte)data.Length;
            Buffer.BlockCopy(data, 0, padded, 1, data.Length);
            padded = ByteUtil.PadToMultiple(padded, 16);
            // The salt's two bytes, in BitConverter's machine byte order, are appended to the
            // authenticator. A 16-byte authenticator gives an 18-byte value that seeds the first
            // keystream block.
            var ea = new byte[authenticator.Length + 2];
            Buffer.BlockCopy(authenticator, 0, ea, 0, authenticator.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(salt), 0, ea, authenticator.Length, 2);
            return Encipher(padded, ea, sharedSecret, true);
        }

        public static byte[] DecryptMppeKey(byte[] encryptedData, byte[] authenticator, byte[] sharedSecret, short salt)
        {
            var ea = new byte[authenticator.Length + 2];
            Buffer.BlockCopy(authenticator, 0, ea, 0, authenticator.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(salt), 0, ea, authenticator.Length, 2);
            var decrypted = Encipher(encryptedData, ea, sharedSecret, false);
            // The first decrypted byte is the length written by EncryptMppeKey, and exactly that
            // many following bytes are returned; anything after them is padding.
            byte dataLength = decrypted[0];
            var data = new byte[dataLength];
            Buffer.BlockCopy(decrypted, 1, data, 0, dataLength);
            return data;
        }

        public static short GetSalt(short lastSalt)
        {
            short salt = 0;
            var saltBytes = new Byte[2];
            var rng = RandomNumberGenerator.Create();
            // Loops until the salt is neither zero nor lastSalt. Setting bit 0x8000 makes every
            // returned value negative as a short. For example, random bytes 0x12 0x34 read on a
            // little-endian machine give 0x3412, which becomes 0xB412.
            while (salt == 0 || salt == lastSalt)
            {
                rng.GetNonZeroBytes(saltBytes);
                salt = BitConverter.ToInt16(saltBytes, 0);
                salt = unchecked((short)(salt | 0x8000));
            }
            return salt;
        }

        /// <summary>
        /// Each 16-byte block is XORed with a keystream block. The first keystream block is MD5 of
        /// the shared secret followed by the authenticator; each later one is MD5 of the shared
        /// secret followed by the previous ciphertext block.
        /// </summary>
        private static byte[] Encipher(byte[] passwordBytes, byte[] authenticator, byte[] sharedSecret, bool encrypting)
        {
            var encipheredPasswordBytes = new byte[passwordBytes.Length];
            byte[] encipherSequence;
            using (var md5 = MD5.Create())
            {
                int i = 0;
                md5.TransformBlock(sharedSecret, 0, sharedSecret.Length, null, 0);
                md5.TransformFinalBlock(authenticator, 0, authenticator.Length);
                encipherSequence = md5.Hash;
                while (i < passwordBytes.Length)
                {
                    // The input length must be a multiple of 16; a shorter final block would index
                    // past the end of the array.
                    for (int j = 0; j < 16; j++)//XOR 16 bytes at a time
                        encipheredPasswordBytes[i + j] = (byte)(passwordBytes[i + j] ^ encipherSequence[j]);
                    // Initialize resets the hash object after its last final block, so the next
                    // digest starts fresh.
                    md5.Initialize();
                    md5.TransformBlock(sharedSecret, 0, sharedSecret.Length, null, 0);
                    // Chaining always uses the ciphertext block. When encrypting, that is the
                    // output just written; when decrypting, it is the input block. This keeps both
                    // directions in step.
                    md5.TransformFinalBlock(encrypting ? encipheredPasswordBytes : passwordBytes, i, 16);
                    encipherSequence = md5.Hash;
                    i += 16;
                }
            }
            return encipheredPasswordBytes;
        }

        public static byte[] ComputeResponseAuthenticator(RadiusPacketBuffer requestPacket, byte[] sharedSecret)
        {
            using (var md5 = MD5.Create())
            {
                var i = 0;
                // TransformBlock returns the count it consumed, so the loop feeds the first
                // DataLength bytes of Data until all are hashed. It writes them back unchanged as
                // its output copy, and the shared secret is hashed last.
                while (i < requestPacket.DataLength)
                    i = md5.TransformBlock(requestPacket.Data, i, requestPacket.DataLength - i, requestPacket.Data, i);
                md5.TransformFinalBlock(sharedSecret, 0, sharedSecret.Length);
                return md5.Hash;
            }
        }

        public static String PacketToString(RadiusPacketBuffer packet)
        {
            var builder = new StringBuilder();
            builder.AppendFormat("Code: {0}", packet.CodeType).AppendLine();
            builder.AppendFormat("ID: {0}", packet.Identifier).AppendLine();
            builder.AppendFormat("Length: {0}", packet.Length).AppendLine();
            builder.AppendFormat("Authenticator: {0}",  Hex.Encode(packet.Authenticator)).AppendLine();
            foreach (var attr in packet.Attributes)
            {
                var bytes = attr.StringValue;
                // Text is shown only when every byte is printable ASCII, 32 through 126; otherwise
                // a placeholder is shown.
                bool nonPrintable = Array.FindIndex(bytes, b => b < 32 || b > 126) >= 0;
                // Attributes without a known AttributeType fall back to their raw type field.
                builder.AppendFormat("Attribute: {0}", attr.AttributeType.HasValue ? attr.AttributeType.ToString() : attr.TypeField.ToString()).AppendLine();
                builder.AppendFormat("\tLength:   {0}", attr.LengthField).AppendLine();
                builder.AppendFormat("\tAs bytes: {0}", Hex.Encode(bytes)).AppendLine();
                builder.AppendFormat("\tAs text:  {0}", nonPrintable ? "<non-printable>" : attr.TextValue).AppendLine();
                builder.AppendFormat("\tAs int:   {0}", attr.IntegerValue).AppendLine();
            }
            return builder.ToString();
        }
    }
}
