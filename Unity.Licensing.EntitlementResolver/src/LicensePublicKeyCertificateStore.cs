/*
 * Loads X.509 certificates embedded as manifest resources in this assembly, and caches each one in
 * a field on first property access. The legacy Unity property and the Unity property share one
 * field and one resource, so both return the same instance. The static loader can also read other
 * embedded resources, optionally with a password.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Contains all re-useable signing certificates and convenience methods to consume those certificates.
    /// </summary>
    public sealed class LicensePublicKeyCertificateStore : ILicensePublicKeyCertificateStore, IDisposable
    {
        /// <summary>
        /// Resource names, resolved relative to this class's namespace when looked up.
        /// </summary>
        public const string UnityPublicCertificateName = "Unity.cer";
        public const string LsoPublicCertificateName = "unity-license.cer";
        public const string LsoServerLicensePublicCertificateName = "lso-server-license.cer";

        private X509Certificate2 m_LsoServerLicenseCertificate;
        /// <summary>
        /// Backs both LegacyUnityLicensePublicCertificate and UnityPublicCertificate.
        /// </summary>
        private X509Certificate2 m_UnityPublicCertificate;
        private X509Certificate2 m_LsoPublicLicenseCertificate;

        #region Properties

        /// <inheritdoc cref="ILicensePublicKeyCertificateStore.LegacyUnityLicensePublicCertificate"/>
        public X509Certificate2 LegacyUnityLicensePublicCertificate => m_UnityPublicCertificate ??= LoadEmbeddedCertificate(UnityPublicCertificateName);

        /// <inheritdoc cref="ILicensePublicKeyCertificateStore.UnityPublicCertificate"/>
        public X509Certificate2 UnityPublicCertificate => m_UnityPublicCertificate ??= LoadEmbeddedCertificate(UnityPublicCertificateName);

        /// <inheritdoc cref="ILicensePublicKeyCertificateStore.LsoServerLicenseCertificate"/>
        public X509Certificate2 LsoServerLicenseCertificate => m_LsoServerLicenseCertificate ??= LoadEmbeddedCertificate(LsoServerLicensePublicCertificateName);

        /// <inheritdoc cref="ILicensePublicKeyCertificateStore.LsoPublicCertificate"/>
        public X509Certificate2 LsoPublicCertificate => m_LsoPublicLicenseCertificate ??= LoadEmbeddedCertificate(LsoPublicCertificateName);

        #endregion
        
        #region Methods

        /// <inheritdoc cref="ILicensePublicKeyCertificateStore.LoadEmbeddedCertificate"/>
        public static X509Certificate2 LoadEmbeddedCertificate(string path, string password = null)
        {
            // The type argument scopes the name, so path is looked up under this class's
            // namespace; a missing resource yields a null stream, and the CopyTo below then
            // throws.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(LicensePublicKeyCertificateStore), path))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                // The bytes are copied into memory first because the certificate is constructed
                // from a byte array rather than a stream; ToArray holds only the bytes written.
                return new X509Certificate2(ms.ToArray(), password);
            }
        }
        
        /// <summary>
        /// Dispose all consumed resources.
        /// </summary>
        public void Dispose()
        {
            // Only certificates already loaded are disposed; fields that were never loaded are
            // null and skipped.
            m_UnityPublicCertificate?.Dispose();
            m_LsoPublicLicenseCertificate?.Dispose();
            m_LsoServerLicenseCertificate?.Dispose();
        }
        
        #endregion
    }
}
