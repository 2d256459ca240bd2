/*
 * Writes a chosen set of keys, plus the stored hashes of their users, to an XML file as one
 * DataStoreBucketV1. The constructor takes a snapshot of the keys; DoImportExport asks
 * FindHashesForKeys for the matching hashes, serializes both together and records the key count in
 * the summary.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.Serialization;
using System.Collections.Generic;

namespace AuthLiteManagementUI.Task
{
    class XmlExportOperation : ImportExportOperation
    {
        private AuthLiteKey[] keys;

        public XmlExportOperation(string filepath, IDataStore dataStore, ICollection<AuthLiteKey> keysToExport)
            : base(filepath, dataStore) {
                // Copied into an array so later changes to the caller's collection do not change
                // what is exported.
                keys = new AuthLiteKey[keysToExport.Count];
                keysToExport.CopyTo(keys, 0);
        }

        public override ImportExportOperationType OperationType
        {
            get { return ImportExportOperationType.Export; }
        }

        protected override void DoImportExport()
        {
            // With no keys no file is created or overwritten, yet the summary still reports
            // "Exported 0 keys."
            if (keys.Length > 0)
            {
                AuthLiteHash[] hashes = FindHashesForKeys();
                DataStoreBucketV1 bucket = new DataStoreBucketV1(keys, hashes);
                XmlSerializer serializer = new XmlSerializer(bucket.GetType());
                // Append is false, so an existing file at the path is replaced.
                using (StreamWriter w = new StreamWriter(FilePath, false, Encoding.UTF8)) {
                    serializer.Serialize(w, bucket);
                }
            }

            Summary.TotalProcessed = keys.Length;
            Summary.Message = string.Format("Exported {0} keys.", keys.Length);
        }

        private AuthLiteHash[] FindHashesForKeys()
        {
            // Names are matched ignoring case, as the registry matches them (Mono's registry lists
            // them in lower case).
            IDictionary<string, IList<string>> hashes = new Dictionary<string, IList<string>>(DataStore.ListHashes(), System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, AuthLiteHash> keyHashMap = new Dictionary<string, AuthLiteHash>();

            foreach (AuthLiteKey key in keys)
            {
                // A hash is looked up by domain and username, so a key missing either cannot have
                // one and is skipped.
                if (key.Domain == null || key.Username == null) { continue; }

                if (hashes.ContainsKey(key.Domain))
                {
                    IList<string> usernames = hashes[key.Domain];
                    if (new List<string>(usernames).Exists(delegate(string u) { return string.Equals(u, key.Username, System.StringComparison.OrdinalIgnoreCase); }))
                    {
                        string hashId = string.Format("{0}\\{1}", key.Domain, key.Username);

                        // Several keys of one user share one hash: two keys for CORP\alice cause a
                        // single RetrieveHash call and one exported hash.
                        if (!keyHashMap.ContainsKey(hashId))
                        {
                            keyHashMap[hashId] = DataStore.RetrieveHash(key.Username, key.Domain);
                        }
                    }
                }
            }

            AuthLiteHash[] foundHashes = new AuthLiteHash[keyHashMap.Count];
            keyHashMap.Values.CopyTo(foundHashes, 0);
            return foundHashes;
        }
    }
}
