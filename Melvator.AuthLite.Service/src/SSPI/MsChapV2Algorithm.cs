/*
 * Server-side MS-CHAPv2 helpers. ParseMsChap2Response splits a 50-byte response value into
 * identifier, flags, a 16-byte peer challenge and a 24-byte NT response.
 * GenerateAuthenticatorResponse chains three SHA-1 passes over the password-hash-hash, the NT
 * response, both challenges and the username to build the success value. DeriveKeys turns the
 * password-hash-hash and NT response into 16-byte MPPE send and receive keys, wrapped in MppeKeys.
 * The byte tables are fixed hash inputs, and password hashing is passed on to Common. The class
 * has only static readonly fields, so an instance keeps no per-call state.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;

namespace Melvator.AuthLite.SSPI
{
    /// <summary>
    /// Implements the algortihms defined in RFC2759 required to authenticator a MS-CHAPv2 response.
    /// </summary>
    class MsChapV2Algorithm
    {
        /// <summary>
        /// Fixed constant appended last in the first SHA-1 pass of GenerateAuthenticatorResponse.
        /// </summary>
        private static readonly byte[] GAR_MAGIC1 =
		{
			0x4D, 0x61, 0x67, 0x69,
			0x63, 0x20, 0x73, 0x65, 0x72, 0x76,
			0x65, 0x72, 0x20, 0x74, 0x6F, 0x20,
			0x63, 0x6C, 0x69, 0x65, 0x6E, 0x74,
			0x20, 0x73, 0x69, 0x67, 0x6E, 0x69,
			0x6E, 0x67, 0x20, 0x63, 0x6F, 0x6E,
			0x73, 0x74, 0x61, 0x6E, 0x74
		};

        /// <summary>
        /// Fixed constant appended last in the final SHA-1 pass of GenerateAuthenticatorResponse.
        /// </summary>
        private static readonly byte[] GAR_MAGIC2 =
		{
			0x50, 0x61, 0x64, 0x20, 0x74, 0x6F,
			0x20, 0x6D, 0x61, 0x6B, 0x65, 0x20,
			0x69, 0x74, 0x20, 0x64, 0x6F, 0x20,
			0x6D, 0x6F, 0x72, 0x65, 0x20, 0x74,
			0x68, 0x61, 0x6E, 0x20, 0x6F, 0x6E,
			0x65, 0x20, 0x69, 0x74, 0x65, 0x72,
			0x61, 0x74, 0x69, 0x6F, 0x6E
		};

        /// <summary>
        /// RFC3079
        /// </summary>
        private static readonly byte[] MPPE_SHSPAD1 = new byte[ 40 ];

        /// <summary>
        /// RFC3079
        /// </summary>
        private static readonly byte[] MPPE_SHSPAD2 =
        {
            0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,
            0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,
            0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,
            0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2,0xF2
        };
         /// <summary>
        /// "This is the MPPE Master Key"
        /// </summary>
        private static readonly byte[] MPPE_MAGIC1 =
		{
			0x54, 0x68, 0x69, 0x73, 0x20, 0x69, 0x73, 0x20, 0x74, 0x68,
			0x65, 0x20, 0x4D, 0x50, 0x50, 0x45, 0x20, 0x4D, 0x61, 0x73,
			0x74, 0x65, 0x72, 0x20, 0x4B, 0x65, 0x79
		};

        /// <summary>
        /// "On the client side, this is the send key; on the server side, it is the receive key."
        /// </summary>
        private static readonly byte[] MPPE_MAGIC2 =
		{
			0x4F, 0x6E, 0x20, 0x74, 0x68, 0x65, 0x20, 0x63, 0x6C, 0x69,
			0x65, 0x6E, 0x74, 0x20, 0x73, 0x69, 0x64, 0x65, 0x2C, 0x20,
			0x74, 0x68, 0x69, 0x73, 0x20, 0x69, 0x73, 0x20, 0x74, 0x68,
			0x65, 0x20, 0x73, 0x65, 0x6E, 0x64, 0x20, 0x6B, 0x65, 0x79,
			0x3B, 0x20, 0x6F, 0x6E, 0x20, 0x74, 0x68, 0x65, 0x20, 0x73,
			0x65, 0x72, 0x76, 0x65, 0x72, 0x20, 0x73, 0x69, 0x64, 0x65,
			0x2C, 0x20, 0x69, 0x74, 0x20, 0x69, 0x73, 0x20, 0x74, 0x68,
			0x65, 0x20, 0x72, 0x65, 0x63, 0x65, 0x69, 0x76, 0x65, 0x20,
			0x6B, 0x65, 0x79, 0x2E
		};

        /// <summary>
        /// "On the client side, this is the receive key; on the server side, it is the send key."
        /// </summary>
        private static readonly byte[] MPPE_MAGIC3 =
		{
			0x4F, 0x6E, 0x20, 0x74, 0x68, 0x65, 0x20, 0x63, 0x6C, 0x69,
			0x65, 0x6E, 0x74, 0x20, 0x73, 0x69, 0x64, 0x65, 0x2C, 0x20,
			0x74, 0x68, 0x69, 0x73, 0x20, 0x69, 0x73, 0x20, 0x74, 0x68,
			0x65, 0x20, 0x72, 0x65, 0x63, 0x65, 0x69, 0x76, 0x65, 0x20,
			0x6B, 0x65, 0x79, 0x3B, 0x20, 0x6F, 0x6E, 0x20, 0x74, 0x68,
			0x65, 0x20, 0x73, 0x65, 0x72, 0x76, 0x65, 0x72, 0x20, 0x73,
			0x69, 0x64, 0x65, 0x2C, 0x20, 0x69, 0x74, 0x20, 0x69, 0x73,
			0x20, 0x74, 0x68, 0x65, 0x20, 0x73, 0x65, 0x6E, 0x64, 0x20,
			0x6B, 0x65, 0x79, 0x2E
		};

        /// <summary>
        /// Bytes 18 to 25 lie between the peer challenge and the NT response and are not returned.
        /// Any length other than 50 throws before anything is copied.
        /// </summary>
        public void ParseMsChap2Response(byte[] data, out byte ident, out byte flags, out byte[] peerChallenge, out byte[] ntResponse)
        {
            if(data == null)
            {
                throw new ArgumentNullException("data");
            }

            if(data.Length != 50)
            {
                throw new ArgumentException("Invalid data length: " + data.Length, "data");
            }

            // Fresh arrays are filled, so the outputs do not share storage with data.
            byte[] rawPeerChallenge = new byte[16];
            byte[] rawResponse = new byte[24];

            Buffer.BlockCopy(data, 2, rawPeerChallenge, 0, rawPeerChallenge.Length);
            Buffer.BlockCopy(data, 26, rawResponse, 0, rawResponse.Length);

            ident = data[ 0 ];
            flags = data[ 1 ];
            peerChallenge = rawPeerChallenge;
            ntResponse = rawResponse;
        }

        public String GenerateAuthenticatorResponse(byte[] passwordHashHash, byte[] ntResponse, byte[] peerChallenge, byte[] authenticatorChallenge, String username)
        {
            // Encoding.ASCII turns any non-ASCII character into '?', which changes the digest for
            // such usernames.
            byte[] digest = GenerateAuthenticatorResponse(passwordHashHash, ntResponse, peerChallenge, authenticatorChallenge, Encoding.ASCII.GetBytes(username));
            // The 20-byte SHA-1 digest becomes 40 upper-case hex characters, so the result is 42
            // characters long, including "S=".
            return  "S="+Hex.Encode(digest).ToUpperInvariant();
        }

        public byte[] GenerateAuthenticatorResponse(byte[] passwordHashHash, byte[] ntResponse, byte[] peerChallenge, byte[] authenticatorChallenge, byte[] username)
        {
            byte[] digest;

            using(SHA1 sha = SHA1.Create())
            {
                sha.TransformBlock(passwordHashHash, 0, passwordHashHash.Length, null, 0);
                sha.TransformBlock(ntResponse, 0, ntResponse.Length, null, 0);
                sha.TransformFinalBlock(GAR_MAGIC1, 0, GAR_MAGIC1.Length);

                digest = sha.Hash;

                // Initialize resets the hash so the next pass starts fresh; the first digest has
                // already been read into digest.
                sha.Initialize();

                sha.TransformBlock(peerChallenge, 0, peerChallenge.Length, null, 0);
                sha.TransformBlock(authenticatorChallenge, 0, authenticatorChallenge.Length, null, 0);
                sha.TransformFinalBlock(username, 0, username.Length);

                byte[] challenge = sha.Hash;

                sha.Initialize();

                sha.TransformBlock(digest, 0, digest.Length, null, 0);
                // Only the first 8 bytes of the 20-byte challenge hash go into the final pass.
                sha.TransformBlock(challenge, 0, 8, null, 0);
                sha.TransformFinalBlock(GAR_MAGIC2, 0, GAR_MAGIC2.Length);

                digest = sha.Hash;
            }

            return digest;
        }

        public MppeKeys DeriveKeys(byte[] passwordHashHash, byte[] ntResponse)
        {
            byte[] masterKey;
            byte[] sendKey = new byte[ 16 ];
            byte[] receiveKey = new byte[ 16 ];

            using(SHA1 sha = SHA1.Create())
            {
                // key derivation as described in RFC 3079
                sha.TransformBlock(passwordHashHash, 0, passwordHashHash.Length, null, 0);
                sha.TransformBlock(ntResponse, 0, ntResponse.Length, null, 0);
                sha.TransformFinalBlock(MPPE_MAGIC1, 0, MPPE_MAGIC1.Length);

                // This 20-byte master key feeds both later passes, and only its first 16 bytes are
                // used.
                masterKey = sha.Hash;
                sha.Initialize();

                sha.TransformBlock(masterKey, 0, 16, null, 0);
                sha.TransformBlock(MPPE_SHSPAD1, 0, MPPE_SHSPAD1.Length, null, 0);
                // The send key is built with the table whose text names the server's send key, so
                // these are server-side keys. Exchanging the two tables would swap the directions.
                sha.TransformBlock(MPPE_MAGIC3, 0, MPPE_MAGIC3.Length, null, 0);
                sha.TransformFinalBlock(MPPE_SHSPAD2, 0, MPPE_SHSPAD2.Length);

                // Only the first 16 of the 20 SHA-1 bytes are kept for each key.
                Buffer.BlockCopy(sha.Hash, 0, sendKey, 0, sendKey.Length);

                sha.Initialize();

                sha.TransformBlock(masterKey, 0, 16, null, 0);
                sha.TransformBlock(MPPE_SHSPAD1, 0, MPPE_SHSPAD1.Length, null, 0);
                sha.TransformBlock(MPPE_MAGIC2, 0, MPPE_MAGIC3.Length, null, 0);
                sha.TransformFinalBlock(MPPE_SHSPAD2, 0, MPPE_SHSPAD2.Length);

                Buffer.BlockCopy(sha.Hash, 0, receiveKey, 0, receiveKey.Length);
            }

            return new MppeKeys(sendKey, receiveKey);
        }

        /// <summary>
        /// Thin instance wrappers, so callers holding this object need not reference Common
        /// directly.
        /// </summary>
        public byte[] NtPasswordHash(String password)
        {
            return Common.NtPasswordHash(password);
        }

        public byte[] NtPasswordHash(byte[] password)
        {
            return Common.NtPasswordHash(password);
        }

        public byte[] NtPasswordHashHash(byte[] passwordHash)
        {
            return Common.NtPasswordHashHash(passwordHash);
        }
    }

    /// <summary>
    /// The MPPE keys derived from an MS-CHAPv2 authentication.
    /// </summary>
    class MppeKeys
    {
        /// <summary>
        /// Stores the given arrays as they are, so later changes to them by the caller show through
        /// these properties.
        /// </summary>
        public MppeKeys(byte[] sendingKey, byte[] receivingKey)
        {
            sendKey = sendingKey;
            receiveKey = receivingKey;
        }

        public byte[] SendingKey
        {
            get { return sendKey; }
            set { sendKey = value; }
        }

        public byte[] ReceivingKey
        {
            get { return receiveKey; }
            set { receiveKey = value; }
        }

        private byte[] sendKey;
        private byte[] receiveKey;
    }
}
