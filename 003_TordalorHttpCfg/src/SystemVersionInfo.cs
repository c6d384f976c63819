/*
 * XML shapes for a list of component name and version pairs. They are written as componentVersion
 * items inside the componentsVersion element of systemVersionInfo.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]    

    public class ComponentVersionInfo
    {
        [XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
        public String Name;

        [XmlAttribute("version", Form = XmlSchemaForm.Unqualified)]
        public String Version;

    }

    [Serializable]
    public class SystemVersionInfo
    {
        [XmlArray("componentsVersion", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("componentVersion", Form = XmlSchemaForm.Unqualified)]
        public ComponentVersionInfo[] compVersionList;
    }
}
