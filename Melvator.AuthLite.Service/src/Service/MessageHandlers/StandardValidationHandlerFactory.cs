using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using Melvator.AuthLite.Logging;
using Melvator.Configuration;
using log4net;
using Melvator.Util;
using Melvator.AuthLite.Auth;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    /// Implements a <see cref="IMessageHandlerFactory"/> that produces <see cref="StandardValidationHandler"/> instances,
    /// but maintains a shared OTP replay window.
    /// </summary>
    public class StandardValidationHandlerFactory : IMessageHandlerFactory, IDisposable, IConfigurable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(StandardValidationHandlerFactory));

        /// <summary>
        /// The default value for <see cref="OtpReplayWindow"/>.
        /// </summary>
        internal static TimeSpan DEFAULT_OTP_REPLAY_WINDOW = TimeSpan.Zero;

        /// <summary>
        /// The default value for <see cref="CleanupThreadPollingInterval"/>.
        /// </summary>
        internal static TimeSpan DEFAULT_CLEANUP_THREAD_POLLING_INTERVAL = TimeSpan.FromSeconds(37);

        /// <summary>
        /// Exists only while OtpReplayWindow is non-zero and at least one handler has been created.
        /// It is null before that and after Dispose.
        /// </summary>
        private Thread cleanupThread;
        /// <summary>
        /// Volatile so the loop sees the false written by Dispose without taking a lock.
        /// </summary>
        private volatile bool cleanupThreadRunning = false;
        private TimeSpan cleanupThreadPollingInterval = DEFAULT_CLEANUP_THREAD_POLLING_INTERVAL;
        private Dictionary<String, ReplayWindow> replayWindows = new Dictionary<String, ReplayWindow>();
        /// <summary>
        /// Guards replayWindows, and the cleanup thread takes it as a writer.
        /// </summary>
        private ReaderWriterLock replayWindowsLock = new ReaderWriterLock();

        private TimeSpan otpReplayWindow = DEFAULT_OTP_REPLAY_WINDOW;

        /// <summary>
        /// Creates a new <see cref="StandardValidationHandlerFactory"/>.
        /// </summary>
        public StandardValidationHandlerFactory() 
        {
        }

        /// <summary>
        /// Disposes the <see cref="StandardValidationHandlerFactory"/> on finalization.
        /// </summary>
        ~StandardValidationHandlerFactory()
        {
            // Runs on the finalizer thread. Dispose does nothing further once cleanupThread is
            // null.
            Dispose();
        }

        /// <summary>
        /// Gets or sets the duration of the OTP validation window.  If non-zero, OTPs will be validated against
        /// a "replay window", such that their counter value must increment for the user by at least 1 within 
        /// the window duration.
        /// 
        /// <para>
        /// In order for OTP replay protection to take place, the automatic
        /// creation of replay windows must be enabled and the validation handler
        /// instance shared, or both an external replay window store specified and a 
        /// shared instance of the validation handler also used.
        /// </para>
        /// </summary>
        public TimeSpan OtpReplayWindow
        {
            get { return this.otpReplayWindow; }
            set { this.otpReplayWindow = value; }
        }

        /// <summary>
        /// Gets or sets the interval at which expired replay windows will be evicted
        /// by the cleanup thread.  Ignored if <see cref="OtpReplayWindow"/> is <see cref="TimeSpan.Zero"/>.
        /// </summary>
        public TimeSpan CleanupThreadPollingInterval
        {
            get { return this.cleanupThreadPollingInterval; }
            set { this.cleanupThreadPollingInterval = value; }
        }

        /// <summary>
        /// Interrupts the replay window cleanup thread and waits for it to die.
        /// </summary>
        public void Dispose()
        {
            // The unlocked check is repeated under the lock, so two concurrent calls stop the
            // thread only once. Windows are cleared only when a thread had been started.
            if (cleanupThread != null)
            {
                lock (this)
                {
                    if (cleanupThread != null)
                    {
                        log.DebugFormat("Interrupting replay window cleanup thread.");
                        // Cleared before Interrupt, so when the sleep is broken the loop exits
                        // instead of sleeping again.
                        cleanupThreadRunning = false;
                        cleanupThread.Interrupt();
                        cleanupThread = null;
                    }

                    log.DebugFormat("Clearing all replay windows.");
                    this.replayWindowsLock.AcquireWriterLock(Timeout.Infinite);
                    try
                    {
                        this.replayWindows.Clear();
                    }
                    finally
                    {
                        this.replayWindowsLock.ReleaseLock();
                    }
                    log.DebugFormat("Factory dispoal complete.");
                }
            }
        }

        /// <summary>
        /// Configures this instance.
        /// </summary>
        /// <param name="config"></param>
        public void Configure(IConfiguration config)
        {
            // Both settings are in milliseconds; for example, OtpReplayWindow 30000 gives 30 s.
            // Missing keys keep zero, which means no replay check, and 37000 ms.
            long otpReplayWindow = ConfigUtil.GetLong(config, "OtpReplayWindow", (long)DEFAULT_OTP_REPLAY_WINDOW.TotalMilliseconds);
            this.otpReplayWindow = TimeSpan.FromMilliseconds(otpReplayWindow);
            long cleanupInterval = ConfigUtil.GetLong(config, "OtpReplayWindowCleanupInterval", (long)DEFAULT_CLEANUP_THREAD_POLLING_INTERVAL.TotalMilliseconds);
            this.cleanupThreadPollingInterval = TimeSpan.FromMilliseconds(cleanupInterval);
        }

        /// <summary>
        /// Creates a new <see cref="StandardValidationHandler"/>. 
        /// </summary>
        public IMessageHandler CreateNewMessageHandler(IAuthContext context)
        {
            // Cleanup starts lazily with the first handler, and only when the window is non-zero.
            StartCleanupThread();

            StandardValidationHandler handler = new StandardValidationHandler();
            // Every handler gets the same dictionary and lock, so a replay seen by one handler is
            // visible to all.
            handler.InitializeReplayWindows(replayWindows, replayWindowsLock);
            // A TimeSpan is copied into each handler, so changing OtpReplayWindow later affects
            // only handlers created afterwards.
            handler.OtpReplayWindow = otpReplayWindow;
            return handler;
        }

        private void StartCleanupThread()
        {
            if (otpReplayWindow != TimeSpan.Zero && cleanupThread == null)
            {
                lock (this)
                {
                    if (cleanupThread == null)
                    {
                        log.Debug("Starting replay window cleanup thread.");
                        cleanupThreadRunning = true;
                        cleanupThread = new Thread(CleanupReplayWindows);
                        // A background thread does not keep the service process alive; stopping it
                        // otherwise relies on Dispose.
                        cleanupThread.IsBackground = true;
                        cleanupThread.Name = "Replay Window Cleanup Thread";
                        cleanupThread.Priority = ThreadPriority.AboveNormal;
                        cleanupThread.Start();
                    }
                }
            }
        }

        private void CleanupReplayWindows()
        {
            log.DebugFormat("Replay window cleanup thread is now running.");
            while (cleanupThreadRunning)
            {
                try
                {
                    log.DebugFormat("Replay window cleanup thread sleeping for {0} ms.", cleanupThreadPollingInterval.TotalMilliseconds);
                    // The Interrupt from Dispose lands here and throws ThreadInterruptedException,
                    // which is caught below.
                    Thread.Sleep(cleanupThreadPollingInterval);
                    log.Debug("Replay window cleanup thread awake.");

                    this.replayWindowsLock.AcquireWriterLock(Timeout.Infinite);
                    int originalSize, currentSize;
                    try
                    {
                        // The expired windows are removed from the one dictionary that every
                        // handler holds, while the writer lock is held, so readers never see a
                        // half-filtered map.
                        List<String> expiredKeys = new List<String>();
                        foreach (KeyValuePair<String, ReplayWindow> entry in replayWindows)
                        {
                            if (entry.Value.IsExpired)
                            {
                                expiredKeys.Add(entry.Key);
                            }
                        }

                        originalSize = replayWindows.Count;
                        foreach (String key in expiredKeys)
                        {
                            replayWindows.Remove(key);
                        }
                        currentSize = replayWindows.Count;
                    }
                    finally
                    {
                        this.replayWindowsLock.ReleaseLock();
                    }

                    log.DebugFormat("Cleaned up {0} replay windows.", originalSize - currentSize);
                }
                catch (ThreadInterruptedException)
                {
                    // The loop re-checks cleanupThreadRunning, so an interrupt from Dispose ends
                    // the thread, while any other interrupt just starts a new sleep.
                    log.Debug("Sleep interrupted.");
                }
                catch (ThreadAbortException)
                {
                    log.Debug("Replay window cleanup thread aborting.");
                    // Rethrown so the general handler below does not swallow the abort.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop continues, so cleanup keeps
                    // running.
                    log.Error("Unepxected exception in replay window cleanup thread.", ex);
                }
            }

            log.Debug("Replay window cleanup thread exiting cleanly.");
        }
    }
}
