using System.Xml.Serialization;

namespace Tordalor.PresenceApi.Serialization
{
    /// <summary>
    /// The routing schema's root (a user's call-routing rules), as CallForwardingInfo reads and
    /// writes it: a preamble of flags, waits and target lists.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "routing-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    [System.Xml.Serialization.XmlRootAttribute("routing", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing", IsNullable = false)]
    public class routingtype
    {
        public preambletype preamble { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string minSupportedClientVersion { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "preamble-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class preambletype
    {
        /// <summary>flagstype, waittype and listtype items, in document order.</summary>
        [System.Xml.Serialization.XmlElementAttribute("flags", typeof(flagstype))]
        [System.Xml.Serialization.XmlElementAttribute("wait", typeof(waittype))]
        [System.Xml.Serialization.XmlElementAttribute("list", typeof(listtype))]
        public object[] Items { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "flags-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class flagstype
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name { get; set; }

        /// <summary>A space-separated list attribute: each word is one element.</summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string[] value { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "list-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class listtype
    {
        [System.Xml.Serialization.XmlElementAttribute("target")]
        public targettype[] target { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "target-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
    public class targettype
    {
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "anyURI")]
        public string uri { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string application { get; set; }
    }
}
