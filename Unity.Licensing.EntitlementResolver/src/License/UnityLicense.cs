/*
 * A license read from a verified license file: its entitlement groups, the groups it revokes and
 * the floating lease token it was issued under, if any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Platform;
using Schema = Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver
{
    public class UnityLicense
    {
        public UnityLicense(Schema.License license, string path)
        {
            Path = path;
            LeaseToken = license.LeaseToken;
            Revocations = license.Revocations;
            EntitlementGroups = license.EntitlementGroups.Select(group => (IEntitlementGroup)new LicenseEntitlementGroup(group, path)).ToList();
        }

        public string Path { get; }
        public string LeaseToken { get; }
        public IList<Schema.Revoke> Revocations { get; }
        public IList<IEntitlementGroup> EntitlementGroups { get; }
    }
}

namespace Unity.Licensing.EntitlementResolver.License
{
    /// <summary>
    /// An entitlement group of a license file; its context identifiers are the required context.
    /// </summary>
    public class LicenseEntitlementGroup : IEntitlementGroup
    {
        public LicenseEntitlementGroup(Xml.Schema.EntitlementGroup group, string path)
        {
            Identifier = group.Id;
            Path = path;
            RequiredContext = group.Context?.Identifiers.Select(x => new KeyValuePair<string, string>(x.Type, CommonUtils.FormatXmlUnEscape(x.Id))).ToList()
                              ?? new List<KeyValuePair<string, string>>();
            ValidFrom = group.Context?.StartDate;
            ValidTo = group.Context?.EndDate;
            Entitlements = group.Entitlements.Select(e => new Entitlement(e)).ToList();
        }

        public string Identifier { get; }
        public string Path { get; }
        public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }
        public DateTime? ValidFrom { get; }
        public DateTime? ValidTo { get; }
        public IEnumerable<Entitlement> Entitlements { get; }
    }
}
