using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.Auth;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    /// An <see cref="MessageHandlerBase" /> that handles Provisioning messages.
    /// </summary>
    public abstract class ProvisioningMessageHandlerBase : MessageHandlerBase
    {
        protected abstract AuthLiteProvisionResponse ProvisionRequest(AuthLiteProvisionRequest request);

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A message to reply with.</returns>
        public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
        {
            // Sets Context before the derived method runs.
            base.HandleMessage(message, context);

            AuthLiteProvisionRequest request;
            AuthLiteProvisionResponse response;

            request = message.ProvisionRequestMessage;

            // The request is passed through as-is. It may be null if the message carried no
            // provisioning request.
            response = ProvisionRequest(request);

            return new AuthLiteMessage {ProvisionResponseMessage = response};

        }
    }
}
