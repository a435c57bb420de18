/*
 * A deprecated machine-bound license file (.ulf): its serial number, validity dates, machine
 * bindings and the features it grants, read from the License element of a verified document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Unity.Licensing.EntitlementResolver.LegacyLicense
{
    /// <summary>
    /// Reads the License element of a license document into flat, settable properties. Read takes
    /// the first License element and builds a key-to-value map from its MachineBindings/Binding
    /// entries. Two local helpers read each named child's Value attribute and parse dates. Binding
    /// keys 1, 2, 4 and 5 fill the four machine-binding properties. An empty binding map sets
    /// NoHardwareCheck. Each Features/Feature value becomes a mapped entitlement. Because the
    /// properties are settable, a caller can also build an instance by hand.
    /// </summary>
    public class LegacyUnityLicense
    {
        public string Path { get; set; }
        public string SerialNumber { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? StopDate { get; set; }

        /// <summary>
        /// True when the license names no machine bindings.
        /// </summary>
        public bool NoHardwareCheck { get; set; }
        public string MachineBinding1 { get; set; }
        public string MachineBinding2 { get; set; }
        public string MachineBinding4 { get; set; }
        public string MachineBinding5 { get; set; }
        /// <summary>
        /// Starts empty, so a license built by hand has an empty feature list rather than null.
        /// </summary>
        public IList<string> MappedEntitlements { get; set; } = new List<string>();

        public static LegacyUnityLicense Read(XmlDocument document, string path)
        {
            // An XmlNodeList indexer past the end returns null, so the ?? turns a document without
            // a License element into a FormatException instead of an invalid cast or null
            // dereference.
            var license = (XmlElement)document.GetElementsByTagName("License")[0] ?? throw new FormatException("Missing License element");
            // ToDictionary throws on a repeated Key attribute, so two bindings with the same key
            // make the whole read fail.
            var bindings = license.SelectNodes("MachineBindings/Binding").Cast<XmlElement>().ToDictionary(b => b.GetAttribute("Key"), b => b.GetAttribute("Value"));
            string Value(string name) => (license.SelectSingleNode(name) as XmlElement)?.GetAttribute("Value");
            // A missing or unparsable value gives null rather than an exception; AssumeUniversal
            // with AdjustToUniversal reads a date without an offset as UTC and returns a UTC-kind
            // value.
            DateTime? Date(string name) => DateTime.TryParse(Value(name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : (DateTime?)null;

            return new LegacyUnityLicense
            {
                Path = path,
                SerialNumber = Value("SerialMasked"),
                StartDate = Date("StartDate"),
                StopDate = Date("StopDate"),
                NoHardwareCheck = bindings.Count == 0,
                MachineBinding1 = bindings.GetValueOrDefault("1"),
                MachineBinding2 = bindings.GetValueOrDefault("2"),
                MachineBinding4 = bindings.GetValueOrDefault("4"),
                MachineBinding5 = bindings.GetValueOrDefault("5"),
                MappedEntitlements = license.SelectNodes("Features/Feature").Cast<XmlElement>().Select(f => f.GetAttribute("Value")).ToList()
            };
        }
    }
}
