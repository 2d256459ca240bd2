/*
 * Asks an ordered array of configurations in turn and stops at the first non-null value or child.
 * Dispose disposes every member, so the chain owns what it was given.
 */
namespace Melvator.Configuration
{
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// A value or child comes from the first configuration in the chain that has it.
	/// </summary>
	public class ChainedConfiguration : ConfigurationBase
	{
		private IConfiguration[] chain;

		public ChainedConfiguration(params IConfiguration[] chain)
		{
			this.chain = chain;
		}

		public override string this[string name]
		{
			get { return this.chain.Select(c => c[name]).FirstOrDefault(v => v != null); }
		}

		public override IEnumerable<IConfiguration> Children
		{
			// Children are not merged: if the first member has one child and the second has three,
			// only the one comes back.
			get { return this.chain.Select(c => c.Children).FirstOrDefault(c => c.Any()) ?? Enumerable.Empty<IConfiguration>(); }
		}

		public override IConfiguration GetChild(string name)
		{
			// Returns a single member's child, not a chain built from the children of several
			// members.
			return this.chain.Select(c => c.GetChild(name)).FirstOrDefault(c => c != null);
		}

		public override void Dispose()
		{
			foreach (IConfiguration config in this.chain)
			{
				config.Dispose();
			}
		}
	}
}
