/*
 * Numeric error codes that the XML responder reports with server error responses, one per failure
 * case of each request handler. The codes run consecutively from 1001 through 1044 with no gaps or
 * repeats. Within a handler, missing-parameter codes come first, then invalid-value codes, then
 * the general failure code, where the handler has each kind.
 */
namespace Tordalor.PresenceApi.XmlResponderErrors
{
    /// <summary>
    ///  Errors to be reported with the xml respoder server error responses count
    /// </summary>
    public static class XmlRespErrors
    {
        /// <summary>
        /// Subscribe codes 1001 to 1003 cover missing parameters, an invalid target and a general
        /// failure, the same pattern used by unsubscribe at 1004 to 1006.
        /// </summary>
        public static int MissingParamsSubscribeHandler = 1001;

        public static int InvalidTargetSubscribeHandler = 1002;

        public static int FailSubscribeHandle = 1003;

        public static int MissingParamsUnsubscribeHandler = 1004;

        public static int InvalidTargetUnsubscribeHandler = 1005;

        public static int FailDeletingSubscribeHandle = 1006;

        public static int MissingParamsRegisterHandler = 1007;

        public static int InvalidDisableIMRegisterHandler = 1008;

        public static int FailRegisterHandler = 1009;

        /// <summary>
        /// Unregister has only a missing-parameters code, with no failure code of its own.
        /// </summary>
        public static int MissingParamsUnregisterHandler = 1010;

        public static int MissingParamsTerminateHandler = 1011;

        public static int FailTerminateHandler = 1012;

        public static int MissingParamsGetContactList = 1013;

        public static int FailGetContactList = 1014;

        /// <summary>
        /// Publish has five codes: missing parameters, a missing phone URI in a call, a missing
        /// phone URI in a conference, invalid availability and general failure.
        /// </summary>
        public static int MissingParamsPublishHandler = 1015;

        public static int MissingPhoneUriInACallPublishHandler = 1016;

        public static int MissingPhoneUriInAConferencePublishHandler = 1017;

        public static int InvalidAvailabilityPublishHandler = 1018;

        public static int FailPublishHandler = 1019;

        public static int MissingParamsSendInstantMessageHandler = 1020;

        public static int InvalidNotifyOnSuccessSendInstantMessageHandler = 1021;

        public static int FailSendInstantMessageHandler = 1022;

        public static int MissingParamsSubscribeContactInfo = 1023;

        public static int FailSubscribeContactInfo = 1024;

        public static int MissingParamsUnsubscribeContactInfo = 1025;

        public static int FailUnsubscribeContactInfo = 1026;

        /// <summary>
        /// Codes 1027 to 1029 are failure-only, with no missing-parameter counterpart.
        /// </summary>
        public static int FailDbgGetEndpointInfo = 1027;

        public static int FailDbgGetAppEndpointInfo = 1028;

        public static int FailGetLicenseInfo = 1029;

        public static int MissingParamsGetContactInfo = 1030;

        public static int FailGetContactInfo = 1031;

        public static int MissingParamsGetPresenceHandler = 1032;

        public static int InvalidTargetGetPresenceHandler = 1033;

        public static int FailGetPresenceHandle = 1034;

        public static int MissingParamsSetWakeupNotifEnable = 1035;

        public static int FailSetWakeupNotifEnable = 1036;

        /// <summary>
        /// Setting call forwarding distinguishes an invalid mode from an invalid value, giving four
        /// codes, 1037 to 1040.
        /// </summary>
        public static int MissingParamsSetCallForwardingHandler = 1037;

        public static int InvalidModeSetCallForwardingHandler = 1038;

        public static int InvalidValueSetCallForwardingHandler = 1039;

        public static int FailSetCallForwardingHandler = 1040;

        public static int FailGetCallForwardingHandler = 1041;

        /// <summary>
        /// The last three codes, 1042 to 1044, cover the personal note and out-of-office handlers
        /// and report failure only.
        /// </summary>
        public static int FauilSetPersonalNoteHandler = 1042;

        public static int FailGetPersonalNoteHandler = 1043;

        public static int FailGetOutOfOfficeHandler = 1044;
    }
}
