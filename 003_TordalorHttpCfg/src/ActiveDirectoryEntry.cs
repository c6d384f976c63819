/*
 * Holds one search hit in XML form: its ADsPath goes in the dn attribute, and its attributes
 * appear as attr items inside attrs, as filled by ActiveDirectoryEntries.SetResults.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

using NLog;
using HttpUtils;

namespace TordalorHttpCfg
{
    [Serializable]
    public class ActiveDirectoryEntry
    {
        [XmlAttribute("dn", Form = XmlSchemaForm.Unqualified)]
        public string Dn;

        [XmlArray("attrs", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("attr", Form = XmlSchemaForm.Unqualified)]
        public AdAttribute[] AdAttributeCollection;
    }
}
