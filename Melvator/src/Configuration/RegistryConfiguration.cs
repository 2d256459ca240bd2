/*
 * Reads one open RegistryKey and opens each child subkey read-only as a new RegistryConfiguration
 * that owns and closes its own key. Dispose closes only this key, so every child needs its own
 * Dispose.
 */
namespace Melvator.Configuration
{
	using System;
	using System.Collections.Generic;
	using Microsoft.Win32;

	/// <summary>
	/// The values of one registry key; its children are its subkeys, in name order.
	/// </summary>
	public class RegistryConfiguration : ConfigurationBase
	{
		private RegistryKey key;

		public RegistryConfiguration(RegistryKey key)
		{
			if (key == null) throw new ArgumentNullException("key");
			this.key = key;
		}

		public override string this[string name]
		{
			get
			{
				object value = this.key.GetValue(name);
				// Non-string values are turned into text, so a DWORD of 1812 reads as "1812" and
				// GetLong can parse it.
				return value == null ? null : Convert.ToString(value);
			}
		}

		public override IEnumerable<IConfiguration> Children
		{
			get
			{
				string[] names = this.key.GetSubKeyNames();
				// A case-insensitive sort gives the name order IConfiguration promises: "a", "B",
				// "c" rather than "B", "a", "c".
				Array.Sort(names, StringComparer.OrdinalIgnoreCase);
				foreach (string name in names)
				{
					RegistryKey child = this.key.OpenSubKey(name, false);
					// A subkey removed between listing and opening comes back null and is skipped.
					if (child != null)
					{
						yield return new RegistryConfiguration(child);
					}
				}
			}
		}

		public override IConfiguration GetChild(string name)
		{
			RegistryKey child = this.key.OpenSubKey(name, false);
			return child == null ? null : new RegistryConfiguration(child);
		}

		public override void Dispose()
		{
			this.key.Close();
		}
	}
}
