namespace Melvator.Util
{
	using System;
	using System.DirectoryServices;
	using System.DirectoryServices.ActiveDirectory;
	using log4net;

	/// <summary>
	/// Finds this machine's role in its domain.
	/// </summary>
	public static class DomainConfigUtil
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(DomainConfigUtil));

		/// <summary>
		/// The machine roles (numbered as Windows numbers them).
		/// </summary>
		public enum DSROLE_MACHINE_ROLE
		{
			DsRole_RoleStandaloneWorkstation = 0,
			DsRole_RoleMemberWorkstation = 1,
			DsRole_RoleBackupDomainController = 4,
			DsRole_RolePrimaryDomainController = 5
		}

		/// <summary>
		/// What <see cref="GetDomainInfo"/> found.
		/// </summary>
		public class DomainInfo
		{
			public DSROLE_MACHINE_ROLE MachineRole;

			/// <summary>
			/// The NetBIOS name of the computer domain; null on a standalone machine.
			/// </summary>
			public string DomainNameFlat;
		}

		/// <summary>
		/// A domain controller of the computer domain is the primary one when it owns the PDC role
		/// and a backup one otherwise; any other member is a member workstation. Where no computer
		/// domain can be found (a workgroup, a failed lookup, or a platform without Active
		/// Directory) the machine is standalone.
		/// </summary>
		public static DomainInfo GetDomainInfo()
		{
			DomainInfo info = new DomainInfo { MachineRole = DSROLE_MACHINE_ROLE.DsRole_RoleStandaloneWorkstation };
			Domain domain;
			try
			{
				domain = Domain.GetComputerDomain();
			}
			catch (Exception ex)
			{
				log.Debug("No computer domain found; the machine is standalone.", ex);
				return info;
			}

			using (domain)
			{
				info.MachineRole = DSROLE_MACHINE_ROLE.DsRole_RoleMemberWorkstation;
				info.DomainNameFlat = FindNetbiosName(domain);
				foreach (DomainController controller in domain.DomainControllers)
				{
					using (controller)
					{
						if (IsThisMachine(controller.Name))
						{
							using (DomainController pdc = domain.PdcRoleOwner)
							{
								info.MachineRole = IsThisMachine(pdc.Name)
									? DSROLE_MACHINE_ROLE.DsRole_RolePrimaryDomainController
									: DSROLE_MACHINE_ROLE.DsRole_RoleBackupDomainController;
							}
						}
					}
				}
			}

			return info;
		}

		/// <summary>
		/// The NetBIOS name is kept on the domain's cross-reference object in the configuration
		/// partition.
		/// </summary>
		private static string FindNetbiosName(Domain domain)
		{
			using (DirectoryEntry domainEntry = domain.GetDirectoryEntry())
			using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://" + domain.Name + "/RootDSE"))
			using (DirectoryEntry partitions = new DirectoryEntry("LDAP://" + domain.Name + "/CN=Partitions," + rootDse.Properties["configurationNamingContext"].Value))
			using (DirectorySearcher searcher = new DirectorySearcher(partitions,
				"(&(objectClass=crossRef)(nCName=" + domainEntry.Properties["distinguishedName"].Value + "))", new[] { "nETBIOSName" }))
			{
				SearchResult result = searcher.FindOne();
				return result == null ? null : (string)result.Properties["nETBIOSName"][0];
			}
		}

		private static bool IsThisMachine(string dnsName)
		{
			return string.Equals(dnsName.Split('.')[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase);
		}
	}
}
