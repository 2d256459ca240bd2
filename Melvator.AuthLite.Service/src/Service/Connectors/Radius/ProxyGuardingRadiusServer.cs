using System;
using System.Collections.Generic;
using Melvator.Util;
using Clutch.Radius;
using Clutch.Radius.Common;
using log4net;

namespace Melvator.AuthLite.Service.Connectors.Radius
{
    /// <summary>
    /// An abstract RadiusServer that prevents the modification of Proxy-State Attributes.
    /// </summary>
    public abstract class ProxyGuardingRadiusServer : RadiusServer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ProxyGuardingRadiusServer));
        /// <summary>
        /// Per thread: each packet is processed, and its reply sent, on one thread, and several
        /// packets may be processed at once.
        /// </summary>
        [ThreadStatic]
        static IList<RadiusAttribute> proxyStateAttributes;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyGuardingRadiusServer"/> class.
        /// </summary>
        /// <param name="port">The UDP port the service will listen on for incoming packets.</param>
        protected ProxyGuardingRadiusServer(int port, int bufferCount, string serviceName) :
            base(port, bufferCount, serviceName)
        {
        }

        /// <summary>
        /// The Proxy-State attributes of the Radius packet this thread is processing
        /// </summary>
        protected IList<RadiusAttribute> ProxyStateAttributes
        {
            get
            {
                return proxyStateAttributes;
            }
        }

        protected override void ProcessRadiusPacketBuffer(RadiusPacketBuffer buffer)
        {
            //Save the Proxy-State attributes
            proxyStateAttributes = buffer.Attributes.FindAll(a => a.AttributeType == RadiusAttributeType.ProxyState).AsReadOnly();
            log.DebugFormat("Saving {0} Proxy-State attributes.", proxyStateAttributes.Count);

            ProcessGuardedRadiusPacketBuffer(buffer);
        }

        /// <summary>
        /// Callback for deriving class when Radius Packet is received
        /// </summary>
        /// <param name="buffer"></param>
        protected abstract void ProcessGuardedRadiusPacketBuffer(RadiusPacketBuffer buffer);

        /// <summary>
        /// Adds saved Proxy-State attributes to <paramref name="buffer"/> then
        /// serializes, then sends the <paramref name="buffer"/> asynchronously.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="sharedSecret">The shared secret to use to encrypt the password.</param>
        public void AsyncBeginSerializeAndSend(RadiusPacketBuffer buffer, byte[] sharedSecret)
        {
            log.DebugFormat("Re-adding {0} saved Proxy-State attributes.", proxyStateAttributes.Count);
            buffer.Attributes.AddRange(proxyStateAttributes);
            buffer.Serialize(sharedSecret);
            AsyncBeginSend(buffer);
        }
    }
}
