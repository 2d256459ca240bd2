/*
 * Hosts a RADIUS listener on port 1812 and decides each request by running an ordered chain of
 * Authenticator objects. The constructor seeds the chain with an MsChap2Authenticator. Configure
 * replaces that chain with authenticators built by reflection from the Authenticators section.
 * Each one is constructed with this connector, so it can call FireMessageReceived, which forwards
 * AuthLite messages to the MessageReceived subscribers. Stop nulls the server, so its body runs
 * only once, and disposing also disposes every authenticator.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using log4net;
using Melvator.AuthLite.Protocol;
using Melvator.Configuration;
using Melvator.Util;

namespace Melvator.AuthLite.Service.Connectors.Radius {
	public class ClutchRadiusConnector : IConnector, IDisposable, IConfigurable {
		public const int RADIUS_PORT = 1812;

#region Logging

		private static readonly ILog log = LogManager.GetLogger(typeof(ClutchRadiusConnector));

#endregion

		/// <summary>
		/// Backing delegate for MessageReceived; the synchronized accessors lock on this instance,
		/// as Stop does.
		/// </summary>
		private AuthLiteMessageHandler messageReceived;
		private AuthLiteRadiusServer authServer;
		private List<Authenticator> authenticatorChain = new List<Authenticator>();

		public event AuthLiteMessageHandler MessageReceived {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { messageReceived += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { messageReceived -= value; }
		}

		internal IList<Authenticator> AuthenticatorChain { get { return authenticatorChain; } }

		public ClutchRadiusConnector() {
			authServer = new AuthLiteRadiusServer(this, ClutchRadiusConnector.RADIUS_PORT);
			authenticatorChain.Insert(0, new MsChap2Authenticator(this));
		}

		public virtual void Configure(IConfiguration config) {
			ConfigUtil.Configure(config, authServer);
			// Clearing drops the default MsChap2Authenticator, so a missing or empty
			// Authenticators section leaves the chain empty.
			authenticatorChain.Clear();
			using(IConfiguration authenticatorConfig = config.GetChild("Authenticators")) {
				if(authenticatorConfig != null) {
					// Each child configuration is disposed whether it was enabled or not, and when it
					// fails to load.
					foreach(IConfiguration child in authenticatorConfig.Children) using(child) {
						string authenticatorType = ConfigUtil.GetRequiredValue(child, "AuthenticatorType");
						bool enabled = ConfigUtil.GetBool(child, "Enabled", true);
						if(!enabled) {
							log.DebugFormat("Authenticator disabled by configuration: {0}", authenticatorType);
						}
						else {
							log.DebugFormat("Creating and configuring authenticator: {0}", authenticatorType);
							try {
								Type typeObj = Type.GetType(authenticatorType, true);
								Authenticator authenticator = (Authenticator)Activator.CreateInstance(typeObj, new object[] { this });
								ConfigUtil.Configure(child, authenticator);
								// Inserting at index 0 reverses configuration order: configured A
								// then B gives the chain B, A, so the last one configured runs
								// first.
								authenticatorChain.Insert(0, authenticator);
							}
							catch(Exception e) {
								// An unknown type, a missing constructor taking the connector, or
								// a failed Configure all end here; authenticators inserted before
								// the failure stay in the chain.
								throw new ConfigurationException(string.Format("Could not load authenticator: {0}", authenticatorType), e);
							}
						}
					}
				}
				if(authenticatorChain.Count <= 0) {
					log.Warn("No authenticators were found.  All RADIUS packets will be rejected summarily.");
				}
			}
		}

		public void Start() {
			log.Debug("Starting RADIUS server.");
			authServer.StartService();
		}

		public void Stop() {
			lock(this) {
				if(authServer != null) {
					log.Debug("Stopping RADIUS server.");
					authServer.StopService();
					authServer = null;
				}
			}
		}

		void IDisposable.Dispose() {
			this.Stop();
			foreach(Authenticator authenticator in authenticatorChain) {
				try {
					DisposeUtil.SafeDispose(authenticator);
				}
				catch(Exception e) {
					log.Warn("An exception was caught and ignored while disposing connector: " + authenticator.GetType().Name, e);
				}
			}
		}

		internal bool Authenticate(RadiusAuthenticationContext context) {
			bool authenticated = false;
			// The last link visited decides the result, and an empty chain gives false. Example:
			// link 0 returns SuccessAndContinue and link 1 returns FailureAndStop, so the result
			// is false; if link 0 had returned SuccessAndStop, the result would be true.
			for(int i = 0; i < authenticatorChain.Count; i++) {
				Authenticator authenticator = authenticatorChain[i];
				log.DebugFormat("Authenticating against chain link {0}: {1}", i, authenticator.GetType().Name);
				AuthenticatorResult authenticatorResult = authenticator.Authenticate(context);
				log.DebugFormat("Authentication link {0} said: {1}", i, authenticatorResult);
				authenticated = ((authenticatorResult & AuthenticatorResult.Success) == AuthenticatorResult.Success);
				if((authenticatorResult & AuthenticatorResult.Stop) == AuthenticatorResult.Stop) {
					log.DebugFormat("Discontinuing processing at authenticator's request.");
					break;
				}
			}
			return authenticated;
		}

		internal AuthLiteMessage FireMessageReceived(AuthLiteMessage message) {
			if(messageReceived != null) {
				// With several subscribers, the multicast call returns the last subscriber's
				// reply; with none, the result is null.
				return messageReceived(message);
			}
			return null;
		}
	}
}
