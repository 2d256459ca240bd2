namespace Melvator.AuthLite.AccessControl
{
	/// <summary>
	/// Decides which users may sign in without AuthLite.
	/// </summary>
	public interface ISecurity
	{
		AccessCheckStatus CheckCanBypassAuthLite(string username, string domain);
	}
}
