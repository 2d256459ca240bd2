/*
 * Maps the machine role in the one stored domain-info field to the three IDomainTask answers, so
 * all three properties agree with each other.
 */
using Melvator.Util;

namespace Melvator.AuthLite.SimpleSetup.UI.Task
{
	/// <summary>
	/// Reads the machine's domain role once, when created.
	/// </summary>
	class SimpleDomainTask : IDomainTask
	{
		private readonly DomainConfigUtil.DomainInfo info = DomainConfigUtil.GetDomainInfo();

		public bool IsJoinedToDomain
		{
			// Any role other than a standalone workstation counts as joined, so both a member
			// workstation and a domain controller yield true.
			get { return this.info.MachineRole != DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleStandaloneWorkstation; }
		}

		public bool IsRunningOnDomainController
		{
			get
			{
				// Both backup and primary controller roles count; a member workstation or member
				// server gives false.
				return this.info.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleBackupDomainController ||
					this.info.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RolePrimaryDomainController;
			}
		}

		public string NetbiosDomainName
		{
			get { return this.info.DomainNameFlat; }
		}
	}
}
