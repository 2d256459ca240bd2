/*
 * Puts one SddlSecurity through successive DACLs for the same user. The results hold even when
 * CORP\alice can't be mapped, because the Everyone (WD) and Authenticated Users (AU) SIDs are
 * always among the user's SIDs.
 */
namespace Melvator.AuthLite.AccessControl.Tests
{
	using NUnit.Framework;

	[TestFixture]
	public class SddlSecurityTests
	{
		[Test]
		public void FirstMatchingEntryDecidesAndUnlistedUsersNeedTwoFactors()
		{
			var security = new SddlSecurity();
			Assert.AreEqual(AccessCheckStatus.ContinueProcessingRadius, security.CheckCanBypassAuthLite("alice", "CORP"));

			security.ReinitializeDacl("D:(A;;GA;;;WD)");
			Assert.AreEqual(AccessCheckStatus.DoNotContinueProcessingRadius, security.CheckCanBypassAuthLite("alice", "CORP"));

			// The AU deny comes first, so it decides before the later WD allow is reached.
			security.ReinitializeDacl("D:(D;;GA;;;AU)(A;;GA;;;WD)");
			Assert.AreEqual(AccessCheckStatus.RejectRadiusRequest, security.CheckCanBypassAuthLite("alice", "CORP"));

			security.ReinitializeDacl("D:(A;;GA;;;BA)");
			// BA is never among the SIDs gathered for a user, so alice is unlisted.
			Assert.AreEqual(AccessCheckStatus.ContinueProcessingRadius, security.CheckCanBypassAuthLite("alice", "CORP"));
		}
	}
}
