/*
 * The public certificates that license files and package lists are checked against.
 */
using System.Security.Cryptography.X509Certificates;

namespace Unity.Licensing.EntitlementResolver
{
    public interface ILicensePublicKeyCertificateStore
    {
        /// <summary>Checks deprecated (legacy) license files.</summary>
        X509Certificate2 LegacyUnityLicensePublicCertificate { get; }

        /// <summary>Checks package access control lists.</summary>
        X509Certificate2 UnityPublicCertificate { get; }

        /// <summary>Checks licenses issued by a licensing server.</summary>
        X509Certificate2 LsoServerLicenseCertificate { get; }

        /// <summary>Checks entitlement license files.</summary>
        X509Certificate2 LsoPublicCertificate { get; }
    }
}
