namespace Melvator.AuthLite.AccessControl
{
	using System.Security.AccessControl;
	using System.Security.Principal;

	/// <summary>
	/// Access rights for the registry keys that hold secrets.
	/// </summary>
	public static class RegistryAccessControl
	{
		/// <summary>
		/// SYSTEM, Administrators and NetworkService (the service account) get full control;
		/// nobody else, and nothing is inherited.
		/// </summary>
		public static RegistrySecurity GetSecureRegistrySecurity()
		{
			RegistrySecurity security = new RegistrySecurity();
			security.SetAccessRuleProtection(true, false);
			foreach (WellKnownSidType sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.NetworkServiceSid })
			{
				security.AddAccessRule(new RegistryAccessRule(
					new SecurityIdentifier(sidType, null),
					RegistryRights.FullControl,
					InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
					PropagationFlags.None,
					AccessControlType.Allow));
			}

			return security;
		}
	}
}
