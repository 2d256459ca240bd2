namespace Melvator.AuthLite.DataStore
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Persistence of AuthLite keys, password hashes and settings.
	/// </summary>
	public interface IDataStore : IDisposable
	{
		/// <summary>
		/// Acquires the resources needed to reach the store.
		/// </summary>
		void Connect();

		void CreateAuthLiteKey(string publicId, AuthLiteKey dataToStore, AuthLiteKey.Fields fieldsToStore);

		/// <returns>The key with the requested fields; otherwise, null.</returns>
		AuthLiteKey RetrieveAuthLiteKey(string publicId, AuthLiteKey.Fields requestedFields);

		/// <returns>The keys of the <paramref name="username"/> in the <paramref name="domain"/>.</returns>
		IList<AuthLiteKey> RetrieveAuthLiteKeys(string username, string domain, AuthLiteKey.Fields requestedFields);

		/// <exception cref="DataStoreException">The public ID does not exist.</exception>
		void StoreAuthLiteKey(string publicId, AuthLiteKey dataToStore, AuthLiteKey.Fields fieldsToStore);

		/// <exception cref="DataStoreException">The key could not be removed.</exception>
		void RemoveAuthLiteKey(string publicId);

		IList<string> ListAuthLiteKeys();

		/// <exception cref="DataStoreException">The setting already exists.</exception>
		void CreateSetting(AuthLiteSetting setting);

		/// <returns>The setting; otherwise, null.</returns>
		AuthLiteSetting RetrieveSetting(string name);

		/// <exception cref="DataStoreException">The setting does not exist.</exception>
		void StoreSetting(AuthLiteSetting setting);

		IList<string> ListSettings();

		void CreateHash(AuthLiteHash hash);

		/// <returns>The hash of the user; otherwise, null.</returns>
		AuthLiteHash RetrieveHash(string username, string domain);

		void StoreHash(AuthLiteHash hash);

		void RemoveHash(string username, string domain);

		/// <returns>The user names that have a hash, by domain.</returns>
		IDictionary<string, IList<string>> ListHashes();
	}
}
