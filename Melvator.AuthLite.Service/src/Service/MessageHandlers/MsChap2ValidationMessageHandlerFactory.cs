/*
 * Creates MS-CHAPv2 validation handlers through the base factory and copies the configured
 * single-factor setting onto each one. Configure reads that setting with a default of false, so
 * handlers created before Configure runs get false.
 */
using Melvator.AuthLite.Audit;
using Melvator.AuthLite.DataStore;
using Melvator.AuthLite.Protocol;
using Melvator.AuthLite.Service;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Layout;
using Microsoft.Win32;
using Melvator.Configuration;

namespace Melvator.AuthLite.Service.MessageHandlers
{
    public class MsChap2ValidationMessageHandlerFactory : CsaLibraryMessageHandlerFactoryBase<MsChap2ValidationMessageHandler>, IConfigurable
    {
        private bool allowSingleFactorAuthentication;

        #region IConfigurable Members

        public void Configure(IConfiguration config)
        {
            // A missing AllowSingleFactorAuthentication key leaves single-factor mode off.
            this.allowSingleFactorAuthentication = Melvator.Configuration.ConfigUtil.GetBool(config, "AllowSingleFactorAuthentication", false);
        }

        #endregion


        #region CsaLibraryMessageHandlerFactoryBase<MsChap2ValidationMessageHandler> Members

        public override MsChap2ValidationMessageHandler CreateNewMessageHandler(IAuthContext context)
        {
            MsChap2ValidationMessageHandler handler = base.CreateNewMessageHandler(context);

            // Each new handler takes the value current when it is created; calling Configure again
            // later does not reach handlers already made.
            handler.AllowSingleFactorAuthentication = this.allowSingleFactorAuthentication;

            return handler;
        }

        #endregion
    }
}
