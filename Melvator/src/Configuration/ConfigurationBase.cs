/*
 * Supplies the required-child check once and leaves values, children, lookup and disposal to
 * subclasses; the chained, protected and registry configurations all derive from it.
 */
namespace Melvator.Configuration
{
	using System.Collections.Generic;

	/// <summary>
	/// Implements <see cref="IConfiguration.GetRequiredChild"/> on top of <see cref="GetChild"/>.
	/// </summary>
	public abstract class ConfigurationBase : IConfiguration
	{
		public abstract string this[string name] { get; }

		public abstract IEnumerable<IConfiguration> Children { get; }

		public abstract IConfiguration GetChild(string name);

		public IConfiguration GetRequiredChild(string name)
		{
			IConfiguration child = this.GetChild(name);
			// A null from GetChild becomes a ConfigurationException that names the child.
			if (child == null)
			{
				throw new ConfigurationException("Required configuration is missing: " + name);
			}

			return child;
		}

		public abstract void Dispose();
	}
}
