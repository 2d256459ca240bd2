using System;
using Clutch.Radius;
using Melvator.AuthLite.Protocol;
using Clutch.Radius.Common;

namespace Melvator.AuthLite.Service.Connectors.Radius
{
    /// <summary>
    /// Indicates whether an authenticator has succeeded or failed, and whether
    /// further authenticators should be tried.
    /// </summary>
    [Flags]
    enum AuthenticatorResult : uint
    {
        /// <summary>
        /// Outcome and flow are separate bits. For example, FailureAndContinue is 0x100001, so a
        /// test for Failure or for Continue each needs its own mask.
        /// </summary>
        Failure = 0x100000,
        Success = 0x010000,
        
        Stop = 0x10,
        Continue = 0x01,

        SuccessAndContinue = Success | Continue,
        SuccessAndStop = Success | Stop,
        FailureAndContinue = Failure | Continue,
        FailureAndStop = Failure | Stop
    };
}
