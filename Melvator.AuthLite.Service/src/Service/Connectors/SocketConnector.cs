using System;
using System.IO;
using Melvator.Configuration;
using log4net;
using System.Net;
using System.Net.Sockets;
using Melvator.AuthLite.Protocol;
using System.Threading;
using Melvator.AuthLite.Logging;

namespace Melvator.AuthLite.Service.Connectors
{
    /// <summary>
    /// Implements an authentication protocol connector using a simple TCP\IP stream socket.
    /// </summary>
    public class SocketConnector : IConnector, IConfigurable
    {
        /// <summary>
        /// Logger provided for use by <see cref="SocketConnector"/> subclasses.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger(typeof(SocketConnector));

        /// <summary>
        /// The default port for the server.
        /// </summary>
        public const int AUTH_LITE_PORT = 7455;

        /// <summary>
        /// The protocol used by the connector.
        /// 
        /// <para>
        /// The protocol must implement <see cref="AuthLiteProtocol.ReadMessage"/> and
        /// <see cref="AuthLiteProtocol.WriteMessage"/> and 
        /// thread-safe.
        /// </para>
        /// </summary>
        private AuthLiteProtocol protocol = new AuthLiteProtocol();

        /// <summary>
        /// Synchronization root.
        /// </summary>
        private readonly Object syncRoot = new Object();

        /// <summary>
        /// The socket that listens for incoming connections.
        /// </summary>
        private Socket listenSocket;

        /// <summary>
        /// True if <see cref="Start"/> has been called successfully, and 
        /// we are currently running.
        /// </summary>
        private bool isRunning = false;

        /// <summary>
        /// True if the connector is currently running.
        /// </summary>
        public bool IsRunning
        {
            // Read without taking syncRoot, so a caller may see a value that Start or Stop is
            // about to change.
            get { return isRunning; }
        }

        /// <summary>
        /// The maximum sane packet size we are will to accept (in bytes).
        /// </summary>
        private const int MAX_SANE_MESSAGE_SIZE = 8192;

        /// <summary>
        /// Configures the connector using the specified generic configuration.
        /// </summary>
        /// <param name="config"></param>
        public virtual void Configure(IConfiguration config)
        {
            // Replaces the default protocol. Call this before Start, because Start initializes
            // whichever protocol instance is current at that moment, and all worker threads share
            // that one instance.
            log.DebugFormat("Creating protocol: {0}", config["Protocol"]);
            protocol = ConfigUtil.CreateAndConfigure<AuthLiteProtocol>(config, "Protocol");
        }

        /// <summary>
        /// Starts the connector.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method listens for incoming connections on 127.0.0.1 on <see cref="AUTH_LITE_PORT"/>.
        /// </para>
        /// </remarks>
        public void Start()
        {
            log.Info("Starting connector.");
            // Start and Stop serialize on syncRoot, so the listen socket is created and closed at
            // most once per run.
            lock (syncRoot)
            {
                // Runs on every call, even when already running, so a second Start re-initializes
                // the shared protocol.
                InitializeProtocol();

                if (!isRunning)
                {
                    CreateSocket();
                    // Set before the first BeginAccept so that AsyncAccept, which checks this
                    // flag, treats the first connection as live.
                    isRunning = true;
                    BeginAcceptingConnections();
                }
            }
        }

        /// <summary>
        /// Stops the connector and aborts all connections.
        /// </summary>
        public void Stop()
        {
            log.Info("Stopping connector.");
            lock (syncRoot)
            {
                if (isRunning)
                {
                    // Cleared before closing, so the accept callback that the close triggers sees
                    // false and neither calls EndAccept nor re-arms. Only the listening socket is
                    // closed here; connections already handed to the thread pool keep running.
                    isRunning = false;
                    listenSocket.Close();
                }
            }
        }

        void IDisposable.Dispose()
        {
            // Same as Stop, so disposing twice or after Stop does nothing more.
            Stop();
        }

        /// <summary>
        /// Event fired when a SocketConnector connector receives a request to authenticate.
        /// 
        /// <para>
        /// The event handler is responsible for validating the authentication
        /// token in the request.  The event receives an instance of 
        /// <see cref="AuthLiteMessage" /> which are methods for easily
        /// obtaining this information.
        /// </para>
        /// 
        /// <para>
        /// The event handler must then return an instance of 
        /// <see cref="AuthLiteMessage" /> which will be sent back to the 
        /// client.  The connector takes care of serializing it.
        /// </para>
        /// </summary>
        public event AuthLiteMessageHandler MessageReceived;

        /// <summary>
        /// Initializes the protocol for the connection.
        /// </summary>
        private void InitializeProtocol()
        {
            protocol.Initialize();
        }

        /// <summary>
        /// Creates and binds the listen socket.
        /// </summary>
        private void CreateSocket()
        {
            // Bound to loopback only, so only local processes can connect. The port is fixed at
            // AUTH_LITE_PORT, and a second instance fails in Bind.
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Loopback, AUTH_LITE_PORT);
            log.InfoFormat("Creating socket and binding to address: {0}", endpoint);
            listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listenSocket.Bind(endpoint);
            }
            catch
            {
                listenSocket.Close();
                throw;
            }
        }

        /// <summary>
        /// Starts to accept connections.
        /// </summary>
        private void BeginAcceptingConnections()
        {
            // Up to 100 pending connections may wait in the backlog. Only one accept is
            // outstanding at a time, and AsyncAccept re-arms it.
            listenSocket.Listen(100);
            listenSocket.BeginAccept(AsyncAccept, null);
        }

        /// <summary>
        /// AsyncCallback from BeginAccept.
        /// </summary>
        /// <param name="async"></param>
        private void AsyncAccept(IAsyncResult async)
        {
            // Runs on an I/O thread. This callback still fires after Stop closes the listener, and
            // the flag check then skips EndAccept on the closed socket.
            if (isRunning)
            {
                try
                {
                    Socket clientSocket = listenSocket.EndAccept(async);
                    ClientConnection clientConnection = new ClientConnection(clientSocket);

                    // The connection id is set only for the accept log line and cleared in
                    // finally, because this thread goes back to the pool.
                    LogContext.EnterConnection(clientConnection.Id);
                    log.InfoFormat("Accepted connection from {0}", clientSocket.RemoteEndPoint);

                    // Handled on the thread pool so that a slow client does not hold up the next
                    // accept.
                    ThreadPool.QueueUserWorkItem(HandleConnection, clientConnection);
                }
                catch (Exception e)
                {
                    // An exception left in this I/O callback would end the process.
                    log.Error("Unable to accept a connection.", e);
                }
                finally
                {
                    LogContext.ExitConnection();

                    // Re-armed in finally so that a failed EndAccept or constructor does not stop
                    // accepting. The second check avoids re-arming after a Stop that raced with
                    // this callback.
                    if (isRunning)
                    {
                        listenSocket.BeginAccept(AsyncAccept, null);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the client connection socket into a stream and dispatches a message.
        /// </summary>
        /// <param name="data">
        /// A valid <see cref="ClientConnection"/>.
        /// </param>
        private void HandleConnection(Object data)
        {
            // Disposing the ClientConnection ends the connection. The NetworkStream is created
            // with ownsSocket false, so it does not close the socket itself.
            using (ClientConnection clientConnection = (ClientConnection)data)
            {
                LogContext.EnterConnection(clientConnection.Id);
                try
                {
                    log.DebugFormat("Handling connection from {0}", clientConnection.Socket.RemoteEndPoint);
                    NetworkStream networkStream = new NetworkStream(clientConnection.Socket, FileAccess.ReadWrite, false);

                    BinaryReader reader = new BinaryReader(networkStream);
                    BinaryWriter writer = new BinaryWriter(networkStream);

                    AuthLiteMessage responseMessage;
                    try
                    {
                        log.Debug("Reading message size.");
                        // Framing is a 4-byte length, read little-endian by BinaryReader, followed
                        // by that many payload bytes. If fewer than 4 bytes arrive before close,
                        // EndOfStreamException is raised.
                        uint messageSize = reader.ReadUInt32();

                        // Zero and anything above 8192 are rejected before any allocation. A uint
                        // cannot be negative, so the <= 0 test only catches zero. The
                        // ConnectorException thrown here reaches the general handler and yields
                        // GeneralFailure.
                        if (messageSize > MAX_SANE_MESSAGE_SIZE || messageSize <= 0)
                        {
                            throw new ConnectorException(string.Format("Received message size that was not sane: {0}", messageSize));
                        }

                        MemoryStream messageBufferStream = new MemoryStream(Convert.ToInt32(messageSize));
                        log.DebugFormat("Reading {0} bytes.", messageSize);

                        // If the peer closes early, ReadBytes returns fewer bytes and this
                        // constructor throws ArgumentException, which also ends in GeneralFailure.
                        // For example, a declared size of 100 with only 60 bytes sent.
                        messageBufferStream = new MemoryStream(reader.ReadBytes(Convert.ToInt32(messageSize)), 0, Convert.ToInt32(messageSize), false, true);
                        log.Debug("Converting bytes into message.");
                        AuthLiteMessage requestMessage = protocol.ReadMessage(messageBufferStream);
                        responseMessage = ProcessMessage(requestMessage);
                    }
                    catch (AuthLiteSecureProtocolException ex)
                    {
                        // The first matching handler wins. This one maps HMAC failures to
                        // CredentialAuthenticationFailure before the broader handlers below can
                        // claim them.
                        log.Error(string.Format("Bad HMAC in message from {0}", clientConnection.Socket.RemoteEndPoint), ex);
                        responseMessage = CreateErrorMessage(AuthLiteProtocolCodes.CredentialAuthenticationFailure, 
                            string.Format("Bad HMAC. (Connection ID: {0})", clientConnection.Id));
                    }
                    catch (AuthLiteProtocolException ex)
                    {
                        log.Error(string.Format("Caught protocol exception while handling connection from {0}", clientConnection.Socket.RemoteEndPoint), ex);
                        responseMessage = CreateErrorMessage(AuthLiteProtocolCodes.InvalidMessage, 
                            string.Format("Could not parse message. (Connection ID: {0}", clientConnection.Id));
                    }
                    catch (EndOfStreamException ex)
                    {
                        log.Error(string.Format("Caught protocol exception while handling connection from {0}", clientConnection.Socket.RemoteEndPoint), ex);
                        responseMessage = CreateErrorMessage(AuthLiteProtocolCodes.InvalidMessage, 
                            string.Format("Could not parse message. (Connection ID: {0}", clientConnection.Id));
                    }
                    catch (Exception ex)
                    {
                        // Catches everything else, including the size check above. The client sees
                        // only a code and the connection id, and the detail stays in the log.
                        log.Error(string.Format("Caught exception while handling connection from {0}.", clientConnection.Socket.RemoteEndPoint), ex);
                        responseMessage = CreateErrorMessage(AuthLiteProtocolCodes.GeneralFailure, 
                            string.Format("General failure. (Connection ID: {0}", clientConnection.Id));
                    }

                    // Every path above leaves a response, so a reply is always attempted, framed
                    // the same way as the request.
                    try
                    {
                        // Serialized into memory first so the length prefix is known before
                        // anything is written to the socket.
                        MemoryStream writeBufferStream = new MemoryStream();
                        protocol.WriteMessage(writeBufferStream, responseMessage);
                        byte[] messageBytes = writeBufferStream.ToArray();
                        log.DebugFormat("Writing {0} bytes", messageBytes.Length);
                        writer.Write(Convert.ToUInt32(messageBytes.Length));
                        writer.Write(messageBytes);
                    }
                    catch (Exception ex)
                    {
                        // Write failures are only logged, with no retry, and the using block still
                        // closes the connection.
                        log.Error(string.Format("Caught exception while writing response to {0}.  Giving up on this client.", clientConnection.Socket.RemoteEndPoint), ex);
                    }
                }
                finally
                {
                    LogContext.ExitConnection();
                }
            }
        }

        /// <summary>
        /// Creates an error message with the specified code and text.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private AuthLiteMessage CreateErrorMessage(AuthLiteProtocolCodes errorCode, string message)
        {
            // Only ErrorMessage is set; every other field of the message keeps its default.
            AuthLiteMessage errorResponse = new AuthLiteMessage();
            errorResponse.ErrorMessage = new AuthLiteErrorMessage();
            errorResponse.ErrorMessage.Code = (long)errorCode;
            errorResponse.ErrorMessage.Message = message;
            return errorResponse;
        }
        
        /// <summary>
        /// Handles an incoming AuthLite message.
        /// </summary>
        /// <param name="request">Incoming AuthLite message from the remote AuthLite client.</param>
        private AuthLiteMessage ProcessMessage(AuthLiteMessage request)
        {
            AuthLiteMessage response;

            try
            {
                // With several subscribers, the return value of the last one invoked becomes the
                // response. With no subscribers, the response is null.
                if (MessageReceived != null)
                {
                    log.DebugFormat("Processing message: {0}", request);
                    response = MessageReceived(request);
                    log.DebugFormat("Message response: {0}", response);
                }
                else
                {
                    response = null;
                }
            }
            catch (Exception ex)
            {
                // Handler exceptions never reach the client. It gets GeneralFailure plus the
                // connection id, which matches the entry in the server log.
                String errorMessage = String.Format("An unexpected error occurred.  See the server logs for more information. (Error instance ID: {0})", LogContext.ConnectionId);
                response = new AuthLiteMessage();
                response.ErrorMessage = new AuthLiteErrorMessage();
                response.ErrorMessage.Code = (long)AuthLiteProtocolCodes.GeneralFailure;
                response.ErrorMessage.Message = errorMessage;
                log.Error("An unhandled exception occurred while processing the request: " + LogContext.ConnectionId, ex);
            }
            
            return response;
        }
    }
}
