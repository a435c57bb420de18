/*
 * Holds service settings built from a local JSON file and a remote JSON document, where a key
 * found in the remote document wins over the same key in the local file. Initialize loads both
 * sources, marks the object initialized and then starts a timer whose ticks reload both sources on
 * a thread-pool thread. Every read takes a shared read lock, and every reload swaps both objects
 * under a write lock and then raises ConfigurationUpdated. The remote document is downloaded from
 * a base URI, which the local file may override. A successful download is cached on disk, and that
 * cache is read back when a download fails. Callers must call Initialize before reading a setting,
 * or the read throws.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration
{
    public class ServicesConfiguration : IServicesConfiguration, IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ServicesConfiguration));

        /// <summary>
        /// Used when the polling-period setting is missing or cannot be parsed as a TimeSpan.
        /// </summary>
        internal static readonly TimeSpan DefaultPollingPeriod = TimeSpan.FromHours(1);
        /// <summary>
        /// Key in the local file whose value can replace the default remote base URI, but only if
        /// it passes the checks in FindValidServiceConfigBaseUri.
        /// </summary>
        internal static readonly string ServicesConfigBaseUrlJsonPropertyName = "servicesConfigBaseUrl";
        /// <summary>
        /// The value is parsed with TimeSpan.TryParse, so "00:30:00" gives a reload every 30
        /// minutes.
        /// </summary>
        internal static readonly string ConfigurationPollingPeriodJsonPropertyName = "configurationPollingPeriod";
        internal static readonly Uri DefaultServicesConfigBaseUri = new Uri("https://config.example/config/");

        /// <summary>
        /// Created with only a callback, so it does not fire until StartPeriodicPolling gives it a
        /// due time and period.
        /// </summary>
        private readonly Timer m_PeriodicPollingTimer;
        /// <summary>
        /// Guards the pair of LocalJsonConfiguration and RemoteJsonConfiguration, so a reader never
        /// sees one source from an old load and one from a new load.
        /// </summary>
        private readonly ReaderWriterLockSlim m_ConfigLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Set only after the first load, and checked by the getters and by the timer callback.
        /// </summary>
        private bool m_IsInitialized;
        private bool m_IsDisposed;

        /// <summary>
        /// Null when the settings file is missing or cannot be parsed as a JSON object.
        /// </summary>
        internal JObject LocalJsonConfiguration { get; set; }
        /// <summary>
        /// Null when both the download and the cached copy fail.
        /// </summary>
        internal JObject RemoteJsonConfiguration { get; set; }

        /// <summary>
        /// Starts with an empty handler, so Invoke in LoadConfigurations is never called on a null
        /// delegate.
        /// </summary>
        internal event Action ConfigurationUpdated = () => { };

        public ServicesConfiguration()
        {
            m_PeriodicPollingTimer = new Timer(OnPollingTimer);
        }

        /// <inheritdoc/>
        public void Initialize()
        {
            CheckDisposed();
            // The flag is set after the first load because StartPeriodicPolling reads the polling
            // period through TryGetConfiguration, and that method throws until the flag is true.
            LoadConfigurations();
            m_IsInitialized = true;
            StartPeriodicPolling();
        }

        private void StartPeriodicPolling()
        {
            TimeSpan newPeriod;

            // The period is read only here, from Initialize, so a period that changes in a later
            // reload has no effect on this timer.
            if (!TryGetConfiguration(ConfigurationPollingPeriodJsonPropertyName, out string pollingPeriodStr) ||
                !TimeSpan.TryParse(pollingPeriodStr, out newPeriod))
            {
                newPeriod = DefaultPollingPeriod;
            }

            // Both the due time and the period are newPeriod, so the first reload runs one full
            // period after Initialize, not straight away.
            m_PeriodicPollingTimer.Change(newPeriod, newPeriod);
        }

        private void OnPollingTimer(object o)
        {
            // if we're initialized, do the reload on the same thread the timer raises events on
            // which should be the ThreadPool and *not* the one executing the main code at this point in time
            if (m_IsInitialized && !m_IsDisposed)
                LoadConfigurations();
        }

        /// <inheritdoc/>
        public bool TryGetConfiguration<T>(string key, out T value)
        {
            CheckDisposed();
            
            if (!m_IsInitialized)
                throw new InvalidOperationException("Configuration is not initialized. Make sure to call Initialize method before trying to access configuration");
            
            m_ConfigLock.EnterReadLock();
            try {
                // The remote document is checked first. If it has the key but the value cannot be
                // converted, the method returns false and does not fall back to the local value.
                if ((RemoteJsonConfiguration != null && RemoteJsonConfiguration.TryGetValue(key, out var jsonValue)) ||
                    (LocalJsonConfiguration != null && LocalJsonConfiguration.TryGetValue(key, out jsonValue)))
                {
                    try
                    {
                        // Only JsonSerializationException is turned into a false result here; any
                        // other conversion exception propagates, and the finally block still
                        // releases the read lock.
                        value = jsonValue.ToObject<T>();
                        return true;
                    }
                    catch (JsonSerializationException ex)
                    {
                        k_Log.Warn($"Unable to read configuration value '{jsonValue}' for key '{key}' to specified type '{typeof(T)}'. Exception: {ex}");
                    }
                }

                value = default;
                return false;
            }
            finally {
                m_ConfigLock.ExitReadLock();
            }
        }

        /// <inheritdoc/>
        public T GetConfigurationOrDefault<T>(string key, T defaultValue)
        {
            CheckDisposed();
            // The default is returned when the key is absent or its value cannot be converted to
            // T.
            return TryGetConfiguration(key, out T value) ? value : defaultValue;
        }

        private void LoadConfigurations()
        {
            if (m_IsDisposed)
                return;
            
            // The download and the file reads run before any lock is taken, so readers keep using
            // the old values during a download that can take up to a second. The disposal check is
            // repeated after them because Dispose may run meanwhile and dispose the lock.
            var localJsonConfiguration = ServiceConfigurationLoader.LoadLocalConfiguration(out var servicesConfigBaseUri);
            var remoteJsonConfiguration = ServiceConfigurationLoader.LoadRemoteConfiguration(servicesConfigBaseUri);

            if (m_IsDisposed)
                return;
            
            m_ConfigLock.EnterWriteLock();
            try {
                LocalJsonConfiguration = localJsonConfiguration;
                RemoteJsonConfiguration = remoteJsonConfiguration;
            }
            finally {
                m_ConfigLock.ExitWriteLock();
                // Raised after the write lock is released, so handlers can call
                // TryGetConfiguration. With the lock's default no-recursion policy, doing so while
                // the write lock is held would throw.
                ConfigurationUpdated.Invoke();
            }
        }

        internal static class ServiceConfigurationLoader
        {
            private static readonly ILog k_Log = LogManager.GetLogger(typeof(ServiceConfigurationLoader));

            internal static JObject LoadLocalConfiguration(out Uri servicesConfigBaseUri)
            {
                // Set before any early return, so the caller always gets a base URI, even when the
                // file is missing or invalid.
                servicesConfigBaseUri = DefaultServicesConfigBaseUri;

                if (!File.Exists(UnityPaths.ServicesConfigurationFile))
                    return null;

                var localJsonConfigurationStr = File.ReadAllText(UnityPaths.ServicesConfigurationFile);
                try
                {
                    // Parse throws a JsonException both for malformed text and for a root that is
                    // not an object, and both cases end in the warning and a null result.
                    var localJsonConfiguration = JObject.Parse(localJsonConfigurationStr);
                    var localServicesConfigUri = FindValidServiceConfigBaseUri(localJsonConfiguration);
                    if (localServicesConfigUri != null) 
                        servicesConfigBaseUri = localServicesConfigUri;
                    return localJsonConfiguration;
                }
                catch (JsonException ex)
                {
                    k_Log.Warn($"Unable to deserialize local configuration at {UnityPaths.ServicesConfigurationFile}. Exception: {ex}");
                }

                return null;
            }

            internal static JObject LoadRemoteConfiguration(Uri serviceConfigUri)
            {
                // Any fresh download overwrites the disk cache. The cache is only read when the
                // download fails, so a stale cache never replaces newer downloaded data.
                var loadedRemote = TryDownloadRemoteConfiguration(serviceConfigUri, out var remoteJsonConfiguration);
                if (loadedRemote)
                    CacheRemoteConfiguration(remoteJsonConfiguration);
                else
                    remoteJsonConfiguration = TryLoadCachedRemoteConfiguration();

                return remoteJsonConfiguration;
            }

            internal static bool TryDownloadRemoteConfiguration(Uri serviceConfigBaseUri, out JObject remoteJsonConfiguration)
            {
                // The scheme and host come from the base URI. The path is the base path without
                // its trailing slash, followed by a slash and the current environment name.
                var configUri = new Uri(serviceConfigBaseUri, serviceConfigBaseUri.AbsolutePath.TrimEnd('/') + "/" + PlatformHelper.CurrentEnvironment);
                
                try
                {
                    var request = WebRequest.Create(configUri);
                    request.Method = "GET";
                    // The timeout is in milliseconds. Any failure, network or parsing, is logged
                    // and reported as false rather than thrown.
                    request.Timeout = 1000;

                    using var response = request.GetResponse();
                    using var stream = new StreamReader(response.GetResponseStream());
                    var content = stream.ReadToEnd();
                
                    remoteJsonConfiguration = JObject.Parse(content);
                    return true;
                }
                catch (JsonException ex)
                {
                    k_Log.Warn($"Unable to deserialize remote configuration. Exception: {ex}");
                    remoteJsonConfiguration = null;
                    return false;
                }
                catch (Exception ex)
                {
                    k_Log.Warn($"Unable to download configuration from remote source located at: {configUri}. Exception: {ex}");
                    remoteJsonConfiguration = null;
                    return false;
                }
            }

            internal static void CacheRemoteConfiguration(JObject remoteJsonConfiguration)
            {
                try
                {
                    // Creates the missing cache directory first; FileMode.Create then truncates
                    // any existing cache file.
                    var cacheDir = new FileInfo(UnityPaths.CachedRemoteServicesConfigurationFile).Directory;
                    if (!cacheDir.Exists)
                        cacheDir.Create();

                    using var wStream = File.Open(UnityPaths.CachedRemoteServicesConfigurationFile, FileMode.Create, FileAccess.Write);
                    using var sw = new StreamWriter(wStream);
                    using var writer = new JsonTextWriter(sw) { Formatting = Formatting.Indented };
                    
                    remoteJsonConfiguration.WriteTo(writer);
                } 
                catch (Exception ex)
                {
                    // A failed write is only logged, so the downloaded settings are still used in
                    // memory.
                    k_Log.Warn("Unable to cache remote configuration locally. Expected path: " + UnityPaths.CachedRemoteServicesConfigurationFile, ex);
                }
            }

            internal static JObject TryLoadCachedRemoteConfiguration()
            {
                try
                {
                    if (File.Exists(UnityPaths.CachedRemoteServicesConfigurationFile))
                    {
                        using var rStream = File.Open(UnityPaths.CachedRemoteServicesConfigurationFile, FileMode.Open);
                        using var sr = new StreamReader(rStream);
                        using var reader = new JsonTextReader(sr);
                    
                        // Returns null if the cached root is not a JSON object, because of the
                        // "as" cast.
                        return JObject.ReadFrom(reader) as JObject;
                    }
                }
                catch (Exception ex)
                {
                    k_Log.Warn("Unable to deserialize cached remote configuration at " + UnityPaths.CachedRemoteServicesConfigurationFile + ".", ex);
                }

                return null;
            }

            private static Uri FindValidServiceConfigBaseUri(JObject localJsonConfiguration)
            {
                if (!localJsonConfiguration.TryGetValue(ServicesConfigBaseUrlJsonPropertyName, out var localServicesConfigBaseUriValue))
                    return null;

                try {
                    // A trailing slash is added to the path when missing, which keeps the base
                    // path when the relative environment path is resolved against it later.
                    var builder = new UriBuilder(localServicesConfigBaseUriValue.Value<string>());
                    if (!builder.ToString().EndsWith("/"))
                        builder.Path += "/";
                    
                    // The value is rejected unless it is a well-formed URI, passes the
                    // IsHttpProtocol check on its scheme and has a recognisable host type.
                    if (!builder.Uri.IsWellFormedOriginalString() ||
                        !builder.Scheme.IsHttpProtocol() ||
                        Uri.CheckHostName(builder.Uri.Host) == UriHostNameType.Unknown)
                        return null;
                    
                    return builder.Uri;
                } 
                catch {
                    // Any exception, including a non-string value or an unparsable URI, also
                    // yields null, so the default base URI stays in use.
                    return null;
                }
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // The flag is set first so that timer callbacks and reloads already running see it and
            // skip their work.
            m_IsDisposed = true;
            m_ConfigLock.Dispose();

            // not needed when changing periods to -1,-1
            // however it is what the documentation suggests
            // the stop operation is
            m_PeriodicPollingTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            m_PeriodicPollingTimer?.Dispose();
        }

        /// <summary>
        /// Called at the start of each public entry point.
        /// </summary>
        private void CheckDisposed()
        {
            if (m_IsDisposed)
                throw new ObjectDisposedException("ServicesConfiguration");
        }
    }
}
