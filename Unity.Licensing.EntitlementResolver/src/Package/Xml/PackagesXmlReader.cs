/*
 * Reads package access control lists by wrapping the generic XML reader with a fixed
 * PackageAccessControlList tag and the supplied package validator.
 */
using System.IO;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.Package.Xml
{
    /// <summary>
    /// A configurable XML reader.
    /// This configurable XML reader can be consumed multiple times with different settings for each operation.
    /// </summary>
    public class PackagesXmlReader : IPackagesXmlReader
    {
        readonly XmlReader<PackageAccessControlList> m_Reader;
        
        /// <summary>
        /// Creates an instance of <see cref="PackagesXmlReader"/>.
        /// </summary>
        /// <param name="validator">The validator to check the schema and signature with.</param>
        public PackagesXmlReader(PackagesXmlSchemaValidator validator)
        {
            // One underlying reader is kept per instance, so every Read call reuses the same
            // validator and its settings.
            m_Reader = new XmlReader<PackageAccessControlList>(validator, "PackageAccessControlList");
        }

        /// <inheritdoc cref="IPackagesXmlReader.Read"/>
        public PackageAccessControlList Read(Stream stream, bool requireSignature = true, bool validateSchema = false)
        {
            // By default the signature is required and schema validation is skipped.
            return m_Reader.Read(stream, requireSignature, validateSchema);
        }
    }
}
