/*
 * The context providers ContextProviderFactory assembles: a composite that asks its children in
 * order, the environment user, the deprecated license machine bindings of each platform, and the
 * Active Directory user on Windows, optionally cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Licensing.EntitlementContext.LegacyLicense;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// A provider over a fixed set of values computed on each Dump.
    /// </summary>
    public abstract class ContextProvider : IContextProvider
    {
        public bool TryGetValue(string key, out string value) => Dump().TryGetValue(key, out value);

        public abstract IDictionary<string, string> Dump();
    }

    /// <summary>
    /// Asks its children in order; the first child holding a key gives its value.
    /// </summary>
    public class CompositeContextProvider : ContextProvider
    {
        public IList<IContextProvider> ChildProviders { get; } = new List<IContextProvider>();

        public override IDictionary<string, string> Dump()
        {
            var context = new Dictionary<string, string>();
            foreach (var pair in ChildProviders.SelectMany(child => child.Dump()))
                context.TryAdd(pair.Key, pair.Value);
            return context;
        }
    }

    /// <summary>
    /// The user the process runs as.
    /// </summary>
    public class EnvironmentContextProvider : ContextProvider
    {
        public override IDictionary<string, string> Dump() => new Dictionary<string, string> { ["EnvironmentUser"] = Environment.UserName };
    }

    /// <summary>
    /// The Windows domain user. Not supported on other platforms.
    /// </summary>
    public class ActiveDirectoryUserIdentityContextProvider : ContextProvider
    {
        public override IDictionary<string, string> Dump() => new Dictionary<string, string> { ["ActiveDirectoryUser"] = $"{Environment.UserDomainName}\\{Environment.UserName}" };
    }

    public static class ContextProviderExtensions
    {
        /// <summary>
        /// Computes the provider's values once and answers every later call from them.
        /// </summary>
        public static IContextProvider WithCaching(this IContextProvider provider) => new CachingContextProvider(provider);

        class CachingContextProvider : ContextProvider
        {
            readonly Lazy<IDictionary<string, string>> m_Context;
            public CachingContextProvider(IContextProvider provider) => m_Context = new Lazy<IDictionary<string, string>>(provider.Dump);
            public override IDictionary<string, string> Dump() => new Dictionary<string, string>(m_Context.Value);
        }
    }

    /// <summary>
    /// The deprecated license machine bindings as Legacy.MachineBindingN values; no bindings (an
    /// unknown platform) gives an empty context.
    /// </summary>
    public class LegacyMachineBindingsContextProvider : ContextProvider
    {
        readonly ILegacyMachineBindings m_Bindings;

        public LegacyMachineBindingsContextProvider(ILegacyMachineBindings bindings)
        {
            m_Bindings = bindings;
        }

        public override IDictionary<string, string> Dump()
        {
            if (m_Bindings == null)
                return new Dictionary<string, string>();
            return new Dictionary<string, string>
            {
                ["Legacy.MachineBinding1"] = m_Bindings.MachineBinding1,
                ["Legacy.MachineBinding2"] = m_Bindings.MachineBinding2,
                ["Legacy.MachineBinding4"] = m_Bindings.MachineBinding4,
                ["Legacy.MachineBinding5"] = m_Bindings.MachineBinding5
            };
        }
    }
}

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    /// <summary>
    /// Linux: the machine id, the board serial and product UUID (readable by root only, else null)
    /// and the first MAC address.
    /// </summary>
    public class LinuxLegacyMachineBindings : ILegacyMachineBindings
    {
        static string Read(params string[] paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    var value = File.ReadAllText(path).Trim();
                    if (value.Length != 0)
                        return value;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
            return null;
        }

        public string MachineBinding1 => Read("/etc/machine-id", "/var/lib/dbus/machine-id");
        public string MachineBinding2 => Read("/sys/class/dmi/id/board_serial");
        public string MachineBinding4 => Read("/sys/class/dmi/id/product_uuid");
        public string MachineBinding5 => CommonUtils.GetMacAddresses().FirstOrDefault();
    }

    /// <summary>
    /// macOS: the platform serial number and hardware UUID from ioreg, and the first MAC address.
    /// </summary>
    public class OSXLegacyMachineBindings : ILegacyMachineBindings
    {
        static string IoRegistryValue(string name)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true });
                var match = Regex.Match(process.StandardOutput.ReadToEnd(), $"\"{name}\" = \"([^\"]*)\"");
                return match.Success ? match.Groups[1].Value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string MachineBinding1 => IoRegistryValue("IOPlatformSerialNumber");
        public string MachineBinding2 => IoRegistryValue("IOPlatformUUID");
        public string MachineBinding4 => null;
        public string MachineBinding5 => CommonUtils.GetMacAddresses().FirstOrDefault();
    }
}
