namespace Melvator.AuthLite.Settings
{
	using System.Threading;

	/// <summary>
	/// Machine-wide AuthLite settings events.
	/// </summary>
	public static class GlobalSettings
	{
		/// <summary>
		/// The named event that a running AuthLite component waits on to reload its settings.
		/// </summary>
		public const string RELOAD_EVENT_NAME = @"Global\AuthLiteSettingsReload";

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(GlobalSettings));

		/// <summary>
		/// Tells running AuthLite components that the settings changed. Nothing happens when no
		/// component is waiting.
		/// </summary>
		public static void SignalReload()
		{
			EventWaitHandle reload;
			try
			{
				if (!EventWaitHandle.TryOpenExisting(RELOAD_EVENT_NAME, out reload))
				{
					log.Debug("No component is waiting for a settings reload.");
					return;
				}
			}
			catch (System.Exception ex)
			{
				log.Debug("Named events are not available: " + ex.Message);
				return;
			}

			using (reload)
			{
				reload.Set();
			}
		}
	}
}
