namespace Melvator.AuthLite.DataStore
{
	/// <summary>
	/// A named setting value.
	/// </summary>
	public class AuthLiteSetting
	{
		public AuthLiteSetting(string name, string value)
		{
			this.Name = name;
			this.Value = value;
		}

		public string Name { get; private set; }

		public string Value { get; set; }
	}
}
