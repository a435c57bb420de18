/*
 * Reads the client context settings from the services configuration on each property access and
 * falls back to defaults: legacy machine bindings and user identity on, Active Directory off. The
 * user identifier key defaults to "ActiveDirectoryUser" when Active Directory is enabled and to
 * "EnvironmentUser" otherwise; with no settings, the machine identifier key is
 * "Legacy.MachineBinding5".
 */
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services
{
    public class ClientContextConfiguration
    {
        private readonly IServicesConfiguration m_ServicesConfiguration;

        internal const string UseLegacyMachineBindingsConfigKey = "useLegacyMachineBindings";
        internal const string UseUserIdentityConfigKey = "useUserIdentity";
        internal const string UseActiveDirectoryConfigKey = "useActiveDirectory";
        internal const string ClientContextUserIdentifierConfigKey = "clientContextUserIdentifier";
        internal const string ClientContextMachineIdentifierConfigKey = "clientContextMachineIdentifier";

        /// <summary>
        /// Cache for MachineIdentifierKey: the first read stores the configured or default value
        /// here, and the internal setter overrides it.
        /// </summary>
        internal string DefaultMachineIdentifierKey = null;

        public ClientContextConfiguration(IServicesConfiguration configuration)
        {
            m_ServicesConfiguration = configuration;
        }

        public bool UseLegacyMachineBindings => m_ServicesConfiguration.GetConfigurationOrDefault(UseLegacyMachineBindingsConfigKey, true);
        public bool UseUserIdentity => m_ServicesConfiguration.GetConfigurationOrDefault(UseUserIdentityConfigKey, true);
        public bool UseActiveDirectory => m_ServicesConfiguration.GetConfigurationOrDefault(UseActiveDirectoryConfigKey, false);
        private string DefaultUserIdentifierKey => m_ServicesConfiguration.GetConfigurationOrDefault(UseActiveDirectoryConfigKey, false) ? "ActiveDirectoryUser" : "EnvironmentUser";
        public string UserIdentifierKey => m_ServicesConfiguration.GetConfigurationOrDefault(ClientContextUserIdentifierConfigKey, DefaultUserIdentifierKey);
        public string MachineIdentifierKey
        {
            // Only this property is cached, so a configuration change after the first read does
            // not affect it.
            get => DefaultMachineIdentifierKey ?? (DefaultMachineIdentifierKey = m_ServicesConfiguration.GetConfigurationOrDefault(ClientContextMachineIdentifierConfigKey, "Legacy.MachineBinding5"));
            internal set => DefaultMachineIdentifierKey = value;
        }
    }
}
