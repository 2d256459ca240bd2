using System;
using System.Text;

using Melvator.Util;

namespace Melvator.AuthLite.SSPI
{
	/// <summary>
	/// Represents an NTLM Pair.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	class Pair<T>
	{
		private T type;
		private byte[] dataBytes;

		/// <summary>
		/// Initializes a new instance of the <see cref="Pair&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="data">The data.</param>
		public Pair(T type, byte[] data)
		{
			this.type = type;
			this.Set(data);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Pair&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="data">The data.</param>
		public Pair(T type, string data)
		{
			this.type = type;
			this.Set(data);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Pair&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="data">The data.</param>
		public Pair(T type, ulong data)
		{
			this.type = type;
			this.Set(data);
		}

		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		/// <value>The type.</value>
		public T Type
		{
			get { return this.type; }
			set { this.type = value; }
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
			StringBuilder builder = new StringBuilder();
			// Enum.GetName throws if T is not an enum. For an undefined value it returns null,
			// which appends nothing.
			builder.Append("[").Append(System.Enum.GetName(typeof(T), this.type)).Append(": ");

			bool isString = true;
			// Data is decoded as UTF-16. Data that does not decode to letters, digits, whitespace
			// or punctuation is shown as hex instead. Empty data prints as an empty string.
			string stringValue = this.GetAsString();
			foreach (char c in stringValue)
			{
				if (!Char.IsLetterOrDigit(c) && !Char.IsWhiteSpace(c) && !Char.IsPunctuation(c))
				{
					isString = false;
					break;
				}
			}

			if (isString)
				builder.Append(stringValue);
			else
				builder.Append(Melvator.Util.ByteUtil.ToSafeHexString(this.dataBytes));

			builder.Append("]");
			return builder.ToString();
		}

		/// <summary>
		/// Gets the data as UInt64.
		/// </summary>
		/// <returns></returns>
		public ulong GetAsUInt64()
		{
			// Needs at least 8 bytes. Only the first 8 are read, in host byte order.
			return BitConverter.ToUInt64(this.dataBytes, 0); ;
		}

		/// <summary>
		/// Gets the data as UInt32.
		/// </summary>
		/// <returns></returns>
		public ulong GetAsUInt32()
		{
			// Reads only the first 4 bytes, so at least 4 are required.
			return BitConverter.ToUInt32(this.dataBytes, 0); ;
		}

		/// <summary>
		/// Gets the data as string.
		/// </summary>
		/// <returns></returns>
		public string GetAsString()
		{
			return Encoding.Unicode.GetString(this.dataBytes);
		}

		/// <summary>
		/// Gets the data as bytes.
		/// </summary>
		/// <returns></returns>
		public byte[] GetAsBytes()
		{
			return this.dataBytes;
		}

		/// <summary>
		/// Sets the value of this pair.
		/// </summary>
		/// <param name="data">The data.</param>
		public void Set(ulong data)
		{
			// Always stores 8 bytes, in host byte order.
			this.dataBytes = BitConverter.GetBytes(data);
		}

		/// <summary>
		/// Sets the value of this pair.
		/// </summary>
		/// <param name="data">The data.</param>
		public void Set(string data)
		{
			// Stored as UTF-16 little-endian without a byte order mark, which matches GetAsString.
			this.dataBytes = Encoding.Unicode.GetBytes(data);
		}

		/// <summary>
		/// Sets the value of this pair.
		/// </summary>
		/// <param name="data">The data.</param>
		public void Set(byte[] data)
		{
			// The array itself is kept, not a copy. Later changes by the caller show through
			// GetAsBytes.
			this.dataBytes = data;
		}

	}
}
