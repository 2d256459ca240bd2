/*
 * Computes NTLM-style challenge responses and keys from an NT password hash. It covers the NTOWF
 * v1 and v2 response keys, the DES-based v1 response, and the HMAC-MD5 blob response (named v3
 * here) with its session base key. Password hashing is handed to AuthUtil. ComputeNTLMv1Response
 * mixes the two challenges with MD5 and passes the 8-byte result to the no-extended-security path,
 * which runs DESL. DESL expands three 7-byte slices of the padded key into DES keys through
 * BuildDesKey. Every method is static and nothing is kept between calls.
 */
using log4net;
using System;
using System.Security.Cryptography;
using System.Text;
using Melvator.Util;

namespace Melvator.AuthLite.SSPI
{
    
    internal static class Common
    {
        public static byte[] NtPasswordHash(String password)
        {
            return AuthUtil.NtPasswordHash(password);
        }

        public static byte[] NtPasswordHash(byte[] password)
        {
            return AuthUtil.NtPasswordHash(password);
        }

        /// <summary>
        /// <code>NtPasswordHashHash</code> has the same function as <code>NtPasswordHash</code>, but takes in the
        /// NT Password Hash instead of the password itself.
        /// 
        /// <para>
        /// This function just delegates to <see cref="NtPasswordHash(byte[])"/>.
        /// </para>
        /// </summary>
        /// <param name="passwordHash"></param>
        /// <returns></returns>
        public static byte[] NtPasswordHashHash(byte[] passwordHash)
        {
            return NtPasswordHash(passwordHash);
        }

        /// <summary>
        /// Username and domain are ignored, and the result is the same array that was passed in, so
        /// a caller that changes the returned bytes also changes its input hash.
        /// </summary>
        public static byte[] ComputeNTOWFv1(byte[] passwordHash, String username, String domain)
        {
            // NTOWFv1 is the NT password hash itself.
            return passwordHash;
        }

        public static byte[] ComputeNTOWFv2(byte[] passwordHash, String username, String domain)
        {
            byte[] unicodeUsernameDomain;

            // Only the username is upper-cased; the domain keeps its case. The UTF-16LE bytes of
            // the joined string are keyed with the password hash through HMAC-MD5, which gives a
            // 16-byte key. A null username throws at ToUpperInvariant.
            unicodeUsernameDomain = Encoding.Unicode.GetBytes(username.ToUpperInvariant() + domain);
            using (HMACMD5 hmac = new HMACMD5(passwordHash))
            {
                return hmac.ComputeHash(unicodeUsernameDomain);
            }
        }

        /// <summary>
        /// The session base key is written to the out parameter before the response is computed.
        /// Username and domain only reach ComputeNTOWFv1, which ignores them.
        /// </summary>
        public static byte[] ComputeNTLMv1Response(byte[] passwordHash, String username, String domain, byte[] authenticatorChallenge, byte[] peerChallenge, out byte[] sessionBaseKey)
        {
            // The challenge is the first 8 bytes of the MD5 hash of the server and peer challenges.
            byte[] challenge = new byte[8];

            using (MD5 md5 = MD5.Create())
            {
                md5.TransformBlock(authenticatorChallenge, 0, authenticatorChallenge.Length, null, 0);
                md5.TransformFinalBlock(peerChallenge, 0, peerChallenge.Length);
                // MD5 yields 16 bytes, but only the first 8 are kept because DESL encrypts a
                // single 8-byte DES block.
                Buffer.BlockCopy(md5.Hash, 0, challenge, 0, challenge.Length);
            }

            // The session base key is HMAC-MD5 over the same authenticator-then-peer challenge
            // bytes, keyed with NtPasswordHashHash(passwordHash), and is 16 bytes long.
            using (HMACMD5 hmac = new HMACMD5(NtPasswordHashHash(passwordHash)))
            {
                hmac.TransformBlock(authenticatorChallenge, 0, authenticatorChallenge.Length, null, 0);
                hmac.TransformFinalBlock(peerChallenge, 0, peerChallenge.Length);
                sessionBaseKey = hmac.Hash;
            }

            return ComputeNTLMv1ResponseNoExtendedSessionSecurity(passwordHash, username, domain, challenge);
        }

        public static byte[] ComputeNTLMv1ResponseNoExtendedSessionSecurity(byte[] passwordHash, String username, String domain, byte[] authenticatorChallenge)
        {
            byte[] responseKeyNt = ComputeNTOWFv1(passwordHash, username, domain);
            byte[] ntChallengeResponse = DESL(responseKeyNt, authenticatorChallenge);
            return ntChallengeResponse;
        }

        /// <summary>
        /// Encrypts one data block under three DES keys cut from a 21-byte key and places the
        /// ciphertexts at offsets 0, 8 and 16 of a 24-byte result. The data is expected to be
        /// exactly 8 bytes, since each TransformBlock writes data.Length bytes into an 8-byte slot.
        /// A 16-byte hash is first brought to 21 bytes by ByteUtil.Pad.
        /// </summary>
        public static byte[] DESL(byte[] key, byte[] data)
        {
            byte[] outputBytes = new byte[24];
            key = ByteUtil.Pad(key, 21);

            byte[] key1;
            Common.BuildDesKey(key, 0, out key1);
            byte[] key2;
            Common.BuildDesKey(key, 7, out key2);
            byte[] key3;
            Common.BuildDesKey(key, 14, out key3);
            
            using (DES des = DES.Create())
            {
                // Each key encrypts a single independent block, so ECB needs no IV and null is
                // passed.
                des.Mode = CipherMode.ECB;
                using (ICryptoTransform encryptor = des.CreateEncryptor(key1, null))
                {
                    encryptor.TransformBlock(data, 0, data.Length, outputBytes, 0);
                }
                using (ICryptoTransform encryptor = des.CreateEncryptor(key2, null))
                {
                    encryptor.TransformBlock(data, 0, data.Length, outputBytes, 8);
                }
                using (ICryptoTransform encryptor = des.CreateEncryptor(key3, null))
                {
                    encryptor.TransformBlock(data, 0, data.Length, outputBytes, 16);
                }
            }

            return outputBytes;
        }

        /// <summary>
        /// Spreads the 56 bits of bytes[offset..offset+6] over 8 output bytes, 7 key bits per byte
        /// in bits 1 to 7, with bit 0 used for odd parity. For example, if only the lowest bit of
        /// bytes[offset+6] is set, key[7] becomes 0x02 (one bit set, so no parity bit) and each
        /// other byte becomes 0x01.
        /// </summary>
        public static void BuildDesKey(byte[] bytes, int offset, out byte[] key)
        {
            key = new byte[8];

            int i = 1;
            int parityCounter = 0;

            for (int b = 0; b < 56; b++)
            {
                // The 7 input bytes are read as a big-endian 56-bit number starting from its
                // lowest bit. b=0 is bit 0 of bytes[offset+6], and b=8 is bit 0 of
                // bytes[offset+5].
                bool bitSet = (bytes[offset + 6 - b / 8] & (1 << b % 8)) > 0;

                if (bitSet)
                {
                    key[7 - i / 8] |= (byte)((1 << i % 8) & 0xFF);
                    parityCounter++;
                }

                // After every 7 key bits, bit 0 is set if an even count was copied, so each byte
                // holds an odd number of set bits. The extra i++ then skips bit 0 of the next
                // byte.
                if ((b + 1) % 7 == 0)
                {
                    if (parityCounter % 2 == 0)
                    {
                        key[7 - i / 8] |= 0x01;
                    }
                    i++;
                    parityCounter = 0;
                }

                i++;
            }
        }

        /// <summary>
        /// Blob layout: byte 0 is responseVersion, byte 1 is highResponseVersion, bytes 2 to 7 are
        /// zero, bytes 8 to 15 hold the timestamp, bytes 16 to 23 hold the client challenge, bytes
        /// 24 to 27 are zero, and targetData starts at 28, followed by four zero bytes. With 40
        /// bytes of targetData the blob is 72 bytes and ntResponse is 88.
        /// </summary>
        public static void ComputeNTLMv3Response(byte responseVersion, byte highResponseVersion, byte[] responseKeyNt, byte[] serverChallenge, byte[] clientChallenge, byte[] timestamp, byte[] targetData, out byte[] ntResponse, out byte[] sessionBaseKey)
        {
            if (timestamp.Length != 8)
            {
                throw new ArgumentOutOfRangeException("timestamp", timestamp.Length, "Timestamp length must be 8 bytes.");
            }

            if (clientChallenge.Length != 8)
            {
                throw new ArgumentOutOfRangeException("clientChallenge", clientChallenge.Length, "Client challenge length must be 8 bytes.");
            }

            byte[] blob = new byte[32 + targetData.Length];
            blob[0] = responseVersion;
            blob[1] = highResponseVersion;

            Buffer.BlockCopy(timestamp, 0, blob, 8, 8);
            Buffer.BlockCopy(clientChallenge, 0, blob, 16, 8);
            Buffer.BlockCopy(targetData, 0, blob, 28, targetData.Length);

            log4net.LogManager.GetLogger(typeof(Common)).DebugFormat("Blob: {0}", ByteUtil.ToSafeHexString(blob));

            byte[] ntProofString;
            // The proof is HMAC-MD5(responseKeyNt, serverChallenge followed by blob), and the
            // session base key is HMAC-MD5(responseKeyNt, proof).
            using (HMACMD5 hmac = new HMACMD5(responseKeyNt))
            {
                hmac.TransformBlock(serverChallenge, 0, serverChallenge.Length, null, 0);
                hmac.TransformFinalBlock(blob, 0, blob.Length);
                ntProofString = hmac.Hash;

                // Initialize clears the first computation, and the key is assigned again so that
                // the second HMAC covers only the 16-byte proof.
                hmac.Initialize();
                hmac.Key = responseKeyNt;
                hmac.TransformFinalBlock(ntProofString, 0, ntProofString.Length);
                sessionBaseKey = hmac.Hash;
            }

            // ntResponse is the 16-byte proof followed by the whole blob.
            ntResponse = new byte[ntProofString.Length + blob.Length];
            Buffer.BlockCopy(ntProofString, 0, ntResponse, 0, ntProofString.Length);
            Buffer.BlockCopy(blob, 0, ntResponse, ntProofString.Length, blob.Length);
        }
    }
}
