namespace Melvator.AuthLite.AccessControl
{
	/// <summary>
	/// An <see cref="ISecurity"/> whose rules are the DACL of an SDDL string.
	/// </summary>
	public interface ISddlSecurity : ISecurity
	{
		/// <summary>
		/// Replaces the rules with the DACL of the <paramref name="sddl"/>.
		/// </summary>
		void ReinitializeDacl(string sddl);
	}
}
