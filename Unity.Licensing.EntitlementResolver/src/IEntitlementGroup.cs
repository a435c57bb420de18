/*
 * Data bound to a context and a validity window, and the entitlement group built on it.
 */
using System;
using System.Collections.Generic;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Data that applies only in a required context and inside a validity window; a null bound is open.
    /// </summary>
    public interface IContextBoundData
    {
        string Identifier { get; }
        string Path { get; }
        IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }
        DateTime? ValidFrom { get; }
        DateTime? ValidTo { get; }
    }

    /// <summary>
    /// A set of entitlements granted together.
    /// </summary>
    public interface IEntitlementGroup : IContextBoundData
    {
        IEnumerable<Entitlement> Entitlements { get; }
    }
}
