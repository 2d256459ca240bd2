using System;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Protocol;
using Melvator.Configuration;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    /// A class that all message handlers should inherit from.
    /// </summary>
    public abstract class MessageHandlerBase : IMessageHandler, IDisposable, IConfigurable
    {
        /// <summary>
        /// Set on every HandleMessage call and holds the context of the most recent call.
        /// </summary>
        private IAuthContext context;

        /// <summary>
        ///   Gets the context.
        /// </summary>
        /// <value>The context.</value>
        protected IAuthContext Context
        {
            get { return context; }
        }

        /// <summary>
        /// Give the <see cref="MessageHandlerBase" /> an opportunity to dispose of resources.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Not supported by message handlers; always throws.
        /// </summary>
        /// <param name="config">
        /// A <see cref="IConfiguration" /> containing the configuration for this <see cref="IConfigurable" />.
        /// </param>
        public virtual void Configure(IConfiguration config)
        {
            // Message handlers are not configured through IConfigurable, so any call fails at
            // runtime.
            throw new Exception(
                "DO NOT CALL THIS METHOD.  The method or operation is not implemented.");
        }

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A message to reply with.</returns>
        public virtual AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
        {
            // Overrides must call this first so Context is set before they use it. The null return
            // means each override has to build its own reply.
            this.context = context;
            return null;
        }
    }
}
