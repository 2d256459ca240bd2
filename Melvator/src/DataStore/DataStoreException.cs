namespace Melvator.AuthLite.DataStore
{
	using System;

	/// <summary>
	/// Raised when a data store operation fails.
	/// </summary>
	[Serializable]
	public class DataStoreException : Exception
	{
		public DataStoreException(string message)
			: base(message)
		{
		}

		public DataStoreException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
