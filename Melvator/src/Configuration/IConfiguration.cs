namespace Melvator.Configuration
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A node of named string values with named child nodes.
	/// </summary>
	public interface IConfiguration : IDisposable
	{
		/// <summary>
		/// Gets the value of the specified <paramref name="name"/>, or null when absent.
		/// </summary>
		string this[string name] { get; }

		/// <summary>
		/// Gets the child configurations, in name order.
		/// </summary>
		IEnumerable<IConfiguration> Children { get; }

		/// <summary>
		/// Gets the child of the specified <paramref name="name"/>, or null when absent.
		/// </summary>
		IConfiguration GetChild(string name);

		/// <summary>
		/// Gets the child of the specified <paramref name="name"/>.
		/// </summary>
		/// <exception cref="ConfigurationException">The child is absent.</exception>
		IConfiguration GetRequiredChild(string name);
	}
}
