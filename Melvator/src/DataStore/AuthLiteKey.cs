namespace Melvator.AuthLite.DataStore
{
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// The stored data of one AuthLite key (token), addressed by its public ID.
	/// </summary>
	[Serializable]
	public class AuthLiteKey
	{
		/// <summary>
		/// The fields of a key, used to choose which of them are read or written.
		/// </summary>
		[Flags]
		public enum Fields
		{
			None = 0,
			AesKey = 0x1,
			Username = 0x2,
			Domain = 0x4,
			OtpCounter = 0x8,
			Timestamp = 0x10,
			PublicId = 0x20,
			SecretId = 0x40,
			Notes = 0x80,
			LastModified = 0x100,
			WindowsPassword = 0x200,
			Key = AesKey | Username | Domain | OtpCounter | Timestamp | PublicId | SecretId,
			InitializeDevice = AesKey | Username | Domain | Timestamp | PublicId | SecretId,
			All = ~0,
		}

		/// <summary>
		/// The AES key, wrapped and hex-encoded.
		/// </summary>
		public string AesKey { get; set; }

		public string Username { get; set; }

		public string Domain { get; set; }

		public int? OtpCounter { get; set; }

		public int? Timestamp { get; set; }

		public string PublicId { get; set; }

		public string SecretId { get; set; }

		public DateTime LastModified { get; set; }

		/// <summary>
		/// Gets the value of one <paramref name="field"/>; null for a field without a value.
		/// </summary>
		public object this[Fields field]
		{
			get
			{
				switch (field)
				{
					case Fields.AesKey: return this.AesKey;
					case Fields.Username: return this.Username;
					case Fields.Domain: return this.Domain;
					case Fields.OtpCounter: return this.OtpCounter;
					case Fields.Timestamp: return this.Timestamp;
					case Fields.PublicId: return this.PublicId;
					case Fields.SecretId: return this.SecretId;
					case Fields.LastModified: return this.LastModified;
					default: return null;
				}
			}
		}

		/// <summary>
		/// The fields that were asked for, or are to be stored.
		/// </summary>
		[XmlIgnore]
		public Fields RequestedFields { get; set; }
	}
}
