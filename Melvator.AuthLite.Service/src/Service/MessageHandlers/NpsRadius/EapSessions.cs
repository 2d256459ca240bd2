using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;

using log4net;

namespace Melvator.AuthLite.Service.MessageHandlers.NpsRadius
{
    /// <summary>
    /// Short-lived record of one EAP exchange for a user. The expiry is fixed at 20 seconds after
    /// construction and is only changed through the setter.
    /// </summary>
    internal class EapSession
    {
        private string domain;
        private string username;
        private DateTime expiration;

        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        public DateTime Expiration
        {
            get { return expiration; }
            set { expiration = value; }
        }

        public bool IsExpired
        {
            // Uses local time. A session counts as expired from the exact instant its Expiration
            // is reached.
            get { return (DateTime.Now >= expiration); }
        }

        public EapSession(string domain, string username)
        {
            this.domain = domain;
            this.username = username;
            // 20-second lifetime. The cleanup timer in PeriodicCleanupEapSessionManager runs every
            // 37 seconds, so an expired session can stay stored for up to 37 more seconds.
            expiration = DateTime.Now + TimeSpan.FromSeconds(20.0);
        }
    }

    /// <summary>
    ///   <para>
    ///   Provides a simple in-memory dictionary intended to be used to keep track of Radius session
    ///   information by derived message handler classes.
    ///   </para>
    ///   <para>
    ///   This class is not thread safe and does not provide any means of reaping sessions that are
    ///   no longer active.
    ///   </para>
    /// </summary>
    internal class DictionaryEapSessionManager : IEapSessionManager
    {
        /// <summary>
        /// Keys come from Key(). The derived class replaces this reference wholesale during
        /// cleanup, so code must not hold on to the old dictionary.
        /// </summary>
        internal Dictionary<string, EapSession> sessions = new Dictionary<string, EapSession>();

        /// <summary>
        ///   Begins the session.
        /// </summary>
        /// <param name="session">The session.</param>
        public virtual void BeginSession(EapSession session)
        {
            string key = Key(session);
            // The indexer replaces any existing session for the same domain and user instead of
            // throwing on a duplicate.
            sessions[key] = session;
        }

        /// <summary>
        ///   Determines whether the specified domain and username has a session.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="username">The username.</param>
        /// <returns>
        ///   <c>true</c> if session exists for the specified domain and username; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool ContainsSession(string domain, string username)
        {
            string key = Key(domain, username);
            return (sessions.ContainsKey(key));
        }

        /// <summary>
        ///   Gets the session for the specified domain and username.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="username">The username.</param>
        /// <returns>An EapSession with the specified domain and username.</returns>
        public virtual EapSession GetSession(string domain, string username)
        {
            EapSession session;
            string key = Key(domain, username);

            // TryGetValue leaves session null when the key is absent, so a missing session returns
            // null rather than throwing.
            sessions.TryGetValue(key, out session);
            return session;
        }

        /// <summary>
        ///   Removes the session specified by domain and username.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="username">The username.</param>
        /// <remarks>
        ///   This method will silently complete if a session with the specified domain and username is not found.
        /// </remarks>
        public virtual void RemoveSession(string domain, string username)
        {
            string key = Key(domain, username);
            sessions.Remove(key);
        }

        /// <summary>
        ///   Clears all sessions in the session manager.
        /// </summary>
        public virtual void Clear()
        {
            sessions.Clear();
        }

        /// <summary>
        /// Builds a case-insensitive key. For example, "corp" and "Bob" give "CORP\BOB", and a null
        /// domain gives just "BOB", which never matches a domain-qualified key. A null username
        /// throws NullReferenceException.
        /// </summary>
        protected string Key(string domain, string username)
        {
            StringBuilder builder = new StringBuilder();

            if (domain != null)
            {
                builder.Append(domain.ToUpperInvariant()).Append('\\');
            }

            builder.Append(username.ToUpperInvariant());
            return builder.ToString();
        }

        protected string Key(EapSession session)
        {
            return Key(session.Domain, session.Username);
        }
    }

    /// <summary>
    /// Adds a reader-writer lock around every dictionary access and a timer that drops expired
    /// sessions. Lookups here do not check IsExpired themselves.
    /// </summary>
    internal class PeriodicCleanupEapSessionManager : DictionaryEapSessionManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PeriodicCleanupEapSessionManager));

        private System.Threading.ReaderWriterLock readWriteLock = new System.Threading.ReaderWriterLock();
        private System.Threading.Timer cleanupTimer;

        public PeriodicCleanupEapSessionManager()
            : base()
        {
            // 20s + 17s offset to attempt to ensure accuracy
            cleanupTimer = new System.Threading.Timer(SessionCleanup, null, 37 * 1000, 37 * 1000);
        }

        public override void BeginSession(EapSession session)
        {
            string key = Key(session);

            log.DebugFormat("Beginning session: {0}", key);

            // Writers take the exclusive lock and wait without limit.
            readWriteLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                sessions[key] = session;
            }
            finally
            {
                readWriteLock.ReleaseWriterLock();
            }
        }

        public override bool ContainsSession(string domain, string username)
        {
            string key = Key(domain, username);

            // Reader locks let several lookups run at once while blocking writers.
            readWriteLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return (sessions.ContainsKey(key));
            }
            finally
            {
                readWriteLock.ReleaseReaderLock();
            }
        }

        public override EapSession GetSession(string domain, string username)
        {
            EapSession session;
            string key = Key(domain, username);

            readWriteLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                sessions.TryGetValue(key, out session);
            }
            finally
            {
                readWriteLock.ReleaseReaderLock();
            }

            return session;
        }

        public override void RemoveSession(string domain, string username)
        {
            string key = Key(domain, username);

            log.DebugFormat("Removing session: {0}", key);

            readWriteLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                sessions.Remove(key);
            }
            finally
            {
                readWriteLock.ReleaseWriterLock();
            }
        }

        public override void Clear()
        {
            readWriteLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                sessions.Clear();
            }
            finally
            {
                readWriteLock.ReleaseWriterLock();
            }
        }

        private void SessionCleanup(Object state)
        {
            log.DebugFormat("Cleaning up sessions.");

            // Survivors are copied into a new dictionary that then replaces the old one. Removing
            // entries while enumerating would make the enumerator throw.
            Dictionary<string, EapSession> purged = new Dictionary<string, EapSession>(sessions.Count);

            readWriteLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                foreach (KeyValuePair<string, EapSession> session in sessions)
                {
                    if (!session.Value.IsExpired)
                    {
                        purged[session.Key] = session.Value;
                    }
                }

                // Swapped under the writer lock, so readers see either the whole old set or the
                // whole new set.
                sessions = purged;
            }
            catch (Exception ex)
            {
                // Logged and swallowed. An unhandled exception on a timer thread would end the
                // process.
                log.Warn("Unexpected exception occurred while cleaning up EAP sessions.", ex);
            }
            finally
            {
                // ReleaseLock releases the writer lock however many times this thread acquired it.
                readWriteLock.ReleaseLock();
            }
        }
    }
}
