/*
 * Runs a RADIUS server that answers only Access-Request packets, takes the user name from the
 * User-Name attribute and hands the request context to the connector to decide. A passing check
 * gets an Access-Accept. A rejection gets a reply whose attributes are replaced by a single
 * Reply-Message holding the reason. One secret from configuration serves every client, and every
 * packet passes the connection check. Configure must run before packets are handled, because it
 * sets the secret and replaces the port passed to the constructor.
 */
using System;
using System.Text;
using Melvator.Configuration;
using Clutch.Radius;
using Clutch.Radius.Common;
using log4net;
using Melvator.AuthLite.Logging;

namespace Melvator.AuthLite.Service.Connectors.Radius {
    public class AuthLiteRadiusServer : ProxyGuardingRadiusServer, IConfigurable {
        public const string CONFIG_GLOBAL_RADIUS_KEY = "RadiusGlobalPresharedKey";
        public const string CONFIG_RADIUS_SERVER_PORT = "RadiusServerPort";

        public const int DEFAULT_RADIUS_PORT = 1812;

        /// <summary>
        /// Shared by every instance; used for debug tracing and for errors that end a request
        /// without a reply.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AuthLiteRadiusServer));

        /// <summary>
        /// Set only by Configure and returned for every endpoint. ASCII encoding turns any
        /// non-ASCII character of the configured key into '?'.
        /// </summary>
        private byte[] globalSharedSecret;

        private ClutchRadiusConnector connector;

        public virtual void Configure(IConfiguration config) {
            globalSharedSecret = Encoding.ASCII.GetBytes(config[CONFIG_GLOBAL_RADIUS_KEY]);
            // Falls back to 1812 when the port key is absent.
            Port = ConfigUtil.GetInt(config, CONFIG_RADIUS_SERVER_PORT, DEFAULT_RADIUS_PORT);
        }

        internal void StartService() {
            OnStart(new string[0]);
        }

        internal void StopService() {
            OnStop();
        }

        public AuthLiteRadiusServer(ClutchRadiusConnector connector, int port)
            : base(port, 25, "AuthLiteRadius") {
            this.connector = connector;
        }

        protected override byte[] GetSharedSecret(RadiusPacketBuffer endpoint) {
            return globalSharedSecret;
        }

        protected override bool IsValidForConnection(RadiusPacketBuffer packet) {
            return true;
        }

        /// <summary>
        /// Ties log output for the whole packet to its connection id, and the finally block leaves
        /// that context even if processing throws.
        /// </summary>
        protected override void ProcessRadiusPacketBuffer(RadiusPacketBuffer buffer) {
            LogContext.EnterConnection(buffer.ConnectionId);
            try {
                base.ProcessRadiusPacketBuffer(buffer);
            } finally {
                LogContext.ExitConnection();
            }
        }

        protected override void ProcessGuardedRadiusPacketBuffer(RadiusPacketBuffer buffer) {
            var ctx = new RadiusAuthenticationContext();
            ctx.RequestPacket = buffer;
            // The response is built up front so both the accept and the reject branch share it.
            ctx.ResponsePacket = buffer.CreateResponse();

            log.DebugFormat("Processing RADIUS packet from {0}", ctx.RequestPacket.RemoteEndPoint);

            if (log.IsDebugEnabled) {
                log.DebugFormat("Dumping RADIUS packet:\n{0}", RadiusUtil.PacketToString(ctx.RequestPacket));
            }

            try {
                // Any other code type returns here with no reply.
                if (ctx.RequestPacket.CodeType != RadiusCodeType.AccessRequest) {
                    log.DebugFormat("Silently ignoring incorrect message: {0}", ctx.RequestPacket.CodeType);
                    return;
                }

                // Stored on the context so the reply is serialized with the same secret the
                // request was checked against.
                ctx.SharedSecret = GetSharedSecret(ctx.RequestPacket);
                if (log.IsDebugEnabled) {
                    log.DebugFormat("Retrieved shared secret for {0}", ctx.RequestPacket.RemoteEndPoint);
                }

                RadiusAttribute username;

                try {
                    username = ctx.RequestPacket.Attributes.Find(RadiusAttributeType.UserName);
                    if (username == null) {
                        throw new RadiusRejectionException("Access-Request must specify either an AuthLite OTP string or user name in the User-Name attribute.");
                    }

                    ctx.User = new RadiusUser();
                    ctx.User.UserName = username.TextValue;

                    // The connector works on the whole context, so it can read the request packet
                    // and secret as well as the user name.
                    if (!connector.Authenticate(ctx)) {
                        throw new RadiusRejectionException("Authentication failed.");
                    }

                    log.DebugFormat("Accepting RADIUS request.");

                    ctx.ResponsePacket.CodeType = RadiusCodeType.AccessAccept;
                    SerializeAndSendPacket(ctx.ResponsePacket, ctx.SharedSecret);
                }
                catch (RadiusRejectionException ex) {
                    log.DebugFormat("Rejecting RADIUS request: {0}", ex.Message);
                    // Clearing first leaves the Reply-Message as the only attribute; the reply
                    // code comes from the exception.
                    ctx.ResponsePacket.Attributes.Clear();
                    ctx.ResponsePacket.CodeType = ex.CodeType;
                    ctx.ResponsePacket.Attributes.Add(new RadiusAttribute(RadiusAttributeType.ReplyMessage, ex.Message));
                    SerializeAndSendPacket(ctx.ResponsePacket, ctx.SharedSecret);
                }
            } catch (Exception ex) {
                log.Error("An unexpected exception occurred while processing the RADIUS packet.", ex);
            }
        }

        /// <summary>
        /// Sending is asynchronous, so the handler returns without waiting for the packet to go
        /// out.
        /// </summary>
        private void SerializeAndSendPacket(RadiusPacketBuffer packet, byte[] sharedSecret) {
            AsyncBeginSerializeAndSend(packet, sharedSecret);
        }
    }
}
