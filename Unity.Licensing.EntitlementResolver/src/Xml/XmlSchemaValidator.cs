/*
 * Base class for validators that pair XML schema checks with signature checks against one trusted
 * certificate. Schemas added through AddSchema are applied to each document, and then a subclass's
 * TryValidateModel applies its own structural rules. Signature validation finds the Id of the
 * first element named by SignedTagName. It passes that Id, the trusted certificate and the
 * AllowDelegation setting to the XmlExtensions signature check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Xml
{
    /// <summary>
    /// This abstract class is inherited by other validators to provide a strongly named interface to the underlying XML schema validation and XML signature validation logic. This validator also contains the logic to validate canonical logic.
    /// </summary>
    public abstract class XmlSchemaValidator
    {
        /// <summary>
        /// Applied in insertion order to every document passed to ValidateSchema.
        /// </summary>
        readonly List<XmlSchema> m_XmlSchemas = new List<XmlSchema>();

        /// <summary>
        /// The certificate that XML files will be checked against. The trusted certificate should be either a valid chain of certificates or a valid delegate certificate.
        /// </summary>
        internal X509Certificate2 TrustedCertificate { get; }
        
        /// <summary>
        /// Whether or not signing delegates should be allowed during digital signature validation. For legacy reasons this is always set to false. For newer licenses and other xml files, especially log files, this will be true.
        /// </summary>
        public bool AllowDelegation { get; set; }

        /// <summary>
        /// Used to create an instance of the validator.
        /// </summary>
        /// <param name="trustedCertificate">The certificate to trust.</param>
        protected XmlSchemaValidator(X509Certificate2 trustedCertificate)
        {
            // May be null; CanValidateSignature then reports false, and ValidateSignature throws
            // from the extension method.
            TrustedCertificate = trustedCertificate;
            AllowDelegation = false;
        }
        
        /// <summary>
        /// Whether or not the trusted certificate has been provided. This prevents the signature validation step from running.
        /// </summary>
        public bool CanValidateSignature => TrustedCertificate != null;

        /// <summary>
        /// Adds an <see cref="XmlSchema"/>.
        /// Schemas are used to verify the contents, and in the case of license files, how to properly interpret each node.
        /// </summary>
        /// <param name="schema">Schema to add.</param>
        public void AddSchema(XmlSchema schema) => m_XmlSchemas.Add(schema);

        /// <summary>
        /// Validates the XML document using xml schema validation.
        /// </summary>
        /// <param name="xmlDoc">The document to validate.</param>
        /// <exception cref="InvalidDataException">Thrown if the schema validation fails.</exception>
        public void ValidateSchema(XmlDocument xmlDoc)
        {
            // Schemas are added to the document's own schema set, so the document keeps them after
            // this call.
            foreach (var schema in m_XmlSchemas)
                xmlDoc.Schemas.Add(schema);

            // The handler rethrows the first validation event, warnings included, so a schema
            // problem surfaces as that event's exception and the model check never runs.
            xmlDoc.Validate((sender, e) => throw e.Exception);
            
            // Runs only after the document has passed the schemas, so subclasses can rely on a
            // schema-valid structure.
            if (!TryValidateModel(xmlDoc, out var errorMessage))
                throw new InvalidDataException(errorMessage);
        }

        //Library Methods

        /// <summary>
        /// This returns the XML tag name, as a string, that holds all the data of the license. 
        /// </summary>
        protected abstract string SignedTagName { get; }

        /// <summary>
        /// This method is used to set a reference ID for a node containing a specific segment of XML, used to sign the document and compare it to the signature that was provided in the document.
        /// </summary>
        /// <param name="xmlDoc">The XML document that is being examined for an id in the tag referenced by <see cref="SignedTagName"/>.</param>
        /// <returns>The identified value associated with the internal node referenced by <see cref="SignedTagName"/>.</returns>
        protected virtual string GetSignatureReferenceId(XmlDocument xmlDoc)
        {
            // local-name() ignores namespace prefixes; the first matching element that has an Id
            // attribute wins, and null is returned when there is none.
            return xmlDoc.SelectSingleNode("//*[local-name()='" + SignedTagName + "'][@Id]")?.Attributes? ["Id"].Value;
        }

        /// <summary>
        /// Override this method to validate any custom schema validation logic.
        /// </summary>
        /// <param name="xmlDoc">The document being validated.</param>
        /// <param name="errorMessage">A reason why the validation failed.</param>
        /// <returns></returns>
        protected abstract bool TryValidateModel(XmlDocument xmlDoc, out string errorMessage);

        /// <summary>
        /// Validates the signature and throws an exception if the signature is not valid for this document.
        /// </summary>
        /// <param name="xmlDoc">The document to be checked for the digital signature, then validated.</param>
        /// <exception cref="InvalidDataException">Thrown if the validation fails for any reason. See the inner exception.</exception>
        public void ValidateSignature(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
                throw new ArgumentNullException(nameof(xmlDoc));

            // The reference ID is looked up per document, so each document is verified against the
            // Id its own signed element carries.
            xmlDoc.ValidateSignature(TrustedCertificate, AllowDelegation, GetSignatureReferenceId(xmlDoc));
        }
    }
}
