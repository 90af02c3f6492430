/*
 * Configuration section for the log service. It holds a providers collection and the default
 * provider name, which defaults to BXSqlLogProvider and must be at least one character long.
 */
namespace Nordenex.Services
{
    using System.Configuration;

    public class BXLogServiceConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get
            {
                return (ProviderSettingsCollection)base["providers"];
            }
        }

        [ConfigurationProperty("defaultProvider", DefaultValue="BXSqlLogProvider"), StringValidator(MinLength=1)]
        public string DefaultProvider
        {
            get
            {
                return (string)base["defaultProvider"];
            }
            set
            {
                base["defaultProvider"] = value;
            }
        }
    }
}
