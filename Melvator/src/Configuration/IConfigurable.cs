namespace Melvator.Configuration
{
	/// <summary>
	/// An object that reads its settings from an <see cref="IConfiguration"/>.
	/// </summary>
	public interface IConfigurable
	{
		/// <summary>
		/// Configures this object from the specified <paramref name="config"/>.
		/// </summary>
		void Configure(IConfiguration config);
	}
}
