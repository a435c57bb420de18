/*
 * Reads the replication settings from the shared services configuration and supplies a default for
 * every key except the licensing service URL. Each property reads the configuration again on every
 * access, so later changes to the configuration show up. Only the client context settings are
 * built once, in the constructor. IsValid tells the caller why the URL is unusable, while
 * LicenseServiceBaseUrl simply returns null in that case.
 */
using System;
using System.IO;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services.Replication
{
    public class ReplicationServiceConfiguration
    {
        public const string LicensingServiceBaseUrlConfigKey = "licensingServiceBaseUrl";
        
        private readonly string m_DefaultTargetPath;
        private readonly IServicesConfiguration m_ServicesConfiguration;
        
        public ReplicationServiceConfiguration(IServicesConfiguration servicesConfiguration)
        {
            // Default for TargetPath, a licenses folder under the Unity user directory, resolved
            // once at construction.
            m_DefaultTargetPath = Path.Combine(UnityPaths.UnityUserDirectory, "licenses");
            ClientContextConfiguration = new ClientContextConfiguration(servicesConfiguration);
            m_ServicesConfiguration = servicesConfiguration;
        }

        /// <summary>
        /// Gives an empty string when the key is absent, which IsValid reports as missing rather
        /// than as invalid.
        /// </summary>
        private string LicenseServiceBaseUrlConfig => m_ServicesConfiguration.GetConfigurationOrDefault<string>(LicensingServiceBaseUrlConfigKey, "");
        
        public Uri LicenseServiceBaseUrl
        {
            get
            {
                // Null means the URL is absent or malformed; IsValid gives the reason.
                if (!CommonUtils.TryGetValidServiceUrl(LicenseServiceBaseUrlConfig, out Uri licenseServiceBaseUrl))
                    return null;

                return licenseServiceBaseUrl;
            }
        }
        
        public bool UseLsd => m_ServicesConfiguration.GetConfigurationOrDefault("useLsd", true);
        
        public string TargetPath => m_ServicesConfiguration.GetConfigurationOrDefault("targetPath", m_DefaultTargetPath);

        public int RetryCount => m_ServicesConfiguration.GetConfigurationOrDefault("retryCount", 0);

        public TimeSpan RetryPeriod => m_ServicesConfiguration.GetConfigurationOrDefault("retryPeriod", TimeSpan.FromSeconds(10));
        
        public TimeSpan ReplicationPeriod => m_ServicesConfiguration.GetConfigurationOrDefault("replicationPeriod", TimeSpan.FromHours(1));

        public ClientContextConfiguration ClientContextConfiguration { get; }

        /// <summary>
        /// Checks only the service URL, in two steps, so the message says whether the key is empty
        /// or holds a value that is not a valid service URL. errorMessage stays null on success.
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            errorMessage = null;

            var configurationUrlString = LicenseServiceBaseUrlConfig;
            if (string.IsNullOrEmpty(configurationUrlString))
            {
                errorMessage = $"Failed to acquire Licensing Service URL from configuration under configuration key: {LicensingServiceBaseUrlConfigKey}";
                return false;
            }
            
            if (!CommonUtils.TryGetValidServiceUrl(configurationUrlString, out _))
            {
                errorMessage = $"Invalid value for Licensing Service URL from configuration under configuration key {LicensingServiceBaseUrlConfigKey}: {configurationUrlString}";
                return false;
            }

            return true;
        }
    }
}
