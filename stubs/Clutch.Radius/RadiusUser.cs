// Stands in for the Clutch RADIUS library: the user a request is made for.
namespace Clutch.Radius
{
	/// <summary>The user named by a RADIUS request, with the password in clear.</summary>
	public class RadiusUser
	{
		public string UserName { get; set; }
		public string Password { get; set; }
	}
}
