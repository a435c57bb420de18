/*
 * Throwaway self-signed certificates for the XML signing calls in tests; they never stand in for
 * the embedded certificates.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Unity.Licensing.Tests
{
    static class TestCertificates
    {
        public static X509Certificate2 Create(string name)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }
    }
}
