using Melvator.AuthLite.Auth;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    /// This a simple <see cref="IMessageHandlerFactory" /> that returns instances of <see cref="IMessageHandler" />
    /// of type T.
    /// </summary>
    /// <typeparam name="T">
    /// The type of <see cref="IMessageHandler" /> to create instances of. This type is restricted to be 
    /// a new, or default, type.
    /// </typeparam>
    public class SimpleMessageHandlerFactory<T> : IMessageHandlerFactory
        where T : IMessageHandler, new()
    {
        /// <summary>
        /// Creates a new instance of a message handler of type <see cref="T" />.
        /// </summary>
        /// <param name="context">The <see cref="AuthContext" /> to use when handling a message.</param>
        /// <returns>A new instance of <see cref="T" />.</returns>
        public IMessageHandler CreateNewMessageHandler(IAuthContext context)
        {
            // A fresh handler for every request, so handler fields never carry over between
            // messages.
            T messageHandler = new T();
            // Derived factories override the hook to set up each handler before it is returned.
            InitializeNewMessageHandler(messageHandler);

            return messageHandler;
        }

        /// <summary>
        /// Gives a chance to initialize the new instance of <see cref="T" />.
        /// </summary>
        /// <param name="messageHandler">An instance of <see cref="T" />.</param>
        protected virtual void InitializeNewMessageHandler(T messageHandler)
        {
        }
    }
}
