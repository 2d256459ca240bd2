/*
 * Supplies SettingsMessageHandler instances through the generic SimpleMessageHandlerFactory,
 * adding nothing of its own.
 */
namespace Melvator.AuthLite.Service.MessageHandlers {
	public class SettingsMessageHandlerFactory : SimpleMessageHandlerFactory<SettingsMessageHandler> {
	}
}
