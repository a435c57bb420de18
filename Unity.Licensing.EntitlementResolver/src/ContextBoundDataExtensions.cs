/*
 * Decides whether context-bound data such as an entitlement group applies on this machine and at a
 * given time. IsValidInContext compares each required context entry with the current context and
 * applies platform-specific tolerance to legacy machine bindings. After every key has been
 * checked, it logs the collected mismatches as one warning and returns false if any mismatch was
 * fatal. IsValidAt and IsExpired test the ValidFrom/ValidTo window, and both treat a null bound as
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Helper methods for Context bound data.
    /// </summary>
    public static class ContextBoundDataExtensions
    {
        static readonly ILog k_Log = LogManager.GetLogger(typeof(ContextBoundDataExtensions));
        /// <summary>
        /// A required key passes when the current context holds the same value; otherwise its case
        /// decides whether the mismatch is fatal (one of the two flags) or tolerated. Tolerated
        /// mismatches are still logged, so a warning does not imply a false result.
        /// </summary>
        public static bool IsValidInContext(this IContextBoundData contextBoundData, IContextProvider context)
        {
            string contextValue;
            var invalidContextMessages = new List<string>();
            var legacyContextInvalid = false;
            var legacyContextDoesntMatch = false;
            // Caches the Windows check of MachineBinding5 so that it runs at most once, even when
            // both binding 1 and binding 5 mismatch.
            bool? machineBinding5IsValidAndPresentOnWindowsMachine = null;

            // ToDictionary throws ArgumentException on a duplicate key, so RequiredContext must
            // hold each key only once.
            var requiredContext = contextBoundData.RequiredContext.ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (var (key, value) in requiredContext)
            {
                // When the key is absent, TryGetValue leaves contextValue null, and the message
                // below prints it as NULL.
                if (context.TryGetValue(key, out contextValue) && value == contextValue)
                    continue;

                switch (key)
                {
                    // On Windows a mismatched binding 1 is forgiven only when binding 5 is also
                    // required and passes IsWindows10MachineBinding5Valid; on every other platform
                    // it is fatal.
                    case "Legacy.MachineBinding1":
                        if (PlatformHelper.IsWindows)
                        {
                            if (requiredContext.TryGetValue("Legacy.MachineBinding5", out var machineBinding5Value))
                            {
                                if (machineBinding5IsValidAndPresentOnWindowsMachine == null)
                                    machineBinding5IsValidAndPresentOnWindowsMachine = IsWindows10MachineBinding5Valid(machineBinding5Value);
                                legacyContextInvalid = legacyContextInvalid || !machineBinding5IsValidAndPresentOnWindowsMachine.Value;
                            }
                            else
                                legacyContextInvalid = true;
                        }
                        else
                            legacyContextInvalid = true;
                        break;
                    // A binding 2 mismatch is always fatal; the two checks below only log known
                    // causes, namely pairwise-flipped disk serials on Windows and an empty value
                    // on macOS while binding 5 is set.
                    case "Legacy.MachineBinding2":
                        if (PlatformHelper.IsWindows && contextValue != null && value == EntitlementContext.LegacyLicense.WindowsLegacyMachineBindings.FlipAndCodeBytes(contextValue))
                            k_Log.Info($"Hard disk serials flipped pairwise: {value} vs. {contextValue}");

                        if(PlatformHelper.IsOSX && contextValue != null && contextValue.Length == 0 && requiredContext.TryGetValue("Legacy.MachineBinding5", out var machineBinding5ValueOnOSX) && machineBinding5ValueOnOSX.Length != 0)
                            k_Log.Info("Machine binding 2 is empty.");

                        legacyContextInvalid = true;
                        break;
                    // Fatal on Windows only; other platforms tolerate a mismatched binding 4.
                    case "Legacy.MachineBinding4":
                        if (PlatformHelper.IsWindows)
                            legacyContextInvalid = true;
                        break;
                    // Windows defers to the cached MAC check, macOS rejects the mismatch, and any
                    // other platform tolerates it.
                    case "Legacy.MachineBinding5":
                        if (PlatformHelper.IsWindows)
                        {
                            if (machineBinding5IsValidAndPresentOnWindowsMachine == null)
                                machineBinding5IsValidAndPresentOnWindowsMachine = IsWindows10MachineBinding5Valid(value);
                            legacyContextInvalid = legacyContextInvalid || !machineBinding5IsValidAndPresentOnWindowsMachine.Value;
                        }
                        else if (PlatformHelper.IsOSX)
                            legacyContextInvalid = true;

                        break;
                    // Passes when any local MAC address matches the required value; a match also
                    // skips the warning message, because continue bypasses it.
                    case "FirstPhysicalAddress":
                        var matchFound = false;
                        foreach (var address in CommonUtils.GetMacAddresses())
                        {
                            // Accepts the local address either as reported or with colons removed
                            // and upper-cased, so a required value stored as upper-case hex
                            // without colons matches an address reported with colons.
                            if (address == value || address.Replace(":", string.Empty).ToUpperInvariant() == value)
                            {
                                matchFound = true;
                                break;
                            }
                        }
                        if (matchFound)
                            continue;
                        legacyContextDoesntMatch = true;
                        break;
                    default:
                        legacyContextDoesntMatch = true;
                        break;
                }
                // Reached for every mismatched key except a matched FirstPhysicalAddress,
                // including the tolerated ones.
                invalidContextMessages.Add($"{key}: License value ({value ?? "NULL"}) != Current context ({contextValue ?? "NULL"})");
            }

            if(invalidContextMessages.Any())
                k_Log.Warn("The following fields of your context don't match:\n\t" + string.Join("\n\t", invalidContextMessages));
            // When both flags are set, the legacy binding failure is the one logged.
            if (legacyContextInvalid)
            {
                k_Log.Error("Legacy MachineBinding validation failed.");
                return false;
            }
            if( legacyContextDoesntMatch)
            {
                k_Log.Error("Context validation failed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only on Windows 10 or later when the given MAC address exists on this machine; a
        /// missing address is logged even on older Windows.
        /// </summary>
        static bool IsWindows10MachineBinding5Valid(string macAddress)
        {
            if (!PlatformHelper.IsWindows)
                return false;

            var found = EntitlementContext.LegacyLicense.WindowsLegacyMachineBindings.MacAddressExists(macAddress);
            if (!found)
                k_Log.Info("MAC address " + macAddress + " not found on system!");
            return PlatformHelper.IsWindows10OrGreater && found;
        }

        /// <summary>
        /// Determine if the entitlement group is valid at a specific point in time.
        /// </summary>
        /// <param name="entitlementGroup"></param>
        /// <param name="utcTime"></param>
        /// <returns>true of false</returns>
        public static bool IsValidAt(this IContextBoundData entitlementGroup, DateTime utcTime)
        {
            // only allow filtering time that is UTC.
            if (utcTime.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Time parameter must explicitly be in UTC.", nameof(utcTime));

            // Both bounds are inclusive and a null bound is open, so a time equal to ValidTo is
            // still valid while one tick later is not.
            if (entitlementGroup.ValidFrom == null || entitlementGroup.ValidFrom <= utcTime)
            {
                // A null ValidTo makes the lifted comparison false, so the null check on the right
                // is what accepts open-ended groups.
                return entitlementGroup.ValidTo >= utcTime || entitlementGroup.ValidTo == null;
            }

            return false;
        }

        /// <summary>
        /// Whether a license has expired.
        /// </summary>
        /// <param name="entitlementGroup"></param>
        /// <returns>true if the license has expired</returns>
        public static bool IsExpired(this IEntitlementGroup entitlementGroup)
        {
            // Uses the current UTC clock with a strict comparison, so a group is not yet expired
            // at the exact ValidTo instant and never expires when ValidTo is null.
            return entitlementGroup.ValidTo != null && entitlementGroup.ValidTo < DateTime.UtcNow;
        }
    }
}
