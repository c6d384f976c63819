using System;
using System.Xml;
using System.Xml.Serialization;

// This code is for the requests/responses serialization.

namespace HttpUtils
{
    // remember that classes used by the XmlSerializer need to have implicit empty constructors

    // response template
    // NOTE : xmlns="" suppresses all namespace attributes - xml uses the default namespace for the tags
    // NOTE : IMPORTANT - the xml attribute and element names must be suffixed with their form attribute (e.g. form="unqualified")

    [Serializable]
    [XmlRoot("rsp", Namespace = null, IsNullable = false)]
    public class Response
    {
        /// <summary>
        /// Written as an attribute using the XmlEnum names, e.g. stat="ok".
        /// </summary>
        [XmlAttribute("stat", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public ResponseStatus Status;
        /// <summary>
        /// A null Error is omitted, so a success reply carries no err element.
        /// </summary>
        [XmlElement("err", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public ResponseError Error;
    }

    [Serializable]
    public class ResponseError
    {
        [XmlAttribute("code", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]    public int Code;
        [XmlAttribute("msg", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]     public string Message;
    }

    // Status - ok/failed
    public enum ResponseStatus
    {
        /// <summary>
        /// As the first member this is the default, so a Response whose Status is never set
        /// serializes as stat="unknown".
        /// </summary>
        [XmlEnum("unknown")]    Unknown,
        [XmlEnum("ok")]         OK,
        [XmlEnum("fail")]       Failed,
    }
}
