/*
 * Builds the replies to a received message that asks about intercept or hand-over, and holds the
 * static lookups those replies depend on. InterceptRespond asks SearchIncomingCalls whether any
 * ringing FromOcs call could be taken and answers 200 with this endpoint's URI as destination, or
 * 406. HandOverRespond describes the endpoint's active call as a SIP Replaces-style value plus the
 * remote party's URI. For an established call it also keeps the CallId in the endpoint's
 * _handOverCallsDic until the call terminates. Reply bodies are ResponseContent objects serialized
 * to XML and sent with the incoming message's content type.
 */
using NLog;
using Tordalor.Blf;
using System;
using System.Xml.Serialization;
using HttpUtils;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using System.Web;
using System.Security;
using System.Collections.Generic;
using System.Linq;

namespace Tordalor.Intercept
{
    internal class ResponseMessage
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The received message; every reply, success or failure, goes out through its
        /// SendResponse.
        /// </summary>
        MessageReceivedEventArgs _messageDetails;
        TordalorUserEndpoint _tordalorUserEndpoint;
        object _qSync; //Sync between handOver and call state _tordalorUserEndpoint._handOverCallsDic dictionary

        public MessageReceivedEventArgs MessageDetails
        {
            get { return _messageDetails; }
        }

        public TordalorUserEndpoint UserEndpoint
        {
            get { return _tordalorUserEndpoint; }
        }

        /// <summary>
        /// One instance serves one received message, and each instance has its own _qSync.
        /// </summary>
        public ResponseMessage(MessageReceivedEventArgs message, TordalorUserEndpoint tordalorUserEndpoint)
        {
            _messageDetails = message;
            _tordalorUserEndpoint = tordalorUserEndpoint;
            _qSync = new object();
        }

        /// <summary>
        /// A null or empty intercepteeUri selects a general intercept, and any other value limits
        /// the search to calls owned by that URI; the interceptor used for team checks is this
        /// endpoint's owner URI.
        /// </summary>
        public void InterceptRespond(string intercepteeUri)
        {
            try
            {
                bool AnyCallToIntercept = SearchIncomingCalls(_tordalorUserEndpoint.UserEndpoint.OwnerUri, intercepteeUri);

                if (AnyCallToIntercept)
                {
                    ResponseContent status = SetStatus(ResponseStatus.OK);
                    var interceptResponseContent = new InterceptResponseContent();
                    // Tells the requester where to send its intercept call: this endpoint's URI.
                    interceptResponseContent.Dest = _tordalorUserEndpoint.UserEndpoint.EndpointUri;
                    status.interceptResponseContent = interceptResponseContent;
                    // Only one content member is set, and XmlSerializer leaves out null members,
                    // so the XML carries only the intercept element.
                    status.handOverResponseContent = null;
                    SendSuccess(status);
                }
                else
                {
                    SendFailure();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; no reply is sent from this path.
                log.WarnException(
                    "Exception in class: ResponseMessage, Method: InterceptRespond(). More details: ", ex);
            }
        }

        /// <summary>
        /// Answers 406 when there is no active call or its remote URI is unknown; a null from
        /// FindActiveCall is caught by the first test before any member is read.
        /// </summary>
        public void HandOverRespond()
        {
            var avCall = OcsEndpointsMgr.FindActiveCall(_tordalorUserEndpoint.UserEndpoint);
            try
            {
                if (avCall != null
                    && avCall.RemoteEndpoint != null
                    && avCall.RemoteEndpoint.Participant != null
                    && avCall.RemoteEndpoint.Participant.Uri != null)
                {
                    // Only established calls are recorded for hand-over; for other states the
                    // reply below is still built and sent, but nothing is tracked.
                    if (avCall.State == CallState.Established)
                    {
                        // The handler is attached before the CallId goes into the dictionary, so
                        // any Terminated event after this point can remove it.
                        avCall.StateChanged += callToHandOver_StateChanged;
                        log.Debug("HandOverRespond(), callToHandOver '{0}' add to dictionary",
                            avCall.CallId);
                        lock (_qSync)
                        {
                            _tordalorUserEndpoint._handOverCallsDic[avCall.CallId] = true;
                        }

                        // In case the call is terminated too fast, before the avCall.StateChanged will be configured 
                        // and the event will be rised the callToIntercept won't remove from dictionary 
                        if (avCall.State == CallState.Terminating || avCall.State == CallState.Terminated)
                        {
                            log.Debug(
                                "HandOverRespond(), callToHandOver '{0}' is in state '{1}', remove from dictionary",
                                avCall.CallId, avCall.State);
                            avCall.StateChanged -= callToHandOver_StateChanged;
                            bool isExist;
                            lock (_qSync)
                            {
                                isExist = _tordalorUserEndpoint._handOverCallsDic.Remove(avCall.CallId);
                            }

                            if (!isExist)
                            {
                                TordalorEventLogger.Instance.Error(EventLogFailureDesc.RemoveFromDicFailure,
                                    "Failed to remove call id '{0}' from handOverCallsDic", avCall.CallId);
                            }
                        }
                    }

                    // Example: CallId "abc", LocalTag "l1" and RemoteTag "r2" give
                    // "abc;from-tag=l1;to-tag=r2".
                    string queryStringContent = String.Format("{0};from-tag={1};to-tag={2}", avCall.CallId,
                        avCall.LocalTag,
                        avCall.RemoteTag);
                    ResponseContent status = SetStatus(ResponseStatus.OK);
                    var handOverResponseContent = new HandOverResponseContent();
                    handOverResponseContent.Replace = queryStringContent;
                    // The destination is the far party of the active call, not this endpoint.
                    handOverResponseContent.Dest = avCall.RemoteEndpoint.Participant.Uri;
                    status.handOverResponseContent = handOverResponseContent;
                    status.interceptResponseContent = null;
                    SendSuccess(status);
                }
                else
                {
                    SendFailure(); //Don't find remote sip on AV call
                }
            }
            catch (Exception ex)
            {
                log.WarnException(
                    "Exception in class: ResponseMessage, Method: HandOverRespond(). More details: ", ex);
            }
        }

        /// <summary>
        /// Only Terminated is acted on and Terminating is ignored; the handler detaches itself
        /// after removing the CallId, so it acts once per call.
        /// </summary>
        private void callToHandOver_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            var callToHandOver = sender as AudioVideoCall;
            if (e.State == CallState.Terminated)
            {
                log.Debug("ResponseMessage class, avCall {0} terminated, remove from dictionary",
                    callToHandOver.CallId);
                bool isExist;
                lock (_qSync)
                {
                    isExist = _tordalorUserEndpoint._handOverCallsDic.Remove(callToHandOver.CallId);
                }

                // A CallId that is already gone is reported to the event log instead of throwing.
                if (!isExist)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.RemoveFromDicFailure,
                        "Failed to remove call id '{0}' from handOverCallsDic", callToHandOver.CallId);
                }


                callToHandOver.StateChanged -= callToHandOver_StateChanged;
            }
        }

        private ResponseContent SetStatus(ResponseStatus status)
        {
            return new ResponseContent() {Status = status};
        }

        private void SendSuccess(ResponseContent responseContent)
        {
            // Serialized with the cached serializer; the reply reuses the incoming message's
            // content type.
            string sresponse = XmlSerializerCache.Instance.SerializeToString(responseContent, false, false);
            log.Debug("sending response with success code");
            _messageDetails.SendResponse(200, _messageDetails.ContentType, sresponse, null);
        }

        private void SendFailure()
        {
            log.Debug("Sending failure response message");
            // A bare 406 is the only failure reply, for both intercept and hand-over.
            _messageDetails.SendResponse(406);
        }

        /// <summary>
        /// Returns true at the first ringing FromOcs call the interceptor may take. A general
        /// intercept reads the owner from LocalParticipant.Uri. A specific one compares
        /// Endpoint.OwnerUri case-sensitively.
        /// </summary>
        public static bool SearchIncomingCalls(string interceptorUri, string intercepteeUri)
        {
            // Scans the same shared table as GetNewInterceptSate; keys are copied first, so
            // entries removed during the scan are skipped by TryGetValue.
            var tordalorCallsDict = TordalorCallTracker.Instance.TordalorCurrentCalls;
            foreach (int key in tordalorCallsDict.Keys.ToArray())
            {
                TordalorCallInfo tordalorCallInfo;
                if (tordalorCallsDict.TryGetValue(key, out tordalorCallInfo) &&
                    tordalorCallInfo.Direction == TordalorCallDirection.FromOcs)
                {
                    AudioVideoCall ocsCallToIntercept = tordalorCallInfo.TordalorCall.IncomingCall as AudioVideoCall;
                    // Reset for each entry, so a denied membership check on one call does not
                    // affect the next.
                    bool check = true;
                    // General intercept: any ringing call whose owner lets the interceptor take
                    // it.
                    if (string.IsNullOrEmpty(intercepteeUri))
                    {
                        if ((ocsCallToIntercept != null) &&
                            (ocsCallToIntercept.Conversation != null) &&
                            (ocsCallToIntercept.Conversation.LocalParticipant != null) &&
                            (ocsCallToIntercept.State == CallState.Incoming))
                        {
                            string callOwnerUri = ocsCallToIntercept.Conversation.LocalParticipant.Uri;
                            if (!AppConfig.Instance.GeneralConfig.generalInterceptTeamMemberIgnore)
                            {
                                // The owner here comes from LocalParticipant.Uri and is passed to
                                // IsTeamCallMember as the interceptee.
                                check = IsTeamCallMember(interceptorUri, callOwnerUri);
                            }
                            else
                            {
                                check = true;
                            }

                            //Check if interceptor and intercepteeUri is member of the same Team Call Group 

                            if (check)
                            {
                                log.Debug("Found call '{0}' to intercept, General intercept",
                                    ocsCallToIntercept.CallId);
                                return true;
                            }
                        }
                    }
                    else if ((ocsCallToIntercept != null) &&
                             ocsCallToIntercept.Conversation.Endpoint.OwnerUri.Equals(intercepteeUri) &&
                             (ocsCallToIntercept.State == CallState.Incoming))
                    {
                        //Check if interceptor and intercepteeUri is member of the same Team Call Group
                        if (!AppConfig.Instance.GeneralConfig.specificInterceptTeamMemberIgnore)
                        {
                            // Membership is checked against the requested URI itself rather than a
                            // URI read from the call.
                            check = IsTeamCallMember(interceptorUri, intercepteeUri);
                        }
                        else
                        {
                            check = true;
                        }

                        if (check)
                        {
                            log.Debug("Found call '{0}' to intercept. Specific intercepte, Uri: '{1}' ",
                                ocsCallToIntercept.CallId, intercepteeUri);
                            return true;
                        }
                    }
                }
            }

            // Reached when no candidate passed, and InterceptRespond then replies 406.
            log.Debug("No calls to intercept in this server");
            return false;
        }

        /// <summary>
        /// False when the interceptee has no endpoint in TordalorUserEndpointDict, so such calls are
        /// never offered when membership is required.
        /// </summary>
        private static bool IsTeamCallMember(string interceptorUri, string intercepteeUri)
        {
            TordalorUserEndpoint tordalorUserEndpoint;
            if (!TordalorUserEndpointDict.Instance.TryGetValue(intercepteeUri, out tordalorUserEndpoint))
            {
                return false;
            }

            // TeamCallGroup compares member URIs case-insensitively, unlike the owner match in
            // SearchIncomingCalls.
            if (!tordalorUserEndpoint.TeamCall.IsTeamCallMember(interceptorUri))
            {
                return false;
            }

            return true;
        }

        //Convert Phone to owner Uri
        public static string CreateValidUri(string dialedUri)
        {
            try
            {
                AdResolve adResolve = new AdResolve();
                string ownerUri;
                // Example: a line URI such as "tel:+15551234" is passed to GetSipUriFromLineUri,
                // and an empty result is turned into null.
                ownerUri = adResolve.GetSipUriFromLineUri(dialedUri);
                if (string.IsNullOrEmpty(ownerUri))
                {
                    log.Info("Failed to convert PhoneUri '{0}'", dialedUri);
                    return null;
                }

                log.Info("Dialed Uri '{0}' converted to valid OwnerUri '{1}'", dialedUri, ownerUri);
                return ownerUri;
            }
            catch (Exception ex)
            {
                // Any exception, including one from creating AdResolve, also gives null, so
                // callers only need a null check.
                log.WarnException(String.Format("Error in CreateValidUri '{0}'", dialedUri), ex);
                return null;
            }
        }
    }
} //namespace Tordalor.Intercept

namespace Tordalor.Intercept
{
    /// <summary>
    /// Root element rsp; the Status that SetStatus assigns is inherited from HttpUtils.Response.
    /// </summary>
    [Serializable]
    [XmlRootAttribute("rsp", Namespace = null, IsNullable = false)]
    public class ResponseContent : HttpUtils.Response
    {
        /// <summary>
        /// Written as a responseContent element with ReplaceHeader and DestinationUri attributes.
        /// </summary>
        [XmlElement("responseContent", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public HandOverResponseContent handOverResponseContent;
        /// <summary>
        /// Has no XmlElement attribute, so XmlSerializer names its element after the field.
        /// </summary>
        public InterceptResponseContent interceptResponseContent;
    }

    [Serializable]
    public class HandOverResponseContent
    {
        /// <summary>
        /// Holds the "callId;from-tag=...;to-tag=..." value built in HandOverRespond.
        /// </summary>
        [XmlAttribute("ReplaceHeader", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Replace { get; set; }

        [XmlAttribute("DestinationUri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Dest { get; set; }
    }

    [Serializable]
    public class InterceptResponseContent
    {
        /// <summary>
        /// Holds the endpoint URI set by InterceptRespond.
        /// </summary>
        [XmlAttribute("DestinationUri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Dest { get; set; }
    }
} //namespace Tordalor.Intercept
