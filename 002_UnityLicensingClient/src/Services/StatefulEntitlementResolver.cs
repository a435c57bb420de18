/*
 * Holds the process-wide client context, current resolver and package enforcer in one lazily
 * created instance that other services read and replace.
 */
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Services
{
    public class StatefulEntitlementResolver
    {
        private static StatefulEntitlementResolver s_Instance;

        private StatefulEntitlementResolver() { }

        public static StatefulEntitlementResolver Instance => s_Instance ?? (s_Instance = new StatefulEntitlementResolver());

        public IContextProvider Context { get; set; }
        public IResolver Resolver { get; set; }
        public PackageEnforcer PackageEnforcer { get; set; }
    }
}
