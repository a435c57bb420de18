/*
 * Marks a field with an entitlement name it maps to; a field may carry several, one per name.
 */
using System;

namespace Unity.Licensing.EntitlementResolver.LegacyLicense {

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class EntitlementMappingAttribute : Attribute {
        public readonly string EntitlementName;
        public EntitlementMappingAttribute(string entitlementName) {
            EntitlementName = entitlementName;
        }
    }

}
