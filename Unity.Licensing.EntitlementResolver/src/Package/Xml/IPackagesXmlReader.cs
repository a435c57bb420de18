/*
 * Reads a package access control list from a stream.
 */
using System.IO;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Package.Xml
{
    public interface IPackagesXmlReader
    {
        /// <summary>
        /// Validates and deserializes a package access control list.
        /// </summary>
        PackageAccessControlList Read(Stream stream, bool requireSignature = true, bool validateSchema = false);
    }
}
