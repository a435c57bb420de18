/*
 * Machine binding helpers for deprecated licenses on Windows: the pairwise byte flip seen in some
 * disk serial numbers, and a lookup of a MAC address among this machine's interfaces.
 */
using System.Linq;
using System.Text;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    public class WindowsLegacyMachineBindings
    {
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
