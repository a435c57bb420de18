/*
 * Small schema types the license and package models refer to: the XML-DSig Signature element kept
 * as raw XML, the license type, and the embedded XSD schemas.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.License.Xml.Schema
{
    /// <summary>
    /// An XML-DSig Signature element; its content is kept as raw XML.
    /// </summary>
    [XmlType("SignatureType", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
    public class SignatureType
    {
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }

        [XmlAttribute("Id")]
        public string Id { get; set; }
    }

    public enum LicenseType
    {
        Assigned
    }

    /// <summary>
    /// The schemas embedded in this assembly.
    /// </summary>
    public static class SchemaUtility
    {
        public static XmlSchema BuiltInPackageAccessControlListSchema => LoadEmbeddedSchema("PackageAccessControlList.xsd");

        public static XmlSchema BuiltInXmlDsigSchema => LoadEmbeddedSchema("xmldsig-core-schema.xsd");

        static XmlSchema LoadEmbeddedSchema(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(LicensePublicKeyCertificateStore), name))
                return XmlSchema.Read(stream, (sender, e) => throw e.Exception);
        }
    }
}
