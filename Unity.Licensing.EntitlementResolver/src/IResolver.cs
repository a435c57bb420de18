/*
 * The query surface shared by all resolvers: whether any entitlement group is known, all groups,
 * and the groups valid in a given context. ResolverFactory builds a resolver from license files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Builds a resolver from a list of license file paths.
    /// </summary>
    public delegate IResolver ResolverFactory(IEnumerable<string> licenseFiles);

    /// <summary>
    /// Answers entitlement queries.
    /// </summary>
    public interface IResolver
    {
        /// <summary>
        /// Whether the resolver holds any entitlement group.
        /// </summary>
        bool HasEntitlementGroups();

        /// <summary>
        /// All entitlement groups, whatever their context and validity window.
        /// </summary>
        IEnumerable<IEntitlementGroup> GetAllEntitlementGroups();

        /// <summary>
        /// The entitlement groups whose required context matches the given context.
        /// </summary>
        IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext(IContextProvider context);
    }

    public static class ResolverExtensions
    {
        /// <summary>
        /// Whether the resolver holds at least one entitlement group valid at the current UTC time.
        /// </summary>
        public static bool IsCurrentlyActive(this IResolver resolver)
        {
            return resolver != null && resolver.GetAllEntitlementGroups().Any(group => group.IsValidAt(DateTime.UtcNow));
        }
    }
}
