namespace Melvator.Util
{
	using System;
	using log4net;

	/// <summary>
	/// Disposal that never throws.
	/// </summary>
	public static class DisposeUtil
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(DisposeUtil));

		/// <summary>
		/// Disposes <paramref name="obj"/> when it is an <see cref="IDisposable"/>; null is ignored
		/// and an exception from <c>Dispose</c> is logged and swallowed.
		/// </summary>
		public static void SafeDispose(object obj)
		{
			IDisposable disposable = obj as IDisposable;
			if (disposable == null)
			{
				return;
			}

			try
			{
				disposable.Dispose();
			}
			catch (Exception ex)
			{
				log.Warn("Exception while disposing " + disposable.GetType().FullName, ex);
			}
		}
	}
}
