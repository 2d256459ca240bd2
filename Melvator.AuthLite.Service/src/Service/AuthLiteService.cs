/*
 * Runs AuthLite as a Windows service. OnStart returns at once and hands startup to a background
 * thread. That thread hooks an unhandled-exception logger, configures log4net, then creates and
 * starts an AuthLiteServiceCore. OnStop joins that thread before stopping the core, so a stop
 * issued during startup waits for startup to finish. Startup, stop and failure messages go to the
 * event log under one source, which works before log4net is configured. Logging settings come from
 * a log4net.xml beside the entry assembly, fall back to an embedded default, and then fall back to
 * log4net's basic configuration.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Repository;
using Melvator.AuthLite.Logging;
using System.Diagnostics;

namespace Melvator.AuthLite.Service {
	public class AuthLiteService : ServiceBase {
		private const string CONFIG_FILE_LOGGING = "log4net.xml";
		private const string CONFIG_FILE_LOGGING_DEFAULT = "log4net.default.xml";
		private const string EVENT_SOURCE = "AuthLite";

		private AuthLiteServiceCore serviceCore;
		private Thread startThread;

		/// <summary>
		/// Assembly version text, shown in the startup event-log entry.
		/// </summary>
		public static readonly string AuthLiteVersion = typeof(AuthLiteService).Assembly.GetName().Version.ToString();

		public AuthLiteService() {
			// With AutoLog off, ServiceBase writes no start or stop entries of its own; the
			// entries written by this class take their place.
			AutoLog = false;
			CanStop = true;
			CanPauseAndContinue = false;
			CanHandlePowerEvent = false;
			CanShutdown = false;
		}

		protected override void OnStart(string[] args) {
			// Asks for 30 seconds more before the service control manager gives up on startup
			// (Windows only: Mono's service host does not implement the request).
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				RequestAdditionalTime(30 * 1000);
			}
			// Started with no argument, so StartServiceCore receives null as its state.
			startThread = new Thread(new ParameterizedThreadStart(StartServiceCore));
			startThread.Start();
		}

		protected override void OnStop() {
			EventLog.WriteEntry(EVENT_SOURCE, "Stopping AuthLite Service.", EventLogEntryType.Information);
			// A stop waits for the start thread, so the core it starts is stopped too. serviceCore
			// stays null if the start thread failed before creating it.
			startThread.Join();
			if(serviceCore != null) {
				serviceCore.StopService();
			}
			base.OnStop();
			EventLog.WriteEntry(EVENT_SOURCE, "AuthLite Service Stopped.", EventLogEntryType.Information);
		}

		private void StartServiceCore(object state) {
			// Registered first on the start thread, so a failure in logging setup or core startup
			// is still reported.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			string startupText = string.Format("Starting AuthLite Service. (v {0})", AuthLiteVersion);
			EventLog.WriteEntry(EVENT_SOURCE, startupText, EventLogEntryType.Information);
			ConfigureLogging();
			serviceCore = new AuthLiteServiceCore();
			serviceCore.StartService();
			EventLog.WriteEntry(EVENT_SOURCE, "AuthLite Service Started.", EventLogEntryType.Information);
		}

		private static void ConfigureLogging() {
			LogContext.Init();
			try {
				// Any exception from here down, from resolving the path to parsing either
				// configuration, falls into the catch below.
				string configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), AuthLiteService.CONFIG_FILE_LOGGING);
				if(File.Exists(configFile)) {
					// ConfigureAndWatch also reloads the configuration when the file changes on
					// disk.
					XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
				}
				else {
					// The resource name is resolved within the namespace of Program's type.
					using(Stream resourceStream = typeof(Program).Assembly.GetManifestResourceStream(typeof(Program), AuthLiteService.CONFIG_FILE_LOGGING_DEFAULT)) {
						XmlConfigurator.Configure(resourceStream);
					}
				}
			}
			catch(Exception e) {
				// BasicConfigurator sends log output to the console, so logging calls keep working
				// after a failed setup.
				BasicConfigurator.Configure();
				EventLog.WriteEntry(EVENT_SOURCE, string.Format("Could not configure logging: {0}", e.Message), EventLogEntryType.Warning);
			}
		}

		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args) {
			// ExceptionObject need not be an Exception, so placeholders stand in for the message
			// and stack.
			Exception e = args.ExceptionObject as Exception;
			string message = e == null ? "<no message>" : e.Message;
			string stack = e == null ? "<no stack>" : e.StackTrace;
			EventLog.WriteEntry(EVENT_SOURCE, string.Format("Unhandled top-level exception: {0}\n{1}", message, stack), EventLogEntryType.Error);
			ILog log = LogManager.GetLogger(typeof(Program));
			// IsTerminating is true when the runtime will end the process after this handler
			// returns.
			if(args.IsTerminating) {
				log.Fatal("Caught unhandled exception during termination.", e);
			}
			else {
				log.Fatal("Caught unhandled exception.", e);
			}
		}
	}
}
