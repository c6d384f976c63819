/*
 * Passes license information through as a single raw XML string in the rawXml attribute.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]
    public class HaspLicenseInfo
    {
        [XmlAttribute("rawXml", Form = XmlSchemaForm.Unqualified)]
        public String RawXml;
    }
}
