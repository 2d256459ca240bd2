/*
 * Declares one predicate deciding whether a RADIUS authentication context matches.
 */
namespace Melvator.AuthLite.Service.Connectors.Radius
{
    public interface IRemoteServerSelector
    {
        bool Matches(RadiusAuthenticationContext context);
    }
}
