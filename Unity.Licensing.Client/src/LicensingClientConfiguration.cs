/*
 * Reads the auto-shutdown delay from the services configuration and converts it from seconds to
 * milliseconds.
 */
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client
{
    public class LicensingClientConfiguration
    {
        internal const string AutoShutdownDelaySecondsConfigKey = "autoShutdownDelaySeconds";

        private readonly IServicesConfiguration m_Configuration;

        public LicensingClientConfiguration() : this(null)
        {
        }

        public LicensingClientConfiguration(IServicesConfiguration servicesConfiguration)
        {
            m_Configuration = servicesConfiguration;
        }
        
        /// <summary>
        /// Returns 0 without a configuration or without a value for the key; otherwise seconds
        /// times 1000, so 2.5 becomes 2500.
        /// </summary>
        public double AutoShutdownMs
        {
            get
            {
                if (m_Configuration == null)
                {
                    return 0;
                }

                const double secondsMultiplier = 1000;
                // current admin configuration is in seconds
                return m_Configuration.GetConfigurationOrDefault(AutoShutdownDelaySecondsConfigKey, 0d) * secondsMultiplier;
            }
        }
    }
}
