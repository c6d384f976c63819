using System;
using System.Xml.Serialization;
using System.Xml;

namespace Tordalor.PresenceApi.Serialization
{
    #region Types (From device.xsd)

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
    [System.Xml.Serialization.XmlRootAttribute("delimiter", Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes", IsNullable=false)]
    public partial class delimiter {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
    [System.Xml.Serialization.XmlRootAttribute("end", Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes", IsNullable=false)]
    public partial class end {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
    [System.Xml.Serialization.XmlRootAttribute("extension", Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes", IsNullable=false)]
    public partial class extensionType {
        
        private System.Xml.XmlElement[] anyField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/device")]
    [System.Xml.Serialization.XmlRootAttribute("device", Namespace="http://schemas.microsoft.com/2006/09/sip/device", IsNullable=false)]
    public partial class deviceType {
        
        private capabilitiesType[] capabilitiesField;
        
        private System.DateTime timezoneField;
        
        private string machineNameField;
        
        private delimiter[] delimiterField;
        
        private System.Xml.XmlElement[] anyField;
        
        private end endField;
        
        private extensionType extensionField;
        
        private string endpointIdField;
        
        private uint majorVersionField;
        
        private bool majorVersionFieldSpecified;
        
        private uint minorVersionField;
        
        private bool minorVersionFieldSpecified;
        
        private System.Xml.XmlAttribute[] anyAttrField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("capabilities")]
        public capabilitiesType[] capabilities {
            get {
                return this.capabilitiesField;
            }
            set {
                this.capabilitiesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="time")]
        public System.DateTime timezone {
            get {
                return this.timezoneField;
            }
            set {
                this.timezoneField = value;
            }
        }
        
        /// <remarks/>
        public string machineName {
            get {
                return this.machineNameField;
            }
            set {
                this.machineNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("delimiter", Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public delimiter[] delimiter {
            get {
                return this.delimiterField;
            }
            set {
                this.delimiterField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public end end {
            get {
                return this.endField;
            }
            set {
                this.endField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public extensionType extension {
            get {
                return this.extensionField;
            }
            set {
                this.extensionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string endpointId {
            get {
                return this.endpointIdField;
            }
            set {
                this.endpointIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint majorVersion {
            get {
                return this.majorVersionField;
            }
            set {
                this.majorVersionField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool majorVersionSpecified {
            get {
                return this.majorVersionFieldSpecified;
            }
            set {
                this.majorVersionFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint minorVersion {
            get {
                return this.minorVersionField;
            }
            set {
                this.minorVersionField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool minorVersionSpecified {
            get {
                return this.minorVersionFieldSpecified;
            }
            set {
                this.minorVersionFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr {
            get {
                return this.anyAttrField;
            }
            set {
                this.anyAttrField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/device")]
    public partial class capabilitiesType {
        
        private capabilityType[] itemsField;
        
        private ItemsChoiceType[] itemsElementNameField;
        
        private delimiter[] delimiterField;
        
        private System.Xml.XmlElement[] anyField;
        
        private end endField;
        
        private extensionType extensionField;
        
        private string uriField;
        
        private bool preferredField;
        
        private bool preferredFieldSpecified;
        
        private System.Xml.XmlAttribute[] anyAttrField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("CCCP", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("applicationSharing", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("breakthrough", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("calendar", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("containerIntegrity", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("contentNativeFile", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("contentPoll", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("contentPowerPoint", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("contentWhiteboard", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("gifInk", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("isfInk", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("remoteCallControl", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("text", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("ucs", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("video", typeof(capabilityType))]
        [System.Xml.Serialization.XmlElementAttribute("voice", typeof(capabilityType))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemsElementName")]
        public capabilityType[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ItemsElementName")]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemsChoiceType[] ItemsElementName {
            get {
                return this.itemsElementNameField;
            }
            set {
                this.itemsElementNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("delimiter", Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public delimiter[] delimiter {
            get {
                return this.delimiterField;
            }
            set {
                this.delimiterField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any {
            get {
                return this.anyField;
            }
            set {
                this.anyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public end end {
            get {
                return this.endField;
            }
            set {
                this.endField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public extensionType extension {
            get {
                return this.extensionField;
            }
            set {
                this.extensionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string uri {
            get {
                return this.uriField;
            }
            set {
                this.uriField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool preferred {
            get {
                return this.preferredField;
            }
            set {
                this.preferredField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool preferredSpecified {
            get {
                return this.preferredFieldSpecified;
            }
            set {
                this.preferredFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr {
            get {
                return this.anyAttrField;
            }
            set {
                this.anyAttrField = value;
            }
        }
    }

    #endregion
}
