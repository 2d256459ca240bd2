/*
 * Answers settings requests by looking up the named setting in the context's data store. The
 * response always echoes the requested name. Its value is the stored value, or null when no
 * setting is found.
 */
using log4net;
using Melvator.AuthLite.Audit;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.Protocol;
using Melvator.Configuration;
using log4net.Config;
using log4net.Repository;

namespace Melvator.AuthLite.Service.MessageHandlers {
	public class SettingsMessageHandler : SettingsMessageHandlerBase {
#region Logging

		private static readonly ILog log = LogManager.GetLogger(typeof(SettingsMessageHandler));

#endregion

		public override void Dispose() {
			base.Dispose();
		}

		protected override AuthLiteSettingsResponse SettingsRequested(AuthLiteSettingsRequest request) {
			log.DebugFormat("Retrieving setting: {0}", request.SettingName);
			AuthLiteSettingsResponse response = new AuthLiteSettingsResponse();
			response.SettingName = request.SettingName;
			// A null or empty name skips the data store and leaves SettingValue at its default.
			if(request.SettingName != null && request.SettingName.Length > 0) {
				AuthLiteSetting setting = Context.DataStore.RetrieveSetting(request.SettingName);
				if(setting != null) {
					response.SettingValue = setting.Value;
				}
				else {
					response.SettingValue = null;
				}
			}
			return response;
		}
	}
}
