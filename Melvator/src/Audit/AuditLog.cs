namespace Melvator.AuthLite.Audit
{
	using System.Diagnostics;

	/// <summary>
	/// Writes authentication successes and failures to the event log as audit entries.
	/// </summary>
	public static class AuditLog
	{
		public const string SourceName = "AuthLite Audit";

		public const string LogName = "AuthLite";

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AuditLog));

		public static void Success(string subsystem, string username, string domain, string text)
		{
			Write(EventLogEntryType.SuccessAudit, subsystem, username, domain, text);
		}

		public static void Failure(string subsystem, string username, string domain, string text)
		{
			Write(EventLogEntryType.FailureAudit, subsystem, username, domain, text);
		}

		private static void Write(EventLogEntryType type, string subsystem, string username, string domain, string text)
		{
			string message = string.Format("[{0}] {1}\\{2}: {3}", subsystem, domain, username, text);
			log.Info(type + " " + message);
			try
			{
				EventLog.WriteEntry(SourceName, message, type);
			}
			catch (System.Exception ex)
			{
				// An audit entry that can't be written must not fail the sign-in being audited.
				log.Error("Could not write the audit entry.", ex);
			}
		}
	}
}
