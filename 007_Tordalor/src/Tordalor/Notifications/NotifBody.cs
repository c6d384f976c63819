/*
 * XML shapes, mapped by XmlSerializer attributes, for notification bodies and contact-info
 * payloads. CommonNotifBody is the "notif" root: a notifType attribute plus optional children for
 * presence, async result and contact list, each omitted when null. In the nested classes, strings,
 * bools and ints map to attributes, and arrays map to repeated or wrapped elements. The notifier
 * fills the contact-info classes from presence data.
 */
using System;
using System.Xml.Serialization;
using HttpUtils;


namespace Tordalor.Notifications
{
    /// <summary>
    /// Namespace null keeps the root unqualified. A body carries only its non-null children, and
    /// SendAsyncResultNotif fills just asyncResult.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("notif", Namespace = null, IsNullable = false)]
    [System.Serializable]
    public class CommonNotifBody
    {
        [XmlAttributeAttribute("notifType", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public NotifType NotifType;

        [XmlElementAttribute("presenceNotifs", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public TargetPresenceArrayRsp TargetPresenceArrayRsp;

        [XmlElementAttribute("asyncResult", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public AsyncUserResult AsyncUserResult;

        [XmlElementAttribute("contactList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ContactListNotif ContactListNotif;
    }

    [System.Serializable]
    public class TargetPresenceElement
    {
        [XmlAttributeAttribute("target", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Target;

        [XmlAttributeAttribute("availability", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Availability;

        [XmlAttributeAttribute("activityToken", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ActivityToken;
    }

    [System.Serializable]
    public class TargetPresenceArrayRsp
    {
        /// <summary>
        /// XmlElement on an array writes one presence element per item directly inside
        /// presenceNotifs, with no wrapper, unlike the XmlArray members below.
        /// </summary>
        [XmlElement("presence", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public TargetPresenceElement[] TargetPresenceArray;

        [XmlAttributeAttribute("contextTag", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ContextTag { get; set; }
    }

    [System.Serializable]
    public class ContactNotif
    {
        [XmlAttribute("operation", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PublishOperation;

        [XmlAttribute("uri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Uri;

        /// <summary>
        /// Several group ids are carried in this one string attribute; nothing here checks its
        /// format.
        /// </summary>
        [XmlAttribute("groupIds", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string GroupIds;
    }

    [System.Serializable]
    public class GroupNotif
    {
        /// <summary>
        /// Value-type attributes are always written, so id appears even when it is 0.
        /// </summary>
        [XmlAttribute("id", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Id;

        [XmlAttribute("name", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Name;
    }

    [System.Serializable]
    public class ContactListNotif
    {
        [XmlAttribute("user", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string User;

        /// <summary>
        /// Written as "true" or "false" and always present, unlike the string attributes, which are
        /// dropped when null.
        /// </summary>
        [XmlAttribute("fullNotif", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool FullNotification;

        [XmlAttribute("serial", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int SerialNum;

        /// <summary>
        /// Written as a contacts wrapper holding one contact element per item; a null array leaves
        /// out the wrapper.
        /// </summary>
        [XmlArray("contacts", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("contact", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ContactNotif[] contacts;

        [XmlArray("groups", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("group", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public GroupNotif[] groups;
    }

    [System.Serializable]
    public class AsyncUserResult
    {
        [XmlAttribute("stat", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public HttpUtils.ResponseStatus ResponseStatus;

        [XmlAttribute("method", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ReqMethod;

        [XmlAttribute("reqId", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ReqId;

        [XmlAttribute("user", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string User;

        /// <summary>
        /// Null for OK results such as the one RpvTerminated sends, so the err attribute is then
        /// left out.
        /// </summary>
        [XmlAttribute("err", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Error;
    }

    [System.Serializable]
    public class NoteNotif
    {
        [XmlAttribute("message", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Message { get; set; }

        /// <summary>
        /// Holds the note type's ToString text, set by ContactInfoNotifItem.
        /// </summary>
        [XmlAttribute("noteType", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string NoteType { get; set; }
    }

    [System.Serializable]
    public class PhysicalAddressNotif
    {
        [XmlAttribute("addressType", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AddressType { get; set; }

        [XmlAttribute("street", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Street { get; set; }

        [XmlAttribute("cityCode", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string CityCode { get; set; }

        [XmlAttribute("state", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string State { get; set; }

        [XmlAttribute("zipCode", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ZipCode { get; set; }

        [XmlAttribute("country", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Country { get; set; }
    }

    [System.Serializable]
    public class ContactCardNotif
    {
        /// <summary>
        /// Ticks of the newest "contactCard" category publish time, 0 when none was found.
        /// </summary>
        [XmlAttribute("latestPublishTicks", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long LatestPublishTicks { get; set; }

        [XmlAttribute("company", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Company { get; set; }

        [XmlAttribute("department", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Department { get; set; }

        [XmlAttribute("description", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Description { get; set; }

        [XmlAttribute("displayName", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DisplayName { get; set; }

        [XmlAttribute("emailAddress", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string EmailAddress { get; set; }

        [XmlAttribute("iconUri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string IconUri { get; set; }

        [XmlAttribute("isAllowedToShowPhoto", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool IsAllowedToShowPhoto { get; set; }

        [XmlAttribute("isAutomatedService", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool IsAutomatedService { get; set; }

        [XmlAttribute("jobTitle", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string JobTitle { get; set; }

        [XmlAttribute("officeLocation", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string OfficeLocation { get; set; }

        [XmlAttribute("personalWebUrl", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PersonalWebUrl { get; set; }

        /// <summary>
        /// Wrapped in phoneNumbers; null when the source card had no numbers.
        /// </summary>
        [XmlArray("phoneNumbers", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("phoneNumber", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PhoneNumberNotif[] PhoneNumbers { get; set; }

        [XmlAttribute("photoHashValue", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PhotoHashValue { get; set; }

        [XmlAttribute("photoUri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PhotoUri { get; set; }

        /// <summary>
        /// A child element rather than an attribute; null and left out when the card had no
        /// address.
        /// </summary>
        [XmlElement("physicalAddress", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PhysicalAddressNotif PhysicalAddress { get; set; }

        [XmlAttribute("presentityType", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PresentityType { get; set; }
    }

    [System.Serializable]
    public class ContactInfoNotif
    {
        [XmlAttribute("contactUri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ContactUri { get; set; }

        [XmlElement("contactCard", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ContactCardNotif ContactCard { get; set; }

        [XmlElement("outOfOfficeNote", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public NoteNotif OutOfOfficeNote { get; set; }

        [XmlElement("personalNote", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public NoteNotif PersonalNote { get; set; }

        /// <summary>
        /// A public field rather than a property, but it is still written as an attribute and is
        /// always present.
        /// </summary>
        [XmlAttribute("isSameEnterprise", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool IsSameEnterprise;
    }

    [System.Serializable]
    public class ContactInfoNotifList
    {
        [XmlAttribute("user", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string User { get; set; }

        /// <summary>
        /// Unlike the other names here these start with a capital: a ContactInfos wrapper holding
        /// one ContactInfo element per item.
        /// </summary>
        [XmlArray("ContactInfos", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("ContactInfo", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ContactInfoNotif[] contactInfoNotifs { get; set; }

        /// <summary>
        /// The contact-info sender replaces null with "", so this attribute is always present in
        /// those notifications.
        /// </summary>
        [XmlAttribute("contextTag", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ContextTag { get; set; }
    }
}
