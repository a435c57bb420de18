/*
 * Deletes license files that carry no revocations and whose entitlement groups all have validity
 * windows fully in the past, logging each attempt and the number deleted. Delete failures are
 * logged and skipped so one locked file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.Client.Services.Replication
{
    public static class ExpiredLicenseFileCleaner
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ExpiredLicenseFileCleaner));

        public static void Clean(IEnumerable<string> licenseFiles, ILicensePublicKeyCertificateStore publicKeyCertificateStore)
        {
            var result = LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, publicKeyCertificateStore, true);

            k_Log.Info($"Start cleaning expired license file(s): {Environment.NewLine}{string.Join(Environment.NewLine, result.Licenses.Select(x => x.Path))}");
            var deletedFiles = 0;

            foreach (var path in result.Licenses.Where(IsLicenseDeletable).Select(l => l.Path))
            {
                k_Log.Info($"Deleting {path}");

                try
                {
                    File.Delete(path);
                    deletedFiles++;
                }
                catch (Exception ex)
                {
                    k_Log.Warn($"Unable to delete {path}. This file is ignored", ex);
                }
            }

            k_Log.Info($"Cleanup finished successfully, deleted {deletedFiles} expired license file(s)");
        }

        /// <summary>
        /// Both bounds are required on every group, so a group with no ValidTo keeps the file; a
        /// license with no entitlement groups passes All and is deleted if it has no revocations.
        /// </summary>
        private static bool IsLicenseDeletable(UnityLicense license) => (license.Revocations == null || !license.Revocations.Any()) &&
                                                                        license.EntitlementGroups.All(x => x.ValidFrom != null && x.ValidFrom < DateTime.UtcNow && x.ValidTo != null && x.ValidTo < DateTime.UtcNow);
    }
}
