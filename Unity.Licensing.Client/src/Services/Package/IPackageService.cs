/*
 * Contract for reading package access control lists, combined or per source: bundled, local or
 * remote.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Services.Package
{
    public interface IPackageService : IDisposable
    {
        public bool TryInitialize(out string errorMessage);

        public PackageAccessControlList GetAllPackageAccessControlList();

        public PackageAccessControlList GetBundledPackageAccessControlList();

        public PackageAccessControlList GetLocalPackageAccessControlList();

        /// <summary>
        /// Only the remote read is asynchronous and cancellable, and disableCache defaults to
        /// false.
        /// </summary>
        public Task<PackageAccessControlList> GetRemotePackageAccessControlList(CancellationToken cancellation, bool disableCache = false);
    }
}
