/*
 * XML "rsp" response extending Response, with an optional getContactList element whose result
 * attribute is read as a raw string.
 */
using System;
using System.Xml.Serialization;
using HttpUtils;

namespace Tordalor.Notifications
{
    [System.Xml.Serialization.XmlRootAttribute("rsp", Namespace = null, IsNullable = false)]
    [System.Serializable]
    public class CommonPresenceApiResponse : Response
    {
        [XmlElementAttribute("getContactList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public GetContactList GetContactList;
    }

    [System.Serializable]
    public class GetContactList
    {
        [XmlAttributeAttribute("result", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Result;
    }
}
