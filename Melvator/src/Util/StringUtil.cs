namespace Melvator.Util
{
	/// <summary>
	/// String helpers for parsing and logging.
	/// </summary>
	public static class StringUtil
	{
		/// <summary>
		/// Removes trailing NUL characters; null stays null.
		/// </summary>
		public static string TrimNulsChars(string text)
		{
			return text == null ? null : text.TrimEnd('\0');
		}

		/// <summary>
		/// The text, or "(null)" for null.
		/// </summary>
		public static string NullSafe(string text)
		{
			return text ?? "(null)";
		}

		/// <summary>
		/// A password for logs: one '*' per character, or "(null)".
		/// </summary>
		public static string DebugPassword(string password)
		{
			return password == null ? "(null)" : new string('*', password.Length);
		}
	}
}
