namespace Unity.Licensing.EntitlementResolver.License.Xml.Schema
{
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("LicenseSigningDelegation", Namespace="", AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("LicenseSigningDelegation", Namespace="")]
    public partial class LicenseSigningDelegation {
        
        [XmlElement("SigningDelegation")]
        public SigningDelegation SigningDelegation { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Signature", Namespace="http://www.w3.org/2000/09/xmldsig#")]
        public SignatureType Signature { get; set; }
    }
}
