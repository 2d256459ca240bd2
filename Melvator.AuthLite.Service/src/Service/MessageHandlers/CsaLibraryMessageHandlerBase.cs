using Melvator.AuthLite.Interop;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    /// <summary>
    ///   An <see cref="MessageHandlerBase" /> that uses the CsaLibrary method of communicating with LSA to provide
    ///   authentication services.
    /// </summary>
    public abstract class CsaLibraryMessageHandlerBase : MessageHandlerBase
    {
        /// <summary>
        /// The CsaLib wrapper that exposes LSA authentication services.
        /// </summary>
        private lsaHandle lsaHandle;
        /// <summary>
        ///   The CsaLibrary client to use.
        /// </summary>
        private IClient csaClient;

        /// <summary>
        ///   Gets the CsaLibrary client that should be used for this message handler.
        /// </summary>
        /// <value>The interop client.</value>
        protected IClient InteropClient
        {
            get { return csaClient; }
        }

        /// <summary>
        /// Gets the CsaLibrary lsaHandle that should be used for this message handler.
        /// </summary>
        /// <value>The interop handle.</value>
        protected lsaHandle InteropHandle
        {
            get { return lsaHandle; }
        }

        /// <summary>
        /// Sets the CsaLib wrapper objects to use inside this message handler class.
        /// </summary>
        /// <param name="lsaHandle">The lsaHandle to set.</param>
        /// <param name="csaClient">The IClient used to call into the AuthLite authentication package.</param>
        internal void SetCsaLibraryObjects(lsaHandle lsaHandle, IClient csaClient)
        {
            // Called by the factory immediately after construction. Both values are shared
            // references owned by the factory.
            this.lsaHandle = lsaHandle;
            this.csaClient = csaClient;
        }
    }
}
