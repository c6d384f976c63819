/*
 * Holds one directory attribute in XML form: the name goes in the name attribute, and each textual
 * value becomes a value item inside values. Binary values are filtered out before they get here.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

using NLog;
using HttpUtils;

namespace TordalorHttpCfg
{
    [Serializable]
    public class AdAttribute
    {
        [XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
        public string Name;

        [XmlArray("values", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("value", Form = XmlSchemaForm.Unqualified)]
        public Value[] ValuesCollection;
    }
}
