/*
 * Registers KeyRequestMessageHandler with the generic SimpleMessageHandlerFactory and adds no
 * members or configuration of its own, so handler creation follows the base class.
 */
using Melvator.AuthLite.Auth;
using Melvator.AuthLite.Protocol;
using log4net;
using Melvator.Security;
using Melvator.Configuration;
using System.Security.Cryptography;
using Melvator.YubiAuth;
using Melvator.Util;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.Audit;


namespace Melvator.AuthLite.Service.MessageHandlers {
	public class KeyRequestMessageHandlerFactory : SimpleMessageHandlerFactory<KeyRequestMessageHandler> {
	}
}
