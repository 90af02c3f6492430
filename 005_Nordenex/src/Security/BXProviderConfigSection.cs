/*
 * A configuration section that names a default provider and lists provider settings, both read
 * through the base ConfigurationSection indexer. Code that links to it must hold at least minimal
 * ASP.NET hosting permission.
 */
using System.Configuration;
using System.Security.Permissions;
using System.Web;


namespace Nordenex.Security
{
    [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class BXProviderConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("defaultProvider")]
        public string DefaultProvider
        {
            get
            {
                return (string)this["defaultProvider"];
            }
            set
            {
                this["defaultProvider"] = value;
            }
        }

        /// <summary>
        /// Holds the add, remove and clear entries of the providers element.
        /// </summary>
        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get
            {
                return (ProviderSettingsCollection)this["providers"];
            }
        }
    }
}
