/*
 * Builds NPS RADIUS message handlers and gives each one the enabled flag, empty-domain rule and
 * PAP mode read by Configure, plus one EAP session manager. That manager is created in the
 * constructor and shared by every handler this factory creates.
 */
using Melvator.Configuration;

namespace Melvator.AuthLite.Service.MessageHandlers.NpsRadius {
	public class NpsRadiusMessageHandlerFactory : SimpleMessageHandlerFactory<NpsRadiusMessageHandler>, IConfigurable {

		public const bool DEFAULT_CONFIG_ENABLED = true;
		public const bool DEFAULT_EMPTY_DOMAIN_PERMITTED = false;
		public const PapMode DEFAULT_PAP_MODE = PapMode.TwoFactor;

		bool enabled = DEFAULT_CONFIG_ENABLED;

		/// <summary>
		/// Starts false, the same as DEFAULT_EMPTY_DOMAIN_PERMITTED, until Configure runs.
		/// </summary>
		bool emptyDomainPermitted;

		PapMode papMode = DEFAULT_PAP_MODE;

		IEapSessionManager eapSessionManager;

		public NpsRadiusMessageHandlerFactory()
			: base() {
			eapSessionManager = new PeriodicCleanupEapSessionManager();
		}


		/// <summary>
		/// Each setting falls back to its default when its key is missing, so an empty
		/// configuration gives enabled, no empty domain and two-factor PAP.
		/// </summary>
		public virtual void Configure(IConfiguration config) {
			enabled = ConfigUtil.GetBool(config, "Enabled", DEFAULT_CONFIG_ENABLED);
			emptyDomainPermitted = ConfigUtil.GetBool(config, "EmptyDomainPermitted", DEFAULT_EMPTY_DOMAIN_PERMITTED);
			papMode = ConfigUtil.GetEnum<PapMode>(config, "PapMode", DEFAULT_PAP_MODE);
		}

		/// <summary>
		/// Fields are read at the moment each handler is initialized. A handler made before
		/// Configure keeps the defaults.
		/// </summary>
		protected override void InitializeNewMessageHandler(NpsRadiusMessageHandler messageHandler) {
			messageHandler.IsEnabled = enabled;
			messageHandler.IsEmptyDomainPermitted = emptyDomainPermitted;
			messageHandler.PapMode = papMode;
			messageHandler.EapSessionManager = eapSessionManager;
		}
	}
}
