namespace Melvator.AuthLite
{
	using Melvator.AuthLite.AccessControl;
	using Melvator.AuthLite.DataStore;
	using Melvator.AuthLite.Protocol;

	/// <summary>
	/// What a message handler reaches while it answers a request. It sits in the namespace that
	/// contains both Auth and Protocol, because handlers name it under either one.
	/// </summary>
	public interface IAuthContext
	{
		IDataStore DataStore { get; }

		ISecurity Security { get; }

		string PrimaryDomainName { get; }

		/// <summary>
		/// Answers a nested request.
		/// </summary>
		AuthLiteMessage ProcessMessage(AuthLiteMessage request);
	}
}
