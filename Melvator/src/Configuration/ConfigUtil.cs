namespace Melvator.Configuration
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Helpers for reading typed values from an <see cref="IConfiguration"/>.
	/// </summary>
	public static class ConfigUtil
	{
		/// <summary>
		/// Configures the <paramref name="obj"/> when it is an <see cref="IConfigurable"/>.
		/// </summary>
		public static void Configure(IConfiguration config, object obj)
		{
			IConfigurable configurable = obj as IConfigurable;
			if (configurable != null)
			{
				configurable.Configure(config);
			}
		}

		/// <summary>
		/// Makes the type named by the value of <paramref name="key"/>, or a plain
		/// <typeparamref name="T"/> when the key is absent, and configures it.
		/// </summary>
		public static T CreateAndConfigure<T>(IConfiguration config, string key) where T : new()
		{
			string typeName = config[key];
			T result = typeName == null ? new T() : (T)Activator.CreateInstance(Type.GetType(typeName, true));
			Configure(config, result);
			return result;
		}

		public static string GetRequiredValue(IConfiguration config, string name)
		{
			string value = config[name];
			if (value == null)
			{
				throw new ConfigurationException("Required configuration value is missing: " + name);
			}

			return value;
		}

		public static int GetInt(IConfiguration config, string name, int defaultValue)
		{
			return (int)GetLong(config, name, defaultValue);
		}

		public static long GetLong(IConfiguration config, string name, long defaultValue)
		{
			string value = config[name];
			if (value == null)
			{
				return defaultValue;
			}

			long result;
			if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
			{
				throw new ConfigurationException(string.Format("Configuration value {0} is not a number: {1}", name, value));
			}

			return result;
		}

		/// <summary>
		/// Reads "true"/"false" or a number (non-zero is true).
		/// </summary>
		public static bool GetBool(IConfiguration config, string name, bool defaultValue)
		{
			string value = config[name];
			if (value == null)
			{
				return defaultValue;
			}

			bool result;
			if (bool.TryParse(value, out result))
			{
				return result;
			}

			return GetLong(config, name, 0) != 0;
		}

		public static T GetEnum<T>(IConfiguration config, string name, T defaultValue) where T : struct
		{
			string value = config[name];
			if (value == null)
			{
				return defaultValue;
			}

			T result;
			if (!Enum.TryParse(value, true, out result))
			{
				throw new ConfigurationException(string.Format("Configuration value {0} is not a {1}: {2}", name, typeof(T).Name, value));
			}

			return result;
		}
	}
}
