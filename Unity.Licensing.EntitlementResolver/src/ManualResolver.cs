/*
 * Holds entitlement groups supplied in code rather than read from storage, and answers resolver
 * queries from that in-memory list.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// This resolver doesn't read from disk. It's purpose is to offer a path for unit testing and manually constructing a number of entitlement groups.
    /// </summary>
    public class ManualResolver: IResolver
    {
        /// <summary>
        /// Keeps insertion order and rejects neither duplicates nor nulls.
        /// </summary>
        readonly IList<IEntitlementGroup> m_EntitlementGroups = new List<IEntitlementGroup>();

        /// <summary>
        /// Add an entitlement group.
        /// </summary>
        /// <param name="entitlementGroup">The entitlement group to add.</param>
        public void AddEntitlementGroup(IEntitlementGroup entitlementGroup)
        {
            m_EntitlementGroups.Add(entitlementGroup);
        }
        
        ///<inheritdoc cref="IResolver.HasEntitlementGroups"/>
        public bool HasEntitlementGroups()
        {
            return m_EntitlementGroups.Count != 0;
        }

        ///<inheritdoc cref="IResolver.GetAllEntitlementGroups"/>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
        {
            // Returns the list itself, not a copy, so later Add or Clear calls are visible through
            // a result already handed out.
            return m_EntitlementGroups;
        }

        ///<inheritdoc cref="IResolver.GetAllEntitlementGroupsValidInContext(IContextProvider)"/>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext(IContextProvider context)
        {
            // Lazy: the context check, with its logging, runs again on every enumeration, against
            // the list's contents at that time.
            return m_EntitlementGroups.Where(group => group.IsValidInContext(context));
        }

        /// <summary>
        /// Clears the list of entitlement groups.
        /// </summary>
        public void ClearEntitlementGroups()
        {
            m_EntitlementGroups.Clear();
        }
    }
}
