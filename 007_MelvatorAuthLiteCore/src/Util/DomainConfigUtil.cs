namespace Melvator.Util
{
	using System;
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

		private static bool IsThisMachine(string dnsName)
		{
			return string.Equals(dnsName.Split('.')[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase);
		}
	}
}
