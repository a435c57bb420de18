/*
 * Starts the licensing client. It registers the public key certificate store, configures log4net,
 * logs version details and parses the command-line options, then runs a named-pipe command server
 * until it is told to exit. RunAsync wires the services together (configuration, entitlement
 * resolver, replication, orchestrator and package enforcer) and registers a handler for each
 * command pattern on the pipe server. Shutdown comes either from the exit command's flag or from
 * the static k_ShouldExit event, which Ctrl+C and the auto-shutdown timer set through ExitProgram;
 * the main loop polls both. The constructor and RunAsync set static state that TryStartExitTimer
 * reads, so they must run before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using log4net;
using log4net.Repository.Hierarchy;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Ipc;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.Ipc.Message;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    class Program
    {
        static readonly ILog k_Log = LogManager.GetLogger(typeof(Program));
        private readonly Options m_Options;
        private readonly TextWriter m_Output;
        /// <summary>
        /// Recreated by every Program constructor and left disabled until TryStartExitTimer arms
        /// it. System.Timers.Timer repeats by default, but each tick only calls ExitProgram, which
        /// sets an event that is already set after the first tick.
        /// </summary>
        private static System.Timers.Timer s_ExitTimer;
        /// <summary>
        /// Starts from the command-line option, and the pipe command can switch it on later; while
        /// it is true, TryStartExitTimer refuses to arm the timer.
        /// </summary>
        private static bool s_DisableAutoShutdown = false;

        /// <summary>
        /// Manual-reset, so once set it stays signalled and the RunAsync loop sees it on its next
        /// check; only the constructor resets it.
        /// </summary>
        static readonly ManualResetEvent k_ShouldExit = new ManualResetEvent(false);

        internal static void Main(string[] args)
        {
            // Must run before Launch: the resolver, orchestrator and package factories fetch the
            // certificate store from ServiceLocator, which returns null for an unregistered type.
            ConfigureServices();
            Launch(args, System.Console.Out);
        }

        internal static void ConfigureServices()
        {
            ServiceLocator.RegisterSingleton<ILicensePublicKeyCertificateStore, LicensePublicKeyCertificateStore>(() => new LicensePublicKeyCertificateStore());
        }

        internal static void Launch(string[] args, TextWriter output)
        {
            // Logging is configured first so the version messages that follow reach the configured
            // appenders.
            Program.ConfigureLogging();

            var assembly = Assembly.GetEntryAssembly();
            // The null and length checks below cover both a failed cast and a missing attribute;
            // only the first entry is reported.
            var productVersion = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false) as AssemblyInformationalVersionAttribute[];
            var fileVersionInfo  = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);

            if (productVersion != null && productVersion.Length > 0)
            {
                var productVersionStr = $"Client product version: {productVersion[0].InformationalVersion}";
                k_Log.Info(productVersionStr);

                // The product version also goes straight to the process console, not to the output
                // writer passed in.
                System.Console.WriteLine(productVersionStr);
            }

            var assemblyVersion = assembly.GetName()?.Version;
            if (assemblyVersion != null)
            {
                k_Log.Info($"Client assembly version: {assemblyVersion}");
            }

            if (fileVersionInfo != null && fileVersionInfo.FileVersion != null)
            {
                k_Log.Info("File version: " + fileVersionInfo.FileVersion + " (" + assembly.Location + ")");
            }

            k_Log.Info($"Current OS: {PlatformHelper.OSVersion}");

            try
            {
                // WithParsed runs only when the arguments parse into Options; otherwise no Program
                // is built and Launch simply returns.
                Parser.Default.ParseArguments<Options>(args)
                    .WithParsed<Options>(opts =>
                    {
                        var program = new Program(opts, output);
                        program.Run();
                    }
                );
            }
            catch (Exception ex)
            {
                // Logged, then rethrown with throw; so the caller keeps the original stack trace.
                k_Log.Error("Unhandled exception caught", ex);
                throw;
            }
        }

        internal static void ConfigureLogging()
        {
            //Log4net Hierarchy corresponding to the logging repository used by the application
            var loggingRepository = (Hierarchy)LogManager.GetRepository(Constants.LoggingRepository);

            //File containing user-specific logging configuration
            var userLoggingConfigurationFilePath = new FileInfo(Path.Combine(UnityPaths.UnityUserDirectory, "config", "Unity.Licensing.Client.logging.config"));

            //Configure audit logging
            LoggerAuditService.ConfigureLogging();

            // A logging config file in the user's Unity config folder takes precedence over the
            // embedded default and is watched, so edits apply without a restart.
            if (userLoggingConfigurationFilePath.Exists)
            {
                //Load (and watch for changes) the user-specific logging configuration
                log4net.Config.XmlConfigurator.ConfigureAndWatch(loggingRepository, userLoggingConfigurationFilePath);
                // Returning here means the "Logging configured" message below is written only when
                // the embedded configuration is used.
                return;
            }
            else
            {
                //Use embedded resource logging configuration
                using (var defaultLoggingConfig = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Program), "logging.config"))
                {
                    // A missing embedded resource stops start-up with an exception rather than
                    // running without logging.
                    if (defaultLoggingConfig == null)
                        throw new MissingManifestResourceException(
                            "Built-in Unity Log4Net configuration could not be found in the manifest resource streams");
                    log4net.Config.XmlConfigurator.Configure(loggingRepository, defaultLoggingConfig);
                }
            }

            k_Log.Info("Logging configured");
        }

        public Program(Options opts, TextWriter output)
        {
            m_Output = output;
            m_Options = opts;
            // An environment given on the command line replaces PlatformHelper.CurrentEnvironment
            // before RunAsync builds any service.
            if (!string.IsNullOrEmpty(opts.Environment))
                PlatformHelper.CurrentEnvironment = opts.Environment;
            
            // The exit event is static, so it is reset here; otherwise a signal left by an earlier
            // Program instance would end the new RunAsync loop at once.
            k_ShouldExit.Reset();
            s_ExitTimer = new System.Timers.Timer();
            s_ExitTimer.Elapsed += delegate { ExitProgram(); };
            s_ExitTimer.Enabled = false;

            // Copies the option into the static flag that the static TryStartExitTimer reads.
            s_DisableAutoShutdown = m_Options.DisableAutoShutdown;
        }

        /// <summary>
        /// Builds IResolver instances from license file paths; RunAsync hands it to
        /// StatefulEntitlementResolver.
        /// </summary>
        private ResolverFactory ResolverFactory { get; } = DefaultResolverFactory;

        internal static IResolver DefaultResolverFactory(IEnumerable<string> licenseFiles)
        {
            // A null or empty path list falls back to the default license file locations.
            if (licenseFiles == null || !licenseFiles.Any())
            {
                licenseFiles = PathProviderUtility.DefaultLicenseFilePaths;
            }

            // License files are mapped using the registered certificate store, so
            // ConfigureServices must have run first.
            var mappingResult = LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, ServiceLocator.GetService<ILicensePublicKeyCertificateStore>());

            return ResolverBuilder.BuildResolverFromMappingResult(mappingResult, true);
        }

        /// <summary>
        /// These factory properties have internal setters, so other code in the assembly can swap
        /// in a component before RunAsync; their getters are private, so only this class calls
        /// them.
        /// </summary>
        internal Func<LicensingServiceConfiguration, IContextProvider> ContextProviderFactory { private get; set; } = DefaultContextProviderFactory;

        private static IContextProvider DefaultContextProviderFactory(LicensingServiceConfiguration licensingServiceConfiguration)
        {
            return Unity.Licensing.Client.Services.ContextProviderFactory.CreateInstance(licensingServiceConfiguration.ClientContextConfiguration);
        }

        internal Func<IServicesConfiguration> ServicesConfigurationFactory { private get; set; } = DefaultServiceConfigurationFactory;

        /// <summary>
        /// Static because TryStartExitTimer is static; RunAsync sets it, and it is null before
        /// then.
        /// </summary>
        private static LicensingClientConfiguration LicensingClientConfiguration { get; set; }
        private static ServicesConfiguration DefaultServiceConfigurationFactory()
        {
            var servicesConfiguration = new ServicesConfiguration();
            // Initialize runs before the object is returned, so RunAsync receives a configuration
            // that is ready to use.
            servicesConfiguration.Initialize();
            return servicesConfiguration;
        }

        private static IReplicationService DefaultReplicationServiceFactory(IServicesConfiguration servicesConfiguration)
        {
            return new ReplicationService(new ReplicationServiceConfiguration(servicesConfiguration));
        }

        internal Func<IServicesConfiguration, IReplicationService> ReplicationServiceFactory { private get; set; } = DefaultReplicationServiceFactory;

        internal Func<LicensingServiceConfiguration, IReplicationService, StatefulEntitlementResolver, ILicensingOrchestrator> LicensingOrchestratorFactory { private get; set; } = DefaultLicensingOrchestratorFactory;

        private static ILicensingOrchestrator DefaultLicensingOrchestratorFactory(LicensingServiceConfiguration licensingServiceConfiguration, IReplicationService replicationService, StatefulEntitlementResolver resolver)
        {
            // The orchestrator combines the online licensing service, the replication service, the
            // shared stateful resolver and the certificate store; its HTTP calls pass through a
            // LoggingHttpHandler that wraps a default HttpClientHandler.
            return new LicensingOrchestrator(
                new LicensingService(
                    licensingServiceConfiguration,
                    new HttpClient(new LoggingHttpHandler<LicensingService>(new HttpClientHandler())),
                    true),
                replicationService,
                resolver,
                ServiceLocator.GetService<ILicensePublicKeyCertificateStore>()
            );
        }

        internal Func<PackageServiceConfiguration, IPackageService> PackageServiceFactory { private get; set; } = DefaultPackageServiceFactory;

        private static IPackageService DefaultPackageServiceFactory(PackageServiceConfiguration packageConfig)
        {
            // Package requests follow redirects automatically.
            var httpClient = new HttpClient(new LoggingHttpHandler<PackageService>(new HttpClientHandler {AllowAutoRedirect = true}));

            // The XML reader is given a validator built from the Unity public certificate in the
            // registered store.
            var xmlSchemaValidator = new PackagesXmlSchemaValidator(ServiceLocator.GetService<ILicensePublicKeyCertificateStore>().UnityPublicCertificate);

            var xmlReader = new PackagesXmlReader(xmlSchemaValidator);

            return new PackageService(packageConfig, httpClient, xmlReader);
        }

        public void Run()
        {
            // Blocks the calling thread until RunAsync ends; GetAwaiter().GetResult() rethrows the
            // original exception instead of wrapping it in an AggregateException.
            RunAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task RunAsync()
        {
            try
            {
                // Setting Cancel stops Ctrl+C from ending the process; the handler only signals
                // the exit event, so the main loop ends and the pipe server shuts down gracefully.
                System.Console.CancelKeyPress += (sender, args) =>
                {
                    args.Cancel = true;
                    Program.ExitProgram();
                };

                // Only the exit command handler sets this captured local; the wait loop reads it.
                var receivedShutdownRequest = false;
                var servicesConfiguration = ServicesConfigurationFactory();
                // The orchestrator and the package enforcer share this one resolver, so both see
                // the same entitlement state.
                var entitlementsResolver = new StatefulEntitlementResolver(ResolverFactory);

                // Stored statically for TryStartExitTimer; if the configuration is missing, a
                // default LicensingClientConfiguration is used.
                Program.LicensingClientConfiguration = servicesConfiguration.GetConfigurationOrDefault<LicensingClientConfiguration>("licensingClientConfiguration", new LicensingClientConfiguration());

                var licensingServiceConfiguration = new LicensingServiceConfiguration(servicesConfiguration);
                var replicationService = ReplicationServiceFactory(servicesConfiguration);
                entitlementsResolver.Context = ContextProviderFactory(licensingServiceConfiguration);
                // Both the orchestrator and the pipe server are disposed when this block ends,
                // including on the early return when the server cannot start.
                using (var orchestrator = LicensingOrchestratorFactory(licensingServiceConfiguration, replicationService, entitlementsResolver))
                using (var pipeCommands = new NamedPipeServer(m_Options.NamedPipe, true, orchestrator, servicesConfiguration))
                {
                    var packageConfig = new PackageServiceConfiguration(servicesConfiguration);
                    var packageService = PackageServiceFactory(packageConfig);
                    // The enforcer uses the same package configuration object as the package
                    // service.
                    if (await TryRunOptionCommandsAsync(entitlementsResolver, orchestrator, replicationService, packageService).ConfigureAwait(false))
                        return;

                    if (!orchestrator.TryInitialize(m_Options.LicenseFiles, out var initializeError))
                        k_Log.Error(initializeError);

                    var packageEnforcer = new PackageEnforcer(packageService, entitlementsResolver, packageConfig);

                    var licensingCommandExecutor = new LicensingCommandExecutor(
                        orchestrator,
                        replicationService,
                        servicesConfiguration);

                    var packageCommandExecutor = new PackageCommandExecutor(
                        packageEnforcer
                    );

                    // Register commands known to the server.
                    pipeCommands.RegisterCommand(LicensingOrchestrator.HelpCommand, (request) =>
                    {
                        // Each handler builds a response writer, lets the executor fill it and
                        // returns its text as the pipe reply.
                        var writer = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.HelpCommand);
                        licensingCommandExecutor.ExecuteHelpCommand(request, writer);
                        return writer.ToString();
                    });

                    // The (?im) flags make the pattern case-insensitive and let ^ match at the
                    // start of any line; the handler receives a parsed message object rather than
                    // raw text.
                    pipeCommands.RegisterCommandAsync("(?im)^(activate|return).*", async request =>
                    {
                        // The message's runtime type selects the executor method, whose awaited
                        // result becomes the reply.
                        switch (request)
                        {
                            case ActivateCommand activateCommand:
                                {
                                    var activateCommandWriter = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ActivateCommand, "Activation");
                                    var activateCommandResponse = await licensingCommandExecutor.ExecuteActivateCommand(activateCommand, activateCommandWriter).ConfigureAwait(false);

                                    return activateCommandResponse;
                                }
                            case ReturnCommand returnCommand:
                                {
                                    var returnCommandWriter = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ReturnCommand, "Return");
                                    var returnCommandResponse = await licensingCommandExecutor.ExecuteReturnCommand(returnCommand, returnCommandWriter).ConfigureAwait(false);

                                    return returnCommandResponse;
                                }
                        }

                        // Any other message type that matches the pattern produces a null reply.
                        return null;
                    });

                    pipeCommands.RegisterCommandAsync("(?im)^(entitlements|features).*", async (request) =>
                    {
                        // This default writer is returned unchanged when the message is none of
                        // the three types below.
                        var responseCommand = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.EntitlementsCommand);

                        // The first case whose type matches wins.
                        switch (request)
                        {
                            case EntitlementsCommand entitlementsCommand:
                                responseCommand = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.EntitlementsCommand);
                                await licensingCommandExecutor.ExecuteEntitlementsCommand(entitlementsCommand, responseCommand).ConfigureAwait(false);
                                break;
                            case ListFeaturesCommand listFeaturesCommand:
                                responseCommand = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ListFeatureGroupsCommand, "Feature group listing");
                                licensingCommandExecutor.ExecuteListFeaturesCommand(listFeaturesCommand, responseCommand);
                                break;
                            case FeaturesCommand featuresCommand:
                                responseCommand = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.FeaturesCommand, "Feature group status");
                                licensingCommandExecutor.ExecuteFeaturesCommand(featuresCommand, responseCommand);
                                break;
                        }

                        return responseCommand.ToString();
                    });
                    // \b requires the word to end after "materialize", so a longer word that
                    // starts with it does not match.
                    pipeCommands.RegisterCommandAsync("(?im)^materialize\\b.*", async request =>
                    {
                        var command = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.MaterializeCommand);

                        // A direct cast: a message that is not a MaterializeCommand throws
                        // InvalidCastException inside the handler, as in the replicate and config
                        // handlers.
                        var materializeCommand = (MaterializeCommand)request;

                        await licensingCommandExecutor.ExecuteMaterializeCommand(materializeCommand, command).ConfigureAwait(false);

                        return command.ToString();
                    });

                    pipeCommands.RegisterCommandAsync("(?im)^replicate\\b.*", async request =>
                    {
                        var command = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ReplicateCommand);

                        var replicateCommand = (ReplicateCommand)request;

                        await licensingCommandExecutor.ExecuteReplicateCommand(replicateCommand, command).ConfigureAwait(false);

                        return command.ToString();
                    });

                    // With the m flag, ^ and $ require a line that is exactly "releaseseats", in
                    // any case.
                    pipeCommands.RegisterCommand("(?im)^releaseseats$", (request) =>
                    {
                        var writer = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ReleaseSeatsCommand);
                        licensingCommandExecutor.ExecuteReleaseSeatsCommand(writer);
                        return writer.ToString();
                    });

                    pipeCommands.RegisterCommand("(?im)^config\\b.*", (request) =>
                    {
                        var configCommand = (ConfigCommand)request;

                        var command = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ConfigCommand);
                        licensingCommandExecutor.ExecuteConfigCommand(configCommand, command);

                        return command.ToString();
                    });

                    // Created disabled, so it starts only when the executor raises
                    // ReleaseSeatsConfigurationChanged; each tick runs the same seat release as
                    // the pipe command and discards the response.
                    var releaseSeatsCommandTimer = new System.Timers.Timer();
                    releaseSeatsCommandTimer.Elapsed += (sender, args) =>
                    {
                        var command = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ReleaseSeatsCommand);
                        licensingCommandExecutor.ExecuteReleaseSeatsCommand(command);
                    };

                    licensingCommandExecutor.ReleaseSeatsConfigurationChanged += delegate
                    {
                        // Interval and enabled state are both read again from the current
                        // configuration on every change, so turning the setting off stops further
                        // ticks.
                        releaseSeatsCommandTimer.Interval = licensingCommandExecutor.ReleaseSeatsConfiguration.Interval.TotalMilliseconds;
                        releaseSeatsCommandTimer.Enabled = licensingCommandExecutor.ReleaseSeatsConfiguration.Enabled;
                    };

                    // Always answers "transient", whatever the license state.
                    pipeCommands.RegisterCommand(LicensingOrchestrator.HealthCommand, (request) =>
                    {
                        var healthCommand = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.HealthCommand);
                        healthCommand.Result = "transient";
                        return healthCommand.ToString();
                    });

                    pipeCommands.RegisterCommand(LicensingOrchestrator.ExitCommand, (request) =>
                    {
                        // Only flags the request, so the reply is sent first; the wait loop
                        // notices the flag on its next check.
                        receivedShutdownRequest = true;
                        var responseCommand = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.ExitCommand);
                        responseCommand.Result = "Received request to exit";
                        return responseCommand.ToString();
                    });

                    pipeCommands.RegisterCommand(LicensingOrchestrator.DisableAutoShutdownCommand, (request) =>
                    {
                        // Affects only later TryStartExitTimer calls; it does not stop an exit
                        // timer that is already running.
                        s_DisableAutoShutdown = true;
                        var responseCommand = licensingCommandExecutor.CreateResponseCommand(LicensingOrchestrator.DisableAutoShutdownCommand);
                        responseCommand.Result = "Disabling auto shutdown";
                        return responseCommand.ToString();
                    });

                    // Start fails when the pipe or its mutex is already held; both flags are
                    // reported, and RunAsync returns.
                    if (!pipeCommands.TryStartServer())
                    {
                        HandleServerStartFailed(pipeCommands.PipeAlreadyOpened, pipeCommands.MutexAlreadyExists);
                        return;
                    }

                    k_Log.InfoFormat("Server is started now, waiting on commands.");

                    // Folds whether licenses are configured, whether the resolver is stateful, the
                    // online status and any transient entitlement into one license state.
                    var licenseCheck = await LicensingClientHelper.CheckLicenseAndResolverState(orchestrator.HasLicensesConfigured(), orchestrator.HasStatefulResolver(), orchestrator.IsOnline(), orchestrator.HasTransientEntitlement()).ConfigureAwait(false);
                    // An invalid state marks server health as transient; any other state starts or
                    // restarts the package enforcer timer.
                    if (licenseCheck.LicenseState == LicenseState.Invalid)
                        licensingCommandExecutor.SetServerHealthTransientStatus();
                    else
                        packageEnforcer.StartPeriodicUpdates();
                    // In the TRL state with the seat activation timeout enabled, the auto-shutdown
                    // timer is armed, so the client exits after the configured delay unless auto
                    // shutdown is disabled.
                    if (licenseCheck.LicenseState == LicenseState.TRL)
                    {
                        var trlSeatActivationTimeoutConfiguration = licensingCommandExecutor.TrlSeatActivationTimeoutConfiguration;
                        if (trlSeatActivationTimeoutConfiguration.Enabled)
                        {
                            Program.TryStartExitTimer();
                        }
                    }

                    await LicensingClientHelper.DisplayVersionCheckMessageAsync().ConfigureAwait(false);

                    // The exit event ends the wait no more than about 3 s after it is set, but the
                    // exit-command flag is checked only once per pass (3 s WaitOne plus 3 s
                    // delay), so it can take about 6 s to be seen.
                    while (!receivedShutdownRequest && !k_ShouldExit.WaitOne(3000))
                    {
                        // ReSharper disable once MethodSupportsCancellation
                        await Task.Delay(3000);
                    }

                    // Process a final queued command if there is one otherwise await for connections.
                    // In background process the ExitProgram as the default case i.e. no commands in queue. 
                    var responseCommand = await pipeCommands.ListenNextCommandAsync(true);
                    // Stopped after the final command is handled and before the using block
                    // disposes the server.
                    pipeCommands.StopServerGracefully();
                    k_Log.InfoFormat($@"NamedPipeServer exited with response: {responseCommand}");
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so Run and Launch see the same exception.
                k_Log.Error("Unhandled exception caught", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the one-shot options given on the command line; each prints its result or the
        /// error it met. Returns false when none was given, so the pipe is served.
        /// </summary>
        private async Task<bool> TryRunOptionCommandsAsync(StatefulEntitlementResolver resolver, ILicensingOrchestrator orchestrator, IReplicationService replicationService, IPackageService packageService)
        {
            var options = m_Options;
            try
            {
                if (options.ShowContext)
                    DisplayContext(resolver.Context);

                if (options.SyncEntitlements || options.ShowRemoteEntitlements)
                {
                    var synced = replicationService.TryInitialize(out var error) && await replicationService.Replicate().ConfigureAwait(false);
                    m_Output.WriteLine(synced ? "Entitlements synced." : $"Entitlement sync failed. {error}");
                }

                if (options.ShowEntitlements || options.ShowAllEntitlements || options.ShowRemoteEntitlements)
                    DisplayEntitlements(ResolverFactory(options.ShowRemoteEntitlements ? null : options.LicenseFiles), resolver.Context, !options.ShowEntitlements);

                var licensingService = orchestrator.LicensingService;
                if ((options.AcquireLicense || options.RenewLease != null || options.ReturnLease != null || options.ActivateSession || options.DestroySession) && !licensingService.TryInitialize(out var initializeError))
                    m_Output.WriteLine($"Licensing service unavailable: {initializeError}");
                else
                {
                    if (options.AccessToken != null)
                        licensingService.TrySetupHttpClientAccessToken(options.AccessToken);
                    if (options.AcquireLicense)
                        DisplayLease("acquire", await licensingService.AcquireFloatingLease().ConfigureAwait(false));
                    if (options.RenewLease != null)
                        DisplayLease("renew", await licensingService.RenewFloatingLease(options.RenewLease).ConfigureAwait(false));
                    if (options.ReturnLease != null)
                        m_Output.WriteLine(await licensingService.ReleaseFloatingLease(options.ReturnLease).ConfigureAwait(false) ? "Floating lease returned." : "Floating lease return refused.");
                    if (options.ActivateSession)
                    {
                        using var license = await licensingService.ActivateLicenseSession(options.Organization, options.SessionId ?? licensingService.GenerateSessionId().ToString()).ConfigureAwait(false);
                        m_Output.WriteLine(license == null ? "License session activation refused." : new StreamReader(license).ReadToEnd());
                    }
                    if (options.DestroySession)
                        m_Output.WriteLine(await licensingService.DestroyLicenseSession(options.SessionId).ConfigureAwait(false) ?? "License session destruction refused.");
                }

                if (options.PackagesDownloadACL)
                {
                    var downloaded = packageService.TryInitialize(out var error) ? await packageService.GetRemotePackageAccessControlList(CancellationToken.None, true).ConfigureAwait(false) : null;
                    m_Output.WriteLine(downloaded == null ? $"Package access control list download failed. {error}" : $"Downloaded {downloaded.LicensedPackages.Count} licensed package(s).");
                }

                if (options.PackagesShowACL)
                    foreach (var package in packageService.GetAllPackageAccessControlList()?.LicensedPackages ?? new List<EntitlementResolver.Package.Xml.Schema.LicensedPackage>())
                        m_Output.WriteLine(package.Id);
            }
            catch (Exception e)
            {
                k_Log.Error("Command failed", e);
                m_Output.WriteLine($"Error: {e.Message}");
            }

            return options.ShowContext || options.ShowEntitlements || options.ShowAllEntitlements || options.SyncEntitlements || options.ExecuteLicensingCommand || options.ExecutePackageCommand;
        }

        private void DisplayLease(string operation, Server.Shared.Contracts.LicenseLease lease)
        {
            m_Output.WriteLine(lease == null ? $"Floating lease {operation} refused." : $"Lease {lease.LeaseToken}: {lease.State}, expires {lease.ExpirationTime:u}");
        }

        /// <summary>
        /// Writes each entitlement group's id, its entitlements sorted by identifier with any
        /// custom XML indented below, and the group path. By default only groups valid in the given
        /// context at the current UTC time are listed; showAllEntitlements lists every group and
        /// adds a validity status line.
        /// </summary>
        public void DisplayEntitlements(IResolver resolver, IContextProvider context, bool showAllEntitlements = false)
        {
            var entitlementGroups = resolver.GetAllEntitlementGroups();

            if (!showAllEntitlements)
            {
                entitlementGroups = entitlementGroups.Where(entitlementGroup => entitlementGroup.IsValidInContext(context) && entitlementGroup.IsValidAt(DateTime.UtcNow));
            }

            foreach (var entitlementGroup in entitlementGroups)
            {
                m_Output.WriteLine("EntitlementGroupId: " + entitlementGroup.Identifier);

                foreach (var entitlement in entitlementGroup.Entitlements.OrderBy(e => e.Identifier))
                {
                    m_Output.WriteLine("\t" + entitlement.Identifier);

                    if (entitlement.CustomData == null)
                        continue;

                    // Reparsing the custom XML through XElement produces indented text, which is
                    // split into lines so each can take the double-tab prefix.
                    var dataString = System.Xml.Linq.XElement.Parse(entitlement.CustomData.OuterXml).ToString();

                        foreach (var line in dataString.Split('\n'))
                        {
                            m_Output.WriteLine("\t\t" + line);
                        }
                }

                // Needed only when listing all groups, because the filtered list holds valid
                // groups only.
                if (showAllEntitlements)
                {
                    m_Output.WriteLine("Status: " + (entitlementGroup.IsValidInContext(context) && entitlementGroup.IsValidAt(DateTime.UtcNow) ? "Valid in current context" : "Invalid in current context"));
                }
                m_Output.WriteLine("Path: " + entitlementGroup.Path);
                m_Output.WriteLine();
            }
        }

        public void DisplayContext(IContextProvider contextProvider)
        {
            var context = contextProvider.Dump();

            m_Output.WriteLine($"Using {context.Count} context values:");

            // Keys are right-aligned to the longest key: with keys "os" and "user", "os" is padded
            // to "  os". An empty dump makes Max throw InvalidOperationException after the count
            // line has been written.
            var maxLength = context.Keys.Max(k => k.Length);

            foreach (var contextValue in context)
                m_Output.WriteLine("\t" + contextValue.Key.PadLeft(maxLength, ' ') + "\t" + contextValue.Value);

            m_Output.WriteLine();
        }

        /// <summary>
        /// Logs the pipe path and which of the two resources was already held, then tells the user
        /// through the output writer.
        /// </summary>
        private void HandleServerStartFailed(bool pipeAlreadyExists, bool mutexAlreadyAcquired)
        {
            var errorMessage = $"Unable to serve {PlatformHelper.GetPipeFullPath(m_Options.NamedPipe)}" +
                               $" (PipeAlreadyOpened:{pipeAlreadyExists} MutexAlreadyExists:{mutexAlreadyAcquired})";

            k_Log.Error($"Error while initializing the pipe server. {errorMessage}");
            m_Output.WriteLine("Another instance of Unity.Licensing.Client is running." + "\n" + errorMessage);
        }

        /// <summary>
        /// Sets the exit event; further calls change nothing. Both Ctrl+C and the exit timer use
        /// it.
        /// </summary>
        internal static void ExitProgram()
        {
            k_ShouldExit.Set();
        }

        /// <summary>
        /// Arms the auto-shutdown timer and returns whether a shutdown was scheduled. It relies on
        /// the constructor having created s_ExitTimer and on RunAsync having loaded
        /// LicensingClientConfiguration.
        /// </summary>
        public static bool TryStartExitTimer()
        {
            if (s_DisableAutoShutdown)
            {
                return false;
            }

            var shutdownInMs = Program.LicensingClientConfiguration.AutoShutdownMs;

            // A negative delay disables auto shutdown: -1, for example, returns false without
            // touching the timer.
            if (shutdownInMs < 0)
            {
                k_Log.Info("autoShutdownDelaySeconds is a negative value. Disabling auto shutdown.");
                return false;
            }

            // A delay of zero, or within 0.001 ms of it, exits at once instead of arming a timer,
            // since System.Timers.Timer rejects an interval that is not positive.
            if (Math.Abs(shutdownInMs) < 0.001)
            {
                ExitProgram();
                return true;
            }

            // Otherwise, with 30000 for example, the timer sets the exit event about 30 s later.
            s_ExitTimer.Interval = shutdownInMs;
            s_ExitTimer.Enabled = true;

            return true;
        }

        /// <summary>
        /// Disables the timer; an exit that was already signalled stays set.
        /// </summary>
        public static void StopExitTimer()
        {
            s_ExitTimer.Enabled = false;
        }
    }
}
