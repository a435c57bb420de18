/*
 * Merges one package access control list into another by appending each licensed package of the
 * second to the first in place; a null list to add changes nothing, and duplicates are kept.
 */
namespace Unity.Licensing.EntitlementResolver.Package.Xml.Schema
{
    /// <summary>
    /// Provides utility operations for package access control lists.
    /// </summary>
    public static class PackagesCombiner
    {
        public static void Add(this PackageAccessControlList sourcePackage, PackageAccessControlList toAdd)
        {
            if(toAdd == null)
                return;
            foreach (var package in toAdd.LicensedPackages)
            {
                sourcePackage.LicensedPackages.Add(package);
            }
        }
    }
}
