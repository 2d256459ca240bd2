using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.Auth;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    /// An <see cref="MessageHandlerBase" /> that handles provider settings displays.
    /// </summary>
    public abstract class SettingsMessageHandlerBase : MessageHandlerBase
    {
        protected abstract AuthLiteSettingsResponse SettingsRequested(AuthLiteSettingsRequest request);

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A message to reply with.</returns>
        public override AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context)
        {
            // Sets Context before the derived method runs.
            base.HandleMessage(message, context);

            AuthLiteSettingsRequest request;
            AuthLiteSettingsResponse response;

            request = message.SettingsRequestMessage;

            // The request is passed through as-is. It may be null if the message carried no
            // settings request.
            response = SettingsRequested(request);

            return new AuthLiteMessage { SettingsResponseMessage = response };

        }
    }
}
