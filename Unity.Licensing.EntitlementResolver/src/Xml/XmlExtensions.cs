/*
 * Signs and verifies enveloped XML digital signatures and deserializes tagged elements from XML
 * documents. Signing builds a signature over the element whose Id matches a reference ID and
 * appends it inside the root element. Verification finds the signature by that reference. It then
 * checks the signature directly against a trusted certificate or, when delegation is allowed,
 * first checks a SigningDelegation element signed by the trusted certificate and then checks the
 * main signature against the embedded delegate certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.License.Xml;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Xml
{
    /// <summary>
    /// Many XML files including license files and log files will require digital signature validation. We can centralize this basic validation logic here and make it accessible.
    /// XML files will contain any number of references and information about what those references are and where they are stored. From these references, we can derive a hash as well as the encryption value that was used. 
    /// When a third party consumes the XML document, they can reproduce the hash, and with the encryption value, we can determine whether the encrypted value that resides in the file is a match for the hash that was independently created.
    /// This verifies that the data has not been tampered with.
    /// </summary>
    public static class XmlExtensions
    {
        #region Signing Methods

        /// <summary>
        /// This method is used to digitally sign the provided XML file in place using the .NETStandard SignedXml class.
        /// </summary>
        /// <param name="xmlDoc">Xml document to be signed.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="refId">The reference information for the document being signed.</param>
        /// <param name="includePublicKey">Whether or not the public key of the X509 certificate is embedded in the signature.</param>
        public static void SignXml(this XmlDocument xmlDoc, X509Certificate2 certificate, string refId = "Terms", bool includePublicKey = false)
        {
            if (xmlDoc == null)
                throw new ArgumentNullException(nameof(xmlDoc));
            if (xmlDoc.DocumentElement == null)
                throw new ArgumentException("XmlDocument cannot be empty", nameof(xmlDoc));
            if(certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            // Signing needs the private key; these checks run before any signature is built, so a
            // rejected call leaves xmlDoc unchanged.
            if (!certificate.HasPrivateKey)
                throw new ArgumentException("Invalid certificate: the provided certificate doesn't have a private key.", nameof(certificate));

            var xmlSignatureNode = GenerateXmlSignature(xmlDoc, certificate, refId, includePublicKey);
            // AppendChild accepts only nodes owned by xmlDoc, so the generated element is imported
            // first; it becomes the last child of the root element.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlSignatureNode, true));
        }

        /// <summary>
        /// This method is the same method as <see cref="SignXml"/> but returns the result instead of modifying the signed xml document directly.
        /// </summary>
        /// <param name="xmlDoc">Xml document to be signed.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="refId">The reference information for the document being signed.</param>
        /// <param name="includePublicKey">Whether or not the public key of the X509 certificate is embedded in the signature.</param>
        public static XmlElement GenerateXmlSignature(this XmlDocument xmlDoc, X509Certificate2 certificate, string refId, bool includePublicKey = false)
        {
            SignedXml signedXml = new SignedXml(xmlDoc);
            signedXml.SigningKey = certificate.PrivateKey;

            Reference reference = new Reference();
            // With the default refId the URI is #Terms, which selects the element whose Id
            // attribute is Terms; computing the signature fails if no such element exists.
            reference.Uri = "#" + refId;
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform leaves the Signature element out of the digest, which lets
            // the signature sit inside the element it signs.
            reference.AddTransform(env);
            signedXml.AddReference(reference);
            // KeyInfo is added after this point; it is not part of SignedInfo, so adding it later
            // leaves the signature value unchanged.
            signedXml.ComputeSignature();

            //Optionally add the public key as a KeyInfoClause, so that it can be presented when this document is validated. 
            //This is not recommended unless you have a very good reason to do this, because when validating against this signature, any changes to the public certificate will cause a validation failure. This will make it impossible to tighten security in the future.
            if (includePublicKey)
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate, X509IncludeOption.EndCertOnly));

            // Returns a standalone element holding SignedInfo, SignatureValue and any KeyInfo; the
            // caller decides where to attach it.
            return signedXml.GetXml();
        }

        #endregion

        #region Validation Methods

        /// <summary>
        /// Validates the digital signature of an XmlDocument. Certificates which were signed by the trusted certificate are allowed, provided both the trusted certificate and the delegate certificate are present in the schema.
        /// </summary>
        /// <param name="xmlDoc">Xml document to validate.</param>
        /// <param name="trustedCertificate">The root certificate.</param>
        /// <param name="allowDelegation">Whether to allow certificates which were signed the previously trusted certificate. Chain validation is not implemented </param>
        /// <param name="refId">The reference ID. Required, but defaulted to Terms.</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidDataException"></exception>
        public static void ValidateSignature(this XmlDocument xmlDoc, X509Certificate2 trustedCertificate, bool allowDelegation = false, string refId = "Terms")
        {
            if (xmlDoc == null)
                throw new ArgumentNullException(nameof(xmlDoc));

            if (trustedCertificate == null)
                throw new InvalidOperationException("Cannot validate signature without certificate. Please set the trustedCertificate before calling ValidateSignature");

            // The signature is chosen by its Reference URI, not by position, so a document that
            // also carries a delegation signature still resolves to the right one.
            var signature = GetSignatureByReferenceId(xmlDoc, refId);
            if (signature == null)
                throw new InvalidDataException("Signature element not found in XML document");
            
            var signedXml = new SignedXml(xmlDoc);
            signedXml.LoadXml(signature);
            
            // Only the first X509Data clause in KeyInfo is read; its certificates are the
            // candidates for a delegate signer.
            var embeddedCertificates = signedXml.KeyInfo.OfType<KeyInfoX509Data>()?.FirstOrDefault()?.Certificates.Cast<X509Certificate2>().ToArray();
            // Without delegation, or with no embedded certificate, any embedded certificate is
            // ignored and only the trusted certificate is checked at the end.
            if (embeddedCertificates?.Length > 0 && allowDelegation)
            {
                // The first embedded certificate is taken as the signer; no chain is built to the
                // trusted certificate, because trust comes from the signed delegation instead.
                var delegateCert = embeddedCertificates.First();

                if (TryGetValidDelegation(xmlDoc, trustedCertificate, out var mostRecentDelegation))
                {
                    var delegation = mostRecentDelegation.Delegation;

                    var utcTime = DateTime.UtcNow;
                    // The window is inclusive at both ends and is compared with the current UTC
                    // time.
                    if (delegation.DelegationStart > utcTime || utcTime > delegation.DelegationEnd)
                        throw new InvalidDataException($"Invalid {nameof(SigningDelegation)}: outside of delegation period (DelegationStart: {delegation.DelegationStart:u} - DelegationEnd: {delegation.DelegationEnd:u})");

                    var delegatedKey = delegation.DelegatedKey;
                    if (string.IsNullOrWhiteSpace(delegatedKey))
                        throw new InvalidDataException($"Invalid {nameof(SigningDelegation)}: missing {nameof(SigningDelegation.DelegatedKey)}");

                    // Compares against the base64 of the whole certificate, so DelegatedKey must
                    // equal that exact string.
                    var publicKey = delegateCert.GetPublicKeyBase64();
                    if (delegatedKey != publicKey)
                        throw new InvalidDataException("License signature does not match signing delegation DelegatedKey");

                    // Passing true checks only the cryptographic signature, without building or
                    // checking the certificate chain or its validity dates.
                    if (!signedXml.CheckSignature(delegateCert, true))
                        throw new InvalidDataException("The digital signature in the license is invalid.");

                    return;
                }

                // A delegation that exists but fails its checks aborts with its error; only a
                // document with no SigningDelegation element (Error still null) falls back to the
                // trusted-certificate check below.
                if (mostRecentDelegation.Error != null)
                    throw new InvalidDataException("An error occured while parsing the license signing delegation: " + mostRecentDelegation.Error);
            }

            // Here the document must be signed with the trusted certificate's own key.
            if (!signedXml.CheckSignature(trustedCertificate, true))
                throw new InvalidDataException("The digital signature in the license is invalid.");
        }

        /// <summary>
        /// Reads and deserializes the XML document into memory.
        /// </summary>
        /// <typeparam name="TModel">The License object that the document should be serialized into.</typeparam>
        /// <param name="xmlDoc">The license document to deserialize.</param>
        /// <param name="tagName">The type of license to deserialize.</param>
        /// <returns>The found and deserialized license XML object if it exists.</returns>
        public static IEnumerable<TModel> ParseTag<TModel>(this XmlDocument xmlDoc, string tagName) where TModel: class
        {
            // Lazy iterator: nothing runs until the result is enumerated. Every element with this
            // qualified name anywhere in the document is deserialized in document order, and an
            // element that does not match TModel's XML root makes Deserialize throw.
            var entitlementLicenseNodeList = xmlDoc.GetElementsByTagName(tagName).Cast<XmlElement>();
            var serializer = new XmlSerializer(typeof(TModel));
            foreach (var element in entitlementLicenseNodeList)
            {
                var model = serializer.Deserialize(new XmlNodeReader(element)) as TModel;
                yield return model;
            }
        }

        /// <summary>
        /// Utility method - used to see if a license has an XML digital signature element present.
        /// </summary>
        /// <param name="xmlDoc">The license document to validate.</param>
        /// <returns>Whether or not the xml file contains a Signature tag.</returns>
        public static bool HasSignatureElement(this XmlDocument xmlDoc)
        {
            // Only direct children of the root element are checked, and by qualified name, so a
            // prefixed ds:Signature or a nested Signature is not found.
            if (xmlDoc?.DocumentElement != null)
                foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                    if (node.Name == "Signature")
                        return true;

            return false;
        }

        public static bool TryGetValidDelegation(this XmlDocument licenseXml, X509Certificate2 trustedCertificate, out SigningDelegationData delegation)
        {
            // delegation is never null on return, so callers can read Error even after a false
            // result; Error stays null when no delegation element exists.
            delegation = new SigningDelegationData();

            // SingleOrDefault throws InvalidOperationException when the document contains more
            // than one SigningDelegation element.
            var delegationElement = licenseXml.GetElementsByTagName(nameof(SigningDelegation)).Cast<XmlElement>().SingleOrDefault();
            if (delegationElement == null)
                return false;

            var refId = delegationElement.GetAttribute("Id");
            delegation.Signature = licenseXml.GetSignatureByReferenceId(refId);
            if (delegation.Signature == null)
            {
                delegation.Error = "Found delegation but no associated signature";
                return false;
            }

            var signedXml = new SignedXml(delegationElement);
            signedXml.LoadXml(delegation.Signature);

            // The delegation must be signed by the trusted certificate itself before its content
            // is deserialized and used.
            if (!signedXml.CheckSignature(trustedCertificate, true))
            {
                delegation.Error = "Found delegation with invalid signature";
                return false;
            }

            var serializer = new XmlSerializer(typeof(SigningDelegation));
            try
            {
                // Deserialization failures are recorded as Error text instead of being thrown.
                delegation.Delegation = serializer.Deserialize(new XmlNodeReader(delegationElement)) as SigningDelegation;
            }
            catch (Exception e)
            {
                delegation.Error = $"An error occured while deserializing the {nameof(SigningDelegation)}: {e}";
                return false;
            }

            if (delegation.Delegation == null)
            {
                delegation.Error = $"Unable to deserialize {nameof(SigningDelegation)}";
                return false;
            }

            return true;
        }

        public static XmlElement GetSignatureByReferenceId(this XmlDocument licenseXml, string referenceId)
        {
            // Searches Signature elements in the XML-DSig namespace anywhere in the document and
            // returns the first one with a Reference whose URI is "#" plus referenceId, or null.
            // Reference is matched by qualified name, so a prefixed ds:Reference does not count.
            return licenseXml.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")
                .Cast<XmlElement>()
                .FirstOrDefault(signature => signature.GetElementsByTagName("Reference").Cast<XmlElement>()
                    .Any(refXml => refXml.GetAttribute("URI") == "#" + referenceId));
        }

        public static string GetPublicKeyBase64(this X509Certificate2 certificate)
        {
            // Encodes RawData, the full DER-encoded certificate, not just its public key.
            return Convert.ToBase64String(certificate.RawData);
        }

        #endregion
    }
}
