using Clutch.Radius.Common;
using Clutch.Radius;

namespace Melvator.AuthLite.Service.Connectors.Radius
{
    /// <summary>
    /// A RADIUS authentication context.
    /// </summary>
    public class RadiusAuthenticationContext
    {
        /// <summary>
        /// Gets the user the that is trying to authenticate.
        /// </summary>
        public RadiusUser User
        {
            get { return user; }
            // The setters are internal, so only code in this assembly fills the context.
            internal set { user = value; }
        }

        /// <summary>
        /// Gets the request packet.
        /// </summary>
        public RadiusPacketBuffer RequestPacket
        {
            get { return requestPacket; }
            internal set { requestPacket = value; }
        }

        /// <summary>
        /// Gets the response packet.
        /// </summary>
        public RadiusPacketBuffer ResponsePacket
        {
            get { return responsePacket; }
            internal set { responsePacket = value; }
        }

        /// <summary>
        /// Gets the RADIUS shared secret (configured directly or via a lookup).
        /// </summary>
        public byte[] SharedSecret
        {
            // Returns the stored array itself, so changes made through it change the secret held
            // by the context.
            get { return sharedSecret; }
            internal set { sharedSecret = value; }
        }

        private RadiusPacketBuffer requestPacket;
        private RadiusPacketBuffer responsePacket;
        private RadiusUser user;
        private byte[] sharedSecret;
    }
}
