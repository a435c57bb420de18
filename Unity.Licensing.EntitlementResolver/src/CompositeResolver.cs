/*
 * Combines several resolvers into one by passing every query to each child in ChildResolvers order
 * and joining their results.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver
{
    public class CompositeResolver: IResolver
    {
        /// <summary>
        /// A list of all child resolvers used to build the composite.
        /// </summary>
        public IList<IResolver> ChildResolvers { get; } = new List<IResolver>();

        ///<inheritdoc cref="IResolver.HasEntitlementGroups"/>
        public bool HasEntitlementGroups()
        {
            // True only when there is at least one child and every child reports groups, so an
            // empty composite reports false and one empty child makes the whole answer false.
            return ChildResolvers.Count != 0 && ChildResolvers.All(r => r.HasEntitlementGroups());
        }

        ///<inheritdoc cref="IResolver.GetAllEntitlementGroups"/>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
        {
            // The result is deferred, so children are queried only when it is enumerated, and the
            // same group returned by two children appears twice.
            return ChildResolvers.SelectMany(r => r.GetAllEntitlementGroups());
        }

        ///<inheritdoc cref="IResolver.GetAllEntitlementGroupsValidInContext(IContextProvider)"/>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext(IContextProvider context)
        {
            return ChildResolvers.SelectMany(r => r.GetAllEntitlementGroupsValidInContext(context));
        }
    }
}
