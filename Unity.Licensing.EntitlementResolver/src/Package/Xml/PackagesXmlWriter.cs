/*
 * Serializes a package ACL inside a Root wrapper, signs the resulting document with the given
 * certificate, checks it against the package schemas and writes it to a stream.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.Package.Xml
{
    /// <summary>
    /// A helper class intended to aid in writing out Package ACL files to disk. When serializing package license files <see cref="PackageAccessControlList"/>, please use this class to namespace contain the xml file.
    /// This class provides an extension method on <see cref="PackageAccessControlList"/> to simplify the serialization and signing of package license xml documents.
    /// </summary>
    public static class PackagesXmlWriter
    {
        public static void WriteToStream(this PackageAccessControlList packageAcl, X509Certificate2 signingCertificate, Stream stream)
        {
            var packageLicenseSettings = new Root() { PackageAccessControlList = packageAcl };
            var serializer = new XmlSerializer(typeof(Root));

            var xmlDocument = new XmlDocument();
            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, packageLicenseSettings);
                ms.Position = 0;
                // Serializing to memory and reloading gives an XmlDocument that can be signed in
                // place.
                xmlDocument.Load(ms);
            }
            
            // Signs the list under its own Id; the certificate must have a private key, or SignXml
            // throws.
            xmlDocument.SignXml(signingCertificate, packageAcl.Id);
            var fileValidator = new PackagesXmlSchemaValidator(signingCertificate);
            // Validation runs after signing so that the Signature element is checked too; a
            // failure throws before anything is written to stream.
            fileValidator.ValidateSchema(xmlDocument);

            xmlDocument.Save(stream);
        }
    }
}
