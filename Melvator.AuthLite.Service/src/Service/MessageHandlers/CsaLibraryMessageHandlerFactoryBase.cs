using System;
using System.Runtime.InteropServices;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Interop;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    ///   Base class for message handler factories that support the class name "hint" in the plugin.config and use the
    ///   CsaLib interop component.
    /// </summary>
    /// <typeparam name="T">
    ///   The type of message handlers that this factory/manager will manage.  This class inherits from <see
    ///   cref="CsaLibraryMessageHandlerBase" />.
    /// </typeparam>
    public abstract class CsaLibraryMessageHandlerFactoryBase<T> : IMessageHandlerFactory, IDisposable
        where T : CsaLibraryMessageHandlerBase, new()
    {
        /// <summary>
        /// The <see cref="IClient"/> that the message handlers created by this factory will use.
        /// </summary>
        private IClient csaClient;

        /// <summary>
        /// The <see cref="lsaHandle"/> that the message handlers created by this factory will use.
        /// </summary>
        private lsaHandle lsaHandle;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:CsaLibraryMessageHandlerFactoryBase{T}"/> class.
        /// </summary>
        protected CsaLibraryMessageHandlerFactoryBase()
        {
            // One COM client and one LSA handle per factory, shared by every handler this factory
            // creates. The handlers never release them.
            csaClient = new ClientClass();
            lsaHandle = new lsaHandleClass();
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="T:CsaLibraryMessageHandlerFactoryBase{T}"/> is reclaimed by garbage collection.
        /// </summary>
        ~CsaLibraryMessageHandlerFactoryBase()
        {
            // The finalizer releases the COM references when the factory is collected without
            // being disposed.
            Dispose();
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="T:CsaLibraryMessageHandlerFactoryBase{T}"/> is reclaimed by garbage collection.
        /// </summary>
        public virtual void Dispose()
        {
            // The null checks and resets make Dispose safe to call more than once, including from
            // the finalizer. Only COM objects are released.
            if (lsaHandle != null)
            {
                if (Marshal.IsComObject(lsaHandle)) Marshal.ReleaseComObject(lsaHandle);
                lsaHandle = null;
            }

            if (csaClient != null)
            {
                if (Marshal.IsComObject(csaClient)) Marshal.ReleaseComObject(csaClient);
                csaClient = null;
            }
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the typed method, so callers holding
        /// the factory type get T back.
        /// </summary>
        IMessageHandler IMessageHandlerFactory.CreateNewMessageHandler(IAuthContext context)
        {
            return CreateNewMessageHandler(context);
        }

        /// <summary>
        /// Creates a new instance of a message handler of type <see cref="T"/>.
        /// </summary>
        /// <param name="context">The <see cref="AuthContext"/> to use when handling a message.</param>
        /// <returns>A new instance of the type or derived type of <see cref="T"/>.</returns>
        public virtual T CreateNewMessageHandler(IAuthContext context)
        {
            T messageHandler = new T();
            // Each handler must receive the shared objects here before it handles a message. Until
            // then its interop properties are null.
            messageHandler.SetCsaLibraryObjects(lsaHandle, csaClient);

            return messageHandler;
        }
    }
}
