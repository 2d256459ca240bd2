/*
 * Registers the provider class with PowerShell as a snap-in named AuthLiteProvider. The Providers
 * list is built on first access and the same list is returned every time after that.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Melvator.AuthLite.PowerShell
{
    [RunInstaller(true)]
    public class AuthLiteProviderInstaller : CustomPSSnapIn
    {
        #region CustomPSSnapIn implementation
        private Collection<ProviderConfigurationEntry> _providers;
        public override string Name
        {
            get { return "AuthLiteProvider"; }
        }

        public override string Vendor
        {
            get { return "Melvator Software"; }
        }

        public override string Description
        {
            get { return "PowerShell provider for AuthLite data"; }
        }

        public override Collection<ProviderConfigurationEntry> Providers
        {
            get
            {
                if (_providers == null)
                {
                    _providers = new Collection<ProviderConfigurationEntry>();
                    // The provider is registered under the name AuthLiteProvider, with an empty
                    // help file name.
                    _providers.Add(new ProviderConfigurationEntry("AuthLiteProvider", typeof(AuthLiteProvider), ""));
                }

                return _providers;
            }
        }
        #endregion
    }
}
