/*
 * Builds hash validation handlers that share one CsaLib client and LSA handle.
 */
namespace Melvator.AuthLite.Service.MessageHandlers
{
  public class HashValidationMessageHandlerFactory : CsaLibraryMessageHandlerFactoryBase<HashValidationMessageHandler>
  {
  }
}
