namespace Melvator.AuthLite.DataStore.WindowsRegistry
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Security.AccessControl;
	using Melvator.AuthLite;
	using Melvator.AuthLite.AccessControl;
	using Melvator.Util;
	using Microsoft.Win32;

	/// <summary>
	/// Implements an <see cref="IDataStore"/> that uses the Windows Registry.
	/// </summary>
	public class RegistryDataStore : IDataStore
	{
		#region Constants

		/// <summary>
		/// Registry path for AuthLite key storage.
		/// </summary>
		public const string KEY_PATH = @"Software\Melvator Software\AuthLite\LocalAuthenticationData";

		/// <summary>
		/// Registry path for AuthLite password hash storage.
		/// </summary>
		public const string HASH_PATH = @"Software\Melvator Software\AuthLite\LocalAuthenticationHashes";

		/// <summary>
		/// Registry path for AuthLite settings.
		/// This path is relative to either HKCU or HKLM.
		/// </summary>
		public const string SETTINGS_PATH = @"Software\Melvator Software\AuthLite\Settings";

		#endregion

		#region Fields

		/// <summary>
		/// The <see cref="RegistryKey"/> in which the class we use to store key information.
		/// </summary>
		/// <value>
		/// The store key.
		/// </value>
		private RegistryKey storeKey;

		/// <summary>
		/// The <see cref="RegistryKey"/> in which the class we use to store hash information.
		/// </summary>
		/// <value>
		/// The hash key.
		/// </value>
		private RegistryKey hashKey;

		/// <summary>
		/// The <see cref="RegistryKey"/> in which the class we use to store settings.
		/// </summary>
		/// <value>
		/// The settings key.
		/// </value>
		private RegistryKey settingsKey;

		#endregion

		#region Construction/Finalization

		/// <summary>
		/// Connects to the Windows Registry HKLM for storage and retrieval.
		/// </summary>
		public RegistryDataStore()
			: this(Registry.LocalMachine, KEY_PATH, HASH_PATH, SETTINGS_PATH)
		{
		}

		/// <summary>
		/// Connects to the Windows Registry.
		/// </summary>
		/// <param name="baseKey">The base key.</param>
		/// <param name="keyPath">The key path.</param>
		/// <param name="hashPath">The hash path.</param>
		/// <param name="settingsPath">The settings path.</param>
		public RegistryDataStore(RegistryKey baseKey, string keyPath, string hashPath, string settingsPath)
		{
			// The token and hash keys share one restricted security descriptor. The settings key
			// is created with default rights.
			RegistrySecurity security = RegistryAccessControl.GetSecureRegistrySecurity();
			this.storeKey = baseKey.CreateSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, security);
			this.hashKey = baseKey.CreateSubKey(hashPath, RegistryKeyPermissionCheck.ReadWriteSubTree, security);
			this.settingsKey = baseKey.CreateSubKey(settingsPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

			// We may be working with existing keys, so force Access Control where the platform has
			// registry ACLs (Mono's registry has none).
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				this.storeKey.SetAccessControl(security);
				// The security argument to CreateSubKey only applies to a key it creates, so both keys
				// are reset here. The settings key keeps whatever rights it already has.
				this.hashKey.SetAccessControl(security);
			}
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="RegistryDataStore"/> class.
		/// </summary>
		~RegistryDataStore()
		{
			// Dispose nulls each field after releasing it, so running it again here does not hand
			// the same handle over twice. Any data call after Dispose fails on a null key.
			this.Dispose();
		}

		#endregion

		#region IDataStore members

		/// <summary>
		/// Used for acquiring resources to set up the connection.
		/// Some persistence services may require access to resources, while others may not.
		/// </summary>
		public void Connect()
		{
			// No connection resources required; do nothing
		}

		/// <summary>
		/// Used for releasing connection resources when the data store is no longer needed.
		/// </summary>
		public void Dispose()
		{
			// Each field is set to null right after release. Every later method dereferences these
			// fields directly.
			DisposeUtil.SafeDispose(this.storeKey);
			this.storeKey = null;

			DisposeUtil.SafeDispose(this.hashKey);
			this.hashKey = null;

			DisposeUtil.SafeDispose(this.settingsKey);
			this.settingsKey = null;
		}

		#region AuthLiteKey

		/// <summary>
		/// Used for creating a new key with the specified <paramref name="publicId"/>, containing
		/// the specified <paramref name="fieldsToStore"/> from the <paramref name="dataToStore"/>.
		/// </summary>
		/// <param name="publicId">The public ID of the key to create.</param>
		/// <param name="dataToStore">The data from which to copy key data.</param>
		/// <param name="fieldsToStore">The fields to copy from the <paramref name="dataToStore"/>.</param>
		public void CreateAuthLiteKey(string publicId, AuthLiteKey dataToStore, AuthLiteKey.Fields fieldsToStore)
		{
			// Registry does this automatically; we need to close to flush it to disk
			this.storeKey.CreateSubKey(publicId).Close();
			// The empty subkey must exist first, because StoreAuthLiteKey throws when the ID is
			// missing. Creating an ID that already exists is not an error; its requested fields
			// are simply overwritten.
			this.StoreAuthLiteKey(publicId, dataToStore, fieldsToStore);
		}

		/// <summary>
		/// Used for retrieving AuthLite key data <paramref name="requestedFields"/> for the specified
		/// <paramref name="publicId"/>.
		/// </summary>
		/// <param name="publicId">The public ID of the data to retrieve.</param>
		/// <param name="requestedFields">The requested fields to retrieve.</param>
		/// <returns>
		/// The data structure containing the specified (<see cref="AuthLiteKey.Fields"/>) fields for
		/// the specified <paramref name="publicId"/>; otherwise, null.
		/// </returns>
		public AuthLiteKey RetrieveAuthLiteKey(string publicId, AuthLiteKey.Fields requestedFields)
		{
			AuthLiteKey result;
			// The key is opened read-only. A missing ID gives null here, while StoreAuthLiteKey
			// throws for the same case.
			using (var keyEntry = this.storeKey.OpenSubKey(publicId, false))
			{
				if (keyEntry == null)
				{
					result = null;
				}
				else
				{
					result = new AuthLiteKey();
					result.RequestedFields = requestedFields;
					this.ForEachSetFlag(result, keyEntry, true);
				}
			}

			return result;
		}

		/// <summary>
		/// Used for retrieving a list of AuthLite key data objects for a particular
		/// <paramref name="username"/> and <paramref name="domain"/>. Optionally, subsets
		/// may be be retrieved (this is recommended).
		/// </summary>
		/// <param name="username">The username for which to retrieve a list of keys.</param>
		/// <param name="domain">The domain for which to retrieve a list of keys.</param>
		/// <param name="requestedFields">The requested fields to retrieve. This will include
		/// <see cref="AuthLiteKey.Fields.Username"/> and <see cref="AuthLiteKey.Fields.Domain"/>,
		/// even if they are not specified.</param>
		/// <returns>
		/// A list of <see cref="AuthLiteKey"/> objects containing the specified
		/// (<see cref="AuthLiteKey.Fields"/>) fields for the specified
		/// <paramref name="username"/>.
		/// </returns>
		public IList<AuthLiteKey> RetrieveAuthLiteKeys(string username, string domain, AuthLiteKey.Fields requestedFields)
		{
			List<AuthLiteKey> result = new List<AuthLiteKey>();
			// Username and Domain are forced on so the filter below always has both values loaded
			// to compare.
			requestedFields |= AuthLiteKey.Fields.Username | AuthLiteKey.Fields.Domain;

			// Every token key is opened and read on each call. The cost grows with the number of
			// stored IDs, not with the number of matches.
			foreach (string publicId in this.ListAuthLiteKeys())
			{
				AuthLiteKey dataEntry = this.RetrieveAuthLiteKey(publicId, requestedFields);
				// The comparison is case-insensitive in the current culture. string.Compare treats
				// two nulls as equal, so a null username or domain matches only entries with no
				// stored value.
				if (string.Compare(username, dataEntry.Username, StringComparison.CurrentCultureIgnoreCase) == 0 &&
					string.Compare(domain, dataEntry.Domain, StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					result.Add(dataEntry);
				}
			}

			return result;
		}

		/// <summary>
		/// Used for storing or updating the specified <paramref name="fieldsToStore"/> from the
		/// <paramref name="dataToStore"/> using the specified <paramref name="publicId"/>.
		/// The <paramref name="publicId"/> *MUST* exist.
		/// </summary>
		/// <remarks>
		/// Care should be taken that concurrent access is not going to cause problems. Therefore,
		/// it is *NOT* advised that callers **read in a single thread**, then **serialize to another**
		/// and call store. This will cause serious problems, including encountering writes to the
		/// same key at the same time, with other race conditions.
		/// </remarks>
		/// <param name="publicId">The public ID of the data to store/update.</param>
		/// <param name="dataToStore">The data to store.</param>
		/// <param name="fieldsToStore">The fields in <paramref name="dataToStore"/> to store.</param>
		/// <exception cref="DataStoreException">The public ID does not exist.</exception>
		public void StoreAuthLiteKey(string publicId, AuthLiteKey dataToStore, AuthLiteKey.Fields fieldsToStore)
		{
			using (var keyEntry = this.storeKey.OpenSubKey(publicId, true))
			{
				if (keyEntry == null)
				{
					throw new DataStoreException("Public ID does not exist in data store: " + publicId);
				}

				// This overwrites RequestedFields on the caller's object as a side effect.
				dataToStore.RequestedFields = fieldsToStore;
				this.ForEachSetFlag(dataToStore, keyEntry, false);
			}
		}

		/// <summary>
		/// Used for removing a record specified by the <paramref name="publicId"/>.
		/// </summary>
		/// <param name="publicId">The public ID of the record to remove.</param>
		/// <exception cref="DataStoreException">The key could not be removed.</exception>
		public void RemoveAuthLiteKey(string publicId)
		{
			try
			{
				// With throwOnMissingSubKey set, a missing ID raises ArgumentException. Only that
				// exception is wrapped into DataStoreException.
				this.storeKey.DeleteSubKey(publicId, true);
			}
			catch (ArgumentException exception)
			{
				throw new DataStoreException(
					string.Format("Could not remove data for ID: {0}:", publicId), exception);
			}
		}

		/// <summary>
		/// Used for retrieving the stored set of Public IDs.
		/// </summary>
		/// <returns>
		/// The stored set of Public IDs.
		/// </returns>
		public IList<string> ListAuthLiteKeys()
		{
			// Only the subkey names are returned, in the order the registry gives them.
			return new List<string>(this.storeKey.GetSubKeyNames());
		}

		#endregion

		#region AuthSetting

		/// <summary>
		/// Used for creating a new setting with the specified <paramref name="setting"/>,.
		/// If the <paramref name="setting"/>.Name already exists in the data store, a
		/// <see cref="DataStoreException"/> is thrown.
		/// </summary>
		/// <param name="setting">The setting to create.</param>
		/// <exception cref="DataStoreException">The setting specified by setting.Name already exists.</exception>
		public void CreateSetting(AuthLiteSetting setting)
		{
			// A value of any registry kind under this name counts as existing, not only strings.
			if (this.settingsKey.GetValue(setting.Name) != null)
			{
				throw new DataStoreException(
					string.Format("Could not create setting because it already exists: {0}", setting.Name));
			}

			// Settings are always written as REG_SZ.
			this.settingsKey.SetValue(setting.Name, setting.Value, RegistryValueKind.String);
		}

		/// <summary>
		/// Used for retrieving AuthLite setting.
		/// </summary>
		/// <param name="name">The name of the setting to retrieve.</param>
		/// <returns>
		/// The AuthLiteSettings containing the value of the setting <paramref name="name"/>; otherwise, null.
		/// </returns>
		public AuthLiteSetting RetrieveSetting(string name)
		{
			AuthLiteSetting result;
			// A value of any registry kind reads as its invariant text.
			string value = this.ConvertToStringOrNull(this.settingsKey.GetValue(name));
			if (value == null)
			{
				result = null;
			}
			else
			{
				result = new AuthLiteSetting(name, value);
			}

			return result;
		}

		/// <summary>
		/// Used for storing or updating the<paramref name="setting"/>.
		/// The <paramref name="setting"/>.Name *MUST* exist.
		/// </summary>
		/// <remarks>
		/// Care should be taken that concurrent access is not going to cause problems. Therefore,
		/// it is *NOT* advised that callers **read in a single thread**, then **serialize to another** call store. This will cause serious problems, including encountering writes to the
		/// same key at the same time, with other race conditions.
		/// </remarks>
		/// <param name="setting">The setting to store/update.</param>
		/// <exception cref="DataStoreException">The setting specified by setting.Name does not exist.</exception>
		public void StoreSetting(AuthLiteSetting setting)
		{
			if (this.settingsKey.GetValue(setting.Name) == null)
			{
				throw new DataStoreException(
					string.Format("Could not store setting because it does not exist: {0}", setting.Name));
			}

			this.settingsKey.SetValue(setting.Name, setting.Value, RegistryValueKind.String);
		}

		/// <summary>
		/// Used for retrieving the list of available settings.
		/// </summary>
		/// <returns>
		/// The list of available settings.
		/// </returns>
		public IList<string> ListSettings()
		{
			return new List<string>(this.settingsKey.GetValueNames());
		}

		#endregion

		#region Hashes

		/// <summary>
		/// Used for creating a new hash with the specified <paramref name="hash"/>.
		/// </summary>
		/// <param name="hash">The hash to create.</param>
		public void CreateHash(AuthLiteHash hash)
		{
			using (var hashKeyEntry = CreateHashKey(hash.Username, hash.Domain))
			{
				// The value name "Hash" is shared with RetrieveHash. Its registry kind follows the
				// runtime type of PasswordHash.
				hashKeyEntry.SetValue("Hash", hash.PasswordHash);
			}
		}

		/// <summary>
		/// Used for retrieving a hash based on username and domain.
		/// </summary>
		/// <param name="username">The username for which to retrieve a hash.</param>
		/// <param name="domain">The domain for which to retrieve a hash.</param>
		/// <returns>
		/// The AuthLiteHash with the fields matching the specifed <paramref name="username"/> and <paramref name="domain"/>;
		/// otherwise, null.
		/// </returns>
		public AuthLiteHash RetrieveHash(string username, string domain)
		{
			// Null names return early, before a path like "\alice" could be built.
			if (username == null || domain == null)
			{
				return null;
			}

			AuthLiteHash result = null;
			using (var hashKeyEntry = this.OpenHashKey(username, domain))
			{
				if (hashKeyEntry != null)
				{
					// A user key without a "Hash" string value still returns an object here, with
					// PasswordHash null.
					result = new AuthLiteHash 
					{ 
						Username = username,
						Domain = domain, 
						PasswordHash = hashKeyEntry.GetValue("Hash") as string
					};
				}
			}

			return result;
		}

		/// <summary>
		/// Used for storing or updating the specified <paramref name="hash"/>. If it exists, it is updated;
		/// otherwise, it is stored.
		/// </summary>
		/// <param name="hash">The hash to store/update.</param>
		public void StoreHash(AuthLiteHash hash)
		{
			// CreateSubKey opens an existing key and SetValue replaces the value. Create and store
			// therefore behave the same.
			this.CreateHash(hash); // Registry already overwrites
		}

		/// <summary>
		/// Used for removing the specified credentials from the store.
		/// </summary>
		/// <param name="username">The username to remove.</param>
		/// <param name="domain">The domain to remove.</param>
		public void RemoveHash(string username, string domain)
		{
			string hashKeyPath = this.ConstructHashKeyPath(username, domain);

			bool subKeyExists;
			// DeleteSubKeyTree without the bool overload throws when the key is missing, so
			// existence is checked first. Removing an unknown user is then a no-op.
			using (var subKey = this.hashKey.OpenSubKey(hashKeyPath, false))
			{
				subKeyExists = (subKey != null);
			}

			if (subKeyExists)
			{
				// Only the user key is removed. The domain key stays, even when it is left empty.
				this.hashKey.DeleteSubKeyTree(hashKeyPath);
			}
		}

		/// <summary>
		/// Used for listing the currently stored/cached hashes.
		/// </summary>
		/// <returns>
		/// A dictionary with domain as key, and a list of usernames as values.
		/// </returns>
		public IDictionary<string, IList<string>> ListHashes()
		{
			var result = new Dictionary<string, IList<string>>();
			foreach (string domain in this.hashKey.GetSubKeyNames())
			{
				RegistryKey domainKey = this.hashKey.OpenSubKey(domain);
				try
				{
					var userList = new List<string>();
					// Every domain key gets an entry, including one whose user list is empty.
					result[domain] = userList;
					foreach (string username in domainKey.GetSubKeyNames())
					{
						userList.Add(username);
					}
				}
				finally
				{
					if (domainKey != null)
					{
						domainKey.Dispose();
					}
				}
			}

			return result;
		}

		#endregion

		#endregion

		#region Methods

		/// <summary>
		/// Called for reading and writing.
		/// </summary>
		/// <param name="data">The data to read or write.</param>
		/// <param name="key">The key handle.</param>
		/// <param name="isReading">True if reading; otherwise, false for writing.</param>
		private void ForEachSetFlag(AuthLiteKey data, RegistryKey key, bool isReading)
		{
			AuthLiteKey.Fields[] allValues = (AuthLiteKey.Fields[])Enum.GetValues(typeof(AuthLiteKey.Fields));
			foreach (AuthLiteKey.Fields value in allValues)
			{
				switch (value)
				{
					// None would always match because x & 0 == 0. All has no case in either
					// switch, so both are skipped.
					case AuthLiteKey.Fields.None: continue;
					case AuthLiteKey.Fields.All: continue;
					default:
						// A field is processed only when every bit of it is set in
						// RequestedFields.
						if ((data.RequestedFields & value) == value)
						{
							if (isReading)
							{
								this.SetDataValueFromRegistry(data, value, key);
							}
							else
							{
								this.StoreDataValueToRegistry(data, value, key);
							}
						}

						break;
				}
			}
		}

		/// <summary>
		/// Sets the <see cref="AuthLiteKey"/> field appropriately.
		/// </summary>
		/// <param name="data">The data structure to modify.</param>
		/// <param name="field">The field to use for conversion.</param>
		/// <param name="key">The key handle from which to retrieve the data.</param>
		private void SetDataValueFromRegistry(AuthLiteKey data, AuthLiteKey.Fields field, RegistryKey key)
		{
			// The value is fetched before the switch, so every requested field reads its value by
			// name, even PublicId, which never uses it.
			object registryValue = this.GetValue(field, key);
			switch (field)
			{
				case AuthLiteKey.Fields.AesKey:
					data.AesKey = this.ConvertToStringOrNull(registryValue);
					break;

				case AuthLiteKey.Fields.Domain:
					data.Domain = this.ConvertToStringOrNull(registryValue);
					break;

				case AuthLiteKey.Fields.OtpCounter:
					// A DWORD value comes back as int. Convert.ToInt32 also parses a numeric
					// string and throws on text or overflow.
					data.OtpCounter = this.ConvertToInt32OrNull(registryValue);
					break;

				case AuthLiteKey.Fields.PublicId:
					// PublicId is never stored as a value. It is the last segment of the key's
					// full name, which is the subkey name used as the ID. The name's backslashes are
					// made the platform's separator, which is '/' under Mono.
					data.PublicId = Path.GetFileName(key.Name.Replace('\\', Path.DirectorySeparatorChar));
					break;

				case AuthLiteKey.Fields.SecretId:
					data.SecretId = this.ConvertToStringOrNull(registryValue);
					break;

				case AuthLiteKey.Fields.Timestamp:
					data.Timestamp = this.ConvertToInt32OrNull(registryValue);
					break;

				case AuthLiteKey.Fields.Username:
					data.Username = this.ConvertToStringOrNull(registryValue);
					break;
			}
		}

		/// <summary>
		/// Stores the data value to the registry based on the field type specified.
		/// </summary>
		/// <param name="data">The data from which to read.</param>
		/// <param name="field">The field to read and convert.</param>
		/// <param name="key">The key to which to write data.</param>
		private void StoreDataValueToRegistry(AuthLiteKey data, AuthLiteKey.Fields field, RegistryKey key)
		{
			object valueToStore;
			switch (field)
			{
				case AuthLiteKey.Fields.AesKey: valueToStore = data.AesKey; break;
				case AuthLiteKey.Fields.Domain: valueToStore = data.Domain; break;
				case AuthLiteKey.Fields.OtpCounter: valueToStore = data.OtpCounter; break;
				// PublicId lives in the subkey name, so it is never written as a value.
				case AuthLiteKey.Fields.PublicId: valueToStore = null; break;
				case AuthLiteKey.Fields.SecretId: valueToStore = data.SecretId; break;
				case AuthLiteKey.Fields.Timestamp: valueToStore = data.Timestamp; break;
				case AuthLiteKey.Fields.Username: valueToStore = data.Username; break;
				default: valueToStore = null; break;
			}

			// Null fields are skipped, so an existing registry value stays as it was. A store can
			// set fields but never clear them.
			if (valueToStore != null)
			{
				// The value name is the enum member's name, e.g. "OtpCounter", matching GetValue.
				// Renaming a member orphans data already stored. A boxed int? is written as an
				// int, which SetValue stores as a DWORD; strings become REG_SZ.
				key.SetValue(field.ToString(), valueToStore);
			}
		}

		/// <summary>
		/// Converts the value to a string, or null if the value is null.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The converted string, or null.</returns>
		private string ConvertToStringOrNull(object value)
		{
			return value == null
				? null
				: Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Converts the value to an integer, or null if the value is null.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The converted integer, or null.</returns>
		private int? ConvertToInt32OrNull(object value)
		{
			return value == null
				? null
				: new int?(Convert.ToInt32(value));
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <param name="key">The key.</param>
		/// <returns>The stored value, or null.</returns>
		private object GetValue(AuthLiteKey.Fields field, RegistryKey key)
		{
			// Values are read verbatim. A '%' in an expandable string is not substituted.
			return key.GetValue(field.ToString(), null, RegistryValueOptions.DoNotExpandEnvironmentNames);
		}

		/// <summary>
		/// Constructs the hash key path.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="domain">The domain.</param>
		/// <returns>The relative path of the hash key.</returns>
		private string ConstructHashKeyPath(string username, string domain)
		{
			// For example, domain "CORP" and username "alice" give "CORP\alice": one subkey per
			// domain with a child per user. A backslash inside a name would nest further.
			return domain + @"\" + username;
		}

		/// <summary>
		/// Creates the hash key.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="domain">The domain.</param>
		/// <returns>The created or opened hash key.</returns>
		private RegistryKey CreateHashKey(string username, string domain)
		{
			return this.hashKey.CreateSubKey(this.ConstructHashKeyPath(username, domain));
		}

		/// <summary>
		/// Opens the hash key.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="domain">The domain.</param>
		/// <returns>The hash key, or null if it does not exist.</returns>
		private RegistryKey OpenHashKey(string username, string domain)
		{
			return this.hashKey.OpenSubKey(this.ConstructHashKeyPath(username, domain));
		}

		#endregion
	}
}
