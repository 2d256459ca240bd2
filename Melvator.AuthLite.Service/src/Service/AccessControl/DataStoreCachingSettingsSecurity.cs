using System;
using Melvator.Configuration;
using Melvator.AuthLite.AccessControl;
using Melvator.AuthLite.DataStore;
using Melvator.Util;
using System.Threading;

namespace Melvator.AuthLite.Service.AccessControl
{
	/// <summary>
	/// A 'security adapter.'
	/// 
	/// Wraps the DACL-based security provided by the utility library. Use this when plumbing security into other parts of AuthLite.
	/// </summary>
	internal class DataStoreCachingSettingsSecurity
		: IConfigurable, ISecurity, IDisposable
    {
        // Some tunables
        private const int DEFAULT_ACCESS_CONTROL_CACHE_TIMEOUT = 1200000;
        /// <summary>
        /// Name of the data-store setting whose value is passed to ReinitializeDacl as the bypass
        /// DACL.
        /// </summary>
        private const string SETTING_NON_AUTHLITE_USERS = "NonAuthLiteUsers";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DataStoreCachingSettingsSecurity));
        
        private int cacheTimeout = DEFAULT_ACCESS_CONTROL_CACHE_TIMEOUT;
        /// <summary>
        /// An int rather than a bool, because Interlocked.CompareExchange needs one. 0 means not
        /// yet loaded, 1 means loaded or loading.
        /// </summary>
        private int isCacheInitialized = 0;
        /// <summary>
        /// Any number of bypass checks can read at once. A refresh of the DACL takes the writer
        /// lock, so checks never see a half-rebuilt DACL.
        /// </summary>
        private ReaderWriterLock securityLock = new ReaderWriterLock();
        private Timer cacheTimer;
        private IDataStore dataStore;
        private ISddlSecurity security;


		/// <summary>
		/// Default constructor.
		/// </summary>
		public DataStoreCachingSettingsSecurity()
		{
            // Created with no due time, so it doesn't fire until Start calls SetTimeout.
            cacheTimer = new Timer(new TimerCallback(OnTimer));
		}



        /// <summary>
        /// Disposes unmanaged resources.
        /// </summary>
        public virtual void Dispose()
        {
            // A timeout of -1 is Timeout.Infinite, which stops the timer before the security it
            // refreshes is disposed. The writer lock waits for a refresh that is still running.
            SetTimeout(Timeout.Infinite);
            cacheTimer.Dispose();
            securityLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                DisposeUtil.SafeDispose(security);
                security = null;
            }
            finally
            {
                securityLock.ReleaseWriterLock();
            }
		}


		/// <summary>
		/// In milliseconds. The default, 1200000, is 20 minutes. The value takes effect only at
		/// Start.
		/// </summary>
		public int CacheTimeout
		{
			get { return this.cacheTimeout; }
            set
            {
                this.cacheTimeout = value;
            }
		}

        public IDataStore DataStore
        {
            get { return dataStore; }
            set { dataStore = value; }
        }

        public ISddlSecurity Security
        {
            get { return security; }
            set { security = value; }
        }


		public virtual void Configure(IConfiguration config)
		{
            this.cacheTimeout = ConfigUtil.GetInt(config,
                "AccessControlCacheTimeout", DEFAULT_ACCESS_CONTROL_CACHE_TIMEOUT);
		}


        public virtual void Start()
        {
            if (dataStore == null) throw new InvalidOperationException("No data store set.");
            if (security == null) throw new InvalidOperationException("No security set.");

            // The same value is used as the first delay and as the period, so the first timed
            // refresh comes one full timeout after start.
            SetTimeout(cacheTimeout);
        }


		/// <summary>
		/// Checks the security to see if a user should be exempted from two-factor authentication.
        /// 
        /// The first time a check is made, the setting is lazily initialized.
		/// </summary>
		/// <param name="username">the username to check.</param>
		public virtual AccessCheckStatus CheckCanBypassAuthLite(string username, string domain)
		{
            LazyInitializeSetting();

            securityLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return security.CheckCanBypassAuthLite(username, domain);
            }
            finally
            {
                securityLock.ReleaseLock();
            }
		}


        private void SetTimeout(int newTimeout)
        {
            cacheTimer.Change(newTimeout, newTimeout);
        }


        private void OnTimer(object state)
        {
            // Runs on a thread-pool thread, where an exception would end the process: a failed
            // refresh keeps the current DACL until the next one.
            try
            {
                ReadSetting();
            }
            catch (Exception e)
            {
                log.Error("Unable to refresh the access control setting.", e);
            }
        }


        private void LazyInitializeSetting()
        {
            // Only the first caller loads the setting. Callers that come in while that load is
            // still running go straight on to the check.
            if (Interlocked.CompareExchange(ref isCacheInitialized, 1, 0) == 0)
            {
                log.Debug("Lazyily initializing setting.");
                try
                {
                    ReadSetting();
                }
                catch
                {
                    // On failure the flag is reset, so the next check tries the load again and the
                    // exception still reaches the caller.
                    isCacheInitialized = 0;
                    throw;
                }
            }
        }


        private void ReadSetting()
        {
            log.Debug("Reading setting from data store.");
            AuthLiteSetting setting = dataStore.RetrieveSetting(SETTING_NON_AUTHLITE_USERS);
            log.DebugFormat("Received setting: {0}", setting);
            // A missing or empty setting leaves the current DACL unchanged and doesn't clear it.
            if ((setting == null) || (setting.Value == null) || (setting.Value.Length <= 0))
            {
                // No setting returned.
                log.Debug("No setting returned.  No change to access control will be made.");
                return;
            }

            // Update the setting
            log.Debug("Acquiring writer lock and updating security setting.");
            securityLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                security.ReinitializeDacl(setting.Value);
            }
            finally
            {
                // Make sure to release the lock
                securityLock.ReleaseWriterLock();
                log.Debug("Writer lock released.");
            }
        }
    }
}
