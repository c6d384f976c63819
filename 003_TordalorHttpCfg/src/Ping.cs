/*
 * Answers a ping request, with its text in the result attribute.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]
    public class Ping
    {
        [XmlAttribute("result", Form = XmlSchemaForm.Unqualified)]
        public string Result;
    }
}
