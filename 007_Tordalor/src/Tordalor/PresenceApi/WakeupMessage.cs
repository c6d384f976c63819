/*
 * Defines the XML shape of the wake-up chat stanza: a message root with unqualified from, type and
 * to attributes and a single body element, serialized by ImFsSender.
 */
using System;
using System.Xml.Serialization;

namespace Tordalor.PresenceApi
{
    [Serializable]
    [XmlRootAttribute("message", Namespace = null, IsNullable = false)]
    public class WakeupMessage
    {
        [XmlAttribute("from", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string From;
        [XmlAttribute("type", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Type;
        [XmlAttribute("to", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string To;

        [XmlElement("body", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Body;
    }
}
