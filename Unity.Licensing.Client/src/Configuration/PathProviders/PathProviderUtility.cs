/*
 * Produces candidate licence file paths, one root directory at a time, from the platform's list of
 * licence roots. For each root it first yields every file with the current extension found in that
 * root's "licenses" subdirectory, then the legacy licence file in the root itself if it exists.
 * The property is a lazy iterator, so the file-system checks and log lines happen only as a caller
 * enumerates it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;

namespace Unity.Licensing.Client.Configuration.PathProviders
{
    internal static class PathProviderUtility
    {
        public const string LegacyLicenseFileExtension = ".ulf";
        public const string LicenseFileExtension = ".xml";

        public const string LicensesDirectoryName = "licenses";
        private const string k_LegacyLicenseFile = "Unity_lic.ulf";

        private static readonly ILog k_Log = LogManager.GetLogger(typeof(PathProviderUtility));

        public static IEnumerable<string> DefaultLicenseFilePaths
        {
            get
            {
                // A root whose "licenses" directory is missing still gets its legacy file checked.
                foreach (string licenseClientRoot in Unity.Licensing.Platform.FileSystem.UnityPaths.LicensePaths)
                {
                    foreach (string licFile in GetLicenseFilePaths(licenseClientRoot))
                    {
                        yield return licFile;
                    }
                    // handle legacy file in this dir
                    if (TryGetLegacyLicenseFilePath(licenseClientRoot, out string legacyFile))
                    {
                        yield return legacyFile;
                    }
                }
            }
        }

        private static bool TryGetLegacyLicenseFilePath(string directoryPath, out string legacyLicensePath)
        {
            // The out path is built even when the file is absent; callers use it only when the
            // method returns true.
            legacyLicensePath = Path.Combine(directoryPath, k_LegacyLicenseFile);

            k_Log.Info($"Searching for legacy license file: {legacyLicensePath}");
            if (File.Exists(legacyLicensePath))
            {
                k_Log.Info($"Found legacy license file: {legacyLicensePath}");
                return true;
            }

            k_Log.Warn($"Legacy license file not found: {legacyLicensePath}");
            return false;
        }

        private static IEnumerable<string> GetLicenseFilePaths(string directoryPath)
        {
            var licDir = Path.Combine(directoryPath, LicensesDirectoryName);

            if (!Directory.Exists(licDir))
            {
                k_Log.Warn($"license directory {licDir} not found");
                return Enumerable.Empty<string>();
            }

            k_Log.Info($"Searching for licenses in {licDir}");

            // Collected into a HashSet, which drops duplicate paths. An empty result returns an
            // empty sequence after the warning.
            var licenseCandidates = Directory.GetFiles(licDir, $"*{LicenseFileExtension}").ToHashSet();

            if (!licenseCandidates.Any())
            {
                k_Log.Warn($"No license files (*{LicenseFileExtension}) found in {licDir}");
                return Enumerable.Empty<string>();
            }

            k_Log.Info($"Found {licenseCandidates.Count} licenses in {licDir}");

            return licenseCandidates;
        }
    }
}
