namespace Tordalor.Notifications
{
    using System;
    using System.Xml.Schema;
    using System.Xml.Serialization;


    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("notif", Namespace = null, IsNullable = false)]
    [Serializable()]
    public partial class NotifBody : CommonNotifBody
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("terminatedTargets", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlArrayItemAttribute("terminatedTarget", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public TerminatedTarget[] TerminatedTargets;


   
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("userInfo", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public UserInfoRsp UserInfo;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("instantMessageReceived", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public InstantMessageReceivedNotif InstantMessageReceivedNotif;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("contactInfoNotif", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ContactInfoNotifList ContactInfoNotifList;






    }
    /// <remarks/>
    [Serializable()]
    public partial class UserInfoRsp
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("user", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string User;
    }



    /// <remarks/>
    [Serializable()]
    public partial class TerminatedTarget
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("target", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Target;
    }
    /// <remarks/>
    [Serializable()]
    public partial class InstantMessageReceivedNotif
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("dest", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ToUser;


        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("sender", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string MessageOriginator;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("displayName", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DisplayName;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("text", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string MessageText;

    }


    /// <remarks/>
    [Serializable()]
    public class PhoneNumberNotif
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("uri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Uri { get; set; }
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("displayString", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DisplayString{ get; set; }
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("phoneType", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PhoneType { get; set; }
    }







    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("rsp", Namespace = null, IsNullable = false)]
    [Serializable()]
    public partial class PresenceApiResponse : CommonPresenceApiResponse
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ping", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Ping Ping;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("cachedPresences", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public TargetPresenceArrayRsp TargetPresenceArrayRsp;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("registeredUser", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public UserInfoRsp UserRegisteredRsp;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("unregisteredUser", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public UserInfoRsp UserUnregisteredRsp;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("dbgUserEndpointStateArray", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlArrayItemAttribute("dbgUserEndpointState", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DbgUserEndpointInfo[] DbgUserEndpointInfoArray;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("dbgAppEndpointInfo", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DbgAppEndpointInfo DbgAppEndpointInfo;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("callForwardingInfo", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public GetCallForwardingInfoRsp GetCallForwardingInfo;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("personalNote", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public GetPersonalNoteRsp GetPersonalNoteRsp;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("outOfOfficeNote", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public GetOutOfOfficeNoteRsp GetOutOfOfficeNoteRsp;

    }


 
    /// <remarks/>
   [Serializable()]
    public partial class Ping
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("result", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Result;
    }



    /// <remarks/>
    [Serializable()]
    public partial class DbgUserEndpointInfo
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("user", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string User;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("state", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string State;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("localOwnerPresenceState", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string LocalOwnerPresenceState;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("RpvTargetsCurrent", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int RpvTargetsCurrent;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("counters", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DbgUserEndpointCounters DbgUserEndpointCounters;
    }

    /// <remarks/>
    [Serializable()]
    public partial class DbgUserEndpointCounters
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("publishSentOk", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int PublishSentOk;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("publishEndOk", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int PublishEndOk;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("publishEndErr", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int PublishEndErr;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("cgsSubscribeSent", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int CgsSubscribeSent;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("cgsSubscribeEndOk", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int CgsSubscribeEndOk;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("cgsSubscribeEndErr", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int CgsSubscribeEndErr;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("cgsRefreshSent", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int CgsRefreshSent;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("cgsRefreshEndOk", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int CgsRefreshEndOk;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("cgsRefreshEndErr", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int CgsRefreshEndErr;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("RpvTargetsSubscribeReq", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int RpvTargetsSubscribeReq;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("RpvTargetsUnsubscribeReq", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int RpvTargetsUnsubscribeReq;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("rpvTargetSubscribingState", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int RpvTargetSubscribingState;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("rpvTargetSubscribedState", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int RpvTargetSubscribedState;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("rpvTargetTerminated", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int RpvTargetTerminated;
    }

    /// <remarks/>
    [Serializable()]
    public partial class DbgTargetPresenceItem
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("target", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Target;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("presenceState", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PresenceState;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("activityToken", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ActivityToken;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("updateTime", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string UpdateTime;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("subscriptionState", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string SubscriptionState;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("subscriptionStateTime", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string SubscriptionStateTime;
    }

    /// <remarks/>
    [Serializable()]
    public partial class DbgAppEndpointInfo
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("state", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string State;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("dbgTargets", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlArrayItemAttribute("dbgTarget", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DbgTargetPresenceItem[] DbgTargetPresenceItemArray;
    }





    /// <remarks/>
   [Serializable()]
    public partial class GetCallForwardingInfoRsp
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("user", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string User;
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("mode", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Mode;
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("target", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Target;
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("waitBeforeForward", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int WaitBeforeForward;
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("workHoursOnly", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool WorkHoursOnly;
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("sendToVoiceMaile", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int SendToVoiceMaile;


    }

    /// <remarks/>
    [Serializable()]
    public partial class GetPersonalNoteRsp
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("message", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Meassage;
    }

    /// <remarks/>
    [Serializable()]
    public partial class GetOutOfOfficeNoteRsp
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("message", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Meassage;
    }
}
