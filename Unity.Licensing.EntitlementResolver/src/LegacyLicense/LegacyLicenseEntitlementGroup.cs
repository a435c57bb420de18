/*
 * Presents a machine-bound license as an entitlement group by reading through to it. Its serial
 * number becomes the identifier, its start and stop dates give the validity window, and its
 * machine bindings become the required context. Each mapped entitlement of the license becomes one
 * Entitlement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementResolver.License;
using Entitlement = Unity.Licensing.EntitlementResolver.License.Entitlement;

namespace Unity.Licensing.EntitlementResolver.LegacyLicense {
    /// <summary>
    /// Wraps a deprecated license in an entitlement group.
    /// </summary>
    class LegacyLicenseEntitlementGroup : IEntitlementGroup, IContextBoundData {
        private readonly LegacyUnityLicense m_License;

        public LegacyLicenseEntitlementGroup(LegacyUnityLicense license) {
            m_License = license ?? throw new ArgumentNullException(nameof(license));
            // Select is lazy: each enumeration of Entitlements re-reads MappedEntitlements and
            // builds new Entitlement objects.
            Entitlements = m_License.MappedEntitlements.Select(ent => new Entitlement(ent));
        }

        /// <summary>
        /// The deprecated license serial number is used as the identifier.
        /// </summary>
        public string Identifier {
            get { return m_License.SerialNumber; }
        }

        /// <summary>
        /// Path to deprecated license.
        /// </summary>
        public string Path {
            get { return m_License.Path; }
        }

        /// <summary>
        /// Required context to enable the entitlement group.  Empty when the
        /// deprecated license is not bound to hardware.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> RequiredContext {
            get {
                // This runs as an iterator, so the flag is read on each enumeration, not at
                // construction.
                if (m_License.NoHardwareCheck)
                    yield break;

                // Bindings 1, 2 and 4 are yielded even when their values are null.
                yield return new KeyValuePair<string, string>("Legacy.MachineBinding1", m_License.MachineBinding1);
                yield return new KeyValuePair<string, string>("Legacy.MachineBinding2", m_License.MachineBinding2);
                yield return new KeyValuePair<string, string>("Legacy.MachineBinding4", m_License.MachineBinding4);

                // Binding 5 is added only when present, so a bound license yields three or four
                // pairs.
                if (m_License.MachineBinding5 != null)
                    yield return new KeyValuePair<string, string>("Legacy.MachineBinding5", m_License.MachineBinding5);
            }
        }

        public DateTime? ValidFrom {
            get { return m_License.StartDate; }
        }

        public DateTime? ValidTo {
            get { return m_License.StopDate; }
        }

        public IEnumerable<Entitlement> Entitlements { get; }
    }
}
