/*
 * Wraps another configuration and decrypts prefixed values each time they are read. Every child it
 * returns is wrapped the same way, so protected values deeper in the tree also come back in clear.
 * Dispose passes on to the wrapped configuration.
 */
namespace Melvator.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Text;

	/// <summary>
	/// Hands back values stored as "protected:" + base64 of ProtectedData (LocalMachine) in clear;
	/// other values pass unchanged.
	/// </summary>
	public class ProtectedConfiguration : ConfigurationBase
	{
		public const string PREFIX = "protected:";

		private IConfiguration inner;

		public ProtectedConfiguration(IConfiguration inner)
		{
			this.inner = inner;
		}

		public override string this[string name]
		{
			get
			{
				string value = this.inner[name];
				// The ordinal prefix check is case-sensitive, so "Protected:..." comes back
				// unchanged, as null does.
				if (value == null || !value.StartsWith(PREFIX, StringComparison.Ordinal))
				{
					return value;
				}

				// Bad base64 throws a FormatException, and data not protected on this machine
				// throws a CryptographicException; the read throws rather than returning null.
				byte[] clear = ProtectedData.Unprotect(
					Convert.FromBase64String(value.Substring(PREFIX.Length)), null, DataProtectionScope.LocalMachine);
				// The clear bytes are read as UTF-8, the encoding the tests protect them with.
				return Encoding.UTF8.GetString(clear);
			}
		}

		public override IEnumerable<IConfiguration> Children
		{
			get { return this.inner.Children.Select(c => (IConfiguration)new ProtectedConfiguration(c)); }
		}

		public override IConfiguration GetChild(string name)
		{
			IConfiguration child = this.inner.GetChild(name);
			return child == null ? null : new ProtectedConfiguration(child);
		}

		public override void Dispose()
		{
			this.inner.Dispose();
		}
	}
}
