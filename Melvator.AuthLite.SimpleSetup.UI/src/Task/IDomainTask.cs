namespace Melvator.AuthLite.SimpleSetup.UI.Task
{
	/// <summary>
	/// This machine's place in a domain.
	/// </summary>
	interface IDomainTask
	{
		bool IsJoinedToDomain { get; }

		bool IsRunningOnDomainController { get; }

		/// <summary>
		/// The NetBIOS name of the domain the machine is joined to.
		/// </summary>
		string NetbiosDomainName { get; }
	}
}
