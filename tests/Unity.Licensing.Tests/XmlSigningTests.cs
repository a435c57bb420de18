/*
 * Library jobs: XML signing and verification with delegation, package access control lists, and
 * the embedded placeholder certificates refusing every file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;
using Xunit;

namespace Unity.Licensing.Tests
{
    /// <summary>
    /// Exercises the signing library with two throwaway certificates: k_Trusted acts as the root
    /// signer, and k_Delegate is the key a delegation hands signing to. DelegatedLicense builds the
    /// delegated shape that three tests share. Each test checks an accepted case alongside the
    /// refusals around it, ending with the embedded certificates refusing a file signed by these
    /// test keys.
    /// </summary>
    public class XmlSigningTests
    {
        static readonly System.Security.Cryptography.X509Certificates.X509Certificate2 k_Trusted = TestCertificates.Create("trusted");
        static readonly System.Security.Cryptography.X509Certificates.X509Certificate2 k_Delegate = TestCertificates.Create("delegate");

        /// <summary>
        /// The delegate signs the License element Terms and embeds its public key. The trusted
        /// certificate signs the SigningDelegation that names that key, and start and end, written
        /// in UTC, set the delegation period.
        /// </summary>
        static XmlDocument DelegatedLicense(DateTime start, DateTime end)
        {
            var document = new XmlDocument();
            document.LoadXml("<root><License Id=\"Terms\"><EntitlementGroups /></License>" +
                             "<SigningDelegation Id=\"Delegation\"><ServerId>server</ServerId><Context><Identifiers /></Context>" +
                             $"<DelegatedKey>{k_Delegate.GetPublicKeyBase64()}</DelegatedKey><OrganizationId>org</OrganizationId>" +
                             $"<DelegationStart>{XmlConvert.ToString(start, XmlDateTimeSerializationMode.Utc)}</DelegationStart>" +
                             $"<DelegationEnd>{XmlConvert.ToString(end, XmlDateTimeSerializationMode.Utc)}</DelegationEnd></SigningDelegation></root>");
            document.SignXml(k_Delegate, "Terms", includePublicKey: true);
            document.SignXml(k_Trusted, "Delegation");
            return document;
        }

        [Fact]
        public void Signature_VerifiesDirectlyAndThroughDelegation()
        {
            var direct = new XmlDocument();
            direct.LoadXml("<root><License Id=\"Terms\" /></root>");
            direct.SignXml(k_Trusted);
            direct.ValidateSignature(k_Trusted);
            // A signature made by the trusted key does not verify against a different certificate.
            Assert.Throws<InvalidDataException>(() => direct.ValidateSignature(k_Delegate));

            var delegated = DelegatedLicense(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
            delegated.ValidateSignature(k_Trusted, allowDelegation: true);
            Assert.True(delegated.TryGetValidDelegation(k_Trusted, out var data));
            Assert.Equal("org", data.Delegation.OrganizationId);
            // Without allowDelegation, the delegate's signature on Terms is refused even though
            // the delegation itself is valid.
            Assert.Throws<InvalidDataException>(() => delegated.ValidateSignature(k_Trusted));

            ((XmlElement)delegated.GetElementsByTagName("License")[0]).SetAttribute("Tampered", "1");
            // The attribute added just above alters the signed License element, so validation
            // fails even with delegation allowed.
            Assert.Throws<InvalidDataException>(() => delegated.ValidateSignature(k_Trusted, allowDelegation: true));
        }

        [Fact]
        public void Signature_DelegationOutsideItsPeriodOrFromAnotherSignerIsRefused()
        {
            var expired = DelegatedLicense(DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(-1));
            // A period that ended a day ago is refused with a message naming the delegation
            // period.
            Assert.Contains("outside of delegation period", Assert.Throws<InvalidDataException>(() => expired.ValidateSignature(k_Trusted, allowDelegation: true)).Message);

            var untrusted = DelegatedLicense(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
            // Using the delegate as the root fails because k_Trusted signed the delegation
            // element. The reason comes back in data.Error rather than as an exception.
            Assert.False(untrusted.TryGetValidDelegation(k_Delegate, out var data));
            Assert.Equal("Found delegation with invalid signature", data.Error);
            Assert.Throws<InvalidDataException>(() => untrusted.ValidateSignature(k_Delegate, allowDelegation: true));
        }

        [Fact]
        public void PackageList_IsWrittenSignedReadBackAndCombined()
        {
            var list = new PackageAccessControlList { Id = "Packages" };
            list.LicensedPackages.Add(new LicensedPackage { Id = "com.example.one" });
            using var stream = new MemoryStream();
            list.WriteToStream(k_Trusted, stream);

            stream.Position = 0;
            // Reading back with the certificate that signed the list succeeds and restores the
            // single package.
            var read = new PackagesXmlReader(new PackagesXmlSchemaValidator(k_Trusted)).Read(stream, true, true);
            Assert.Equal("com.example.one", read.LicensedPackages.Single().Id);

            stream.Position = 0;
            // Reading the same bytes with a certificate that did not sign them throws.
            Assert.Throws<InvalidDataException>(() => new PackagesXmlReader(new PackagesXmlSchemaValidator(k_Delegate)).Read(stream));

            var other = new PackageAccessControlList();
            other.LicensedPackages.Add(new LicensedPackage { Id = "com.example.two" });
            read.Add(other);
            // Add appends the other list's packages in order, and the null argument leaves the
            // list unchanged.
            read.Add(null);
            Assert.Equal(new[] { "com.example.one", "com.example.two" }, read.LicensedPackages.Select(p => p.Id));
        }

        [Fact]
        public void PackageList_UnsignedOrMalformedIsRefused()
        {
            var reader = new PackagesXmlReader(new PackagesXmlSchemaValidator(k_Trusted));
            Stream Xml(string xml) => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));

            // A list with no Signature element is refused with this exact message.
            Assert.Equal("Missing Signature node", Assert.Throws<InvalidOperationException>(() => reader.Read(Xml("<root><PackageAccessControlList Id=\"Terms\"><LicensedPackages /></PackageAccessControlList></root>"))).Message);
            // Leaving out the LicensedPackages element raises the schema validation exception
            // rather than InvalidOperationException.
            Assert.Throws<System.Xml.Schema.XmlSchemaValidationException>(() => reader.Read(Xml("<root><PackageAccessControlList Id=\"Terms\" /></root>"), false, true));
            // A validator built with no certificate cannot read even a minimal document.
            Assert.Throws<InvalidOperationException>(() => new PackagesXmlReader(new PackagesXmlSchemaValidator(null)).Read(Xml("<root />")));
        }

        [Fact]
        public void EmbeddedPlaceholderCertificates_LoadAndRefuseEveryLicense()
        {
            using var store = new LicensePublicKeyCertificateStore();
            // The store hands out one certificate instance for both the current and the legacy
            // Unity property.
            Assert.Same(store.UnityPublicCertificate, store.LegacyUnityLicensePublicCertificate);
            Assert.NotNull(store.LsoServerLicenseCertificate);
            Assert.False(store.LsoPublicCertificate.HasPrivateKey);

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var license = DelegatedLicense(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
            license.Save(path);
            try
            {
                // One real file signed by the test keys and one path that does not exist each
                // produce their own error, and neither yields a license.
                var result = LicenseFilesMapper.MapLicenseFilesToResult(new[] { path, path + ".missing" }, store);
                Assert.Empty(result.Licenses);
                Assert.Equal(2, result.Errors.Count);
            }
            finally
            {
                // Deleting in finally removes the temporary file even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
