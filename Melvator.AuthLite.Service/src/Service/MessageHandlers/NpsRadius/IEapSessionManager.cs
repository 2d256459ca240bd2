/*
 * Declares a two-value PAP mode enum and an internal contract that stores, finds and removes EAP
 * sessions by domain and username.
 */
namespace Melvator.AuthLite.Service.MessageHandlers.NpsRadius
{
    public enum PapMode { OneFactor, TwoFactor }

    interface IEapSessionManager
    {
        void BeginSession(EapSession session);
        bool ContainsSession(string domain, string username);
        EapSession GetSession(string domain, string username);
        void RemoveSession(string domain, string username);
    }
}
