/*
 * Small helpers shared by the library and the client: local MAC addresses, XML unescaping and
 * service URL checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Unity.Licensing.Platform
{
    public static class CommonUtils
    {
        /// <summary>
        /// The MAC addresses of this machine's network interfaces as colon-separated upper-case hex,
        /// loopback and empty addresses left out.
        /// </summary>
        public static IEnumerable<string> GetMacAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(bytes => bytes.Length > 0)
                .Select(bytes => string.Join(":", bytes.Select(b => b.ToString("X2"))));
        }

        /// <summary>
        /// Turns XML character entities such as &amp;amp; back into characters.
        /// </summary>
        public static string FormatXmlUnEscape(string value)
        {
            return value == null ? null : WebUtility.HtmlDecode(value);
        }

        /// <summary>
        /// True for the http and https schemes.
        /// </summary>
        public static bool IsHttpProtocol(this string scheme)
        {
            return scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// True when the value is an absolute http or https URL.
        /// </summary>
        public static bool TryGetValidServiceUrl(string value, out Uri uri)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme.IsHttpProtocol();
        }
    }
}
