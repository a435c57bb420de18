/*
 * Reads the package access control list settings from the services configuration: the remote list
 * URL, the refresh interval and the limit on retries after failed fetches. Numeric values outside
 * their range are replaced by defaults rather than clamped, and a warning is logged each time such
 * a property is read.
 */
using System;
using log4net;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.Package
{
    public class PackageServiceConfiguration
    {
        internal const string BaseUrlConfig = "packageAccessControlListBaseUrl";
        
        internal const string UpdateRetryCountConfig = "packageAccessControlListUpdateRetryCount";
        internal const int DefaultUpdateRetryCount = 5;
        internal const int MinUpdateRetryCount = 0;
        internal const int MaxUpdateRetryCount = 10;
        
        internal const string UpdateIntervalHoursConfig = "packageAccessControlListUpdateIntervalHours";
        internal const double DefaultUpdateIntervalHours = 24;
        internal const double MinUpdateIntervalHours = 1;
        internal const double MaxUpdateIntervalHours = 24 * 7;
        
        private readonly IServicesConfiguration m_Configuration;

        public PackageServiceConfiguration(IServicesConfiguration configuration)
        {
            m_Configuration = configuration;
        }

        /// <summary>
        /// Builds the per-environment list URL from the configured base with trailing slashes
        /// trimmed, then "/", PlatformHelper.CurrentEnvironment and ".xml". For example, a base
        /// ending in /acl/ with environment Dev gives .../acl/Dev.xml. Returns false when the key
        /// is missing or either URL check rejects the value.
        /// </summary>
        public bool TryGetPackageAccessControlListUrl(out Uri uri)
        {
            uri = null;
            if (!m_Configuration.TryGetConfiguration(BaseUrlConfig, out string configValue))
            {
                return false;
            }

            if (!CommonUtils.TryGetValidServiceUrl(configValue, out uri))
            {
                return false;
            }
            
            if (!Uri.TryCreate(uri.AbsoluteUri.TrimEnd('/') + "/" + PlatformHelper.CurrentEnvironment + ".xml", UriKind.Absolute, out uri))
            {
                return false;
            }

            return true;
        }
        
        public TimeSpan PackageAccessControlListUpdateInterval
        {
            get
            {
                var updatePeriodHours = m_Configuration.GetConfigurationOrDefault(UpdateIntervalHoursConfig, DefaultUpdateIntervalHours);
                // The accepted range is 1 to 168 hours (one week). Values such as 0.5 or 200 fall
                // back to 24 hours, not to the nearest bound.
                if (updatePeriodHours < MinUpdateIntervalHours || updatePeriodHours > MaxUpdateIntervalHours)
                {
                    k_Log.Warn($"Invalid value for {UpdateIntervalHoursConfig} ({updatePeriodHours}). Value should be between {MinUpdateIntervalHours:###} and {MaxUpdateIntervalHours:###}. Using default value {DefaultUpdateIntervalHours:###}");
                    updatePeriodHours = DefaultUpdateIntervalHours;
                }

                return TimeSpan.FromHours(updatePeriodHours);
            }
        }
        
        public int PackageAccessControlListUpdateRetryCount
        {
            get
            {
                var updateRetryCount = m_Configuration.GetConfigurationOrDefault(UpdateRetryCountConfig, DefaultUpdateRetryCount);
                // The accepted range is 0 to 10. A value of 0 makes PackageEnforcer give up after
                // the first failure and wait the full interval.
                if (updateRetryCount < MinUpdateRetryCount || updateRetryCount > MaxUpdateRetryCount)
                {
                    k_Log.Warn($"Invalid value for {UpdateRetryCountConfig} ({updateRetryCount}). Value should be between {MinUpdateRetryCount} and {MaxUpdateRetryCount}. Using default value {DefaultUpdateRetryCount}");
                    updateRetryCount = DefaultUpdateRetryCount;
                }

                return updateRetryCount;
            }
        }
        
        /// <summary>
        /// Static, so it is initialized before any property that logs can run, even though it is
        /// declared last.
        /// </summary>
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(PackageServiceConfiguration));
    }
}
