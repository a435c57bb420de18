/*
 * Carries out the pipe's licensing text commands for Program's handlers. Each Execute method fills
 * the CommandResponse that CreateResponseCommand made, working through the orchestrator (license
 * sessions, organization licenses, resolver rebuilds), the shared resolver and its context, the
 * replication service and the services configuration. It also exposes the release-seats and TRL
 * seat-activation settings read from the configuration; ReleaseSeatsConfigurationChanged is raised
 * to each new subscriber at once and again whenever the configuration reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Ipc.Message;

namespace Unity.Licensing.Client.Services
{
    public class ReleaseSeatsConfiguration
    {
        public TimeSpan Interval { get; set; } = TimeSpan.FromHours(1);
        public bool Enabled { get; set; }
    }

    public class TrlSeatActivationTimeoutConfiguration
    {
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Each Execute method writes its answer into writer.Result. Where a command changes the held
    /// licenses, it then asks the orchestrator to rebuild the resolver, so later entitlement
    /// queries read the new state from the shared StatefulEntitlementResolver.
    /// </summary>
    internal class LicensingCommandExecutor
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingCommandExecutor));
        internal const string ReleaseSeatsConfigurationKey = "releaseSeatsConfiguration";
        internal const string TrlSeatActivationTimeoutConfigurationKey = "trlSeatActivationTimeoutConfiguration";

        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IReplicationService m_ReplicationService;
        private readonly IServicesConfiguration m_ServicesConfiguration;
        /// <summary>
        /// This is the backing delegate for the custom event accessors below. It is invoked when a
        /// handler subscribes and again from the configuration reload callback.
        /// </summary>
        private EventHandler m_ReleaseSeatsConfigurationChanged;

        public LicensingCommandExecutor(ILicensingOrchestrator orchestrator, IReplicationService replicationService, IServicesConfiguration servicesConfiguration)
        {
            m_Orchestrator = orchestrator;
            m_ReplicationService = replicationService;
            m_ServicesConfiguration = servicesConfiguration;
            // Only the concrete ServicesConfiguration offers a reload notification. With any other
            // IServicesConfiguration, subscribers get the one call made when they subscribe and
            // none after.
            if (servicesConfiguration is ServicesConfiguration reloadingConfiguration)
                reloadingConfiguration.ConfigurationUpdated += () => m_ReleaseSeatsConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ReleaseSeatsConfigurationChanged
        {
            // The new handler is called at once, before any reload. A subscriber can therefore
            // read ReleaseSeatsConfiguration inside its handler to pick up the current settings
            // without a separate initial read.
            add { m_ReleaseSeatsConfigurationChanged += value; value(this, EventArgs.Empty); }
            remove { m_ReleaseSeatsConfigurationChanged -= value; }
        }

        /// <summary>
        /// This is read from the configuration on every access and never cached, so a reload shows
        /// on the next get. A fresh default instance is passed as the fallback each time, so its
        /// property initializers supply the values when the key is absent.
        /// </summary>
        public ReleaseSeatsConfiguration ReleaseSeatsConfiguration =>
            m_ServicesConfiguration.GetConfigurationOrDefault(ReleaseSeatsConfigurationKey, new ReleaseSeatsConfiguration());

        public TrlSeatActivationTimeoutConfiguration TrlSeatActivationTimeoutConfiguration =>
            m_ServicesConfiguration.GetConfigurationOrDefault(TrlSeatActivationTimeoutConfigurationKey, new TrlSeatActivationTimeoutConfiguration());

        /// <summary>
        /// Only logs the command and builds the reply; the command text is not parsed here. A
        /// non-null title later prefixes Result in CommandResponse.ToString.
        /// </summary>
        public CommandResponse CreateResponseCommand(string command, string title = null)
        {
            k_Log.Debug($"Executing command {command}");
            return new CommandResponse { Title = title };
        }

        /// <summary>
        /// Only logs a warning and changes no state.
        /// </summary>
        public void SetServerHealthTransientStatus()
        {
            k_Log.Warn("No valid license and no licensing server: server health is transient");
        }

        public void ExecuteHelpCommand(CommandMessage command, CommandResponse writer)
        {
            writer.Result = string.Join("\n",
                "help                            this list",
                "activate <org-id> [session-id]  activate a license session for the organization",
                "return <org-id> [session-id]    return the organization's license (and destroy the session)",
                "entitlements                    entitlement groups valid in this context",
                "features list                   every entitlement group and whether it is valid",
                "features [entitlement-id ...]   whether each entitlement is granted",
                "replicate                       sync entitlements from the licensing server",
                "materialize                     rebuild the entitlements from the license files",
                "releaseseats                    return the floating leases of the license files",
                "config [key]                    a configuration value, or the command settings",
                "health                          server health",
                "disable-auto-shutdown           keep running when the last client leaves",
                "exit                            stop the licensing client");
        }

        /// <summary>
        /// The formatted reply is returned as well as written into writer. The session id is the
        /// command's second word, or a newly generated id when that word is absent. A null stream
        /// means the server refused. Otherwise the license text is read and checked against the
        /// certificate store before it is stored.
        /// </summary>
        public async Task<string> ExecuteActivateCommand(ActivateCommand command, CommandResponse writer)
        {
            if (command.OrgId == null)
            {
                writer.Result = "usage: activate <organization-id> [session-id]";
                return writer.ToString();
            }

            var licensingService = m_Orchestrator.LicensingService;
            var sessionId = command.SessionId ?? licensingService.GenerateSessionId().ToString();
            using (var licenseStream = await licensingService.ActivateLicenseSession(command.OrgId, sessionId).ConfigureAwait(false))
            {
                if (licenseStream == null)
                    writer.Result = $"refused by the licensing server for organization {command.OrgId}";
                else if (!UpdateLicenseController.TryReadLicense(new System.IO.StreamReader(licenseStream).ReadToEnd(), ServiceLocator.GetService<ILicensePublicKeyCertificateStore>(), out var license, out var error))
                    writer.Result = $"license of organization {command.OrgId} refused: {error}";
                else
                {
                    // The license is stored before the rebuild so that the new resolver includes
                    // it. A rebuild failure is discarded, so the reply still reports the session
                    // as activated.
                    m_Orchestrator.SetOrganizationLicense(license, command.OrgId);
                    m_Orchestrator.TryUpdateResolver(out _);
                    writer.Result = $"license session {sessionId} activated for organization {command.OrgId}";
                }
            }

            return writer.ToString();
        }

        /// <summary>
        /// When a session id is given, it is destroyed first and its outcome becomes a prefix of
        /// the reply. The organization's license is unset whatever that outcome was. For example,
        /// "return o1 s1" with the server refusing the destruction but a license held gives
        /// "destruction of license session s1 refused by the licensing server; license of
        /// organization o1 returned".
        /// </summary>
        public async Task<string> ExecuteReturnCommand(ReturnCommand command, CommandResponse writer)
        {
            if (command.OrgId == null)
            {
                writer.Result = "usage: return <organization-id> [session-id]";
                return writer.ToString();
            }

            var session = "";
            if (command.SessionId != null)
                session = await m_Orchestrator.LicensingService.DestroyLicenseSession(command.SessionId).ConfigureAwait(false) == null
                    ? $"destruction of license session {command.SessionId} refused by the licensing server; "
                    : $"license session {command.SessionId} destroyed; ";

            // The resolver is rebuilt only when a license was actually removed.
            var returned = m_Orchestrator.TryUnsetOrganizationLicense(command.OrgId);
            if (returned)
                m_Orchestrator.TryUpdateResolver(out _);

            writer.Result = session + (returned ? $"license of organization {command.OrgId} returned" : $"no license held for organization {command.OrgId}");
            return writer.ToString();
        }

        public Task ExecuteEntitlementsCommand(EntitlementsCommand command, CommandResponse writer)
        {
            // Each valid group gives one line with its entitlement ids sorted. A group g holding
            // entitlements b and a gives "g: a, b".
            var lines = GetValidGroups().Select(group => $"{group.Identifier}: {string.Join(", ", group.Entitlements.Select(e => e.Identifier).OrderBy(id => id))}").ToList();
            writer.Result = lines.Count == 0 ? "no entitlements valid in this context" : string.Join("\n", lines);
            return Task.CompletedTask;
        }

        public void ExecuteListFeaturesCommand(ListFeaturesCommand command, CommandResponse writer)
        {
            // Before any resolver has been built, Resolver is null and no groups are listed.
            // Unlike GetValidGroups, this covers every group and marks each one valid only if it
            // matches the current context and is valid at the current UTC time.
            var state = StatefulEntitlementResolver.Instance;
            var lines = (state.Resolver?.GetAllEntitlementGroups() ?? Enumerable.Empty<IEntitlementGroup>())
                .Select(group => $"{group.Identifier}: {(group.IsValidInContext(state.Context) && group.IsValidAt(DateTime.UtcNow) ? "valid" : "invalid")} in current context")
                .ToList();
            writer.Result = lines.Count == 0 ? "no feature groups" : string.Join("\n", lines);
        }

        public void ExecuteFeaturesCommand(FeaturesCommand command, CommandResponse writer)
        {
            // The set holds every id granted by any valid group, with duplicates collapsed. With
            // no arguments, every granted id is listed in sorted order and each one reads
            // "granted". "features x y" with only x granted gives "x: granted" and "y: not
            // granted". Parse sends "features list" to ListFeaturesCommand, so that form never
            // reaches here.
            var granted = new HashSet<string>(GetValidGroups().SelectMany(group => group.Entitlements).Select(e => e.Identifier));
            var ids = command.Arguments.Count > 0 ? command.Arguments : granted.OrderBy(id => id).ToList();
            writer.Result = ids.Count == 0 ? "no features granted" : string.Join("\n", ids.Select(id => $"{id}: {(granted.Contains(id) ? "granted" : "not granted")}"));
        }

        public Task ExecuteMaterializeCommand(MaterializeCommand command, CommandResponse writer)
        {
            // On failure the orchestrator's error text becomes the reply. On success the count is
            // of groups valid now in the current context of the rebuilt resolver.
            writer.Result = m_Orchestrator.TryUpdateResolver(out var error)
                ? $"{GetValidGroups().Count()} entitlement group(s) valid in this context"
                : error;
            return Task.CompletedTask;
        }

        public async Task ExecuteReplicateCommand(ReplicateCommand command, CommandResponse writer)
        {
            // A false result covers both a failed replication and one that found nothing new, and
            // the reply cannot tell them apart. The resolver is rebuilt only on true.
            var replicated = await m_ReplicationService.Replicate().ConfigureAwait(false);
            if (replicated)
                m_Orchestrator.TryUpdateResolver(out _);
            writer.Result = replicated ? "entitlements replicated" : "replication failed or found nothing new";
        }

        public void ExecuteReleaseSeatsCommand(CommandResponse writer)
        {
            // Collects the lease tokens of the licenses found in the default license file paths.
            // Empty tokens are dropped and duplicates collapsed, so each lease is released once.
            var tokens = LicenseFilesMapper.MapLicenseFilesToResult(PathProviderUtility.DefaultLicenseFilePaths, ServiceLocator.GetService<ILicensePublicKeyCertificateStore>())
                .Licenses.Select(license => license.LeaseToken).Where(token => !string.IsNullOrEmpty(token)).Distinct().ToList();
            // Select is lazy, so ToList makes every release run here, one at a time and waited on
            // synchronously, before the rebuild below.
            var lines = tokens.Select(token => $"{token}: {(m_Orchestrator.LicensingService.ReleaseFloatingLease(token).GetAwaiter().GetResult() ? "released" : "release refused")}").ToList();
            // The rebuild runs whenever any release was attempted, even if the server refused them
            // all.
            if (tokens.Count > 0)
                m_Orchestrator.TryUpdateResolver(out _);
            writer.Result = lines.Count == 0 ? "no floating seats to release" : string.Join("\n", lines);
        }

        public void ExecuteConfigCommand(ConfigCommand command, CommandResponse writer)
        {
            // With no key, the reply is a JSON object holding both command settings under their
            // configuration keys, with defaults applied. With a key, the raw value is shown as
            // compact JSON, so a key holding true gives "key = true".
            if (command.Key == null)
                writer.Result = JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    [ReleaseSeatsConfigurationKey] = ReleaseSeatsConfiguration,
                    [TrlSeatActivationTimeoutConfigurationKey] = TrlSeatActivationTimeoutConfiguration
                });
            else
                writer.Result = m_ServicesConfiguration.TryGetConfiguration<JToken>(command.Key, out var value)
                    ? $"{command.Key} = {value.ToString(Formatting.None)}"
                    : $"{command.Key} is not set";
        }

        /// <summary>
        /// Shared by the entitlements, features and materialize commands. It reads the singleton on
        /// every call, so it always sees the latest resolver rebuild and context.
        /// </summary>
        private static IEnumerable<IEntitlementGroup> GetValidGroups()
        {
            var state = StatefulEntitlementResolver.Instance;
            return state.GetEntitlementGroupsValidNow(state.Context);
        }
    }
}
