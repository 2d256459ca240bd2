using Clutch.Radius;
using Melvator.AuthLite.Protocol;
using Clutch.Radius.Common;

namespace Melvator.AuthLite.Service.Connectors.Radius
{
    /// <summary>
    /// Base implementation of IAuthenticator, which allows modularized handling
    /// of various request types.
    /// </summary>
    abstract class Authenticator : IAuthenticator
    {
        /// <summary>
        /// Lets authenticators pass core messages through the connector's FireMessageReceived.
        /// </summary>
        private ClutchRadiusConnector parentConnector;

        public Authenticator(ClutchRadiusConnector parentConnector)
        {
            this.parentConnector = parentConnector;
        }

        public ClutchRadiusConnector ParentConnector
        {
            get { return this.parentConnector; }
        }
        public abstract AuthenticatorResult Authenticate(RadiusAuthenticationContext context);
    }
}
