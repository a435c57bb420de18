/*
 * One entitlement of an entitlement group: its identifier and any custom XML data it carries.
 */
using System.Xml;

namespace Unity.Licensing.EntitlementResolver.License
{
    public class Entitlement
    {
        public Entitlement(string identifier)
        {
            Identifier = identifier;
        }

        public Entitlement(Xml.Schema.Entitlement entitlement) : this(entitlement.Id)
        {
            CustomData = entitlement.Any;
        }

        public string Identifier { get; }

        /// <summary>
        /// Custom XML data of the entitlement; null when it has none.
        /// </summary>
        public XmlElement CustomData { get; }
    }
}
