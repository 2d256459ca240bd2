using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.Auth;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    /// An <see cref="MessageHandlerBase" /> that handles provider key request messages.
    /// </summary>
    public abstract class KeyMessageHandlerBase : MessageHandlerBase
    {
        protected abstract AuthLiteKeyResponse KeyRequested(AuthLiteKeyRequest request);

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A message to reply with.</returns>
        public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
        {
            // Sets Context before the derived method runs.
            base.HandleMessage(message, context);

            AuthLiteKeyRequest request;
            AuthLiteKeyResponse response;

            request = message.KeyRequestMessage;

            // The request is passed through as-is. It may be null if the message carried no key
            // request.
            response = KeyRequested(request);

            return new AuthLiteMessage { KeyResponseMessage = response };

        }
    }
}
