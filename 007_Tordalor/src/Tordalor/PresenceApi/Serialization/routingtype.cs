using System.Xml.Serialization;

namespace Tordalor.PresenceApi.Serialization
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "routing-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    [System.Xml.Serialization.XmlRootAttribute("routing", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing", IsNullable = false)]
    public class routingtype
    {
        private preambletype preambleField;

        private string nameField;

        private string versionField;

        private string minSupportedClientVersionField;

        public preambletype preamble
        {
            get { return this.preambleField; }
            set { this.preambleField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get { return this.nameField; }
            set { this.nameField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version
        {
            get { return this.versionField; }
            set { this.versionField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string minSupportedClientVersion
        {
            get { return this.minSupportedClientVersionField; }
            set { this.minSupportedClientVersionField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "preamble-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class preambletype
    {
        private object[] itemsField;

        [System.Xml.Serialization.XmlElementAttribute("flags", typeof(flagstype))]
        [System.Xml.Serialization.XmlElementAttribute("wait", typeof(waittype))]
        [System.Xml.Serialization.XmlElementAttribute("list", typeof(listtype))]
        public object[] Items
        {
            get { return this.itemsField; }
            set { this.itemsField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "flags-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class flagstype
    {
        private string nameField;

        private string[] valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get { return this.nameField; }
            set { this.nameField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string[] value
        {
            get { return this.valueField; }
            set { this.valueField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "list-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class listtype
    {
        private targettype[] targetField;

        private string nameField;

        [System.Xml.Serialization.XmlElementAttribute("target")]
        public targettype[] target
        {
            get { return this.targetField; }
            set { this.targetField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get { return this.nameField; }
            set { this.nameField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "target-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class targettype
    {
        private string uriField;

        private string applicationField;

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "anyURI")]
        public string uri
        {
            get { return this.uriField; }
            set { this.uriField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string application
        {
            get { return this.applicationField; }
            set { this.applicationField = value; }
        }
    }
}
