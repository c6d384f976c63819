using System.Xml.Serialization;

namespace Tordalor.PresenceApi.Serialization
{
    /// <summary>
    /// One mode (text, voice, video...) of a device's capabilities, from device.xsd: whether the
    /// endpoint renders, captures and publishes it. Each flag is written only when its
    /// *Specified twin is set.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/2006/09/sip/device")]
    public class capabilityType
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool render { get; set; }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool renderSpecified { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool capture { get; set; }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool captureSpecified { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool publish { get; set; }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool publishSpecified { get; set; }
    }
}
