/*
 * Builds a resolver from mapped licenses: every entitlement group that no license revokes, from
 * licenses that hold no lease or whose lease is active, plus one group per deprecated license.
 */
using System;
using System.Linq;
using Unity.Licensing.EntitlementResolver.LegacyLicense;

namespace Unity.Licensing.EntitlementResolver
{
    public static class ResolverBuilder
    {
        /// <summary>
        /// A license issued under a floating lease counts only with remote licensing enabled and
        /// while isLeaseActive, when given, says the lease is active; otherwise its token is handed
        /// to removeTrackedLease.
        /// </summary>
        public static IResolver BuildResolverFromMappingResult(LicenseFilesMappingResult mappingResult, bool remoteLicensingEnabled, Func<string, bool> isLeaseActive = null, Action<string> removeTrackedLease = null)
        {
            var resolver = new ManualResolver();
            var revokedIds = mappingResult.Licenses.SelectMany(l => l.Revocations ?? Enumerable.Empty<License.Xml.Schema.Revoke>()).Select(r => r.Id).ToHashSet();

            foreach (var license in mappingResult.Licenses)
            {
                if (!string.IsNullOrEmpty(license.LeaseToken) && !(remoteLicensingEnabled && (isLeaseActive?.Invoke(license.LeaseToken) ?? true)))
                {
                    removeTrackedLease?.Invoke(license.LeaseToken);
                    continue;
                }

                foreach (var group in license.EntitlementGroups.Where(g => !revokedIds.Contains(g.Identifier)))
                    resolver.AddEntitlementGroup(group);
            }

            foreach (var legacyLicense in mappingResult.LegacyLicenses)
                resolver.AddEntitlementGroup(new LegacyLicenseEntitlementGroup(legacyLicense));

            return resolver;
        }
    }
}
