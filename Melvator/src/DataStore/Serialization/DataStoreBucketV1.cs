namespace Melvator.AuthLite.DataStore.Serialization
{
	/// <summary>
	/// Keys and hashes written to, and read from, an export file with <c>XmlSerializer</c>.
	/// </summary>
	public class DataStoreBucketV1
	{
		public DataStoreBucketV1()
		{
		}

		public DataStoreBucketV1(AuthLiteKey[] keys, AuthLiteHash[] hashes)
		{
			this.Keys = keys;
			this.Hashes = hashes;
		}

		public AuthLiteKey[] Keys { get; set; }

		public AuthLiteHash[] Hashes { get; set; }
	}
}
