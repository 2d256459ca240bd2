/*
 * Base for a file import or export run against an IDataStore: a caller sets the file path and
 * store, calls RunOperation, then reads Summary for the outcome. RunOperation puts in a fresh
 * ImportExportSummary before calling the subclass's DoImportExport, which fills in the message,
 * the processed count and the per-item details.
 */
using System.Collections.Generic;
using Melvator.AuthLite.DataStore;

namespace AuthLiteManagementUI.Task
{
    abstract class ImportExportOperation
    {
        private string filePath;

        private ImportExportSummary summary;
        private IDataStore dataStore;

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        protected IDataStore DataStore
        {
            get { return dataStore; }
        }
        
        public ImportExportSummary Summary
        {
          get { return summary; }
        }

        /// <summary>
        /// Leaves the file path and store null; FilePath can be set later, but DataStore has no
        /// setter, so a run from an instance built this way sees a null store.
        /// </summary>
        public ImportExportOperation()
        {
        }

        public ImportExportOperation(string filePath, IDataStore dataStore)
        {
            this.filePath = filePath;
            this.dataStore = dataStore;
        }

        public void RunOperation()
        {
            // Summary stays null until the first run, and each run discards the previous run's
            // message and details.
            summary = new ImportExportSummary();
            DoImportExport();
        }

        /// <summary>
        /// Performs the actual work, such as importing keys and hashes from an xml file or exporting a subset of keys to an xml file.
        /// </summary>
        protected abstract void DoImportExport();
        public abstract ImportExportOperationType OperationType { get; }
    }

    class ImportExportSummary
    {
        private string message;
        private int totalProcessed;
        private List<object> details = new List<object>();

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        public int TotalProcessed
        {
            get { return totalProcessed; }
            set { totalProcessed = value; }
        }

        public IList<object> Details
        {
            get { return details; }
        }
    }
}
