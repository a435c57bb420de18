/*
 * Keeps an in-memory set of licensed package ids and refreshes it from the package service on a
 * timer. The constructor seeds the set from the bundled list merged with the locally cached one,
 * so checks work before any download. The timer calls UpdateRemotePackages, which fetches the
 * remote list, rebuilds the set under the write lock and hands a delay back to the timer.
 * IsPackageLicensed reads the set under the read lock. The failure counter m_RetryCount carries
 * over between timer runs and drives the back-off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Unity.Licensing.Client.Services.Package
{
    public sealed class PackageEnforcer : IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(PackageEnforcer));

        private readonly IPackageService m_PackageService;
        private readonly PackageServiceConfiguration m_PackageServiceConfiguration;
        private readonly AsyncTimer m_RemotePackagesTimer;
        private readonly ReaderWriterLockSlim m_Lock;

        /// <summary>
        /// Replaced with a new set on each successful update; the new set is built while the write
        /// lock is held.
        /// </summary>
        private ISet<string> m_LicensedPackages;
        /// <summary>
        /// Counts consecutive failed fetches since the last success or the last give-up.
        /// </summary>
        private int m_RetryCount;

        public PackageEnforcer(IPackageService packageService, PackageServiceConfiguration packageServiceConfiguration)
        {
            m_PackageService = packageService ?? throw new ArgumentNullException(nameof(packageService));
            m_PackageServiceConfiguration = packageServiceConfiguration ?? throw new ArgumentNullException(nameof(packageServiceConfiguration));
            
            m_RemotePackagesTimer = new AsyncTimer(UpdateRemotePackages);
            m_Lock = new ReaderWriterLockSlim();

            m_LicensedPackages = m_PackageService.GetAllPackageAccessControlList()?.LicensedPackages.Select(p => p.Id).ToHashSet() ?? new HashSet<string>();
            m_RetryCount = 0;
        }

        /// <summary>
        /// Also hands the enforcer on to the shared resolver state.
        /// </summary>
        public PackageEnforcer(IPackageService packageService, StatefulEntitlementResolver resolver, PackageServiceConfiguration packageServiceConfiguration) : this(packageService, packageServiceConfiguration)
        {
            resolver.PackageEnforcer = this;
        }

        /// <summary>
        /// Stops the timer first so no update runs against the service or lock while they are being
        /// disposed. The enforcer also disposes the package service it was given.
        /// </summary>
        public void Dispose()
        {
            StopPeriodicUpdates();
            
            m_PackageService?.Dispose();
            m_RemotePackagesTimer?.Dispose();
            m_Lock?.Dispose();
        }

        /// <summary>
        /// False when the bundled list, the cached list and any later update have produced no
        /// package at all.
        /// </summary>
        public bool IsInitialized => m_LicensedPackages.Count > 0;

        public bool IsPackageLicensed(string packageId)
        {
            try
            {
                m_Lock.EnterReadLock();
                return m_LicensedPackages.Contains(packageId);
            }
            finally
            {
                m_Lock.ExitReadLock();
            }
        }

        /// <summary>
        /// If the timer is already started, this calls Restart rather than Start.
        /// </summary>
        public void StartPeriodicUpdates()
        {
            if (m_RemotePackagesTimer.State != AsyncTimer.TimerState.Started)
            {
                m_RemotePackagesTimer.Start();
            }
            else
            {
                m_RemotePackagesTimer.Restart();
            }
        }

        public void StopPeriodicUpdates()
        {
            m_RemotePackagesTimer.Stop();
        }

        internal async Task<TimeSpan> UpdateRemotePackages(CancellationToken cancellation)
        {
            k_Log.Info("Trying to update package entitlements file");
            var nextCall = m_PackageServiceConfiguration.PackageAccessControlListUpdateInterval;
            
            var updatedResult = await m_PackageService.GetRemotePackageAccessControlList(cancellation).ConfigureAwait(false);
            // A cancelled fetch returns the normal interval and leaves the retry counter
            // unchanged.
            if (cancellation.IsCancellationRequested)
            {
                return nextCall;
            }
            
            if (updatedResult == null)
            {
                m_RetryCount++;
                var retryCount = m_PackageServiceConfiguration.PackageAccessControlListUpdateRetryCount;
                // Once failures exceed the configured count, the counter resets and the next try
                // waits the full interval. For example, with a retry count of 5, the sixth failure
                // waits the whole update interval, such as 24 hours.
                if (m_RetryCount > retryCount)
                {
                    k_Log.Error($"Failed to update package entitlements file after {m_RetryCount} tries. Will retry in {nextCall.TotalHours:F2} hours.");
                    m_RetryCount = 0;
                }
                else
                {
                    // Back-off is 0.6 * 2^n - 1 minutes: n=1 gives 0.2 min (12 s), n=2 gives 1.4
                    // min, n=3 gives 3.8 min and n=5 gives 18.2 min.
                    nextCall = TimeSpan.FromMinutes(0.6f * Math.Pow(2, m_RetryCount) - 1);
                    k_Log.Error($"Failed to update package entitlements file (attempt {m_RetryCount}/{retryCount}. Will retry in {nextCall.TotalMinutes:F2} minutes.");
                }
            }
            else
            {
                // m_RetryCount still holds the failures that came before this success, so it is
                // read here, before the reset below.
                var retryMessage = m_RetryCount > 1 ? $" after {m_RetryCount} tries" : string.Empty;
                k_Log.Info($"Successfully updated package entitlements file{retryMessage}. Next update in {nextCall.TotalHours:F2} hours.");
                m_RetryCount = 0;
                
                try
                {
                    m_Lock.EnterWriteLock();
                    
                    // The set is rebuilt from the bundled list plus the remote one, without the
                    // local cache. When the server reports no change, the service returns that
                    // cached list as the remote result, so its ids still get in.
                    m_LicensedPackages = m_PackageService.GetBundledPackageAccessControlList()?.LicensedPackages.Select(p => p.Id).ToHashSet() ?? new HashSet<string>();
                    m_LicensedPackages.UnionWith(updatedResult.LicensedPackages.Select(p => p.Id));
                }
                finally
                {
                    // Checked so the finally block exits the write lock only if EnterWriteLock
                    // actually took it.
                    if (m_Lock.IsWriteLockHeld)
                    {
                        m_Lock.ExitWriteLock();
                    }
                }
            }
            
            return nextCall;
        }
    }
}
