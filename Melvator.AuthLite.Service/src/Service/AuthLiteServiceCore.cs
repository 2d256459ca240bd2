/*
 * Runs the service core: Configure builds connectors, a data store, message-handler factories and
 * the access-control cache from registry settings. StartService then brings up the data store, the
 * security cache and the connectors in that order, and StopService takes them down in reverse.
 * Every connector's MessageReceived event goes to HandleMessage, which picks a handler factory by
 * the exact runtime Type of the request's message and lets the handler it creates answer. Handlers
 * get a MyAuthContext that exposes the shared data store, security and domain name, and through
 * which they can send further requests into the same dispatch.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using log4net;
using Melvator.Configuration;
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Service;
using Melvator.AuthLite.Service.Connectors;
using Melvator.AuthLite.Service.AccessControl;
using Melvator.AuthLite.Protocol;
using Melvator.Util;

namespace Melvator.AuthLite.Service
{
    public class AuthLiteServiceCore
    {
        internal const string SETTINGS_REGISTRY_PATH = @"Software\Melvator Software\AuthLite\Settings";
        internal const string SECURE_SETTINGS_REGISTRY_PATH = @"Software\Melvator Software\AuthLite\SecureSettings";
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AuthLiteServiceCore));

        // This is a wrapper that decouples our API from the incoming message.
        // If we changed the incoming message format, we'd have to update IAuthContext and all its implementors
        private sealed class MyAuthContext : IAuthContext
        {
            /// <summary>
            /// The context reads the parent's fields on each access rather than copying them, so it
            /// sees the data store and security as they stand after Configure and StartSecurity.
            /// </summary>
            private AuthLiteServiceCore parent;
            public MyAuthContext(AuthLiteServiceCore parent)
            {
                this.parent = parent;
            }
            #region IAuthContext Members

            public Melvator.AuthLite.DataStore.IDataStore DataStore
            {
                get { return parent.dataStore; }
            }

            public Melvator.AuthLite.AccessControl.ISecurity Security
            {
                get { return parent.security; }
            }

            public string PrimaryDomainName
            {
                get { return parent.PrimaryDomainName; }
            }

            /// <summary>
            /// This re-enters dispatch without the outer catch-all, so a nested request's failure
            /// reaches the calling handler as an exception rather than as an error message.
            /// </summary>
            public Melvator.AuthLite.Protocol.AuthLiteMessage ProcessMessage(Melvator.AuthLite.Protocol.AuthLiteMessage request)
            {
                return parent.HandleMessage(request, this);
            }

            #endregion
        }

        private IList<IConnector> connectors = new List<IConnector>();
        /// <summary>
        /// The dictionary is keyed by exact Type, so a lookup never matches a base class or
        /// interface of the request's message type.
        /// </summary>
        private IDictionary<Type, IMessageHandlerFactory> handlerFactories = new Dictionary<Type, IMessageHandlerFactory>();
        private Melvator.AuthLite.DataStore.IDataStore dataStore;
        /// <summary>
        /// The field holds the concrete class because StartSecurity must set its DataStore and
        /// Security before calling Start; handlers see it only as ISecurity.
        /// </summary>
        private DataStoreCachingSettingsSecurity security;
        /// <summary>
        /// The field stays null until PrimaryDomainName first resolves it, then stays cached for
        /// the object's lifetime.
        /// </summary>
        private string primaryDomainName;

        /// <summary>
        /// Default constructor.  Settings are read from the registry when the service starts.
        /// </summary>
        public AuthLiteServiceCore()
        {
        }

        /// <summary>
        /// Unit testing constructor.  Allows us to set a mock connector that will continue to respond to
        /// requests.
        /// </summary>
        public AuthLiteServiceCore(IConnector connector, Melvator.AuthLite.DataStore.IDataStore dataStore)
        {
            if (connector == null) throw new ArgumentNullException("connector");
            if (dataStore == null) throw new ArgumentNullException("dataStore");

            this.connectors.Add(connector);
            // The connector is wired straight to dispatch; security stays null until StartSecurity
            // runs.
            connector.MessageReceived += new AuthLiteMessageHandler(HandleMessage);
            this.dataStore = dataStore;
        }

        /// <summary>
        /// The name is resolved lazily on first read: the computer's Active Directory domain name,
        /// or Environment.UserDomainName when that lookup throws, as it does on a machine not
        /// joined to a domain.
        /// </summary>
        private string PrimaryDomainName
        {
            get
            {
                if (primaryDomainName == null)
                {
                    lock (this)
                    {
                        // Double-checked locking: the outer test skips the lock once a name is
                        // cached, and this inner test stops two threads that raced past the outer
                        // one from both querying the directory.
                        if (primaryDomainName == null)
                        {
                            // First, look up this machine's domain.
                            System.DirectoryServices.ActiveDirectory.Domain localDomain;
                            try
                            {
                                log.Debug("Looking up this machine's domain...");
                                localDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                            }
                            catch (Exception ex)
                            {
                                log.Warn("Unable to determine this machine's domain.", ex);
                                localDomain = null;
                            }
                            if (localDomain == null)
                            {
                                primaryDomainName = Environment.UserDomainName;
                            }
                            else
                            {
                                // Domain is IDisposable, so it is released as soon as its Name has
                                // been copied.
                                using (localDomain)
                                {
                                    log.Debug("Computer domain found.  Getting domain entry for domain.");
                                    primaryDomainName = localDomain.Name;
								}
							}
							log.Debug("Domain set to " + primaryDomainName);
						}
					}
				}
                return primaryDomainName;
            }
        }

        /// <summary>
        /// A second registration for the same type is only logged and still replaces the first, so
        /// the last factory registered wins. factory must be non-null because its type name is
        /// logged.
        /// </summary>
        public void AddHandlerFactory(Type type, IMessageHandlerFactory factory)
        {
            if (handlerFactories.ContainsKey(type))
            {
                // Overwriting might be OK but I want to discourage this.
                log.WarnFormat("Message handler registered more than once: {0}", type.FullName);
            }
            log.DebugFormat("Registering message handler factory: {0} -> {1}", type.AssemblyQualifiedName, factory.GetType().AssemblyQualifiedName);

            handlerFactories[type] = factory;
        }

        /// <summary>
        /// Order matters: the data store must be connected before security can read its setting,
        /// and connectors start last so that no message arrives before handlers, data store and
        /// security are ready. Configure throws on any unknown type name, so a bad configuration
        /// stops startup before anything is connected.
        /// </summary>
        public void StartService()
        {
            log.InfoFormat("Starting AuthLite Service Core. (v {0})", AuthLiteService.AuthLiteVersion);

            // Load settings
            Configure();

            StartDataStore();

            // Start security stuff
            StartSecurity();

            // Start connectors:
            StartConnectors();

            log.InfoFormat("AuthLite Service Core Startup Complete.");
        }

        /// <summary>
        /// Shutdown mirrors startup: connectors stop first so that no new requests arrive while
        /// security, and then the data store it reads from, are disposed.
        /// </summary>
        public void StopService()
        {
            log.InfoFormat("Stopping AuthLite Service Core.");

            // Stop connectors:
            StopConnectors();

            // Stop security stuff
            StopSecurity();

            StopDataStore();

            log.InfoFormat("AuthLite Service Core Stopped.");
        }

        /// <summary>
        /// Configure builds every component but starts none. Each type is created by reflection
        /// from a type-name string, and Type.GetType with throwOnError set turns an unknown name
        /// into an exception.
        /// </summary>
        private void Configure()
        {
            // Merge two reg keys, one for policie, one for config.
            IConfiguration combinedConfig;
            // The policy key is opened read-only and may be missing. The settings key is created
            // if absent, so settingsConfig is never null. An existing one is opened read-only:
            // Mono's CreateSubKey ignores ReadSubTree, and closing a writable key there cuts off
            // the data store's open handle to the same key.
            RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Melvator Software\AuthLite", false);
            RegistryConfiguration settingsConfig = new RegistryConfiguration(Registry.LocalMachine.OpenSubKey(SETTINGS_REGISTRY_PATH, false)
                ?? Registry.LocalMachine.CreateSubKey(SETTINGS_REGISTRY_PATH, RegistryKeyPermissionCheck.ReadSubTree));
            if (policyKey == null)
            {
                combinedConfig = settingsConfig;
            }
            else
            {
                combinedConfig = new ChainedConfiguration(new RegistryConfiguration(policyKey), settingsConfig);
            }
            using (IConfiguration config = new ProtectedConfiguration(combinedConfig))
            {
                // Configure connectors
                log.Debug("Configuring connectors.");
                using (IConfiguration connectorConfigs = config.GetRequiredChild("Connectors"))
                {
                    foreach (IConfiguration connectorConfig in connectorConfigs.Children)
                    {
                        string connectorType = connectorConfig["ConnectorType"];
                        log.DebugFormat("Creating connector: {0}", connectorType);
                        // ConnectorType must be a name Type.GetType can load, which is
                        // assembly-qualified for types outside this assembly and mscorlib, and the
                        // type needs a public parameterless constructor for
                        // Activator.CreateInstance.
                        IConnector connector = Activator.CreateInstance(Type.GetType(connectorType, true)) as IConnector;
                        ConfigUtil.Configure(connectorConfig, connector);
                        connector.MessageReceived += new AuthLiteMessageHandler(HandleMessage);

                        connectors.Add(connector);
                        connectorConfig.Dispose();
                    }
                }
                // Connectors configured.
                if (connectors.Count <= 0)
                {
                    // Startup still continues with zero connectors; this warning is the only sign.
                    log.Warn("No connectors configured.  The AuthLite service won't be listening for any requests!");
                }

                // Configure the data store
                string dataStoreType = config["DataStore"];
                log.DebugFormat("Creating data store: {0}", dataStoreType);
                // The data store is configured from the top-level configuration rather than from a
                // child, so its settings sit beside the DataStore value itself.
                dataStore = Activator.CreateInstance(Type.GetType(dataStoreType, true)) as Melvator.AuthLite.DataStore.IDataStore;
                ConfigUtil.Configure(config, dataStore);

                // Configure message handlers
                log.Debug("Configuring message handlers.");
                using (IConfiguration handlerConfigs = config.GetChild("MessageHandlers"))
                {
                    foreach (IConfiguration handlerConfig in handlerConfigs.Children)
                    {
                        string messageTypeStr = handlerConfig["MessageType"];
                        string factoryTypeStr = handlerConfig["FactoryType"];
                        log.DebugFormat("Creating message handler: {0} -> {1}", messageTypeStr, factoryTypeStr);
                        // Both names must resolve. The message type becomes the key that
                        // request.MessageType must equal exactly at dispatch time.
                        Type messageType = Type.GetType(messageTypeStr, true);
                        Type factoryType = Type.GetType(factoryTypeStr, true);
                        IMessageHandlerFactory factory = Activator.CreateInstance(factoryType) as IMessageHandlerFactory;
                        ConfigUtil.Configure(handlerConfig, factory);
                        this.AddHandlerFactory(messageType, factory);
                        handlerConfig.Dispose();
                    }
                }

                log.Debug("Configuring security.");
                // The security object is only configured here. Its data store and inner
                // SddlSecurity are attached in StartSecurity, because
                // DataStoreCachingSettingsSecurity.Start throws without both.
                security = new DataStoreCachingSettingsSecurity();
                security.Configure(config);

            }
        }

        /// <summary>
        /// Connectors enter here. Each request gets a fresh MyAuthContext, and any exception
        /// becomes a GeneralFailure error message that carries only the connection ID, while the
        /// full exception is logged under that same ID.
        /// </summary>
        private AuthLiteMessage HandleMessage(AuthLiteMessage request)
        {
            AuthLiteMessage response = null;
            try
            {
                response = HandleMessage(request, new MyAuthContext(this));
            }
            catch (Exception e)
            {
                string errorInstanceId = Melvator.AuthLite.Logging.LogContext.ConnectionId;
                response = new AuthLiteMessage();
                response.ErrorMessage = new AuthLiteErrorMessage();
                response.ErrorMessage.Code = (long)AuthLiteProtocolCodes.GeneralFailure;
                response.ErrorMessage.Message = String.Format("An unexpected error occurred.  See the server logs for more information. (Error instance ID: {0})",
                    errorInstanceId);
                log.Error("An unexpected exception occurred: " + errorInstanceId, e);
            }
            return response;
        }

        /// <summary>
        /// The handler is created for this one request and disposed once it has returned its
        /// response.
        /// </summary>
        private AuthLiteMessage HandleMessage(AuthLiteMessage request, MyAuthContext context)
        {
            using (IMessageHandler handler = CreateMessageHandler(request.MessageType, context))
            {
                log.DebugFormat("Calling {0}.HandleMessage() for request: {1}", handler.GetType().Name, request.MessageType.Name);
                return handler.HandleMessage(request, context);
            }
        }

        /// <summary>
        /// Throws AuthenticationException for a null type or a type with no registered factory; the
        /// outer HandleMessage turns that into a GeneralFailure response.
        /// </summary>
        private IMessageHandler CreateMessageHandler(Type requestType, IAuthContext context)
        {
            if (requestType == null)
            {
                throw new AuthenticationException("RequestType is required.");
            }
            if (!handlerFactories.ContainsKey(requestType))
            {
                throw new AuthenticationException("Unhandled request type: " + requestType);
            }
            IMessageHandlerFactory factory = handlerFactories[requestType];
            return factory.CreateNewMessageHandler(context);
        }

        /// <summary>
        /// A connector that throws on Start is logged and skipped, so the others still start and
        /// the service runs without it.
        /// </summary>
        private void StartConnectors()
        {
            foreach (IConnector connector in connectors)
            {
                try
                {
                    log.DebugFormat("Starting connector: {0}", connector.GetType().Name);
                    connector.Start();
                }
                catch (Exception e)
                {
                    log.Error("Unable to start connector: " + connector.GetType().Name, e);
                }
            }
        }

        /// <summary>
        /// Each failure is caught per connector, so one bad Stop does not keep the rest from
        /// stopping.
        /// </summary>
        private void StopConnectors()
        {
            foreach (IConnector connector in connectors)
            {
                try
                {
                    log.DebugFormat("Stopping connector: {0}", connector.GetType().Name);
                    connector.Stop();
                }
                catch (Exception e)
                {
                    log.Error("Unable to stop connector: " + connector.GetType().Name, e);
                }
            }
        }

        private void StartDataStore()
        {
            log.DebugFormat("Starting data store.");
            dataStore.Connect();
        }

        private void StopDataStore()
        {
            DisposeUtil.SafeDispose(dataStore);
        }

        /// <summary>
        /// The security cache is wired to the already connected data store and a new SddlSecurity,
        /// then Start sets its refresh timer; the first access check loads the setting.
        /// </summary>
        private void StartSecurity()
        {
            log.Debug("Starting security.");
            security.DataStore = dataStore;
            security.Security = new Melvator.AuthLite.AccessControl.SddlSecurity();
            security.Start();
        }

        private void StopSecurity()
        {
            // DataStoreCachingSettingsSecurity.Dispose stops its timer and releases the wrapped
            // security under its writer lock.
            DisposeUtil.SafeDispose(security);
        }
    }
}
