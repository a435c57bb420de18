/*
 * Reads license files into verified licenses. A .ulf file is a deprecated license checked against
 * the legacy certificate; any other file is a license checked against the license certificate,
 * with signing delegation allowed, or against the licensing server's certificate. A file that
 * cannot be read or verified is skipped and its error recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using log4net;
using Unity.Licensing.EntitlementResolver.LegacyLicense;
using Unity.Licensing.EntitlementResolver.Xml;
using Schema = Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver
{
    public class LicenseFilesMappingResult
    {
        public IList<UnityLicense> Licenses { get; } = new List<UnityLicense>();
        public IList<LegacyUnityLicense> LegacyLicenses { get; } = new List<LegacyUnityLicense>();
        public IList<string> Errors { get; } = new List<string>();
    }

    public static class LicenseFilesMapper
    {
        static readonly ILog k_Log = LogManager.GetLogger(typeof(LicenseFilesMapper));

        /// <summary>
        /// Maps license files; unless includeExpired is set, a license whose groups have all expired is left out.
        /// </summary>
        public static LicenseFilesMappingResult MapLicenseFilesToResult(IEnumerable<string> licenseFiles, ILicensePublicKeyCertificateStore certificateStore, bool includeExpired = false)
        {
            var result = new LicenseFilesMappingResult();
            foreach (var path in licenseFiles ?? Enumerable.Empty<string>())
            {
                try
                {
                    var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    document.Load(path);

                    if (Path.GetExtension(path).Equals(".ulf", StringComparison.OrdinalIgnoreCase))
                    {
                        document.ValidateSignature(certificateStore.LegacyUnityLicensePublicCertificate);
                        var legacyLicense = LegacyUnityLicense.Read(document, path);
                        if (includeExpired || legacyLicense.StopDate == null || legacyLicense.StopDate >= DateTime.UtcNow)
                            result.LegacyLicenses.Add(legacyLicense);
                        continue;
                    }

                    var licenseId = ((XmlElement)document.GetElementsByTagName("License")[0])?.GetAttribute("Id");
                    try
                    {
                        document.ValidateSignature(certificateStore.LsoPublicCertificate, true, licenseId);
                    }
                    catch (InvalidDataException)
                    {
                        document.ValidateSignature(certificateStore.LsoServerLicenseCertificate, true, licenseId);
                    }

                    var license = new UnityLicense(document.ParseTag<Schema.Root>("root").Single().License, path);
                    if (includeExpired || !license.EntitlementGroups.Any() || !license.EntitlementGroups.All(group => group.IsExpired()))
                        result.Licenses.Add(license);
                }
                catch (Exception e)
                {
                    var error = $"Unable to read license file {path}: {e.Message}";
                    k_Log.Warn(error);
                    result.Errors.Add(error);
                }
            }

            return result;
        }
    }
}
