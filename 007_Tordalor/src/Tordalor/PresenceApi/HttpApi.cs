/*
 * Serves presence operations over HTTP. Start reads the listener URL and optional credentials from
 * AppConfig, builds an XmlResponder and registers one handler per key before starting it. Each
 * handler gets the listener context and the query parameters, checks the mandatory ones (most
 * require an http notifUrl), and builds a UserRequest or a list of TargetSubscribeInfo for
 * PresenceApi.UsersData or PresenceApi.TargetsData. Responses go through XmlResponder's static
 * helpers: an XmlRespErrors code for bad input or a failed call, otherwise an empty success or an
 * OK PresenceApiResponse. Stop shuts the responder down only if Start created it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using HttpUtils;
using Tordalor.Notifications;
using XmlRespErrors = Tordalor.PresenceApi.XmlResponderErrors.XmlRespErrors;

namespace Tordalor.PresenceApi
{
    /// <summary>
    /// Translates query parameters into calls on the PresenceApi it is built with. All handlers
    /// share one signature, taking the listener context and the query collection, so each can be
    /// passed straight to XmlResponder.AddHandler.
    /// </summary>
    internal class HttpApi
    {
        /// <summary>
        /// Keys passed to XmlResponder.AddHandler in Start, one per handler method below. Changing
        /// a value changes the key that handler is registered under. Two keys registered with the
        /// same value would both be handed to AddHandler, with whatever effect AddHandler gives
        /// duplicates.
        /// </summary>
        private const string HANDLER_PING = "ping";
        private const string HANDLER_SUBSCRIBE = "subscribe";
        private const string HANDLER_UNSUBSCRIBE = "unsubscribe";
        private const string HANDLER_REGISTER = "register";
        private const string HANDLER_UNREGISTER = "unregister";
        private const string HANDLER_TERMINATE = "terminate";
        private const string HANDLER_GET_CONTACT_LIST = "getContactList";
        private const string HANDLER_PUBLISH = "publish";
        private const string HANDLER_SEND_INSTANT_MESSAGE = "sendIM";
        private const string HANDLER_SUBSCRIBE_CONTACT_INFO = "subscribeContactInfo";
        private const string HANDLER_UNSUBSCRIBE_CONTACT_INFO = "unsubscribeContactInfo";
        private const string HANDLER_DBG_GET_ENDPOINT_INFO = "dbgGetEpInfo";
        private const string HANDLER_DBG_GET_APP_ENDPOINT_INFO = "dbgGetAppEpInfo";
        private const string HANDLER_GET_CONTACT_INFO = "getContactInfo";
        private const string HANDLER_GET_PRESENCE = "getPresence";
        private const string HANDLER_SET_WAKEUP = "setWakeup";
        private const string HANDLER_SET_CALL_FORWARDING = "setCallForwarding";
        private const string HANDLER_GET_CALL_FORWARDING = "getCallForwardingInfo";
        private const string HANDLER_SET_PERSONAL_NOTE = "setPersonalNote";
        private const string HANDLER_GET_PERSONAL_NOTE = "getPersonalNote";
        private const string HANDLER_GET_OUT_OF_OFFICE_NOTE = "getOutOfOfficeNote";
       
        /// <summary>
        /// Null until Start creates it. Stop checks for null, so calling Stop before Start, or
        /// after Start threw during parameter checks, does nothing.
        /// </summary>
        private XmlResponder _xmlResponder;
        /// <summary>
        /// Static, so every HttpApi instance writes to the same class logger; IsValidNotifUrl uses
        /// it because that method is static.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        //-------------------------------------------------------------------------------------------------
        
        public PresenceApi PresenceApi { get; private set; }
        
        //-------------------------------------------------------------------------------------------------
        
        public HttpApi(PresenceApi presenceApi)
        {
            // Handlers reach the users and targets stores only through this property, so it must
            // be set before Start lets requests in.
            PresenceApi = presenceApi;
        }
        
        //-------------------------------------------------------------------------------------------
        
        public void Start()
        {
            // All three values are read once, at start; later changes to AppConfig do not reach a
            // responder that is already running.
            string       presenceApiUrl   = AppConfig.Instance.GeneralConfig.presenceApiUrl;
            string       httpUser  = AppConfig.Instance.GeneralConfig.presenceApiHttpUser;
            string       httpPassword     = AppConfig.Instance.GeneralConfig.presenceApiHttpPassword;

            // Credentials must be given as a pair or not at all. With user "alice" and an empty
            // password the first clause is false, the second true, so Start throws before any
            // responder exists. When both are null or empty, both values are passed to
            // XmlResponder as they are.
            if (string.IsNullOrEmpty(httpUser) && !string.IsNullOrEmpty(httpPassword)
                || !string.IsNullOrEmpty(httpUser) && string.IsNullOrEmpty(httpPassword))
            {
                throw new ArgumentException("Only one of httpApi 'User' and 'Password' specified");
            }

            // The handler keys below are registered on this instance before it is started.
            _xmlResponder = new XmlResponder(presenceApiUrl, httpUser, httpPassword, "method");

            // Registration happens before _xmlResponder.Start so that every key has a handler by
            // the time requests can arrive.
            _xmlResponder.AddHandler(HANDLER_PING, PingHandler);
            _xmlResponder.AddHandler(HANDLER_SUBSCRIBE, SubscribeHandler);
            _xmlResponder.AddHandler(HANDLER_UNSUBSCRIBE, UnsubscribeHandler);
            _xmlResponder.AddHandler(HANDLER_REGISTER, RegisterHandler);
            _xmlResponder.AddHandler(HANDLER_UNREGISTER, UnregisterHandler);
            _xmlResponder.AddHandler(HANDLER_TERMINATE, TerminateHandler);
            _xmlResponder.AddHandler(HANDLER_GET_CONTACT_LIST, GetContactList);
            _xmlResponder.AddHandler(HANDLER_PUBLISH, PublishHandler);
            _xmlResponder.AddHandler(HANDLER_SEND_INSTANT_MESSAGE, SendInstantMessageHandler);
            _xmlResponder.AddHandler(HANDLER_SUBSCRIBE_CONTACT_INFO, SubscribeContactInfo);
            _xmlResponder.AddHandler(HANDLER_UNSUBSCRIBE_CONTACT_INFO, UnsubscribeContactInfo);
            _xmlResponder.AddHandler(HANDLER_DBG_GET_ENDPOINT_INFO, DbgGetEndpointInfo);
            _xmlResponder.AddHandler(HANDLER_DBG_GET_APP_ENDPOINT_INFO, DbgGetAppEndpointInfo);
            _xmlResponder.AddHandler(HANDLER_GET_CONTACT_INFO, GetContactInfo);
            _xmlResponder.AddHandler(HANDLER_GET_PRESENCE, GetPresenceHandler);
            _xmlResponder.AddHandler(HANDLER_SET_WAKEUP, SetWakeupNotifEnable);
            _xmlResponder.AddHandler(HANDLER_SET_CALL_FORWARDING, SetCallForwardingHandler);
            _xmlResponder.AddHandler(HANDLER_GET_CALL_FORWARDING, GetCallForwardingHandler);
            _xmlResponder.AddHandler(HANDLER_SET_PERSONAL_NOTE, SetPersonalNoteHandler);
            _xmlResponder.AddHandler(HANDLER_GET_PERSONAL_NOTE, GetPersonalNoteHandler);
            _xmlResponder.AddHandler(HANDLER_GET_OUT_OF_OFFICE_NOTE, GetOutOfOfficeNoteHandler);

            // Only after this call does the responder begin taking requests; if it throws,
            // _xmlResponder is already set, so Stop still calls Stop on it.
            _xmlResponder.Start();
        }

        //-------------------------------------------------------------------------------------------

        public void Stop()
        {
            // Guards the case where Start never ran or threw before the responder was built.
            if (_xmlResponder != null)
            {
                _xmlResponder.Stop();
                log.Info("Stopped http api");
            }
        }

        //-------------------------------------------------------------------------------------------

        private static bool IsValidNotifUrl(string notifUrl)
        {
            // Accepts only absolute URLs whose scheme is plain http. Null, empty or relative
            // strings make the Uri constructor throw, and that exception is caught and logged, so
            // the method returns false rather than throwing.
            try
            {
                Uri uri = new Uri(notifUrl);
                if (uri.Scheme == Uri.UriSchemeHttp)
                {
                    return true;
                }
                log.Warn("Invalid scheme: '{0}'", uri.Scheme);
            }
            catch (Exception exc)
            {
                // Parse failures are logged with the offending text and exception, then end in the
                // false return below.
                log.WarnException(string.Format("Invalid url '{0}'", notifUrl), exc);
            }

            return false;
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void PingHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Takes no parameters and touches no presence data, so it only shows that the
            // responder is taking requests.
            Ping ping = new Ping();
            ping.Result = "Presence API is alive";
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            presenceResponse.Ping = ping;

            XmlResponder.SendResponse(context, presenceResponse);
        }

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void SubscribeHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Status is set to OK at the start; error paths never send this object, they send
            // their own error response instead.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            // GetValues returns every value supplied under "target", or null when the key is
            // absent, which the check below treats as missing input.
            string[] targets = queryParams.GetValues("target");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            int expires;
            
            // Rejects a missing target, a notifUrl that is not absolute http, an expires that is
            // absent or not an integer, and expires of zero. A negative expires passes this check
            // and is handed on as given.
            if (targets == null || !IsValidNotifUrl(notifUrl) || !HttpHandler.TryGetSingleInt(queryParams, "expires", out expires) || expires == 0)
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsSubscribeHandler, "Missing/invalid mandatory params");
                return;
            }

            List<TargetSubscribeInfo> targetsInfo = new List<TargetSubscribeInfo>();
            // Every target is checked before anything is subscribed. With target=a&target=b where
            // b is invalid, the error for b is sent and the subscribe call for a is never made.
            foreach (string target in targets)
            {
                if (!CommonNoticications.IsValidTarget(target))
                {
                    XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetSubscribeHandler, "target '{0}' is invalid", target);
                    return;
                }
                // All targets in one request share the same notifUrl and expires.
                targetsInfo.Add(new TargetSubscribeInfo(target, notifUrl, expires));
            }

            TargetPresenceElement[] targetPresences;
            try
            {
                // TargetsData gets the whole list in one call and returns the presence elements
                // that are sent back to the caller; any exception becomes a FailSubscribeHandle
                // error with the exception attached.
                targetPresences = PresenceApi.TargetsData.MultiSubscribe(targetsInfo);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailSubscribeHandle, exc, "Error adding targets");
                return;
            }

            // The array from MultiSubscribe goes out as it was returned, with no filtering or
            // reordering here.
            presenceResponse.TargetPresenceArrayRsp = new TargetPresenceArrayRsp();
            presenceResponse.TargetPresenceArrayRsp.TargetPresenceArray = targetPresences;
            XmlResponder.SendResponse(context, presenceResponse);
        }

        //-------------------------------------------------------------------------------------------

        private void UnsubscribeHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Same target and notifUrl rules as SubscribeHandler, but no expires parameter is
            // read.
            string[] targets = queryParams.GetValues("target");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");

            if (targets == null || !IsValidNotifUrl(notifUrl))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsUnsubscribeHandler, "Missing/invalid mandatory params");
                return;
            }

            List<TargetSubscribeInfo> targetsInfo = new List<TargetSubscribeInfo>();
            foreach (string target in targets)
            {
                if (!CommonNoticications.IsValidTarget(target))
                {
                    XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetUnsubscribeHandler, "target '{0}' is invalid", target);
                    return;
                }
                // Expires is fixed at zero here, since no lifetime applies when targets are
                // removed.
                targetsInfo.Add(new TargetSubscribeInfo(target, notifUrl, 0));
            }

            try
            {
                // All validated targets are removed in one call; a throw sends
                // FailDeletingSubscribeHandle and skips the success response.
                PresenceApi.TargetsData.MultiUsubscribe(targetsInfo);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailDeletingSubscribeHandle, exc, "Error deleting targets");
                return;
            }

            // Success carries no payload; the caller learns only that the call did not throw.
            XmlResponder.SendEmptySuccessResponse(context);
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void RegisterHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Mandatory: user, an absolute http notifUrl, and a non-zero integer expires.
            // Optional: reqId, method, sync and disableIM.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            int expires;
            // Sync stays false unless a "sync" value is present and parses.
            string syncStr = HttpHandler.GetSingleVal(queryParams, "sync");
            bool sync = false;
            string disableInstatMessageStr = HttpHandler.GetSingleVal(queryParams, "disableIM");

            // Because && binds tighter than ||, the last clause reads "sync is present and not a
            // boolean". So an absent sync passes, "true" or "FALSE" pass, and "yes" rejects the
            // request.
            if (user == null || !IsValidNotifUrl(notifUrl) || !HttpHandler.TryGetSingleInt(queryParams, "expires", out expires) || expires == 0 || 
                syncStr != null && !Boolean.TryParse(syncStr, out sync))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsRegisterHandler, "Missing/invalid mandatory params");
                return;
            }

            // Read before Register runs so the code after the call can tell whether the user's
            // endpoint existed before this request.
            bool userEndpointState = PresenceApi.UsersData.IsUserEndpointInitialized(user);
            UserRequest userRequest = new UserRequest(user, notifUrl, expires, method, reqId);
            userRequest.SyncRegisterResponce = sync;
            
            // DisableIM follows the same rule as notifyOnSuccess in SendInstantMessageHandler.
            // Absent means false. Present but empty, or not a boolean, is an error. Otherwise the
            // parsed value is used.
            if (disableInstatMessageStr != null)
            {
                bool disableInstatMessage;
                // The empty-string check makes "disableIM=" an error rather than a silent false.
                if (!string.IsNullOrEmpty(disableInstatMessageStr) && Boolean.TryParse(disableInstatMessageStr, out disableInstatMessage))
                {
                    userRequest.DisableInstantMessages = disableInstatMessage;
                }
                else
                {
                    XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidDisableIMRegisterHandler, "Invalid optional param 'disableIM'");
                    return;
                }
            }
            else
            {
                // Set explicitly so an absent parameter always means instant messages stay enabled
                // for this request.
                userRequest.DisableInstantMessages = false;
            }

            try
            {
                // If Register throws, the user name is added to the FailRegisterHandler error and
                // no success response is sent.
                PresenceApi.UsersData.Register(userRequest);
                // UserRegisteredRsp is filled when the endpoint was already set up before Register
                // or is set up when Register returns. Otherwise the reply is OK with no
                // registration section, and nothing here says more about the endpoint's state.
                if (userEndpointState)
                {
                    UserInfoRsp userEndpointInitializedRsp = new UserInfoRsp();
                    presenceResponse.UserRegisteredRsp = userEndpointInitializedRsp;
                    userEndpointInitializedRsp.User = user;
                }
                else if (PresenceApi.UsersData.IsUserEndpointInitialized(user))
                {
                    UserInfoRsp userEndpointInitializedRsp = new UserInfoRsp();
                    presenceResponse.UserRegisteredRsp = userEndpointInitializedRsp;
                    userEndpointInitializedRsp.User = user;
                }
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailRegisterHandler, exc, "Error initializing user '{0}'", user);
                return;
            }

            // Sent only after the try block completes, so each failure path has already answered
            // and returned.
            XmlResponder.SendResponse(context, presenceResponse);
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void UnregisterHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Only user and an http notifUrl are required; reqId and method are carried into the
            // request as given, possibly null.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");
            string method = HttpHandler.GetSingleVal(queryParams, "method");

            if (user == null || !IsValidNotifUrl(notifUrl))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsUnregisterHandler, "Missing/invalid mandatory params");
                return;
            }

            // Expires is zero because no lifetime applies when unregistering.
            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, reqId);
            bool userEndpointDestroyed;
            // Unregister reports through its out parameter whether the user's endpoint was torn
            // down as a result, and that flag picks the response shape below.
            PresenceApi.UsersData.Unregister(userRequest, out userEndpointDestroyed);

            // When the endpoint was destroyed the reply names the user in UserUnregisteredRsp;
            // otherwise the caller gets a plain empty success.
            if (userEndpointDestroyed)
            {
                PresenceApiResponse presenceResponse = new PresenceApiResponse();
                presenceResponse.Status = ResponseStatus.OK;
                UserInfoRsp userEndpointDestroyedRsp = new UserInfoRsp();
                userEndpointDestroyedRsp.User = user;
                presenceResponse.UserUnregisteredRsp = userEndpointDestroyedRsp;
                XmlResponder.SendResponse(context, presenceResponse);
            }
            else
            {
                XmlResponder.SendEmptySuccessResponse(context);
            }
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void TerminateHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Same parameter rules as UnregisterHandler, but the call goes to UsersData.Terminate
            // and the reply never carries a user section.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");
            string method = HttpHandler.GetSingleVal(queryParams, "method");

            if (user == null || !IsValidNotifUrl(notifUrl))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsTerminateHandler, "Missing/invalid mandatory params");
                return;
            }

            // Expires is zero, as in the other requests that do not set a lifetime.
            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, reqId);

            try
            {
                // The success response is sent inside the try, so it goes out only when Terminate
                // returned normally.
                PresenceApi.UsersData.Terminate(userRequest);
                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailTerminateHandler, exc, "Error terminating user '{0}'", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        private void GetContactList(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required: user and an http notifUrl. Optional: changesOnly and serialNum, along with
            // reqId and method.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string changesOnlyStr = HttpHandler.GetSingleVal(queryParams, "changesOnly");
            // An out argument must be assigned by the method it is passed to, so serialNum ends up
            // holding whatever TryGetSingleInt assigns. The return value is ignored, so a missing
            // or non-numeric serialNum never rejects the request.
            int serialNum = -1;
            HttpHandler.TryGetSingleInt(queryParams, "serialNum", out serialNum);
            bool changesOnly = false;
            // An absent or empty changesOnly leaves the flag false. Any other value must parse as
            // a boolean, so "changesOnly=1" is rejected with the missing-params error.
            if (user == null || !IsValidNotifUrl(notifUrl) ||
                !(string.IsNullOrEmpty(changesOnlyStr) || Boolean.TryParse(changesOnlyStr, out changesOnly)))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsGetContactList, "Missing/invalid mandatory params");
                return;
            }

            try
            {
                UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, reqId);
                // Both contact-list options travel on the UserRequest rather than as separate
                // arguments to GetContactList.
                userRequest.ContactListChangesOnly = changesOnly;
                userRequest.ContactListSerialNum = serialNum;

                GetContactList getContactListRsp = new GetContactList();

                // A true result from UsersData.GetContactList is reported as an up-to-date list. A
                // false result is reported, by the message text, as notifications still to follow.
                // Either way the HTTP reply itself is OK.
                if (PresenceApi.UsersData.GetContactList(userRequest))
                {
                    getContactListRsp.Result = "Contact list is up to date";
                }
                else
                {
                    // Only the message text differs between the two outcomes; the caller must read
                    // Result to tell them apart.
                    getContactListRsp.Result = "Contact list is not up to date. Notifications will return.";
                }

                PresenceApiResponse presenceResponse = new PresenceApiResponse();
                presenceResponse.Status = ResponseStatus.OK;
                presenceResponse.GetContactList = getContactListRsp;
                
                XmlResponder.SendResponse(context, presenceResponse);
            }

            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailGetContactList, exc, "User '{0}' error getting contact list", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        private void PublishHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required: user, an http notifUrl and presence. phoneUri is needed only when presence
            // is InACall or InAConference.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string presence = HttpHandler.GetSingleVal(queryParams, "presence");
            string phoneUri = HttpHandler.GetSingleVal(queryParams, "phoneUri");

            // Presence is only checked for null here; its value is matched in the chain below, and
            // anything unknown is rejected there.
            if (user == null || !IsValidNotifUrl(notifUrl) || presence == null)
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsPublishHandler, "Missing/invalid mandatory params");
                return;
            }

            // Each stays null unless the matched presence sets it, and only the non-null ones are
            // published.
            PresenceState availabile = null;
            PresenceState endpointState = null;
            PresenceState phoneState = null;
            // Only Available, AvailableAlways and Reset change this from "None".
            string availableExtendedAction = "None";

            // The presence names are compared ordinally and ignoring case, so "available" and
            // "AVAILABLE" both match this branch.
            if (string.Equals(presence, "Available", StringComparison.OrdinalIgnoreCase))
            {
                availabile = PresenceState.UserAvailable;
                endpointState = PresenceState.EndpointOnline;
                availableExtendedAction = "Available"; 
            }
            else if (string.Equals(presence, "AvailableAlways", StringComparison.OrdinalIgnoreCase))
            {
                availabile = PresenceState.UserAvailable;
                endpointState = PresenceState.EndpointOnline;
                availableExtendedAction = "AvailableAlways"; 
            }
            else if (string.Equals(presence, "Away", StringComparison.OrdinalIgnoreCase))
            {
                availabile = PresenceState.UserAway;
                endpointState = PresenceState.EndpointOnline;
            }
            else if (string.Equals(presence, "BeRightBack", StringComparison.OrdinalIgnoreCase))
            {
                availabile = PresenceState.UserBeRightBack;
                endpointState = PresenceState.EndpointOnline;
            }
            else if (string.Equals(presence, "Busy", StringComparison.OrdinalIgnoreCase))
            {
                availabile = PresenceState.UserBusy;
                endpointState = PresenceState.EndpointOnline;
            }
            else if (string.Equals(presence, "DoNotDisturb", StringComparison.OrdinalIgnoreCase))
            {
                availabile = PresenceState.UserDoNotDisturb;
                endpointState = PresenceState.EndpointOnline;
            }
            else if (string.Equals(presence, "Offline", StringComparison.OrdinalIgnoreCase))
            {
                // Offline is the only non-idle name that pairs its availability with EndpointAway
                // instead of EndpointOnline.
                availabile = PresenceState.UserOffline;
                endpointState = PresenceState.EndpointAway;
            }
            else if (string.Equals(presence, "OffWork", StringComparison.OrdinalIgnoreCase))
            {
                availabile = PresenceState.UserOffWork;
                endpointState = PresenceState.EndpointOnline;
            }
            else if (string.Equals(presence, "IdleOnline", StringComparison.OrdinalIgnoreCase))
            {
                // IdleOnline keeps the user available and marks only the endpoint as idle.
                availabile = PresenceState.UserAvailable;
                endpointState = PresenceState.EndpointIdle;
            }
            else if (string.Equals(presence, "IdleBusy", StringComparison.OrdinalIgnoreCase))
            {
                // IdleBusy maps to UserBusy with EndpointAway. A request with presence=idlebusy
                // therefore publishes those two categories and leaves the extended action as
                // "None".
                availabile = PresenceState.UserBusy;
                endpointState = PresenceState.EndpointAway;
            }
            else if (string.Equals(presence, "Reset", StringComparison.OrdinalIgnoreCase))
            {
                // Reset sets no category at all. The published list is then empty, and only the
                // "Reset" extended action carries the request's meaning.
                availableExtendedAction = "Reset"; 
            }
            else if (string.Equals(presence, "InACall", StringComparison.OrdinalIgnoreCase))
            {
                // Both call states need a phone URI to build the phone category; an empty or
                // missing phoneUri is rejected before anything is published.
                if (string.IsNullOrEmpty(phoneUri))
                {
                    XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingPhoneUriInACallPublishHandler, "missing phoneUri");
                    return;
                }

                // A call publishes three categories: the phone state for the given URI, the user
                // as busy, and the endpoint as online.
                phoneState = PresenceState.PhoneInACall(phoneUri);
                availabile = PresenceState.UserBusy;
                endpointState = PresenceState.EndpointOnline;
            }
            else if (string.Equals(presence, "InAConference", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(phoneUri))
                {
                    XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingPhoneUriInAConferencePublishHandler, "missing phoneUri");
                    return;
                }

                phoneState = PresenceState.PhoneInAConference(phoneUri);
                availabile = PresenceState.UserBusy;
                endpointState = PresenceState.EndpointOnline;
            }
            else
            {
                // Any name not matched above, including an empty string, ends here and nothing is
                // published.
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidAvailabilityPublishHandler, "Invalid availability: '{0}'", presence);
                return;
            }

            // Expires is zero because publishing takes no lifetime here.
            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, reqId);
            userRequest.AvailableExtendedAction = availableExtendedAction;
            // Categories are added in a fixed order: availability, then endpoint, then phone. For
            // InACall the list holds all three; for Reset it is empty.
            List<PresenceCategory> presenceState = new List<PresenceCategory>();
            if (availabile != null)
            {
                presenceState.Add(availabile);
            }
            if (endpointState != null)
            {
                presenceState.Add(endpointState);
            }
            if (phoneState != null)
            {
                presenceState.Add(phoneState);
            }

            try
            {
                // The user, the extended action and the category list reach UsersData together;
                // any exception becomes FailPublishHandler with the user name in the message.
                PresenceApi.UsersData.Publish(userRequest, presenceState);

                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailPublishHandler, exc, "User '{0}' error publishing presence", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        private void SendInstantMessageHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required: user, an http notifUrl, and non-empty destUri and messageText.
            // notifyOnSuccess is optional.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string destUri = HttpHandler.GetSingleVal(queryParams, "destUri");
            string messageText = HttpHandler.GetSingleVal(queryParams, "messageText");
            string notifyOnSuccessStr = HttpHandler.GetSingleVal(queryParams, "notifyOnSuccess");

            // IsNullOrEmpty alone decides the outcome for messageText and destUri; an empty
            // "messageText=" is rejected just like a missing one.
            if (user == null || !IsValidNotifUrl(notifUrl) || messageText == null || string.IsNullOrEmpty(messageText) || destUri == null || string.IsNullOrEmpty(destUri))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsSendInstantMessageHandler, "Missing/invalid mandatory params");
                return;
            }

            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, reqId);
            userRequest.InstantMessageText = messageText;
            userRequest.InstantMessageDestinationUri = destUri;

            // Absent means false. Present but empty, or not "true" or "false" in any letter case,
            // is an error. Otherwise the parsed value is used.
            if (notifyOnSuccessStr != null)
            {
                bool notifyOnSuccess;
                if (!string.IsNullOrEmpty(notifyOnSuccessStr) && Boolean.TryParse(notifyOnSuccessStr, out notifyOnSuccess))
                {
                    userRequest.NotifyOnSuccess = notifyOnSuccess;
                }
                else
                {
                    XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidNotifyOnSuccessSendInstantMessageHandler, "Invalid optional param 'notifyOnSuccess'");
                    return;
                }
            }
            else
            {
                userRequest.NotifyOnSuccess = false;
            }

            try
            {
                // Only the call to UsersData.SendInstantMessage happens inside this request; the
                // reply reports that the call returned, not that the destination received the
                // text.
                PresenceApi.UsersData.SendInstantMessage(userRequest);

                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailSendInstantMessageHandler, exc, "User '{0}' error sending instant message", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        private void GetContactInfo(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required: user, an http notifUrl and at least one target. contextTag and reqId are
            // optional and may be null.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            // The target values are passed on as ContactUris without the per-target IsValidTarget
            // check that SubscribeHandler and GetPresenceHandler apply.
            string[] targets = queryParams.GetValues("target");
            string contextTag = HttpHandler.GetSingleVal(queryParams, "contextTag");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");

            if (user == null || !IsValidNotifUrl(notifUrl) || targets == null)
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsGetContactInfo, "Missing/invalid mandatory params");
                return;
            }

            try
            {
                UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, reqId);
                userRequest.ContactUris = targets;
                // A null contextTag is set on the request as is.
                userRequest.ContextTag = contextTag;

                // The reply is an empty success; no contact data comes back in this HTTP response.
                PresenceApi.UsersData.GetContactInfo(userRequest);

                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailGetContactInfo, exc, "User '{0}' error getting contact cards", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        private void SubscribeContactInfo(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required: user, an http notifUrl, at least one target, and a non-zero integer
            // expires. contextTag is optional.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string[] targets = queryParams.GetValues("target");
            string contextTag = HttpHandler.GetSingleVal(queryParams, "contextTag");
            int expires;
            
            // The expires rule matches SubscribeHandler: absent, non-numeric or zero is rejected,
            // a negative value passes.
            if (user == null || !IsValidNotifUrl(notifUrl) || targets == null || !HttpHandler.TryGetSingleInt(queryParams, "expires", out expires) || expires == 0)
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsSubscribeContactInfo, "Missing/invalid mandatory params");
                return;
            }

            try
            {
                // No reqId parameter is read here, so the request carries null in that position.
                UserRequest userRequest = new UserRequest(user, notifUrl, expires, method, null);
                userRequest.ContactUris = targets;
                userRequest.ContextTag = contextTag;

                PresenceApi.UsersData.SubscribeContactInfo(userRequest);

                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailSubscribeContactInfo, exc, "User '{0}' error getting contact cards", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        private void UnsubscribeContactInfo(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required: user, an http notifUrl and at least one target. No expires or contextTag
            // is read.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string[] targets = queryParams.GetValues("target");
            
            if (user == null || !IsValidNotifUrl(notifUrl) || targets == null)
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsUnsubscribeContactInfo, "Missing/invalid mandatory params");
                return;
            }

            try
            {
                // Expires is zero, and neither a reqId nor a contextTag is set.
                UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, null);
                userRequest.ContactUris = targets;

                // Calls the same UsersData.SubscribeContactInfo used by SubscribeContactInfo. In
                // this request, expires is zero and contextTag is left unset.
                PresenceApi.UsersData.SubscribeContactInfo(userRequest);

                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailUnsubscribeContactInfo, exc, "User '{0}' error getting contact cards", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        private void DbgGetEndpointInfo(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Reads no query parameters, so any request under this key dumps all user endpoint
            // info.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            try
            {
                // Status is set to OK only after the data call returns, so a throw leaves this
                // response unsent and the catch sends the error instead.
                presenceResponse.DbgUserEndpointInfoArray = PresenceApi.UsersData.DbgGetAllUserEndpointsInfo();
                presenceResponse.Status = ResponseStatus.OK;
                XmlResponder.SendResponse(context, presenceResponse);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailDbgGetEndpointInfo, exc, "error DbgGetEndpointState");
            }
        }

        //-------------------------------------------------------------------------------------------

        private void DbgGetAppEndpointInfo(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Same pattern as DbgGetEndpointInfo, but for the single application endpoint.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            try
            {
                presenceResponse.DbgAppEndpointInfo = PresenceApi.UsersData.DbgGetAppEndpointInfo();
                presenceResponse.Status = ResponseStatus.OK;
                XmlResponder.SendResponse(context, presenceResponse);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailDbgGetAppEndpointInfo, exc, "error DbgGetAppEndpointInfo");
            }
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void SetWakeupNotifEnable(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required: user and an http notifUrl. wakeupNotifEnable is optional.
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string wakeupNotifEnableStr = HttpHandler.GetSingleVal(queryParams, "wakeupNotifEnable");
            bool wakeupNotifEnable = false;
            // An absent or empty wakeupNotifEnable leaves the flag false, which disables wakeup
            // notifications. A present value must parse as a boolean or the request is rejected.
            if (user == null || !IsValidNotifUrl(notifUrl) ||  
                !(string.IsNullOrEmpty(wakeupNotifEnableStr) || Boolean.TryParse(wakeupNotifEnableStr, out wakeupNotifEnable)))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsSetWakeupNotifEnable, "Missing/invalid mandatory params");
                return;
            }

            try
            {
                // No reqId is read here; the request carries null for it.
                UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, null);
                userRequest.WakeupNotifEnable = wakeupNotifEnable;
                
                PresenceApi.UsersData.SetWakeupNotifEnable(userRequest);

                XmlResponder.SendEmptySuccessResponse(context);
            }

            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailSetWakeupNotifEnable, exc, "User '{0}' error setting wakeup enable/disable", user);
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void GetPresenceHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // This handler reads no "user" parameter; targets and an http notifUrl are the
            // mandatory input.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            string[] targets = queryParams.GetValues("target");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqId = HttpHandler.GetSingleVal(queryParams, "reqId");
            string method = HttpHandler.GetSingleVal(queryParams, "method");

            // This check runs before contextTag is read, so a bad request fails without looking at
            // it.
            if (targets == null || !IsValidNotifUrl(notifUrl))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsGetPresenceHandler, "Missing/invalid mandatory params");
                return;
            }

            string contextTag = HttpHandler.GetSingleVal(queryParams, "contextTag");
            // The request is built with an empty user name and zero expires. It carries the
            // notifUrl, method, reqId and optional contextTag along with the queried targets.
            UserRequest userRequest = new UserRequest("", notifUrl, 0, method, reqId);
            userRequest.ContextTag = contextTag;

            List<TargetSubscribeInfo> targetsInfo = new List<TargetSubscribeInfo>();

            // Every target is validated before the query runs. One invalid target aborts the whole
            // request with InvalidTargetGetPresenceHandler.
            foreach (string target in targets)
            {
                if (!CommonNoticications.IsValidTarget(target))
                {
                    XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetGetPresenceHandler, "target '{0}' is invalid", target);
                    return;
                }
                targetsInfo.Add(new TargetSubscribeInfo(target, notifUrl, 0));
            }

            TargetPresenceElement[] targetPresences;
            try
            {
                // Unlike MultiSubscribe, this queries the targets without subscribing to them; the
                // returned elements go back in the same response shape as SubscribeHandler.
                targetPresences = PresenceApi.TargetsData.GetPresenceQuery(targetsInfo, userRequest);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailGetPresenceHandle, exc, "Error query presence of targets");
                return;
            }

            presenceResponse.TargetPresenceArrayRsp = new TargetPresenceArrayRsp();
            presenceResponse.TargetPresenceArrayRsp.TargetPresenceArray = targetPresences;
            XmlResponder.SendResponse(context, presenceResponse);
        }

        //-------------------------------------------------------------------------------------------
        
        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void SetCallForwardingHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required and non-empty: user, method and mode, plus an http notifUrl. target,
            // waitBeforeForward and workHoursOnly are optional.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string mode = HttpHandler.GetSingleVal(queryParams, "mode");
            string target = HttpHandler.GetSingleVal(queryParams, "target");

            // IsNullOrEmpty is used here, so an empty "user=" or "mode=" is rejected, unlike the
            // null-only checks in the earlier handlers.
            if (string.IsNullOrEmpty(user) || !IsValidNotifUrl(notifUrl) || string.IsNullOrEmpty(method) || string.IsNullOrEmpty(mode))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsSetCallForwardingHandler, "Missing/invalid mandatory params");
                return;
            }

            SipUriParser sipUri;
            // The user must parse as a SIP URI. The parsed value is not used; only the success of
            // TryParse matters.
            if (!SipUriParser.TryParse(user, out sipUri))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetGetPresenceHandler, "user '{0}' is invalid", user);
                return;
            }

            int waitBeforeForward = 0;
            // The return value is ignored, so a missing or non-numeric waitBeforeForward does not
            // reject the request; the variable holds whatever TryGetSingleInt assigns to its out
            // parameter.
            HttpHandler.TryGetSingleInt(queryParams, "waitBeforeForward", out waitBeforeForward);

            // workHoursOnly is lenient: absent stays false, and a value that does not parse also
            // leaves false, since Boolean.TryParse assigns false on failure.
            string workHoursOnlyStr = HttpHandler.GetSingleVal(queryParams, "workHoursOnly");
            bool workHoursOnly = false;
            if (workHoursOnlyStr != null)
            {
                Boolean.TryParse(workHoursOnlyStr, out workHoursOnly);
            }

            // No reqId is read here; the request carries null for it.
            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, null);
            try
            {
                // Mode and target go to UsersData as raw strings, unchecked here; any exception
                // reports the method and user in FailSetCallForwardingHandler.
                PresenceApi.UsersData.SetCallForwarding(userRequest, mode, target, waitBeforeForward, workHoursOnly);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailSetCallForwardingHandler, exc, "Fail {0} for user '{1}'", method, user);
                return;
            }

            // The success reply has status OK and no result section.
            XmlResponder.SendResponse(context, presenceResponse);
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void GetCallForwardingHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required and non-empty: user and method, plus an http notifUrl; the user must also
            // parse as a SIP URI.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");

            if (string.IsNullOrEmpty(user) || !IsValidNotifUrl(notifUrl) || string.IsNullOrEmpty(method))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsGetPresenceHandler, "Missing/invalid mandatory params");
                return;
            }

            SipUriParser sipUri;
            if (!SipUriParser.TryParse(user, out sipUri))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetGetPresenceHandler, "user '{0}' is invalid", user);
                return;
            }

            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, null);
            try
            {
                // The forwarding info object from UsersData is placed into the response as
                // returned.
                GetCallForwardingInfoRsp callForwardingRsp = PresenceApi.UsersData.GetCallForwardingInfo(userRequest);
                presenceResponse.GetCallForwardingInfo = callForwardingRsp;

                XmlResponder.SendResponse(context, presenceResponse);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailGetCallForwardingHandler, exc, "Error getting call forwarding info");
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void SetPersonalNoteHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Required and non-empty: user, method and noteText, plus an http notifUrl.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");
            string noteText = HttpHandler.GetSingleVal(queryParams, "noteText");

            // noteText must be non-empty, so an empty note cannot be set through this handler.
            if (string.IsNullOrEmpty(user) || !IsValidNotifUrl(notifUrl) || string.IsNullOrEmpty(method) || string.IsNullOrEmpty(noteText))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsGetPresenceHandler, "Missing/invalid mandatory params");
                return;
            }

            SipUriParser sipUri;
            if (!SipUriParser.TryParse(user, out sipUri))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetGetPresenceHandler, "user '{0}' is invalid", user);
                return;
            }

            // No reqId is read here; the request carries null for it.
            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, null);
            try
            {
                // Any exception reports the method and user under FauilSetPersonalNoteHandler, and
                // the OK reply below is skipped.
                PresenceApi.UsersData.SetPersonalNote(userRequest, noteText);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FauilSetPersonalNoteHandler, exc, "Fail {0} for user '{1}'", method, user);
                return;
            }

            // Sent only when SetPersonalNote returned normally; it carries status OK and no result
            // section.
            XmlResponder.SendResponse(context, presenceResponse);
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void GetPersonalNoteHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Same checks as GetCallForwardingHandler: non-empty user and method, an http
            // notifUrl, and a user that parses as a SIP URI.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");

            if (string.IsNullOrEmpty(user) || !IsValidNotifUrl(notifUrl) || string.IsNullOrEmpty(method))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsGetPresenceHandler, "Missing/invalid mandatory params");
                return;
            }

            SipUriParser sipUri;
            if (!SipUriParser.TryParse(user, out sipUri))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetGetPresenceHandler, "user '{0}' is invalid", user);
                return;
            }

            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, null);
            try
            {
                // The result section is created inside the try and the response is sent there too,
                // so a throw from GetPersonalNote sends only the error.
                presenceResponse.GetPersonalNoteRsp = new GetPersonalNoteRsp();
                presenceResponse.GetPersonalNoteRsp.Meassage = PresenceApi.UsersData.GetPersonalNote(userRequest);

                XmlResponder.SendResponse(context, presenceResponse);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailGetPersonalNoteHandler, exc, "Error getting personal note info");
                return;
            }
        }

        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Recieve data from PSM by inner client - http request
        /// </summary>
        private void GetOutOfOfficeNoteHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // Same checks as GetPersonalNoteHandler; only the UsersData call and the result
            // section differ.
            PresenceApiResponse presenceResponse = new PresenceApiResponse();
            presenceResponse.Status = ResponseStatus.OK;
            string user = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string method = HttpHandler.GetSingleVal(queryParams, "method");

            if (string.IsNullOrEmpty(user) || !IsValidNotifUrl(notifUrl) || string.IsNullOrEmpty(method))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.MissingParamsGetPresenceHandler, "Missing/invalid mandatory params");
                return;
            }

            SipUriParser sipUri;
            if (!SipUriParser.TryParse(user, out sipUri))
            {
                XmlResponder.SendErrResponseFormat(context, XmlRespErrors.InvalidTargetGetPresenceHandler, "user '{0}' is invalid", user);
                return;
            }

            UserRequest userRequest = new UserRequest(user, notifUrl, 0, method, null);
            try
            {
                // Filled from UsersData.GetOutOfOfficeNote; a throw sends
                // FailGetOutOfOfficeHandler instead of this response.
                presenceResponse.GetOutOfOfficeNoteRsp = new GetOutOfOfficeNoteRsp();
                presenceResponse.GetOutOfOfficeNoteRsp.Meassage = PresenceApi.UsersData.GetOutOfOfficeNote(userRequest);

                XmlResponder.SendResponse(context, presenceResponse);
            }
            catch (Exception exc)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlRespErrors.FailGetOutOfOfficeHandler, exc, "Error getting out of office note info");
                return;
            }
        }
    }
}
