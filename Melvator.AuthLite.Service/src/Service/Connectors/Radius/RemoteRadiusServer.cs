/*
 * Holds the address, port, shared key, timeouts and selector for one remote RADIUS server, set
 * through its properties or by Configure. Configure reads the plain settings first, then builds
 * the selector from a type named in configuration.
 */
using System;
using Melvator.Configuration;

namespace Melvator.AuthLite.Service.Connectors.Radius
{
	/// <summary>
	/// Contains configuration for a remote RADIUS server.
	/// </summary>
	class RemoteRadiusServer : IConfigurable
	{
		/// <summary>
		/// Used by Configure when the configuration gives no SendTimeout; ReceiveTimeout falls back
		/// to its own default below.
		/// </summary>
		public const int DEFAULT_SEND_TIMEOUT = 1000;
		public const int DEFAULT_RECEIVE_TIMEOUT = 2500;

		private IRemoteServerSelector matcher;
		private string serverName;
		private int serverPort;
		private string presharedKey;
		private int sendTimeout;
		private int receiveTimeout;

		#region Public Properties

		public IRemoteServerSelector Matcher
		{
			get { return matcher; }
			set { matcher = value; }
		}

		public string ServerName
		{
			get { return serverName; }
			set { serverName = value; }
		}

		public int ServerPort
		{
			get { return serverPort; }
			set { serverPort = value; }
		}

		public string PresharedKey
		{
			get { return presharedKey; }
			set { presharedKey = value; }
		}

		public int SendTimeout
		{
			get { return sendTimeout; }
			set { sendTimeout = value; }
		}

		public int ReceiveTimeout
		{
			get { return receiveTimeout; }
			set { receiveTimeout = value; }
		}

		#endregion

		#region Public Methods

		/// <inheritdoc/>
		public void Configure(IConfiguration config)
		{
			serverName = ConfigUtil.GetRequiredValue(config, "ServerName");
			serverPort = ConfigUtil.GetInt(config, "ServerPort", AuthLiteRadiusServer.DEFAULT_RADIUS_PORT);
			sendTimeout = ConfigUtil.GetInt(config, "SendTimeout", DEFAULT_SEND_TIMEOUT);
			receiveTimeout = ConfigUtil.GetInt(config, "ReceiveTimeout", DEFAULT_RECEIVE_TIMEOUT);
			presharedKey = config["PresharedKey"];

			string matcherType = ConfigUtil.GetRequiredValue(config, "MatcherType");

			try
			{
				// Passing true makes an unresolvable name throw instead of returning null. That
				// error, a type with no parameterless constructor, or one that is not an
				// IRemoteServerSelector all surface as a ConfigurationException, while the fields
				// set above stay assigned.
				Type type = Type.GetType(matcherType, true);

				matcher = (IRemoteServerSelector)Activator.CreateInstance(type);
			}
			catch (Exception e)
			{
				throw new ConfigurationException(string.Format(
					"Unable to load matcher: {0}", matcherType), e);
			}
		}

		#endregion

	}
}
