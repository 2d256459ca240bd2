namespace Melvator.Configuration
{
	using System;

	/// <summary>
	/// Raised when a configuration is missing or holds an unusable value.
	/// </summary>
	[Serializable]
	public class ConfigurationException : Exception
	{
		public ConfigurationException(string message)
			: base(message)
		{
		}

		public ConfigurationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
