/*
 * The XML model of a package access control list: a root wrapper holding one signed
 * PackageAccessControlList whose LicensedPackages name the packages allowed.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.Package.Xml.Schema
{
    [XmlRoot("root", Namespace = "")]
    public class Root
    {
        [XmlElement("PackageAccessControlList")]
        public PackageAccessControlList PackageAccessControlList { get; set; }
    }

    [XmlRoot("PackageAccessControlList", Namespace = "")]
    public class PackageAccessControlList
    {
        /// <summary>
        /// The reference ID the signature points at.
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; } = "Terms";

        [XmlArray("LicensedPackages")]
        [XmlArrayItem("Package")]
        public List<LicensedPackage> LicensedPackages { get; set; } = new List<LicensedPackage>();
    }

    public class LicensedPackage
    {
        /// <summary>
        /// The package name, such as com.company.package.
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }
    }
}
