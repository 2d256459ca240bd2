/*
 * Reads a DataStoreBucketV1 from an XML file and writes its keys, then its hashes, into the data
 * store one at a time. Each item's failure is caught separately, counted and described in the
 * summary details, so one bad or duplicate entry does not stop the rest. After both passes the
 * four counters pick one of five summary messages.
 */
using System.DirectoryServices;
using System.IO;
using System.Xml.Serialization;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.DataStore.Serialization;

namespace AuthLiteManagementUI.Task
{
    class XmlImportOperation : ImportExportOperation
    {
        /// <summary>
        /// A store failure whose inner directory error carries this extended error is reported as a
        /// duplicate rather than by its exception message.
        /// </summary>
        private const int AlreadyExistsErrorCode = 8305;

        public XmlImportOperation(string filepath, IDataStore dataStore)
            : base(filepath, dataStore) {
        }

        public override ImportExportOperationType OperationType
        {
            get { return ImportExportOperationType.Import;}
        }

        protected override void DoImportExport()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DataStoreBucketV1));
            DataStoreBucketV1 bucket;

            using (StreamReader reader = new StreamReader(FilePath)) {
                // The whole file is deserialized before anything is written, so a malformed file
                // fails here with nothing imported.
                bucket = (DataStoreBucketV1)serializer.Deserialize(reader);
            }

            int keysImported = 0;
            int keyErrors = 0;
            int hashesImported = 0;
            int hashErrors = 0;

            // An XML file may omit either list, leaving it null; empty arrays let the Length
            // checks and the final total work.
            if (bucket.Keys == null) { bucket.Keys = new AuthLiteKey[0]; }
            if (bucket.Hashes == null) { bucket.Hashes = new AuthLiteHash[0]; }

            if (bucket.Keys.Length > 0)
            {
                foreach (AuthLiteKey k in bucket.Keys)
                {
                    string label = string.Format("{0}\\{1}",
                        (k.Domain == null ? "<not set>" : k.Domain),
                        (k.Username == null ? "<not set>" : k.Username));

                    try
                    {
                        DataStore.CreateAuthLiteKey(k.PublicId, k, AuthLiteKey.Fields.InitializeDevice | AuthLiteKey.Fields.OtpCounter | AuthLiteKey.Fields.Notes | AuthLiteKey.Fields.LastModified);
                        keysImported++;
                        Summary.Details.Add(string.Format("Success: {0} {1}", label, k.PublicId));
                    }
                    catch (DataStoreException ex)
                    {
                        // Only DataStoreException is caught; any other exception propagates out of
                        // the run, leaving Summary.Message unset.
                        keyErrors++;

                        // Duplicates count as errors too, but get their own detail line instead of
                        // the exception text.
                        DirectoryServicesCOMException dsce = ex.InnerException as DirectoryServicesCOMException;
                        
                        if (dsce != null && dsce.ExtendedError == AlreadyExistsErrorCode)
                        {                            
                            Summary.Details.Add(string.Format("Key already exists: {0} {1}", label, k.PublicId));
                        }
                        else
                        {
                            Summary.Details.Add(ex.Message);
                        }
                    }
                }
            }

            if (bucket.Hashes.Length > 0)
            {
                foreach (AuthLiteHash h in bucket.Hashes)
                {
                    // Unlike key labels, null parts are not replaced with "<not set>";
                    // string.Format renders them as empty text.
                    string label = string.Format("{0}\\{1}", h.Domain, h.Username);

                    try
                    {
                        // Hashes are imported even when their user's key failed, since each list
                        // is processed independently.
                        DataStore.CreateHash(h);
                        hashesImported++;
                        Summary.Details.Add(string.Format("Success: {0} hash", label));
                    }
                    catch (DataStoreException ex)
                    {
                        hashErrors++;
                        
                        DirectoryServicesCOMException dsce = ex.InnerException as DirectoryServicesCOMException;
                        
                        if (dsce != null && dsce.ExtendedError == AlreadyExistsErrorCode)
                        {
                            Summary.Details.Add(string.Format("Hash already exists for user: {0}", label));
                        }
                        else
                        {
                            Summary.Details.Add(ex.Message);
                        }
                    }
                }
            }

            // Example: 3 keys with 1 failure and 2 hashes all stored give "Successfully imported 2
            // keys; failed import of 1 keys.  Successfully imported 2 hashes."
            if (bucket.Keys.Length == 0 && bucket.Hashes.Length == 0)
            {
                Summary.TotalProcessed = 0;
                Summary.Message = "No keys or hashes were found to import.";
            }
            else if (keyErrors == 0 && hashErrors == 0)
            {
                Summary.Message = string.Format("Successfully imported {0} keys and {1} hashes.", keysImported, hashesImported);
            }
            else if(keyErrors != 0 && hashErrors == 0)
            {
                Summary.Message = string.Format("Successfully imported {0} keys; failed import of {1} keys.  Successfully imported {2} hashes.", keysImported, keyErrors, hashesImported);
            }
            else if (keyErrors == 0 && hashErrors != 0)
            {
                Summary.Message = string.Format("Successfully imported {0} keys.  Successfully imported {1} hashes; failed import of {2} hashes.", keysImported, hashesImported, hashErrors);
            }
            else
            {
                Summary.Message = string.Format("Successfully imported {0} keys; failed import of {1} keys.  Successfully imported {2} hashes; failed import of {3} hashes.", keysImported, keyErrors, hashesImported, hashErrors);
            }

            // Counts every entry read from the file, failures included, so the example above
            // yields 5.
            Summary.TotalProcessed = bucket.Keys.Length + bucket.Hashes.Length;
        }
    }
}
