/*
 * Library jobs: resolvers, context and time validity, deprecated license groups and the resolver
 * builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.LegacyLicense;
using Unity.Licensing.EntitlementResolver.License;
using Xunit;
using Schema = Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.Tests
{
    public class EntitlementResolverTests
    {
        /// <summary>
        /// A minimal group with settable fields. Its defaults are an empty required context, open
        /// validity bounds and one editor entitlement. Every validity check these tests make on it
        /// runs through code that Group itself does not define.
        /// </summary>
        class Group : IEntitlementGroup
        {
            public string Identifier { get; set; } = "group";
            public string Path { get; set; }
            public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; set; } = new Dictionary<string, string>();
            public DateTime? ValidFrom { get; set; }
            public DateTime? ValidTo { get; set; }
            public IEnumerable<Entitlement> Entitlements { get; set; } = new[] { new Entitlement("editor") };
        }

        /// <summary>
        /// A dictionary that serves as its own context dump, so a test can state context values as
        /// initializer entries.
        /// </summary>
        class Context : Dictionary<string, string>, IContextProvider
        {
            public IDictionary<string, string> Dump() => this;
        }

        [Fact]
        public void Resolvers_AnswerGroupsValidInContext()
        {
            var manual = new ManualResolver();
            // One group requires no context; the other requires a specific User.Id.
            manual.AddEntitlementGroup(new Group { Identifier = "any" });
            manual.AddEntitlementGroup(new Group { Identifier = "bound", RequiredContext = new Dictionary<string, string> { ["User.Id"] = "alice" } });
            var composite = new CompositeResolver();
            // An empty composite reports no groups; adding the manual resolver as a child makes it
            // report some.
            Assert.False(composite.HasEntitlementGroups());
            composite.ChildResolvers.Add(manual);
            Assert.True(composite.HasEntitlementGroups());

            // With a User.Id other than the required one, only the unbound group matches; with the
            // required one, both do. An empty requirement matches any context, and a required pair
            // must match exactly.
            var valid = composite.GetAllEntitlementGroupsValidInContext(new Context { ["User.Id"] = "bob" }).Select(g => g.Identifier);
            Assert.Equal(new[] { "any" }, valid);
            Assert.Equal(2, composite.GetAllEntitlementGroupsValidInContext(new Context { ["User.Id"] = "alice" }).Count());

            // The test expects HasEntitlementGroups to turn false once an empty child is added.
            // IsCurrentlyActive, which reads GetAllEntitlementGroups, still finds the manual
            // resolver's two open groups.
            composite.ChildResolvers.Add(new ManualResolver());
            Assert.False(composite.HasEntitlementGroups());
            Assert.True(composite.IsCurrentlyActive());
        }

        [Fact]
        public void Validity_BoundsAreInclusiveAndOpenWhenNull()
        {
            var now = DateTime.UtcNow;
            // With bounds at now and now plus one hour, both end points count as valid, and one
            // tick outside either end does not.
            var group = new Group { ValidFrom = now, ValidTo = now.AddHours(1) };
            Assert.True(group.IsValidAt(now));
            Assert.True(group.IsValidAt(now.AddHours(1)));
            Assert.False(group.IsValidAt(now.AddTicks(-1)));
            Assert.False(group.IsValidAt(now.AddHours(1).AddTicks(1)));
            // A group with no bounds is valid at any time.
            Assert.True(new Group().IsValidAt(now));
            // DateTime.Now has Local kind, and the check rejects a time that is not UTC with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => group.IsValidAt(DateTime.Now));

            Assert.False(group.IsExpired());
            // A ValidTo one minute in the past makes the group expired, while the bounded group
            // above, ending an hour ahead, is not.
            Assert.True(new Group { ValidTo = now.AddMinutes(-1) }.IsExpired());
            // An empty resolver has no group, so IsCurrentlyActive is false.
            Assert.False(new ManualResolver { }.IsCurrentlyActive());
        }

        [Fact]
        public void LegacyGroup_BindsToMachineUnlessNoHardwareCheck()
        {
            // MachineBinding5 is left null, so only three bindings become required context.
            var license = new LegacyUnityLicense
            {
                SerialNumber = "SN-1", MachineBinding1 = "b1", MachineBinding2 = "b2", MachineBinding4 = "b4",
                StartDate = DateTime.UtcNow.AddDays(-1), MappedEntitlements = new List<string> { "pro" }
            };
            var group = new LegacyLicenseEntitlementGroup(license);

            Assert.Equal("SN-1", group.Identifier);
            // The serial number becomes the group identifier, and the required keys follow binding
            // order 1, 2, 4 with the Legacy. prefix.
            Assert.Equal(new[] { "Legacy.MachineBinding1", "Legacy.MachineBinding2", "Legacy.MachineBinding4" }, group.RequiredContext.Select(p => p.Key));
            Assert.Equal("pro", group.Entitlements.Single().Identifier);
            // A single mismatched binding, here binding 2, is enough to fail the context.
            Assert.False(group.IsValidInContext(new Context { ["Legacy.MachineBinding1"] = "b1", ["Legacy.MachineBinding2"] = "other", ["Legacy.MachineBinding4"] = "b4" }));
            Assert.True(group.IsValidInContext(new Context { ["Legacy.MachineBinding1"] = "b1", ["Legacy.MachineBinding2"] = "b2", ["Legacy.MachineBinding4"] = "b4" }));

            // The test expects the group to read the license's properties on every call. Setting
            // binding 5 after construction adds a fourth requirement, and setting NoHardwareCheck
            // drops every requirement, so an empty context passes.
            license.MachineBinding5 = "b5";
            Assert.Equal(4, group.RequiredContext.Count());
            license.NoHardwareCheck = true;
            Assert.Empty(group.RequiredContext);
            Assert.True(group.IsValidInContext(new Context()));
        }

        [Fact]
        public void ResolverBuilder_DropsRevokedGroupsAndInactiveLeases()
        {
            // Builds a schema license with one group, an optional lease token and an optional
            // revocation of another group's id.
            Schema.License License(string groupId, string leaseToken = null, string revokes = null)
            {
                var license = new Schema.License { LeaseToken = leaseToken };
                license.EntitlementGroups.Add(new Schema.EntitlementGroup { Id = groupId });
                if (revokes != null)
                    license.Revocations.Add(new Schema.Revoke { Id = revokes });
                return license;
            }

            var result = new LicenseFilesMappingResult();
            result.Licenses.Add(new UnityLicense(License("kept"), "a.xml"));
            result.Licenses.Add(new UnityLicense(License("revoked"), "b.xml"));
            // c.xml revokes the group that b.xml carries, so a revocation applies across licenses.
            result.Licenses.Add(new UnityLicense(License("other", revokes: "revoked"), "c.xml"));
            result.Licenses.Add(new UnityLicense(License("leased", "token"), "d.xml"));
            var removed = new List<string>();

            // With remote licensing on but the lease reported inactive, d.xml is skipped and its
            // token goes to removeTrackedLease. The revoked group is also dropped. The rest come
            // out in license order: kept from a.xml, then other from c.xml.
            var inactive = ResolverBuilder.BuildResolverFromMappingResult(result, true, token => false, removed.Add);
            Assert.Equal(new[] { "kept", "other" }, inactive.GetAllEntitlementGroups().Select(g => g.Identifier));
            Assert.Equal(new[] { "token" }, removed);

            // An active lease keeps the leased group; no remove callback is passed, because
            // nothing is removed.
            var active = ResolverBuilder.BuildResolverFromMappingResult(result, true, token => true);
            Assert.Contains("leased", active.GetAllEntitlementGroups().Select(g => g.Identifier));
            // With remote licensing off, the leased group is dropped even though no isLeaseActive
            // is given, a case that otherwise counts as active.
            Assert.DoesNotContain("leased", ResolverBuilder.BuildResolverFromMappingResult(result, false).GetAllEntitlementGroups().Select(g => g.Identifier));
        }
    }
}
