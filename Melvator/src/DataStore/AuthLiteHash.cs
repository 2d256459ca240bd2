namespace Melvator.AuthLite.DataStore
{
	using System;

	/// <summary>
	/// The stored password hash of one user.
	/// </summary>
	[Serializable]
	public class AuthLiteHash
	{
		public string Username { get; set; }

		public string Domain { get; set; }

		public string PasswordHash { get; set; }
	}
}
