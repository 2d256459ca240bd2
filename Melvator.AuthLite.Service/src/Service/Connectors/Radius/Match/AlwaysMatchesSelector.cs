namespace Melvator.AuthLite.Service.Connectors.Radius.Match
{
    /// <summary>
    /// Remote server selector implementation that always matches.
    /// </summary>
    public class AlwaysMatchesSelector : IRemoteServerSelector
    {
        /// <summary>
        /// An implementation that always matches.
        /// </summary>
        public bool Matches(RadiusAuthenticationContext context)
        {
            // The context is never read, so this matches even when it is null.
            return true;
        }
    }
}
