using System;
using System.Collections.Generic;
using System.Text;
using log4net;

namespace Melvator.AuthLite.SSPI
{
	/// <summary>
	/// Represents a parsed NTLMv2 response from an NTLM client.
	/// </summary>
	class NtlmV2Response
	{
		private const int RESPONSE_LENGTH = 16;
		private const int CHALLENGE_LENGTH = 8;

		private static readonly ILog log = LogManager.GetLogger(typeof(NtlmV2Response));

		private byte[] response = new byte[RESPONSE_LENGTH];
		private byte responseType;
		private byte hiResponseType;
		private ushort flags;
		private uint msgWord;
		private long timestamp;
		private byte[] clientChallenge = new byte[CHALLENGE_LENGTH];
		private List<Pair<NtlmPairType>> pairs = new List<Pair<NtlmPairType>>(4);
		private byte[] rawPairs;

		/// <summary>
		/// Gets the response type.
		/// </summary>
		/// <value>The response type.</value>
		public byte ResponseType
		{
			get { return this.responseType; }
		}

		/// <summary>
		/// Gets the HI response type.
		/// </summary>
		/// <value>The HI response type.</value>
		public byte HiResponseType
		{
			get { return this.hiResponseType; }
		}

		/// <summary>
		/// Gets the response.
		/// </summary>
		/// <value>The response.</value>
		public byte[] Response
		{
			get { return this.response; }
		}

		/// <summary>
		/// Gets the flags.
		/// </summary>
		/// <value>The flags.</value>
		public ushort Flags
		{
			get { return this.flags; }
		}

		/// <summary>
		/// Gets the msg word.
		/// </summary>
		/// <value>The msg word.</value>
		public uint MsgWord
		{
			get { return this.msgWord; }
		}

		/// <summary>
		/// Gets the timestamp.
		/// </summary>
		/// <value>The timestamp.</value>
		public long Timestamp
		{
			get { return this.timestamp; }
		}

		/// <summary>
		/// Gets the client challenge.
		/// </summary>
		/// <value>The client challenge.</value>
		public byte[] ClientChallenge
		{
			get { return this.clientChallenge; }
		}

		/// <summary>
		/// Gets the pairs.
		/// </summary>
		/// <value>The pairs.</value>
		public IList<Pair<NtlmPairType>> Pairs
		{
			get { return this.pairs; }
		}

		/// <summary>
		/// Gets the complete byte[] representation of the pairs in the NTLMv2 response.
		/// </summary>
		/// <value>The raw bytes of the pairs in the NTLMv2 response.</value>
		public byte[] RawPairs
		{
			get { return this.rawPairs; }
		}

		/// <summary>
		/// Determines whether this instance is NTLM v2 response the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>
		///     <c>true</c> if the specified buffer is NTLMv2 response; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsNtlmV2Response(byte[] buffer)
		{
			// Only the length is checked, and it must be more than 24 bytes. A null buffer throws
			// here rather than returning false.
			return buffer.Length > 24;
		}

		/// <summary>
		/// Parses the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns></returns>
		public static NtlmV2Response Parse(byte[] buffer)
		{
			// Any failure inside, including a buffer that is too short or the sanity check below,
			// is rethrown as NtlmException with the cause kept inside.
			try
			{
				if (log.IsDebugEnabled)
					log.DebugFormat("Parsing NTLM Response: {0}", Melvator.Util.ByteUtil.ToSafeHexString(buffer));

				NtlmV2Response response = new NtlmV2Response();

				// The fixed fields take 16+1+1+2+4+8+8 = 40 bytes, and the pair offset is read at
				// byte 40. With a pair offset of 0, the pairs start at byte 44.
				int offset = 0; // where we are in the buffer

				// response
				Buffer.BlockCopy(buffer, offset, response.response, 0, response.response.Length);
				offset += response.response.Length;

				// response type
				response.responseType = buffer[offset];
				offset++;

				// hi response type
				response.hiResponseType = buffer[offset];
				offset++;

				// flags
				response.flags = BitConverter.ToUInt16(buffer, offset);
				offset += 2;

				// msg word
				response.msgWord = BitConverter.ToUInt32(buffer, offset);
				offset += 4;

				// timestamp
				response.timestamp = BitConverter.ToInt64(buffer, offset);
				offset += 8;

				// client challenge
				Buffer.BlockCopy(buffer, offset, response.clientChallenge, 0, response.clientChallenge.Length);
				offset += response.clientChallenge.Length;

				// offset to first pair
				int pairOffset = BitConverter.ToInt32(buffer, offset);
				offset += 4;

				// The offset must be between 0 and 65536. This stops a negative value from moving
				// backwards and keeps the addition below from overflowing.
				if (pairOffset < 0 || pairOffset > 65536)//rudimentary sanity check
					throw new NtlmException("The pair offset size was not sane: " + pairOffset);

				offset += pairOffset;

				// buffer.Length - offset = number of pair bytes
				int pairBufferSize;
				// The size returned does not count the terminating null pair.
				response.pairs = ParsePairs(buffer, offset, out pairBufferSize);

				// now capture the entire Pair buffer
				response.rawPairs = new byte[pairBufferSize];
				// RawPairs holds the same span as Pairs, without the terminator.
				Buffer.BlockCopy(buffer, offset, response.rawPairs, 0, pairBufferSize);

				return response;
			}
			catch (Exception e)
			{
				throw new NtlmException("Unable to parse data as NTLMv2 response.", e);
			}
		}

		/// <summary>
		/// Each pair is a 2-byte id, then a 2-byte length, then that many data bytes. The loop ends
		/// only at a pair with id 0 that reaches or passes the end of the buffer. Without one,
		/// reading past the end throws.
		/// </summary>
		private static List<Pair<NtlmPairType>> ParsePairs(byte[] buffer, int offset, out int pairBufferSize)
		{
			List<Pair<NtlmPairType>> pairs = new List<Pair<NtlmPairType>>(5);
			pairBufferSize = 0;
			while (true)
			{
				NtlmPairType id = (NtlmPairType)BitConverter.ToUInt16(buffer, offset);
				ushort length = BitConverter.ToUInt16(buffer, offset + 2);
				byte[] data = new byte[length];
				Buffer.BlockCopy(buffer, offset + 4, data, 0, data.Length);
				Pair<NtlmPairType> p = new Pair<NtlmPairType>(id, data);
                // Example: an id-0, length-0 pair in the last 4 bytes gives offset+4 >= Length, so
                // the loop stops and that pair is not added. A zero-id pair that has bytes after
                // it is kept as an ordinary pair.
                if (((ushort)id == 0) && (offset + data.Length + 4 >= buffer.Length))
                    break; // terminating null pair
				pairs.Add(p);
				pairBufferSize += data.Length + 4;
				offset += data.Length + 4;
			}

			return pairs;
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
		/// </summary>
		/// 
		/// <returns>
		/// A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
		/// </returns>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder("NTLMv2 Response [");

			builder
				.Append("ClientResponse=").Append(Melvator.Util.ByteUtil.ToSafeHexString(this.response)).Append("; ")
				.Append("ResponseType=").Append(this.responseType).Append("; ")
				.Append("HiResponseType=").Append(this.hiResponseType).Append("; ")
				.Append("Flags=").Append(this.flags).Append("; ")
				.Append("MsgWord=").Append(this.msgWord).Append("; ")
				.Append("TimeStamp=").Append(this.timestamp).Append("; ")
				.Append("ClientChallenge=").Append(Melvator.Util.ByteUtil.ToSafeHexString(this.clientChallenge));

			foreach (Pair<NtlmPairType> p in this.pairs)
				builder.Append("; ").Append(p.ToString());

			builder.Append("]");

			return builder.ToString();
		}
	}
}
