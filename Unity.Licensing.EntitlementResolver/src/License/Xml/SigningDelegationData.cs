/*
 * The outcome of looking for a signing delegation in a document: its signature element, the
 * delegation itself once verified, or the error that stopped the check.
 */
using System.Xml;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.License.Xml
{
    public class SigningDelegationData
    {
        public XmlElement Signature { get; set; }
        public SigningDelegation Delegation { get; set; }

        /// <summary>
        /// Null when no delegation was found or the delegation is valid.
        /// </summary>
        public string Error { get; set; }
    }
}
