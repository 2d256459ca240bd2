namespace Melvator.AuthLite.Logging
{
	using System;
	using log4net;

	/// <summary>
	/// Keeps the connection ID of the current thread in log4net's thread context, so every log line
	/// of a request carries it.
	/// </summary>
	public static class LogContext
	{
		private const string CONNECTION_ID = "ConnectionId";

		private const string NO_CONNECTION = "-";

		/// <summary>
		/// Sets the global default shown when a thread has no connection.
		/// </summary>
		public static void Init()
		{
			GlobalContext.Properties[CONNECTION_ID] = NO_CONNECTION;
		}

		public static void EnterConnection(Guid connectionId)
		{
			ThreadContext.Properties[CONNECTION_ID] = connectionId.ToString();
		}

		public static void ExitConnection()
		{
			ThreadContext.Properties.Remove(CONNECTION_ID);
		}

		/// <summary>
		/// Gets the connection ID of the current thread.
		/// </summary>
		public static string ConnectionId
		{
			get { return (ThreadContext.Properties[CONNECTION_ID] as string) ?? NO_CONNECTION; }
		}
	}
}
