namespace Melvator.AuthLite.AccessControl
{
	using System.Collections.Generic;
	using System.Security.AccessControl;
	using System.Security.Principal;

	/// <summary>
	/// Evaluates an SDDL DACL (the NonAuthLiteUsers setting) against a user's SIDs: the first entry
	/// that applies to the user decides. Everyone and Authenticated Users apply to every user; with no
	/// DACL loaded, nobody is listed.
	/// </summary>
	public class SddlSecurity : ISddlSecurity
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SddlSecurity));

		private RawAcl dacl;

		public void ReinitializeDacl(string sddl)
		{
			this.dacl = new RawSecurityDescriptor(sddl).DiscretionaryAcl;
		}

		public AccessCheckStatus CheckCanBypassAuthLite(string username, string domain)
		{
			RawAcl currentDacl = this.dacl;
			if (currentDacl != null)
			{
				ICollection<SecurityIdentifier> sids = GetUserSids(username, domain);
				foreach (GenericAce ace in currentDacl)
				{
					CommonAce commonAce = ace as CommonAce;
					if (commonAce != null && sids.Contains(commonAce.SecurityIdentifier))
					{
						return commonAce.AceQualifier == AceQualifier.AccessDenied
							? AccessCheckStatus.RejectRadiusRequest
							: AccessCheckStatus.DoNotContinueProcessingRadius;
					}
				}
			}

			return AccessCheckStatus.ContinueProcessingRadius;
		}

		/// <summary>
		/// The SIDs that stand for the user: Everyone, Authenticated Users and, where the platform
		/// can map the name, the account's own SID.
		/// </summary>
		private static ICollection<SecurityIdentifier> GetUserSids(string username, string domain)
		{
			var sids = new List<SecurityIdentifier>
			{
				new SecurityIdentifier(WellKnownSidType.WorldSid, null),
				new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
			};
			try
			{
				sids.Add((SecurityIdentifier)new NTAccount(domain, username).Translate(typeof(SecurityIdentifier)));
			}
			catch (System.Exception ex)
			{
				log.DebugFormat("Could not map {0}\\{1} to a SID: {2}", domain, username, ex.Message);
			}

			return sids;
		}
	}
}
