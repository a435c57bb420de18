namespace Unity.Licensing.EntitlementResolver.License.Xml.Schema
{
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Collections;
    using System.Xml.Schema;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("SigningDelegation", Namespace="")]
    public partial class SigningDelegation : ServerRegistrationRequest, IContextBoundData {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("OrganizationId")]
        public string OrganizationId {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("DelegationStart", DataType="dateTime")]
        public System.DateTime DelegationStart {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("DelegationEnd", DataType="dateTime")]
        public System.DateTime DelegationEnd {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Id")]
        public string Id { get; set; }

        /// <remarks/>
        public string Identifier {
            get {
                return Id;
            }
        }

        /// <remarks/>
        public IEnumerable<KeyValuePair<string, string>> RequiredContext
        {
            get { return Context.Identifiers.ToDictionary(x => x.Type, x => Unity.Licensing.Platform.CommonUtils.FormatXmlUnEscape(x.Id)); }
        }

        /// <remarks/>
        public DateTime? ValidFrom {
            get { return DelegationStart; }
        }

        /// <remarks/>
        public DateTime? ValidTo {
            get { return DelegationEnd; }
        }

        /// <summary>
        /// Path for deprecated licenses.  Signing delegations have no path, so always return null.
        /// </summary>
        public string Path { get; }
    }
}
