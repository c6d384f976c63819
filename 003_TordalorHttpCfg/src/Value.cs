/*
 * Text of one attribute value, written as the data attribute of a value element.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]
    public class Value
    {
        [XmlAttribute("data", Form = XmlSchemaForm.Unqualified)]
        public String data;
    }
}
