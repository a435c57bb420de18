/*
 * Holds the process-wide client context, current resolver and package enforcer in one lazily
 * created instance that other services read and replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Services
{
    public class StatefulEntitlementResolver
    {
        private static StatefulEntitlementResolver s_Instance;

        private StatefulEntitlementResolver() { }

        /// <summary>
        /// Builds the shared state with a resolver over the default license files and makes it the
        /// Instance that the other services read.
        /// </summary>
        public StatefulEntitlementResolver(ResolverFactory resolverFactory)
        {
            Resolver = resolverFactory(null);
            s_Instance = this;
        }

        public static StatefulEntitlementResolver Instance => s_Instance ?? (s_Instance = new StatefulEntitlementResolver());

        public IContextProvider Context { get; set; }
        public IResolver Resolver { get; set; }
        public PackageEnforcer PackageEnforcer { get; set; }

        /// <summary>
        /// The current resolver's groups valid in the given context at the current UTC time.
        /// </summary>
        public IEnumerable<IEntitlementGroup> GetEntitlementGroupsValidNow(IContextProvider context)
        {
            return (Resolver?.GetAllEntitlementGroupsValidInContext(context) ?? Enumerable.Empty<IEntitlementGroup>())
                .Where(group => group.IsValidAt(DateTime.UtcNow));
        }
    }
}
