/*
 * Machine bindings for deprecated licenses on Windows: the machine GUID from the registry and the
 * first MAC address, plus helpers for the pairwise byte flip seen in some disk serial numbers and
 * a lookup of a MAC address among this machine's interfaces. The disk and board serials need WMI,
 * which is not read here, so bindings 2 and 4 are null.
 */
using System;
using System.Linq;
using System.Text;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    public class WindowsLegacyMachineBindings : ILegacyMachineBindings
    {
        public string MachineBinding1 => OperatingSystem.IsWindows() ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string : null;
        public string MachineBinding2 => null;
        public string MachineBinding4 => null;
        public string MachineBinding5 => CommonUtils.GetMacAddresses().FirstOrDefault();

        /// <summary>
        /// Swaps each pair of characters (ABCD becomes BADC); an odd last character stays in place.
        /// </summary>
        public static string FlipAndCodeBytes(string value)
        {
            var flipped = new StringBuilder(value);
            for (var i = 0; i + 1 < flipped.Length; i += 2)
                (flipped[i], flipped[i + 1]) = (flipped[i + 1], flipped[i]);
            return flipped.ToString();
        }

        /// <summary>
        /// Whether a local interface has the MAC address, given with or without separators, in any case.
        /// </summary>
        public static bool MacAddressExists(string macAddress)
        {
            string Normalize(string address) => new string(address.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            return macAddress != null && CommonUtils.GetMacAddresses().Any(address => Normalize(address) == Normalize(macAddress));
        }
    }
}
