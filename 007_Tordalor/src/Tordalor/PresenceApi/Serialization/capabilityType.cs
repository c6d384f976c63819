using System.Xml.Serialization;

namespace Tordalor.PresenceApi.Serialization
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/device")]
    public partial class capabilityType {
        
        private bool renderField;
        
        private bool renderFieldSpecified;
        
        private bool captureField;
        
        private bool captureFieldSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool render {
            get {
                return this.renderField;
            }
            set {
                this.renderField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool renderSpecified {
            get {
                return this.renderFieldSpecified;
            }
            set {
                this.renderFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool capture {
            get {
                return this.captureField;
            }
            set {
                this.captureField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool captureSpecified {
            get {
                return this.captureFieldSpecified;
            }
            set {
                this.captureFieldSpecified = value;
            }
        }
    }
}
