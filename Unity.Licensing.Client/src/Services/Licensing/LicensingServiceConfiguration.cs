/*
 * Reads the licensing service settings from the services configuration: the service base URL,
 * which it shares with replication, and the client context settings.
 */
using System;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.Licensing
{
    public class LicensingServiceConfiguration
    {
        private readonly IServicesConfiguration m_ServicesConfiguration;

        public LicensingServiceConfiguration(IServicesConfiguration servicesConfiguration)
        {
            m_ServicesConfiguration = servicesConfiguration;
            ClientContextConfiguration = new ClientContextConfiguration(servicesConfiguration);
        }

        public ClientContextConfiguration ClientContextConfiguration { get; }

        /// <summary>
        /// Null when the configured URL is missing or not an absolute http or https URL.
        /// </summary>
        public Uri LicensingServiceBaseUrl =>
            CommonUtils.TryGetValidServiceUrl(m_ServicesConfiguration.GetConfigurationOrDefault(ReplicationServiceConfiguration.LicensingServiceBaseUrlConfigKey, ""), out var uri) ? uri : null;
    }
}
