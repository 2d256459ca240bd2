// Stand-in for the CsaLib COM client through which the AuthLite service asks LSA to check split
// users' password hashes and MS-CHAPv2 responses. Windows accounts come from the file named by the
// AUTHLITE_LSA_ACCOUNTS environment variable, one account a line: DOMAIN\user:<NT hash in hex>.
namespace Melvator.AuthLite.Interop
{
	using System;
	using System.IO;
	using System.Security.Cryptography;
	using Melvator.AuthLite.Protocol;
	using Melvator.Util;
	using Melvator.YubiAuth;

	public interface lsaHandle
	{
	}

	public interface IClient
	{
		/// <summary>
		/// Checks MD4 of the account's NT hash against <paramref name="hashHash"/>: status is an
		/// <see cref="AuthLiteHashValidationStatus"/>; ntStatus is nonzero when no accounts can be read.
		/// </summary>
		void TestPasswordHashHash(lsaHandle handle, string domain, string username, byte[] hashHash, uint hashHashLength,
			out uint status, out uint ntStatus);

		/// <summary>
		/// Checks a 24-byte NT response to an 8-byte challenge; on success (outcome 0) writes MD4 of
		/// the account's NT hash to <paramref name="sessionKey"/>.
		/// </summary>
		void CheckChallengeResponse(lsaHandle handle, string machineName, string domain, string username,
			byte[] challenge, uint challengeLength, byte[] response, uint responseLength,
			byte[] sessionKey, ref uint sessionKeyLength, out uint outcome);
	}

	/// <summary>
	/// The connection to LSA: here, the accounts file.
	/// </summary>
	public class lsaHandleClass : lsaHandle
	{
		internal const string ACCOUNTS_SETTING = "AUTHLITE_LSA_ACCOUNTS";

		/// <summary>
		/// STATUS_NO_LOGON_SERVERS: no accounts could be read.
		/// </summary>
		internal const uint STATUS_NO_LOGON_SERVERS = 0xC000005E;

		private readonly string accountsFile = Environment.GetEnvironmentVariable(ACCOUNTS_SETTING);

		/// <summary>
		/// Returns the NT hash of DOMAIN\user, or null when there is no such account.
		/// </summary>
		internal byte[] FindNtHash(string domain, string username, out uint ntStatus)
		{
			ntStatus = 0;
			if (accountsFile == null || !File.Exists(accountsFile))
			{
				ntStatus = STATUS_NO_LOGON_SERVERS;
				return null;
			}
			string account = domain + "\\" + username;
			foreach (string line in File.ReadAllLines(accountsFile))
			{
				int colon = line.LastIndexOf(':');
				if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), account, StringComparison.OrdinalIgnoreCase))
				{
					return Hex.Decode(line.Substring(colon + 1).Trim());
				}
			}
			return null;
		}
	}

	public class ClientClass : IClient
	{
		private const uint STATUS_LOGON_FAILURE = 0xC000006D;
		private const uint STATUS_BUFFER_TOO_SMALL = 0xC0000023;

		public void TestPasswordHashHash(lsaHandle handle, string domain, string username, byte[] hashHash, uint hashHashLength,
			out uint status, out uint ntStatus)
		{
			byte[] ntHash = ((lsaHandleClass)handle).FindNtHash(domain, username, out ntStatus);
			status = (uint)(ntHash != null && AreEqual(AuthUtil.NtPasswordHash(ntHash), hashHash, hashHashLength)
				? AuthLiteHashValidationStatus.Success : AuthLiteHashValidationStatus.Failure);
		}

		public void CheckChallengeResponse(lsaHandle handle, string machineName, string domain, string username,
			byte[] challenge, uint challengeLength, byte[] response, uint responseLength,
			byte[] sessionKey, ref uint sessionKeyLength, out uint outcome)
		{
			byte[] ntHash = ((lsaHandleClass)handle).FindNtHash(domain, username, out outcome);
			if (outcome != 0)
			{
				return;
			}
			if (ntHash == null || challengeLength != 8 || !AreEqual(Desl(ntHash, challenge), response, responseLength))
			{
				outcome = STATUS_LOGON_FAILURE;
			}
			else if (sessionKeyLength < 16)
			{
				outcome = STATUS_BUFFER_TOO_SMALL;
			}
			else
			{
				Buffer.BlockCopy(AuthUtil.NtPasswordHash(ntHash), 0, sessionKey, 0, 16);
				sessionKeyLength = 16;
			}
		}

		private static bool AreEqual(byte[] expected, byte[] given, uint givenLength)
		{
			return given != null && givenLength == expected.Length && ByteUtil.StartsWith(given, expected);
		}

		/// <summary>
		/// The 24-byte response: the challenge DES-encrypted under the three 7-byte thirds of the
		/// NT hash padded with zeros to 21 bytes.
		/// </summary>
		private static byte[] Desl(byte[] ntHash, byte[] challenge)
		{
			byte[] key21 = new byte[21];
			Buffer.BlockCopy(ntHash, 0, key21, 0, Math.Min(ntHash.Length, 16));
			byte[] result = new byte[24];
			using (DES des = DES.Create())
			{
				des.Mode = CipherMode.ECB;
				des.Padding = PaddingMode.None;
				for (int part = 0; part < 3; part++)
				{
					byte[] key = new byte[8];
					for (int bit = 0; bit < 56; bit++)
					{
						if ((key21[part * 7 + bit / 8] & (0x80 >> (bit % 8))) != 0)
						{
							key[bit / 7] |= (byte)(0x80 >> (bit % 7));
						}
					}
					using (ICryptoTransform encryptor = des.CreateEncryptor(key, null))
					{
						encryptor.TransformBlock(challenge, 0, 8, result, part * 8);
					}
				}
			}
			return result;
		}
	}
}
