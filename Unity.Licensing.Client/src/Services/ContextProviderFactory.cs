/*
 * Builds a composite context provider whose children depend on ClientContextConfiguration and the
 * current operating system. Legacy machine bindings are added first, then the environment user
 * provider, then a cached Active Directory provider. Active Directory is considered only when user
 * identity is also enabled, and only on Windows; on other platforms a warning is logged and the
 * provider is skipped.
 */
using log4net;
using System.Runtime.InteropServices;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.LegacyLicense;

namespace Unity.Licensing.Client.Services
{
    public static class ContextProviderFactory
    {
        public const string LegacyMachineBindings = "LegacyMachineBindings";
        public const string UserIdentity = "UserIdentity";

        static readonly ILog k_Log = LogManager.GetLogger(typeof(ContextProviderFactory));

        /// <summary>
        /// Creates a composite context provider from the client context configuration
        /// </summary>
        public static IContextProvider CreateInstance(ClientContextConfiguration clientContextConfiguration)
        {
            // With every option off, the composite is returned with no children.
            var contextProvider = new CompositeContextProvider();

            if (clientContextConfiguration.UseLegacyMachineBindings)
            {
                contextProvider.ChildProviders.Add(CreateLegacyMachineBindingsContextProvider());
            }

            if (clientContextConfiguration.UseUserIdentity)
            {
                contextProvider.ChildProviders.Add(new EnvironmentContextProvider());

                if (clientContextConfiguration.UseActiveDirectory)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        contextProvider.ChildProviders.Add(new ActiveDirectoryUserIdentityContextProvider().WithCaching());
                    }
                    else
                    {
                        k_Log.Warn("Ignoring Active Directory context provider, not supported on the current platform");
                    }
                }
            }

            return contextProvider;
        }

        /// <summary>
        /// Picks the machine binding implementation for Windows, Linux or macOS; on any other
        /// platform the binding stays null and is passed to the provider that way.
        /// </summary>
        private static IContextProvider CreateLegacyMachineBindingsContextProvider()
        {
            ILegacyMachineBindings machineBinding = null;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                machineBinding = new WindowsLegacyMachineBindings();
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                machineBinding = new LinuxLegacyMachineBindings();
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                machineBinding = new OSXLegacyMachineBindings();

            return new LegacyMachineBindingsContextProvider(machineBinding);
        }
    }
}
