/*
 * Describes the application in the appDetails element. Name, description, version and the
 * TordalorSystemType enum are all written as attributes, and XmlSerializer writes the enum as its
 * member name.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]
    public class AppDetails
    {
        [XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
        public string Name;

        [XmlAttribute("description", Form = XmlSchemaForm.Unqualified)]
        public string Description;

        [XmlAttribute("version", Form = XmlSchemaForm.Unqualified)]
        public string Version;

        [XmlAttribute("tordalorSystemType", Form = XmlSchemaForm.Unqualified)]
        public TordalorSystemType TordalorSystemType;
    }
}
