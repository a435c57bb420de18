namespace Unity.Licensing.EntitlementResolver.License.Xml.Schema
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Xml;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("root", Namespace="", AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("root", Namespace="")]
    public partial class Root {
        
        [XmlElement("License")]
        public License License { get; set; }
        
        [XmlElement("SigningDelegation")]
        public SigningDelegation SigningDelegation { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Signature", Namespace="http://www.w3.org/2000/09/xmldsig#")]
        public System.Collections.ObjectModel.Collection<SignatureType> Signature
        {
            get
            {
                return this._signature;
            }
            private set
            {
                this._signature = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SignatureSpecified {
            get {
                return this.Signature.Count != 0;
            }
        }
        
        /// <remarks/>
        public Root() {
            this._signature = new System.Collections.ObjectModel.Collection<SignatureType>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<SignatureType> _signature;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("LicenseRevocations", Namespace="", AnonymousType=true)]
    public partial class LicenseRevocations {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Revoke")]
        public System.Collections.ObjectModel.Collection<Revoke> Revoke
        {
            get
            {
                return this._revoke;
            }
            private set
            {
                this._revoke = value;
            }
        }
        
        /// <remarks/>
        public LicenseRevocations() {
            this._revoke = new System.Collections.ObjectModel.Collection<Revoke>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<Revoke> _revoke;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("LicenseEntitlementGroups", Namespace="", AnonymousType=true)]
    public partial class LicenseEntitlementGroups {
        
        [XmlElement("EntitlementGroup")]
        public System.Collections.ObjectModel.Collection<EntitlementGroup> EntitlementGroup {
            get { return this._entitlementGroup; }
            private set { this._entitlementGroup = value; }
        }
        
        /// <remarks/>
        public LicenseEntitlementGroups() {
            this._entitlementGroup = new System.Collections.ObjectModel.Collection<EntitlementGroup>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<EntitlementGroup> _entitlementGroup;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute("License", Namespace="")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class License {
        
        [XmlArray("EntitlementGroups")]
        [XmlArrayItem("EntitlementGroup")]
        public Collection<EntitlementGroup> EntitlementGroups
        {
            get
            {
                return this._entitlementGroups;
            }
            private set
            {
                this._entitlementGroups = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EntitlementGroupsSpecified {
            get {
                return (this.EntitlementGroups.Count != 0);
            }
        }

        /// <remarks/>
        public License()
        {
            this._entitlementGroups = new Collection<EntitlementGroup>();
            this._revocations = new Collection<Revoke>();
        }

        /// <remarks/>
        [XmlArray("Revocations")]
        [XmlArrayItem("Revoke")]
        public Collection<Revoke> Revocations
        {
            get
            {
                return this._revocations;
            }
            private set
            {
                this._revocations = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RevocationsSpecified {
            get {
                return (this.Revocations.Count != 0);
            }
        }
        
        [XmlElement("LeaseToken")]
        public string LeaseToken { get; set; }
        
        /// <remarks/>
        [XmlIgnore]
        private Collection<EntitlementGroup> _entitlementGroups;

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private Collection<Revoke> _revocations;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Id")]
        public string Id { get; set; }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Version")]
        public string Version { get; set; }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private LicenseType _licenseType;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("LicenseType")]
        [System.ComponentModel.DefaultValueAttribute(LicenseType.Assigned)]
        public LicenseType LicenseType {
            get {
                return this._licenseType;
            }
            set {
                this._licenseType = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("EntitlementGroupEntitlements", Namespace="", AnonymousType=true)]
    public partial class EntitlementGroupEntitlements {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Entitlement")]
        public System.Collections.ObjectModel.Collection<Entitlement> Entitlement
        {
            get
            {
                return this._entitlement;
            }
            private set
            {
                this._entitlement = value;
            }
        }
        
        /// <remarks/>
        public EntitlementGroupEntitlements() {
            this._entitlement = new System.Collections.ObjectModel.Collection<Entitlement>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<Entitlement> _entitlement;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("EntitlementGroup", Namespace="")]
    public partial class EntitlementGroup {
        
        [System.Xml.Serialization.XmlArrayAttribute("Entitlements")]
        [System.Xml.Serialization.XmlArrayItemAttribute("Entitlement")]
        public Collection<Entitlement> Entitlements
        {
            get
            {
                return this._entitlements;
            }
            private set
            {
                this._entitlements = value;
            }
        }
        
        /// <remarks/>
        public EntitlementGroup()
        {
            this._entitlements = new Collection<Entitlement>();
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private Collection<Entitlement> _entitlements;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Context")]
        public Context Context { get; set; }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Id")]
        public string Id { get; set; }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Product")]
        public string Product { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("Context", Namespace="")]
    public partial class Context {
        
        [XmlElement("StartDate", DataType="dateTime", IsNullable=true)]
        public DateTime? StartDate { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("EndDate", DataType="dateTime", IsNullable=true)]
        public Nullable<System.DateTime> EndDate {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("UpdateDate", DataType="dateTime", IsNullable=true)]
        public Nullable<System.DateTime> UpdateDate {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool UpdateDateSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArray("Identifiers")]
        [System.Xml.Serialization.XmlArrayItemAttribute("Identifier")]
        public System.Collections.ObjectModel.Collection<Identifier> Identifiers
        {
            get
            {
                return this._identifiers;
            }
            private set
            {
                this._identifiers = value;
            }
        }
        
        /// <remarks/>
        public Context() {
            this._identifiers = new System.Collections.ObjectModel.Collection<Identifier>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<Identifier> _identifiers;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("ContextIdentifiers", Namespace="", AnonymousType=true)]
    public partial class ContextIdentifiers {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Identifier")]
        public System.Collections.ObjectModel.Collection<Identifier> Identifier
        {
            get
            {
                return this._identifier;
            }
            private set
            {
                this._identifier = value;
            }
        }
        
        /// <remarks/>
        public ContextIdentifiers() {
            this._identifier = new System.Collections.ObjectModel.Collection<Identifier>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<Identifier> _identifier;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute("Identifier", Namespace="")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class Identifier {

        [System.Xml.Serialization.XmlAttributeAttribute("Type")]
        public string Type { get; set; }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Id")]
        public string Id { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("Revoke", Namespace="")]
    public partial class Revoke {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Id")]
        public string Id { get; set; }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Reason")]
        public string Reason { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("Entitlement", Namespace="")]
    public partial class Entitlement {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement Any {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Id")]
        public string Id { get; set; }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _count = "1";

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("Count")]
        [System.ComponentModel.DefaultValueAttribute("1")]
        public string Count {
            get {
                return this._count;
            }
            set {
                this._count = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(SigningDelegation))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("ServerRegistrationRequest", Namespace="")]
    public partial class ServerRegistrationRequest {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ServerId")]
        public string ServerId {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Context")]
        public ContextWithoutDates Context {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("DelegatedKey")]
        public string DelegatedKey {
            get;
            set;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("ContextWithoutDates", Namespace="")]
    public partial class ContextWithoutDates {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("Identifiers")]
        [System.Xml.Serialization.XmlArrayItemAttribute("Identifier")]
        public System.Collections.ObjectModel.Collection<Identifier> Identifiers
        {
            get
            {
                return this._identifiers;
            }
            private set
            {
                this._identifiers = value;
            }
        }
        
        /// <remarks/>
        public ContextWithoutDates() {
            this._identifiers = new System.Collections.ObjectModel.Collection<Identifier>();
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<Identifier> _identifiers;
    }  
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.0.349.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute("ContextWithoutDatesIdentifiers", Namespace="", AnonymousType=true)]
    public partial class ContextWithoutDatesIdentifiers {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Identifier")]
        public System.Collections.ObjectModel.Collection<Identifier> Identifier
        {
            get
            {
                return this._identifier;
            }
            private set
            {
                this._identifier = value;
            }
        }
        
        /// <remarks/>
        public ContextWithoutDatesIdentifiers() {
            this._identifier = new System.Collections.ObjectModel.Collection<Identifier>();
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<Identifier> _identifier;
    }
}
