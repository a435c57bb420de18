/*
 * Validates package access control list documents by registering the built-in ACL and XML-DSig
 * schemas and adding a structural rule on top of them.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.Package.Xml
{
    /// <summary>
    /// Class <see cref="PackagesXmlSchemaValidator"/> is the schema of the PackageLicense xml file.
    /// </summary>
    public class PackagesXmlSchemaValidator : XmlSchemaValidator
    {
        public PackagesXmlSchemaValidator(X509Certificate2 trustedCertificate) : base(trustedCertificate)
        {
            AddSchema(SchemaUtility.BuiltInPackageAccessControlListSchema);
            // The XML-DSig schema lets the appended Signature element pass schema validation.
            AddSchema(SchemaUtility.BuiltInXmlDsigSchema);
        }

        protected override string SignedTagName => "PackageAccessControlList";

        protected override bool TryValidateModel(XmlDocument xmlDoc, out string errorMessage)
        {
            // Exactly one PackageAccessControlList element may appear anywhere in the document.
            var nodes = xmlDoc.GetElementsByTagName("PackageAccessControlList").Cast<XmlElement>().ToList();
            if (nodes.Count != 1)
            {
                errorMessage = $"Expected 1 PackageAccessControlList tag in xml but found {nodes.Count}";
                return false;
            }

            // GetElementsByTagName searches all descendants, so a LicensedPackages element nested
            // at any depth counts toward the single one allowed.
            var packageLicenses = nodes.Single().GetElementsByTagName("LicensedPackages").Cast<XmlElement>().ToList();
            if (packageLicenses.Count != 1)
            {
                errorMessage = $"Expected 1 LicensedPackages tag inside PackageAccessControlList but found {packageLicenses.Count}";
                return false;
            }

            errorMessage = null;
            return true;
        }
    }
}
