/*
 * Loads an XML stream, optionally checks its schema and signature through a shared
 * XmlSchemaValidator, then deserializes the single element with the configured tag name into T.
 * The steps run in a fixed order: configuration check, load, schema, signature presence, signature
 * check, deserialize.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Unity.Licensing.EntitlementResolver.Xml
{
    /// <summary>
    /// This class uses a <see cref="XmlSchemaValidator"/> based digital signature validation and schema validation to validate and deserialize an xml file.
    /// </summary>
    /// <typeparam name="T">The type to validate and to deserialize into.</typeparam>
    public class XmlReader<T> where T: class
    {
        readonly XmlSchemaValidator m_Validator;
        readonly string m_XmlTagName;

        /// <summary>
        /// Creates the an instance of the reader. Only create one reader per type that shares the same validation mechanisms. Multiple instances shouldn't be needed.
        /// </summary>
        /// <param name="validator">The validator to use. This can only be passed in on creation of the reader.</param>
        /// <param name="xmlTagName">The xml file tag name to look for when deserializing the object.</param>
        public XmlReader(XmlSchemaValidator validator, string xmlTagName)
        {
            m_XmlTagName = xmlTagName;
            m_Validator = validator;
        }

        /// <summary>
        /// Validates and deserializes the xml file into memory.
        /// </summary>
        /// <param name="stream">The stream to consume.</param>
        /// <param name="requireSignature">Whether to return the object as is or perform validation. False values aren't recommended unless you already verify the signature of the license not just store and retrieve it.</param>
        /// <param name="validateSchema">Normally the signature validation is enough to determine the validity of a license. But this can be turned off, because for legacy licenses the schema doesn't match and DateTime issues can occur if precautions in regards to specific run time configurations aren't taken to make it possible.</param>
        /// <returns>The deserialized object.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public T Read(Stream stream, bool requireSignature, bool validateSchema)
        {
            // Fails before reading the stream when a signature is required but the validator has
            // no trusted certificate.
            if (requireSignature && !m_Validator.CanValidateSignature)
                throw new InvalidOperationException("Incomplete configuration for the validator. Missing signing certificate");

            // Setting XmlResolver to null stops external resources such as DTDs or entities from
            // being fetched while loading.
            var licenseDocument = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
            licenseDocument.Load(stream);
            
            if (validateSchema)
                m_Validator.ValidateSchema(licenseDocument);

            // Checked first so that an unsigned document reports a missing Signature node; only
            // direct children of the root element count.
            if (requireSignature && !licenseDocument.HasSignatureElement())
                throw new InvalidOperationException("Missing Signature node");

            if (requireSignature)
                m_Validator.ValidateSignature(licenseDocument);

            // Single throws when the tag is absent or appears more than once, so exactly one
            // element must carry m_XmlTagName.
            return licenseDocument.ParseTag<T>(m_XmlTagName).Single();
        }
    }
}
