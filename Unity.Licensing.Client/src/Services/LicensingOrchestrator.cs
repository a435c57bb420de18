/*
 * Grants licenses to connected pipe clients by keeping a shared entitlement resolver current. The
 * resolver is built from license files given at start-up, or, when both the licensing and
 * replication services initialize, from floating leases that are acquired, renewed and returned.
 * TryInitialize must run before any client callback because it sets the file source that every
 * resolver rebuild reads. A successful handshake runs EnsureLicense, and each active lease gets a
 * Scheduler that renews it at three quarters of its remaining lifetime. When the last handshaken
 * session ends, all unreturned leases are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services
{
    internal class LicensingOrchestrator : ILicensingOrchestrator, IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingOrchestrator));

        /// <summary>
        /// Static, so one lock is shared by every orchestrator instance; it serializes resolver
        /// rebuilds with the lease return in Dispose.
        /// </summary>
        private static readonly object k_ResolverLock = new object();

        public ILicensingService LicensingService { get; }

        /// <summary>
        /// Patterns of the pipe's text commands (and names of their replies).
        /// </summary>
        public const string HelpCommand = "(?im)^help\\b.*";
        public const string ActivateCommand = "(?im)^activate\\b.*";
        public const string ReturnCommand = "(?im)^return\\b.*";
        public const string EntitlementsCommand = "(?im)^entitlements\\b.*";
        public const string ListFeatureGroupsCommand = "(?im)^features\\s+list$";
        public const string FeaturesCommand = "(?im)^features\\b.*";
        public const string MaterializeCommand = "(?im)^materialize\\b.*";
        public const string ReplicateCommand = "(?im)^replicate\\b.*";
        public const string ReleaseSeatsCommand = "(?im)^releaseseats$";
        public const string ConfigCommand = "(?im)^config\\b.*";
        public const string HealthCommand = "(?im)^health$";
        public const string ExitCommand = "(?im)^exit$";
        public const string DisableAutoShutdownCommand = "(?im)^disable-auto-shutdown$";

        public bool HasLicensesConfigured() => m_OrganizationLicenses.Count > 0 || (m_LicenseFileSource?.Invoke().Any(System.IO.File.Exists) ?? false);
        public bool HasStatefulResolver() => m_ResolverContainer.Resolver?.HasEntitlementGroups() ?? false;
        public bool IsOnline() => m_RemoteLicensingEnabled;
        public bool HasTransientEntitlement() => m_TrackedLeasesByToken.Values.Any(trackedLease => trackedLease.IsActive);

        /// <summary>
        /// Invoked after each resolver swap, inside the resolver lock; the constructor appends the
        /// expired file cleanup, so handlers added later run after it.
        /// </summary>
        internal Action OnResolverUpdated = () => { };

        private readonly IReplicationService m_ReplicationService;
        private readonly StatefulEntitlementResolver m_ResolverContainer;
        /// <summary>
        /// Entries are added by acquisitions and by tokens the resolver asks about, and are removed
        /// only through RemoveTrackedLease, which the resolver builder receives as a callback.
        /// </summary>
        private readonly IDictionary<string, TrackedLease> m_TrackedLeasesByToken;
        /// <summary>
        /// Every pipe session currently connected; when it empties, the exit timer is started.
        /// </summary>
        private readonly ISet<Guid> m_ActiveSessionIds;
        /// <summary>
        /// Sessions that completed a handshake; leases are returned only when this set empties, so
        /// a client that never handshakes never triggers a return.
        /// </summary>
        private readonly ISet<Guid> m_ActiveEditorSessionIds;
        private readonly ILicensePublicKeyCertificateStore m_PublicKeyCertificateStore;
        /// <summary>
        /// Each rebuild adds these to the licenses read from files; setting a license for an
        /// organization that already has one replaces it.
        /// </summary>
        private IDictionary<string, UnityLicense> m_OrganizationLicenses;

        private bool m_RemoteLicensingEnabled;
        /// <summary>
        /// Produces the license file paths for every rebuild; null until TryInitialize runs.
        /// </summary>
        private Func<IEnumerable<string>> m_LicenseFileSource;

        /// <summary>
        /// Pairs the lease as first received with a state that changes on its own: renewals,
        /// returns and errors update TrackingState, while Lease keeps the original token and
        /// expiration.
        /// </summary>
        private class TrackedLease
        {
            public TrackedLease(LicenseLease lease)
            {
                Lease = lease;
                TrackingState = lease.State;
            }

            public LicenseLease Lease { get; }

            public LicenseLeaseState TrackingState { get; set; }

            /// <summary>
            /// Renewal timer; stays null for a lease that was inactive when it was tracked.
            /// </summary>
            public Scheduler Scheduler { get; set; }

            /// <summary>
            /// Only new_acquisition and renew count as active, so a lease in error or returned
            /// state no longer satisfies EnsureLicense or the resolver's lease check.
            /// </summary>
            public bool IsActive => TrackingState == LicenseLeaseState.new_acquisition || TrackingState == LicenseLeaseState.renew;
        }

        public LicensingOrchestrator(ILicensingService licensingService, IReplicationService replicationService, StatefulEntitlementResolver resolverContainer, ILicensePublicKeyCertificateStore publicKeyCertificateStore)
        {
            LicensingService = licensingService ?? throw new ArgumentNullException(nameof(licensingService));
            m_ReplicationService = replicationService ?? throw new ArgumentNullException(nameof(replicationService));
            m_ResolverContainer = resolverContainer ?? throw new ArgumentNullException(nameof(resolverContainer));
            m_PublicKeyCertificateStore = publicKeyCertificateStore;

            m_TrackedLeasesByToken = new Dictionary<string, TrackedLease>();
            m_ActiveSessionIds = new HashSet<Guid>();
            m_ActiveEditorSessionIds = new HashSet<Guid>();
            m_OrganizationLicenses = new Dictionary<string, UnityLicense>();

            // Cleans the default license file paths after every resolver update, even when
            // TryInitialize chose explicit license files instead.
            OnResolverUpdated += () => ExpiredLicenseFileCleaner.Clean(PathProviderUtility.DefaultLicenseFilePaths, publicKeyCertificateStore);
        }

        public bool TryInitialize(IEnumerable<string> optionsLicenseFiles, out string errorMessage)
        {
            // Explicit license files switch remote licensing off; neither the licensing nor the
            // replication service is initialized in that case.
            if (optionsLicenseFiles != null && optionsLicenseFiles.Any())
            {
                m_LicenseFileSource = () => optionsLicenseFiles;
                m_RemoteLicensingEnabled = false;
            }
            else
            {
                m_LicenseFileSource = () => PathProviderUtility.DefaultLicenseFilePaths;

                var licensingServiceInitialized = LicensingService.TryInitialize(out errorMessage);
                if (!licensingServiceInitialized)
                {
                    k_Log.Warn($"Licensing service disabled: {errorMessage}");
                }

                // Runs even when the licensing service failed, so both warnings are logged; the
                // message from these calls is only logged, and TryUpdateResolver overwrites it
                // below.
                var replicationServiceInitialized = m_ReplicationService.TryInitialize(out errorMessage);
                if (!replicationServiceInitialized)
                {
                    k_Log.Warn($"Licensing replication disabled: {errorMessage}");
                }

                // We enable the remote licensing service only if the two services were initialized with success
                m_RemoteLicensingEnabled = licensingServiceInitialized && replicationServiceInitialized;
            }

            // A failed rebuild is the only failing outcome; in local mode, finding no valid
            // license still returns true after a warning.
            if (!TryUpdateResolver(out errorMessage))
            {
                return false;
            }

            // In remote mode success is reported even with no license yet, because a lease is
            // acquired when a client completes its handshake.
            if (m_RemoteLicensingEnabled || m_ResolverContainer.Resolver.IsCurrentlyActive())
            {
                errorMessage = null;
                return true;
            }

            k_Log.Warn("Unable to find valid licenses and remote licensing service is not configured.");
            return true;
        }

        /// <summary>
        /// Callback for when a client has opened a pipe connection to the service.
        /// </summary>
        /// <param name="pipeContext">Client's pipe connection context</param>
        public void OnClientConnected(IPipeContext pipeContext)
        {
            m_ActiveSessionIds.Add(pipeContext.SessionId);

            // A new connection cancels a pending shutdown started when the previous last session
            // left.
            Program.StopExitTimer();
        }

        public void OnClientHandshakeSuccess(IPipeContext pipeContext)
        {
            m_ActiveEditorSessionIds.Add(pipeContext.SessionId);

            // Blocks the pipe callback until lease acquisition, replication and the resolver
            // rebuild finish.
            EnsureLicense().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Callback for when a client has closed the pipe connection.
        /// </summary>
        /// <param name="pipeContext">Client's pipe connection context</param>.
        /// CAUTION: This could receive a call for a disconnected client even though OnClientConnected wasn't called for that client.
        /// The Unity.Licensing.Client.exe application currently sends some ipc messages to check if the service isn't running.
        /// If that application sends a message the licensing service will receive an IPipeContext for a session that wasn't explicitly
        /// connected to the service.
        public void OnClientDisconnected(IPipeContext pipeContext){
            // HashSet.Remove ignores unknown sessions, so a disconnect for a session that never
            // connected can still start the exit timer when no sessions remain.
            m_ActiveSessionIds.Remove(pipeContext.SessionId);

            if (m_ActiveSessionIds.Count == 0)
            {
                var status = Program.TryStartExitTimer() ? "Starting licensing client's exit timer" : "Auto shutdown is disabled";
                k_Log.Info($"Last active session ended. {status}.");
            }

            // Runs for every disconnect; TryReturnLicense acts only on sessions that completed a
            // handshake.
            TryReturnLicense(pipeContext.SessionId);
        }

        /// <summary>
        /// Returns true only when this session was the last handshaken one; for example, with A and
        /// B handshaken, removing A returns false and removing B releases every lease.
        /// </summary>
        public bool TryReturnLicense(Guid sessionId)
        {
            if (m_ActiveEditorSessionIds.Remove(sessionId))
            {
                if (m_ActiveEditorSessionIds.Count == 0)
                {
                    ReturnActiveLeases();
                    return true;
                }
            }

            return false;
        }

        public void SetOrganizationLicense(UnityLicense license, string orgId)
        {
            // Takes effect on the next resolver rebuild, not immediately; the same holds for
            // removal.
            m_OrganizationLicenses[orgId] = license;
        }

        public bool TryUnsetOrganizationLicense(string orgId)
        {
            return m_OrganizationLicenses.Remove(orgId);
        }

        private async Task EnsureLicense()
        {
            // A lease in error or returned state does not count, so a failed renewal leads to a
            // fresh acquisition on the next handshake.
            var hasActiveLease = HasTransientEntitlement();

            if (m_RemoteLicensingEnabled && !hasActiveLease)
            {
                // Try acquire a floating license and replicate it
                var lease = await LicensingService.AcquireFloatingLease();

                if (lease is null)
                {
                    k_Log.Error("Unable to acquire floating license lease");
                    // Rebuilding without a lease still re-reads the license files and re-evaluates
                    // entitlement expirations.
                    UpdateResolver();
                }
                else
                {
                    // Tracked before replication so the resolver's lease check finds this token
                    // active, and its renewal is scheduled at once.
                    GetOrTrackLease(lease);

                    // If replication fails or finds nothing newer, the resolver is left as it was.
                    if (await m_ReplicationService.Replicate())
                    {
                        // The resolver must be updated once the replication has occured
                        UpdateResolver();
                    }
                }
            }
            else
            {
                // The resolver must be updated because the expiration time for entitlements has to be evaluated again
                UpdateResolver();
            }
        }

        internal void UpdateResolver()
        {
            TryUpdateResolver(out _);
        }

        /// <summary>
        /// Rebuilds from scratch on each call by reading the current file source, appending
        /// organization licenses, building a resolver and swapping it into the shared container,
        /// all under the static lock so rebuilds from handshakes and renewal timers run one at a
        /// time.
        /// </summary>
        public bool TryUpdateResolver(out string errorMessage)
        {
            errorMessage = null;

            try
            {
                lock (k_ResolverLock)
                {
                    // If TryInitialize has not set the file source, invoking the null delegate
                    // throws and is reported as a failed update.
                    var mappingResult = LicenseFilesMapper.MapLicenseFilesToResult(m_LicenseFileSource(), m_PublicKeyCertificateStore, false);

                    // Appended to the mapping result's license list, so the builder treats
                    // organization licenses like file licenses.
                    foreach (var unityLicense in m_OrganizationLicenses)
                    {
                        mappingResult.Licenses.Add(unityLicense.Value);
                    }

                    // The lease check starts tracking unknown tokens as returned, hence inactive;
                    // the second callback lets the builder drop tokens from tracking.
                    var resolver = ResolverBuilder.BuildResolverFromMappingResult(
                        mappingResult,
                        m_RemoteLicensingEnabled,
                        token => GetOrTrackLeaseFromToken(token).IsActive,
                        RemoveTrackedLease);

                    m_ResolverContainer.Resolver = resolver;
                    // Handlers run inside the try, so an exception from the cleaner makes this
                    // method report failure even though the new resolver is already installed.
                    OnResolverUpdated();
                }
            }
            catch (Exception e)
            {
                errorMessage = $"An error occurred while updating resolvers: {e.Message}";
                k_Log.Error(errorMessage, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tokens first seen here, such as those named in replicated license files, are tracked as
        /// returned, and no renewal is scheduled for them.
        /// </summary>
        private TrackedLease GetOrTrackLeaseFromToken(string leaseToken, DateTime? nextRenew = null)
        {
            if (m_TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
            {
                return trackedLease;
            }

            // If this token is later acquired, GetOrTrackLease keeps this Lease object, so the
            // renewal is computed from DateTime.MinValue, giving a due time of zero and an
            // immediate renew.
            var lease = new LicenseLease(LicenseLeaseState.returned, leaseToken, nextRenew ?? DateTime.MinValue);
            return GetOrTrackLease(lease);
        }

        private TrackedLease GetOrTrackLease(LicenseLease lease)
        {
            var leaseToken = lease.LeaseToken;
            if (m_TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
            {
                // Only a returned-to-active transition is applied; a lease already tracked as
                // active or errored is left unchanged, so no second scheduler is created for it.
                if (trackedLease.TrackingState == LicenseLeaseState.returned && lease.State != LicenseLeaseState.returned)
                {
                    trackedLease.TrackingState = lease.State;
                    ScheduleRenew(trackedLease);
                }

                return trackedLease;
            }

            var newTrackedLease = new TrackedLease(lease);
            m_TrackedLeasesByToken.Add(leaseToken, newTrackedLease);
            ScheduleRenew(newTrackedLease);

            return newTrackedLease;
        }

        /// <summary>
        /// Example: a lease expiring 40 minutes from now is renewed in 30; after that, RenewLease's
        /// return value sets each next due time.
        /// </summary>
        private void ScheduleRenew(TrackedLease trackedLease)
        {
            if (!trackedLease.IsActive)
            {
                return;
            }

            var renewTime = ComputeNextRenewTime(trackedLease.Lease.ExpirationTime);
            trackedLease.Scheduler = new Scheduler(
                $"LeaseRenewal.{trackedLease.Lease.LeaseToken}",
                async () => await RenewLease(trackedLease),
                renewTime);

            k_Log.Info($"Scheduling lease renew for token: {trackedLease.Lease.LeaseToken}");
        }

        /// <summary>
        /// Disposes the renewal timer before dropping the entry so no renewal fires for an
        /// untracked token; unknown tokens are ignored.
        /// </summary>
        private void RemoveTrackedLease(string leaseToken)
        {
            if (!m_TrackedLeasesByToken.TryGetValue(leaseToken, out var lease))
            {
                return;
            }

            lease.Scheduler?.Dispose();
            m_TrackedLeasesByToken.Remove(leaseToken);

            k_Log.Info($"Removed inactive floating lease token from renew scheduler: {leaseToken}");
        }

        /// <summary>
        /// The returned span is the scheduler's next due time.
        /// </summary>
        private async Task<TimeSpan> RenewLease(TrackedLease trackedLease)
        {
            var lease = await LicensingService.RenewFloatingLease(trackedLease.Lease.LeaseToken);

            // A null response counts as an error and is retried in one minute.
            trackedLease.TrackingState = lease?.State ?? LicenseLeaseState.error;

            switch (trackedLease.TrackingState)
            {
                case LicenseLeaseState.error: return TimeSpan.FromMinutes(1.0);
                case LicenseLeaseState.new_acquisition:
                case LicenseLeaseState.renew:
                    return ComputeNextRenewTime(lease.ExpirationTime);
                case LicenseLeaseState.returned:
                    // A return on the server side runs EnsureLicense, which acquires a new lease
                    // if no other tracked lease is active, and this lease's timer stops.
                    await EnsureLicense();
                    return Scheduler.Never;
                // Any other state stops renewals for this lease.
                default: return Scheduler.Never;
            }
        }

        /// <summary>
        /// Cancels every renewal timer first, then releases all leases not marked returned in
        /// parallel and blocks until each finishes; entries stay tracked, now marked returned or
        /// error.
        /// </summary>
        private void ReturnActiveLeases()
        {
            var tasks = new List<Task>();

            foreach (var trackedLease in m_TrackedLeasesByToken.Values)
            {
                trackedLease.Scheduler?.Dispose();
                if (trackedLease.TrackingState != LicenseLeaseState.returned)
                {
                    tasks.Add(ReturnLease(trackedLease));
                }
            }

            Task.WhenAll(tasks)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// A failed release marks the lease as error rather than returned, so a later
        /// ReturnActiveLeases tries it again.
        /// </summary>
        private async Task ReturnLease(TrackedLease trackedLease)
        {
            var leaseToken = trackedLease.Lease.LeaseToken;
            if (await LicensingService.ReleaseFloatingLease(leaseToken))
            {
                trackedLease.TrackingState = LicenseLeaseState.returned;
                k_Log.Info($"Successfully returned floating license lease {leaseToken} to server");
            }
            else
            {
                trackedLease.TrackingState = LicenseLeaseState.error;
                k_Log.Error($"An error occured while returning floating license lease {leaseToken} to server");
            }

            trackedLease.Scheduler?.Dispose();
        }

        /// <summary>
        /// Three quarters of the remaining time: an expiration 20 minutes away gives 15 minutes,
        /// and a past or current expiration gives zero for an immediate renewal.
        /// </summary>
        private static TimeSpan ComputeNextRenewTime(DateTime expiration)
        {
            var now = DateTime.UtcNow;

            if (expiration <= now)
            {
                return TimeSpan.Zero;
            }

            return TimeSpan.FromMilliseconds((expiration - now).TotalMilliseconds * 0.75);
        }

        /// <summary>
        /// Takes the resolver lock so the final lease return does not overlap a rebuild, then
        /// disposes the licensing service.
        /// </summary>
        public void Dispose()
        {
            lock (k_ResolverLock)
            {
                ReturnActiveLeases();
                LicensingService?.Dispose();
            }
        }
    }
}
