/*
 * Stores and reads three kinds of records in an LDAP directory partition through
 * System.DirectoryServices: keys found by public id, named settings, and password hashes grouped
 * under per-domain containers. Each call builds a distinguished name from relative names plus the
 * configured partition, turns it into an LDAP URI for the configured domain controller, and opens
 * a new DirectoryEntry, bound with the configured credentials when a username is set. Configure,
 * or the Config setter, must run before any directory call, since every path reads config. One
 * long-lived entry on the partition root is created lazily under a lock and held until Dispose,
 * and failures while creating it are only logged. Most create, store and remove calls wrap
 * DirectoryServicesCOMException in DataStoreException.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;
using Melvator.Configuration;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;

namespace Melvator.AuthLite.DataStore.ActiveDirectory {
	public class ActiveDirectoryDataStore : IDataStore, IConfigurable, IDisposable {
		public const string CONFIG_DC_NAME = "DomainControllerName";
		public const string CONFIG_DC_USERNAME = "DomainControllerUsername";
		public const string CONFIG_DC_PASSWORD = "DomainControllerPassword";
		public const string CONFIG_DC_PARTITION = "DomainControllerPartition";

		public const string PARTITION_RN = "DC=AuthLite";
		/// <summary>
		/// Container names under the configured partition; MakeDistinguished puts them ahead of the
		/// partition name, as in "CN=AuthLiteKeys,&lt;partition&gt;".
		/// </summary>
		public const string KEY_CONTAINER_RN = "CN=AuthLiteKeys";
		public const string SETTINGS_CONTAINER_RN = "CN=AuthLiteSettings";
		public const string HASH_CONTAINER_RN = "CN=AuthLiteHashes";

		private const string SCHEMA_KEY_CLASS = "melvatorAuthLiteKey";
		private const string SCHEMA_PROP_USERNAME = "melvatorAuthLiteUsername";
		private const string SCHEMA_PROP_DOMAIN = "melvatorAuthLiteDomain";
		private const string SCHEMA_PROP_SECRETID = "melvatorAuthLiteSecretId";
		private const string SCHEMA_PROP_OTPCOUNTER = "melvatorAuthLiteOtpCounter";
		private const string SCHEMA_PROP_TIMESTAMP = "melvatorAuthLiteTimestamp";
		private const string SCHEMA_PROP_PUBLICID = "melvatorAuthLitePublicId";
		private const string SCHEMA_PROP_AESKEY = "melvatorAuthLiteAesKey";
		/// <summary>
		/// The directory's own modification time attribute, loaded next to the requested key fields
		/// so SearchResult2Key can fill LastModified.
		/// </summary>
		private const string SCHEMA_PROP_MODIFY_TIMESTAMP = "modifyTimeStamp";

		private const string SCHEMA_SETTING_CLASS = "melvatorAuthLiteSetting";
		private const string SCHEMA_PROP_SETTINGVALUE = "melvatorAuthLiteSettingValue";

		private const string SCHEMA_HASH_CLASS = "melvatorAuthLiteHash";
		private const string SCHEMA_PROP_PASSWORDHASH = "melvatorAuthLitePasswordHash";

		private static readonly ILog log = LogManager.GetLogger(typeof (ActiveDirectoryDataStore));
		/// <summary>
		/// Maps directory attribute names to key field flags so a flag set can become attribute
		/// names and back. The capacity is only an initial size; the static constructor adds seven
		/// entries.
		/// </summary>
		private static readonly Dictionary<string, AuthLiteKey.Fields> propertyNameMap =
			new Dictionary<string, AuthLiteKey.Fields>(Enum.GetNames(typeof (AuthLiteKey.Fields)).Length - 2);

		static ActiveDirectoryDataStore() {
			propertyNameMap[SCHEMA_PROP_AESKEY] = AuthLiteKey.Fields.AesKey;
			propertyNameMap[SCHEMA_PROP_OTPCOUNTER] = AuthLiteKey.Fields.OtpCounter;
			propertyNameMap[SCHEMA_PROP_USERNAME] = AuthLiteKey.Fields.Username;
			propertyNameMap[SCHEMA_PROP_DOMAIN] = AuthLiteKey.Fields.Domain;
			propertyNameMap[SCHEMA_PROP_TIMESTAMP] = AuthLiteKey.Fields.Timestamp;
			propertyNameMap[SCHEMA_PROP_PUBLICID] = AuthLiteKey.Fields.PublicId;
			propertyNameMap[SCHEMA_PROP_SECRETID] = AuthLiteKey.Fields.SecretId;
		}

		/// <summary>
		/// Null until Configure or the setter runs; every URI, DN and credential choice reads it.
		/// </summary>
		private ActiveDirectoryDataStoreConfiguration config;

		/// <summary>
		/// Set once by LazyInitializeCachingConnection and released in Dispose; no other method
		/// reads it.
		/// </summary>
		private DirectoryEntry partitionRoot;

		public ActiveDirectoryDataStoreConfiguration Config {
			get { return config; }
			set { config = value; }
		}


		#region Lifecycle methods

		/// <summary>
		/// Initiate a connection to the data store.
		/// 
		/// Setup logic such as creation of caching connections to
		/// save PE cost should go here.
		/// </summary>
		public void Connect() {
			// Optional, since every entry fetch through GetAuthLiteDirectoryEntry runs the same
			// lazy setup.
			LazyInitializeCachingConnection();
		}

		private object cacheInitMonitor = new object();

		/// <summary>
		/// The outer null check skips the lock once the entry exists, and the inner check stops two
		/// threads that both passed it from creating two entries. It passes false so the fetch does
		/// not call back into this method. If constructing the entry throws, the field stays null
		/// and a later fetch tries again; if only RefreshCache throws, the field is already set and
		/// no retry happens.
		/// </summary>
		private void LazyInitializeCachingConnection() {
			if (partitionRoot == null) {
				lock (cacheInitMonitor) {
					if (partitionRoot == null) {
						try {
							log.Debug("Creating long-lived DirectoryEntry for pooling purposes.");
							string dnUri = MakeUri(config.PartitionName);
							partitionRoot = GetAuthLiteDirectoryEntry(dnUri, false);
							// Constructing a DirectoryEntry does not contact the server;
							// RefreshCache makes it bind and load the entry's attributes.
							partitionRoot.RefreshCache();
						} catch (Exception ex) {
							// Ignore the exception, since this caching is optional.
							log.Warn("Caught exception trying to set up long-lived DirectoryEntry: " + ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// Frees up any long-lived resources.
		/// </summary>
		public void Dispose() {
			log.Debug("Disposing long-lived DirectoryEntry.");
			// partitionRoot may still be null if setup never ran or failed. The field is not
			// cleared, so a later fetch will not create a new long-lived entry.
			DisposeUtil.SafeDispose(partitionRoot);
		}

		#endregion

		#region IDataStore Members

		#region AuthLiteKey

		/// <summary>
		/// Works in two phases: it creates the entry with a fixed starting state and a narrowed
		/// ACL, then calls StoreAuthLiteKey to write the fields named in fieldsToStore. Until that
		/// store runs, the entry holds counter 0, timestamp 0 and a 32-character run of '0' as its
		/// AES key attribute. A failure in the store phase is wrapped by StoreAuthLiteKey itself,
		/// so the entry can already exist when that exception reaches the caller.
		/// </summary>
		public virtual void CreateAuthLiteKey(string publicId, AuthLiteKey dataToStore, AuthLiteKey.Fields fieldsToStore) {
			log.InfoFormat("Creating data with id: {0}", publicId);

			// Every key method that takes an id runs this same normalization, so create, retrieve,
			// store and remove all use one form of the id.
			publicId = YubiTokenDecoder.NormalizePublicId(publicId, true);

			try {
				using (DirectoryEntry rootEntry = GetAuthLiteKeyContainerEntry()) {
					// The CN uses the normalized id, as StoreAuthLiteKey builds its CN. Both must
					// name the same entry for the follow-up store to find it.
					using (DirectoryEntry newEntry = rootEntry.Children.Add("CN=" + publicId, SCHEMA_KEY_CLASS)) {
						newEntry.Properties[SCHEMA_PROP_OTPCOUNTER].Value = 0;
						newEntry.Properties[SCHEMA_PROP_TIMESTAMP].Value = 0;
						newEntry.Properties[SCHEMA_PROP_PUBLICID].Value = publicId;
						newEntry.Properties[SCHEMA_PROP_AESKEY].Value = new string('0', 32);

						// Commit the additions to the data store first so we can pick up the org's security
						// Descriptor w/o adding a security dependency
						newEntry.CommitChanges();

						// Removes every Allow rule for Authenticated Users from the descriptor
						// that came back from the first commit.
						SecurityIdentifier sid =
							new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

						// remove auth user read perms
						newEntry.ObjectSecurity.RemoveAccess(sid, AccessControlType.Allow);

						// Without this second commit the ACL change stays only in the in-memory
						// entry.
						newEntry.CommitChanges();
					}

					rootEntry.CommitChanges();
				}
			} catch (DirectoryServicesCOMException ex) {
				// ExtendedErrorMessage carries the directory server's own error text.
				string msg = string.Format("Could not create entry for id: {0} ({1})", publicId, ex.ExtendedErrorMessage);
				throw new DataStoreException(msg, ex);
			}

			// Trigger update logic now that the data entry exists.
			StoreAuthLiteKey(publicId, dataToStore, fieldsToStore);
		}

		/// <summary>
		/// Returns null when no entry in the key container matches the normalized id.
		/// </summary>
		public virtual AuthLiteKey RetrieveAuthLiteKey(string publicId,
			AuthLiteKey.Fields requestedFields) {
			log.InfoFormat("Retrieving data with ID: {0}", publicId);

			publicId = YubiTokenDecoder.NormalizePublicId(publicId, true);

			// The filter has no objectClass term and matches on the id attribute alone. For id
			// "ab*" it becomes "(melvatorAuthLitePublicId=ab\2a)", so the star is matched
			// literally.
			string filter = string.Format("({0}={1})", SCHEMA_PROP_PUBLICID, EscapeFilterValue(publicId));

			return RetrieveAuthLiteKeyByFilter(filter, requestedFields);
		}

		/// <summary>
		/// Searches the key container and its subtree and keeps only the first hit. Fields not
		/// requested are not loaded, so SearchResult2Key leaves them null.
		/// </summary>
		private AuthLiteKey RetrieveAuthLiteKeyByFilter(string filter, AuthLiteKey.Fields requestedFields) {
			AuthLiteKey key = null;

			string dnUri = MakeUri(MakeDistinguished(KEY_CONTAINER_RN));

			using (DirectoryEntry rootEntry = GetAuthLiteDirectoryEntry(dnUri)) {
				using (DirectorySearcher searcher = new DirectorySearcher(rootEntry, filter)) {
					// With no requested fields, only the modification time is named.
					searcher.PropertiesToLoad.AddRange(BuildPropertyNames(requestedFields));
					searcher.PropertiesToLoad.Add(SCHEMA_PROP_MODIFY_TIMESTAMP);
					SearchResult result = searcher.FindOne();
					if (result != null) {
						key = SearchResult2Key(result);
					}
				}
			}
			return key;
		}

		/// <summary>
		/// Every key entry whose username and domain attributes equal the given values (the
		/// directory compares them without case), with the requested fields.
		/// </summary>
		public virtual IList<AuthLiteKey> RetrieveAuthLiteKeys(string username, string domain,
			AuthLiteKey.Fields requestedFields) {
			// Returns an empty list when nothing matches; the filter limits hits to key-class
			// entries.
			log.InfoFormat("Retrieving data for: {0}\\{1}", domain, username);

			List<AuthLiteKey> keys;

			string filter = string.Format("(&(objectClass={0})({1}={2})({3}={4}))",
				SCHEMA_KEY_CLASS, SCHEMA_PROP_USERNAME, EscapeFilterValue(username),
				SCHEMA_PROP_DOMAIN, EscapeFilterValue(domain));

			using (DirectoryEntry searchRoot = GetAuthLiteKeyContainerEntry())
			using (DirectorySearcher searcher = new DirectorySearcher(searchRoot, filter)) {
				// A nonzero page size makes the searcher read results in pages of 1000, so large
				// result sets arrive in full and are not cut off at the server's size limit.
				searcher.PageSize = 1000;
				searcher.PropertiesToLoad.AddRange(BuildPropertyNames(requestedFields));
				searcher.PropertiesToLoad.Add(SCHEMA_PROP_MODIFY_TIMESTAMP);

				// SearchResultCollection holds unmanaged search resources, so it is disposed as
				// soon as the keys are copied out.
				using (SearchResultCollection results = searcher.FindAll()) {
					keys = new List<AuthLiteKey>(results.Count);
					foreach (SearchResult result in results) {
						keys.Add(SearchResult2Key(result));
					}
				}
			}
			return keys;
		}

		/// <summary>
		/// Only replaces attribute values and never creates an entry; CreateAuthLiteKey makes the
		/// entry first. Only attributes whose flags appear in fieldsToStore are touched.
		/// </summary>
		public virtual void StoreAuthLiteKey(string publicId, AuthLiteKey keyToStore,
			AuthLiteKey.Fields fieldsToStore) {
			log.InfoFormat("Storing data with ID: {0}", publicId);

			publicId = YubiTokenDecoder.NormalizePublicId(publicId, true);

			string[] properties = BuildPropertyNames(fieldsToStore);

			try {
				string rn = "CN=" + publicId;
				string dnUri = MakeUri(MakeDistinguished(rn, KEY_CONTAINER_RN));

				using (DirectoryEntry entry = GetAuthLiteDirectoryEntry(dnUri)) {
					foreach (string name in properties) {
						// Each attribute name maps back to its flag through propertyNameMap, and
						// the key's indexer returns that field's value.
						entry.Properties[name].Value = keyToStore[propertyNameMap[name]];
					}

					// A single commit sends all the changed attributes together.
					entry.CommitChanges();
				}
			} catch (DirectoryServicesCOMException ex) {
				string msg = string.Format("Could not store key for ID: {0} ({1})", publicId, ex.ExtendedErrorMessage);
				throw new DataStoreException(msg, ex);
			}
		}

		/// <summary>
		/// Relies on every key entry having the public id attribute, which CreateAuthLiteKey always
		/// writes. It returns the stored, normalized ids.
		/// </summary>
		public virtual IList<string> ListAuthLiteKeys() {
			log.InfoFormat("Listing all data IDs.");

			List<string> publicIds;

			string dnUri = MakeUri(MakeDistinguished(KEY_CONTAINER_RN));

			using (DirectoryEntry searchRoot = GetAuthLiteDirectoryEntry(dnUri)) {
				string filter = string.Format("(objectClass={0})", SCHEMA_KEY_CLASS);
				using (DirectorySearcher searcher = new DirectorySearcher(searchRoot, filter)) {
					searcher.PageSize = 1000;
					searcher.PropertiesToLoad.Add(SCHEMA_PROP_PUBLICID);

					using (SearchResultCollection results = searcher.FindAll()) {
						publicIds = new List<string>(results.Count);


						foreach (SearchResult result in results) {
							publicIds.Add(result.Properties[SCHEMA_PROP_PUBLICID][0].ToString());
						}
					}
				}
			}
			return publicIds;
		}

		/// <summary>
		/// DeleteTree removes the entry together with any child entries.
		/// </summary>
		public virtual void RemoveAuthLiteKey(string publicId) {
			log.InfoFormat("Removing data with ID: {0}", publicId);

			publicId = YubiTokenDecoder.NormalizePublicId(publicId, true);

			try {
				string rn = "CN=" + publicId;
				string dnUri = MakeUri(MakeDistinguished(rn, KEY_CONTAINER_RN));

				using (DirectoryEntry target = GetAuthLiteDirectoryEntry(dnUri)) {
					target.DeleteTree();
				}
			} catch (DirectoryServicesCOMException ex) {
				string msg = string.Format("Could not remove data for ID: {0} ({1})", publicId, ex.ExtendedErrorMessage);
				throw new DataStoreException(msg, ex);
			}
		}

		#endregion

		#region AuthLiteSetting

		/// <summary>
		/// The name is used both as the RDN and as the CN attribute. A null value leaves the value
		/// attribute unset, which RetrieveSetting reads back as null.
		/// </summary>
		public virtual void CreateSetting(AuthLiteSetting setting) {
			log.InfoFormat("Creating setting with name: {0}", setting.Name);

			try {
				using (DirectoryEntry rootEntry = GetAuthLiteSettingsContainerEntry()) {
					using (DirectoryEntry newEntry = rootEntry.Children.Add("CN=" + setting.Name, SCHEMA_SETTING_CLASS)) {
						newEntry.Properties["CN"].Value = setting.Name;
						if (setting.Value != null) {
							newEntry.Properties[SCHEMA_PROP_SETTINGVALUE].Value = setting.Value;
						}
						newEntry.CommitChanges();
					}

					rootEntry.CommitChanges();
				}
			} catch (DirectoryServicesCOMException ex) {
				string msg = string.Format("Could not create setting for name: {0} ({1})", setting.Name, ex.ExtendedErrorMessage);
				throw new DataStoreException(msg, ex);
			}
		}

		/// <summary>
		/// Matches on CN anywhere under the settings container. The returned setting carries the
		/// name as passed in, not as stored. Returns null when nothing matches.
		/// </summary>
		public virtual AuthLiteSetting RetrieveSetting(string name) {
			log.InfoFormat("Retrieving setting with name: {0}", name);

			AuthLiteSetting setting = null;

			string filter = string.Format("(CN={0})", EscapeFilterValue(name));

			using (DirectoryEntry entry = GetAuthLiteSettingsContainerEntry()) {
				using (DirectorySearcher searcher = new DirectorySearcher(entry, filter)) {
					searcher.PropertiesToLoad.Add(SCHEMA_PROP_SETTINGVALUE);
					SearchResult result = searcher.FindOne();
					if (result != null) {
						// A setting without the value attribute reads as null.
						setting = new AuthLiteSetting(name, GetPropertyString(result, SCHEMA_PROP_SETTINGVALUE));
					}
				}
			}

			return setting;
		}

		/// <summary>
		/// Binds straight to the setting's DN, so the entry must already exist from CreateSetting.
		/// </summary>
		public virtual void StoreSetting(AuthLiteSetting setting) {
			log.InfoFormat("Storing setting with name: {0}", setting.Name);

			try {
				string rn = "CN=" + setting.Name;
				string dnUri = MakeUri(MakeDistinguished(rn, SETTINGS_CONTAINER_RN));

				using (DirectoryEntry settingEntry = GetAuthLiteDirectoryEntry(dnUri)) {
					settingEntry.Properties[SCHEMA_PROP_SETTINGVALUE].Value = setting.Value;
					settingEntry.CommitChanges();
				}
			} catch (DirectoryServicesCOMException ex) {
				string msg = string.Format("Could not store setting with name: {0} ({1})", setting.Name, ex.ExtendedErrorMessage);
				throw new DataStoreException(msg, ex);
			}
		}

		/// <summary>
		/// Names come from each entry's CN attribute, which CreateSetting sets to the setting name.
		/// </summary>
		public virtual IList<string> ListSettings() {
			log.InfoFormat("Listing all settings.");

			List<string> settingNames;

			using (DirectoryEntry searchRoot = GetAuthLiteSettingsContainerEntry()) {
				string filter = string.Format("(objectClass={0})", SCHEMA_SETTING_CLASS);
				using (DirectorySearcher searcher = new DirectorySearcher(searchRoot, filter)) {
					searcher.PropertiesToLoad.Add("CN");

					using (SearchResultCollection results = searcher.FindAll()) {
						settingNames = new List<string>(results.Count);

						foreach (SearchResult result in results) {
							settingNames.Add(result.Properties["CN"][0].ToString());
						}
					}
				}
			}
			return settingNames;
		}

		/// <summary>
		/// Deletes the setting entry named by its DN, along with any children.
		/// </summary>
		public virtual void RemoveSetting(string name) {
			log.InfoFormat("Removing setting with name: {0}", name);

			try {
				string rn = "CN=" + name;
				string dnUri = MakeUri(MakeDistinguished(rn, SETTINGS_CONTAINER_RN));

				using (DirectoryEntry target = GetAuthLiteDirectoryEntry(dnUri)) {
					target.DeleteTree();
				}
			} catch (DirectoryServicesCOMException ex) {
				string msg = string.Format("Could not remove setting for name: {0} ({1})", name, ex.ExtendedErrorMessage);
				throw new DataStoreException(msg, ex);
			}
		}

		#endregion

		#region AuthLiteHash

		/// <summary>
		/// Hash entries live under one container per domain inside the hash container. The domain
		/// container is found by comparing names case-insensitively and is created if it is
		/// missing. For example, with a container "corp" already present, a hash for domain "CORP"
		/// goes under "corp", while its domain attribute still stores "CORP". The error text here
		/// does not include the server message.
		/// </summary>
		public virtual void CreateHash(AuthLiteHash hash) {
			log.InfoFormat("Creating hash for: {0}", hash);

			try {
				DirectoryEntry hashEntry = null;
				log.DebugFormat("Looking for domain container: {0}", hash.Domain);
				using (DirectoryEntry rootEntry = GetAuthLiteHashContainerEntry()) {
					foreach (DirectoryEntry child in rootEntry.Children) {
						string domain;
						// Convert.ToString on a null value gives an empty string, so a child
						// without a CN matches no real domain.
						domain = Convert.ToString(child.Properties["CN"].Value);
						log.DebugFormat("Found domain: {0}", domain);
						if (0 == string.Compare(domain, hash.Domain, true)) {
							log.Debug("Match!");
							hashEntry = child;
							break;
						}
						// Each child that does not match is disposed here. The break above skips
						// this, so the matching child stays open for the using below.
						child.Dispose();
					}

					if (null == hashEntry) {
						log.DebugFormat("Domain container {0} not found.  Creating.", hash.Domain);
						// The new container takes the domain name as given, in its original case.
						hashEntry = rootEntry.Children.Add("CN=" + hash.Domain, "container");
						hashEntry.CommitChanges();
					}

					// Disposes the domain container whether it was found or created.
					using (DirectoryEntry domainContainer = hashEntry) {
						log.DebugFormat("Adding {0} entry for data: {1}", SCHEMA_HASH_CLASS, hash);
						using (DirectoryEntry newEntry = hashEntry.Children.Add("CN=" + hash.Username, SCHEMA_HASH_CLASS)) {
							newEntry.Properties["CN"].Value = hash.Username;
							newEntry.Properties[SCHEMA_PROP_USERNAME].Value = hash.Username;
							newEntry.Properties[SCHEMA_PROP_DOMAIN].Value = hash.Domain;
							newEntry.Properties[SCHEMA_PROP_PASSWORDHASH].Value = hash.PasswordHash;
							newEntry.CommitChanges();

							// Narrows the new entry's ACL in the same way as CreateAuthLiteKey,
							// after the first commit has created the entry.
							SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
							newEntry.ObjectSecurity.RemoveAccess(sid, AccessControlType.Allow);

							newEntry.CommitChanges();
						}
					}
				}
			} catch (DirectoryServicesCOMException ex) {
				string msg = string.Format(
					"Unable to create hash for for user: {0}\\{1}",
					hash.Domain, hash.Username);
				throw new DataStoreException(msg, ex);
			}
		}

		/// <summary>
		/// Maps each domain to the usernames stored under it, without reading the stored hashes.
		/// For entries (alice, CORP), (bob, corp) and one with no domain (carol), the result is
		/// {"CORP": [alice, bob], "": [carol]}.
		/// </summary>
		public virtual IDictionary<string, IList<string>> ListHashes() {
			log.InfoFormat("Listing hashes.");

			// Maps each domain to its usernames. Domains compare ignoring case, as CreateHash
			// compares them; an entry with no domain attribute is listed under "".
			Dictionary<String, IList<string>> usernamesByDomain = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);

			using (DirectoryEntry searchRoot = GetAuthLiteHashContainerEntry())
			using (DirectorySearcher searcher =
				new DirectorySearcher(searchRoot, "(objectClass=" + SCHEMA_HASH_CLASS + ")",
					new string[] {SCHEMA_PROP_USERNAME, SCHEMA_PROP_DOMAIN}))
			using (SearchResultCollection results = searcher.FindAll()) {
				foreach (SearchResult result in results) {
					var hash = new AuthLiteHash();
					hash.Username = GetPropertyString(result, SCHEMA_PROP_USERNAME);
					hash.Domain = GetPropertyString(result, SCHEMA_PROP_DOMAIN) ?? "";
					hash.PasswordHash = GetPropertyString(result, SCHEMA_PROP_PASSWORDHASH);
					// A key's spelling comes from the first entry seen for that domain; later
					// entries that differ only in case join the same list.
					if (usernamesByDomain.ContainsKey(hash.Domain)) {
						usernamesByDomain[hash.Domain].Add(hash.Username);
					}
					else {
						usernamesByDomain[hash.Domain] = new List<string>();
						usernamesByDomain[hash.Domain].Add(hash.Username);
					}
				}
			}

			return usernamesByDomain;
		}

		/// <summary>
		/// Returns null if username or domain is null or nothing matches. An empty domain drops the
		/// domain term, so the first entry with that username in any domain is returned.
		/// </summary>
		public virtual AuthLiteHash RetrieveHash(string username, string domain) {
			log.InfoFormat("Retrieving hash for: {0}\\{1}", domain, username);

			if (null == username || null == domain) {
				return null;
			}

			AuthLiteHash foundHash;

			string filter;
			if (null == domain || domain.Length <= 0) {
				filter = string.Format("(&(objectClass={0})({1}={2}))",
					SCHEMA_HASH_CLASS, SCHEMA_PROP_USERNAME, EscapeFilterValue(username));
			}
			else {
				filter = string.Format(
					"(&(objectClass={0})({1}={2})({3}={4}))",
					SCHEMA_HASH_CLASS, SCHEMA_PROP_USERNAME, EscapeFilterValue(username),
					SCHEMA_PROP_DOMAIN, EscapeFilterValue(domain));
			}

			using (DirectoryEntry searchRoot = GetAuthLiteHashContainerEntry())
			using (DirectorySearcher searcher = new DirectorySearcher(searchRoot, filter)) {
				// No properties are named, so the search returns every attribute, including the
				// password hash.
				SearchResult result = searcher.FindOne();

				if (null != result) {
					foundHash = new AuthLiteHash();
					foundHash.Username = GetPropertyString(result, SCHEMA_PROP_USERNAME);
					foundHash.Domain = GetPropertyString(result, SCHEMA_PROP_DOMAIN);
					foundHash.PasswordHash = GetPropertyString(result, SCHEMA_PROP_PASSWORDHASH);
				}
				else {
					foundHash = null;
				}
			}
			return foundHash;
		}


		/// <summary>
		/// Binds straight to the DN of an existing hash entry. For alice in CORP this is
		/// "CN=alice,CN=CORP,CN=AuthLiteHashes,&lt;partition&gt;". Only the hash attribute is
		/// replaced.
		/// </summary>
		public virtual void StoreHash(AuthLiteHash hash) {
			log.InfoFormat("Storing hash: {0}", hash);
			try {
				string hashRN = "CN=" + hash.Username;
				string domainRN = "CN=" + hash.Domain;
				string dnUri = MakeUri(MakeDistinguished(hashRN, domainRN, HASH_CONTAINER_RN));

				using (DirectoryEntry hashEntry = GetAuthLiteDirectoryEntry(dnUri)) {
					hashEntry.Properties[SCHEMA_PROP_PASSWORDHASH].Value = hash.PasswordHash;
					hashEntry.CommitChanges();
				}
			} catch (DirectoryServicesCOMException ex) {
				string msg = string.Format("Could not store hash: {0} ({1})", hash, ex.ExtendedErrorMessage);
				throw new DataStoreException(msg, ex);
			}
		}


		/// <summary>
		/// Deletes every hash entry whose username and domain attributes both match, and does
		/// nothing if none match. Directory errors here reach the caller without being wrapped in
		/// DataStoreException.
		/// </summary>
		public virtual void RemoveHash(string username, string domain) {
			log.InfoFormat("Removing hash for: {0}\\{1}", domain, username);

			using (DirectoryEntry searchRoot = GetAuthLiteHashContainerEntry()) {
				string filter = string.Format("(&(objectClass={0})({1}={2})({3}={4}))",
					SCHEMA_HASH_CLASS,
					SCHEMA_PROP_USERNAME, EscapeFilterValue(username),
					SCHEMA_PROP_DOMAIN, EscapeFilterValue(domain));
				using (DirectorySearcher searcher = new DirectorySearcher(searchRoot, filter)) {
					using (SearchResultCollection results = searcher.FindAll()) {
						foreach (SearchResult result in results) {
							using (DirectoryEntry entry = result.GetDirectoryEntry()) {
								entry.DeleteTree();
							}
						}
					}
				}
			}
		}

		#endregion

		#region IConfigurable Members

		/// <summary>
		/// Replaces the whole configuration. A long-lived entry that already exists is left as it
		/// is.
		/// </summary>
		public virtual void Configure(IConfiguration config) {
			Config = new ActiveDirectoryDataStoreConfiguration(config);
		}

		#endregion

		#endregion

		/// <summary>
		/// Treats Fields as bit flags and keeps every mapped attribute whose flag overlaps the
		/// given set. For AesKey|OtpCounter it returns the AES key and OTP counter attribute names.
		/// The order follows the dictionary's enumeration, and an empty set gives an empty array.
		/// </summary>
		public static string[] BuildPropertyNames(AuthLiteKey.Fields fields) {
			var properties = new List<string>();
			foreach (KeyValuePair<string, AuthLiteKey.Fields> pair in propertyNameMap) {
				if ((pair.Value & fields) != 0) {
					properties.Add(pair.Key);
				}
			}
			return properties.ToArray();
		}

		#region Utility functions

		/// <summary>
		/// Applies the LDAP filter escaping of RFC 4515 to backslash, star, parentheses and NUL,
		/// each written as a backslash plus two hex digits. For example, "a*(b)" becomes
		/// "a\2a\28b\29". A null input stays null.
		/// </summary>
		private static string EscapeFilterValue(string value) {
			if (value == null) {
				return null;
			}
			StringBuilder escaped = new StringBuilder(value.Length);
			foreach (char c in value) {
				switch (c) {
					case '\\':
						escaped.Append("\\5c");
						break;
					case '*':
						escaped.Append("\\2a");
						break;
					case '(':
						escaped.Append("\\28");
						break;
					case ')':
						escaped.Append("\\29");
						break;
					case '\0':
						escaped.Append("\\00");
						break;
					default:
						escaped.Append(c);
						break;
				}
			}
			return escaped.ToString();
		}

		/// <summary>
		/// Reads every key attribute, whether or not it was loaded. Missing strings and integers
		/// become null, and a missing modification time becomes DateTime.MinValue.
		/// </summary>
		private AuthLiteKey SearchResult2Key(SearchResult result) {
			AuthLiteKey key = new AuthLiteKey();
			key.PublicId = GetPropertyString(result, SCHEMA_PROP_PUBLICID);
			key.AesKey = GetPropertyString(result, SCHEMA_PROP_AESKEY);
			key.OtpCounter = GetPropertyInt32(result, SCHEMA_PROP_OTPCOUNTER);
			key.Timestamp = GetPropertyInt32(result, SCHEMA_PROP_TIMESTAMP);
			key.Username = GetPropertyString(result, SCHEMA_PROP_USERNAME);
			key.Domain = GetPropertyString(result, SCHEMA_PROP_DOMAIN);
			key.SecretId = GetPropertyString(result, SCHEMA_PROP_SECRETID);
			key.LastModified = GetPropertyDateTime(result, SCHEMA_PROP_MODIFY_TIMESTAMP);
			return key;
		}

		/// <summary>
		/// Returns only the first value of a multi-valued attribute, and null when the attribute is
		/// absent or has no values.
		/// </summary>
		private object GetProperty(SearchResult result, string name) {
			if (result.Properties.Contains(name) && result.Properties[name].Count > 0) {
				return result.Properties[name][0];
			}
			return null;
		}

		private DateTime GetPropertyDateTime(SearchResult result, string name) {
			object resultObject = GetProperty(result, name);
			// Convert.ToDateTime(null) returns DateTime.MinValue rather than throwing.
			return Convert.ToDateTime(resultObject);
		}

		private int? GetPropertyInt32(SearchResult result, string name) {
			object resultObject = GetProperty(result, name);
			if (resultObject != null) {
				return Convert.ToInt32(resultObject);
			}
			return null;
		}

		private string GetPropertyString(SearchResult result, string name) {
			object resultObject = GetProperty(result, name);
			return resultObject != null ? Convert.ToString(resultObject) : null;
		}

		#endregion

		#region DirectoryEntry sugar

		private DirectoryEntry GetAuthLiteDirectoryEntry(string dnUri) {
			return GetAuthLiteDirectoryEntry(dnUri, true);
		}

		/// <summary>
		/// The false flag is used only by the lazy setup itself, so it does not re-enter. The
		/// caller owns the returned entry and must dispose it.
		/// </summary>
		private DirectoryEntry GetAuthLiteDirectoryEntry(string dnUri, bool lazyInitializeCacheConnection) {
			log.DebugFormat("Getting directory entry: {0} ; authenticating to DC using username: {1}",
				dnUri, config.DomainControllerUsername);

			if (lazyInitializeCacheConnection) {
				LazyInitializeCachingConnection();
			}

			// An empty configured username binds under the process's own security context instead
			// of explicit credentials.
			if (config.DomainControllerUsername != "") {
				return new DirectoryEntry(dnUri, config.DomainControllerUsername, config.DomainControllerPassword);
			}
			return new DirectoryEntry(dnUri);
		}

		private DirectoryEntry GetAuthLiteKeyContainerEntry() {
			string dnUri = MakeUri(MakeDistinguished(KEY_CONTAINER_RN));

			return GetAuthLiteDirectoryEntry(dnUri);
		}

		private DirectoryEntry GetAuthLiteSettingsContainerEntry() {
			string dnUri = MakeUri(MakeDistinguished(SETTINGS_CONTAINER_RN));

			return GetAuthLiteDirectoryEntry(dnUri);
		}

		private DirectoryEntry GetAuthLiteHashContainerEntry() {
			string dnUri = MakeUri(MakeDistinguished(HASH_CONTAINER_RN));

			return GetAuthLiteDirectoryEntry(dnUri);
		}

		/// <summary>
		/// Joins the relative names in order, each followed by a comma, then adds the partition.
		/// ("CN=k1", "CN=AuthLiteKeys") with partition "DC=AuthLite" gives
		/// "CN=k1,CN=AuthLiteKeys,DC=AuthLite".
		/// </summary>
		private string MakeDistinguished(params string[] relativeNames) {
			StringBuilder dn = new StringBuilder(config.PartitionName.Length);
			foreach (string relativeName in relativeNames) {
				dn.Append(relativeName).Append(',');
			}
            return dn.Append(config.PartitionName).ToString();
		}

		private string MakeUri(string distinguishedName) {
			return string.Format("LDAP://{0}/{1}", config.DomainControllerName, distinguishedName);
		}

		#endregion
	}
}
