/*
 * Runs call intercept as a chain of asynchronous steps over two incoming audio/video calls. A call
 * carrying the intercept header names a target, and GetNewInterceptSate picks a ringing FromOcs
 * call from the shared TordalorCallTracker table that the caller may take and stores it in
 * _interceptInProgress under that call's CallId. The interceptor call is then accepted and the
 * ringing call is forwarded to this endpoint's URI. When the forwarded call arrives with
 * TransferredBy set, its CallId finds the stored state, the entry is removed, the call is accepted
 * and the interceptor call is transferred onto it. Failures while accepting, forwarding or
 * starting the transfer call Cleanup on the state and end the chain.
 */
using NLog;
using Tordalor.Blf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Signaling;

namespace Tordalor.Intercept
{
    /// <summary>
    /// Handles two kinds of incoming call for an intercept. One is the interceptor's own call,
    /// marked by the X-TORDALOR-INTERCEPT-DIALED header. The other is the ringing call that comes
    /// back forwarded. _interceptInProgress pairs the two.
    /// </summary>
    internal class InterceptCallManager
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared with TordalorCallTracker and only read here; its keys are copied with ToArray
        /// before each scan, so an entry removed meanwhile fails TryGetValue and is skipped instead
        /// of breaking the enumeration.
        /// </summary>
        private ThreadSafeDict.ThreadSafeDictionary<int, TordalorCallInfo> _tordalorCallsDict;
        /// <summary>
        /// Keyed by the CallId of the ringing call being intercepted; a second Add for the same
        /// CallId throws, which is how a call already claimed by another interceptor is passed
        /// over.
        /// </summary>
        private ThreadSafeDict.ThreadSafeDictionary<string, InterceptState> _interceptInProgress;

        public InterceptCallManager()
        {
            _tordalorCallsDict = TordalorCallTracker.Instance.TordalorCurrentCalls;
            _interceptInProgress = new ThreadSafeDict.ThreadSafeDictionary<string, InterceptState>();

        }

        /// <summary>
        /// Declines with the given SIP status code and only logs a failure, so error paths can
        /// decline without a second exception escaping them.
        /// </summary>
        private void SafeDecline(AudioVideoCall avCall, int declineCode)
        {
            try
            {
                avCall.Decline(new CallDeclineOptions(declineCode));
            }
            catch (Exception ex)
            {
                log.WarnException("Error declining call", ex);
            }
        }

        /// <summary>
        /// True means one of the two handlers took the call, including when it was declined; false
        /// means the call is neither an intercept request nor a pending forwarded call.
        /// </summary>
        public bool InterceptCallHandler(UserEndpoint userEndpoint, CallReceivedEventArgs<AudioVideoCall> e,
            Dictionary<string, SignalingHeader> tordalorHeaders)
        {
            // Checked first because an interceptor call is recognized by its header alone, while
            // the forwarded case needs both TransferredBy and a matching pending entry.
            if (InterceptorCallHandler(userEndpoint, e, tordalorHeaders))
            {
                return true;
            }

            if (CallToInterceptForwardedHandler(userEndpoint, e, tordalorHeaders))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the dialed target and claims the first allowed ringing call, returning null
        /// when the target can't be parsed or resolved or nothing can be claimed.
        /// </summary>
        private InterceptState GetNewInterceptSate(string dialedUri, AudioVideoCall interceptorCall)
        {
            string interceptor = interceptorCall.RemoteEndpoint.Participant.Uri;

            string interceptPrefix = AppConfig.Instance.OcsEndpointConfig.callInterceptNumber;
            string ownerUriDialed = null;
            string fsUserDialed = null;
            bool isSpecificIntercept = false;
            SipUriParser parsedDialedUri;

            if (!SipUriParser.TryParse(dialedUri, out parsedDialedUri) ||
                String.IsNullOrEmpty(parsedDialedUri.User))
            {
                log.Warn("Error parsing intercept target '{0}'", dialedUri);
                return null;
            }

            // A dialed user that does not start with the intercept prefix is not an intercept
            // request, so no call is claimed.
            if (!parsedDialedUri.User.StartsWith(interceptPrefix))
            {
                return null;
            }

            // Example: with a configured prefix "88", user "88" is a general intercept of any
            // ringing call, while "881234" is a specific intercept with fsUserDialed "1234".
            if (!parsedDialedUri.User.Equals(interceptPrefix))
            {
                isSpecificIntercept = true;

                fsUserDialed = parsedDialedUri.User.Substring(interceptPrefix.Length,
                    parsedDialedUri.User.Length - interceptPrefix.Length);
                parsedDialedUri.User = fsUserDialed;

                // A user matching RePhoneKeys is handled as a number: normalized for the
                // interceptor's endpoint, turned into a tel URI and resolved to an owner SIP URI
                // by CreateValidUri, which returns null when resolution fails.
                if (FreeSwitchEndpoint.RePhoneKeys.IsMatch(fsUserDialed))
                {
                    UserEndpoint localEndpoint = interceptorCall.Conversation.Endpoint as UserEndpoint;
                    if (localEndpoint == null)
                    {
                        return null;
                    }
                    string normalized = TordalorRemotePresenceManager.NormalizeDialedNumber(localEndpoint, fsUserDialed);
                    if (String.IsNullOrEmpty(normalized))
                    {
                        log.Warn("Error normalizing notif target '{0}'", fsUserDialed);
                        return null;
                    }
                    ownerUriDialed = ResponseMessage.CreateValidUri("tel:" + normalized);
                }
                else
                {
                    parsedDialedUri.User = fsUserDialed;
                    // Otherwise the remainder stays as the SIP user and FixSipDomain produces the
                    // owner URI compared below.
                    ownerUriDialed = FreeSwitchEndpoint.FixSipDomain(parsedDialedUri.ToString());
                }
            }

            // The scan returns at the first call it claims, so with several candidates the
            // dictionary's enumeration order decides which one is taken.
            foreach (var key in _tordalorCallsDict.Keys.ToArray())
            {
                TordalorCallInfo tordalorCallInfo;
                if (_tordalorCallsDict.TryGetValue(key, out tordalorCallInfo) &&
                    tordalorCallInfo.Direction == TordalorCallDirection.FromOcs)
                {
                    AudioVideoCall ocsCallToForward = tordalorCallInfo.TordalorCall.IncomingCall as AudioVideoCall;
                    if (ocsCallToForward != null)
                    {
                        if (isSpecificIntercept)
                        {
                            // A null or empty owner URI, for example after CreateValidUri failed,
                            // ends the whole search, since no call's owner could match it.
                            if (String.IsNullOrEmpty(ownerUriDialed))
                            {
                                log.Warn("intercept ownerUriDialed is empty, failed to intercept");
                                return null;
                            }

                            // string.Equals is case-sensitive, so the owner URI must match
                            // exactly.
                            if (!ocsCallToForward.Conversation.Endpoint.OwnerUri.Equals(ownerUriDialed))
                            {
                                continue;
                            }
                        }

                        // Only calls still ringing (Incoming) can be taken; answered or ended
                        // calls are passed over.
                        if (ocsCallToForward.State == CallState.Incoming)
                        {
                            string targetRegistration = ocsCallToForward.Conversation.Endpoint.OwnerUri;
                            TordalorUserEndpoint tordalorUserEndpoint;
                            // The target's TordalorUserEndpoint supplies the team call group
                            // checked below; a call whose owner has none is skipped.
                            if (!TordalorUserEndpointDict.Instance.TryGetValue(targetRegistration, out tordalorUserEndpoint))
                            {
                                log.Warn("Cannot find user endpoint of call to intercept '{0}'",
                                    targetRegistration);
                                continue;
                            }

                            // Membership is required unless the config flag for this kind of
                            // intercept, specific or general, says to ignore it.
                            if ((isSpecificIntercept && !AppConfig.Instance.GeneralConfig
                                    .specificInterceptTeamMemberIgnore) ||
                                (!isSpecificIntercept && !AppConfig.Instance.GeneralConfig
                                    .generalInterceptTeamMemberIgnore))
                            {
                                if (!tordalorUserEndpoint.TeamCall.IsTeamCallMember(interceptor))
                                {
                                    log.Info(
                                        "'{0}' is not a member of '{1}' team call group. Call intercept denied",
                                        interceptor, targetRegistration);
                                    continue;
                                }
                                log.Info(
                                    "'{0}' found as member of '{1}' team call group. Call intercept allowed",
                                    interceptor, targetRegistration);
                            }
                            else
                            {
                                log.Info(
                                    "'{0}' doesn't have to be member of '{1}' team call group due to configuration defenition. Call intercept allowed",
                                    interceptor, targetRegistration);
                            }

                            InterceptState interceptState = new InterceptState(ocsCallToForward, interceptorCall);
                            string ocsCallId = ocsCallToForward.CallId;
                            try
                            {
                                // Add throws ArgumentException when another interceptor has
                                // already stored this CallId, and the loop then tries the next
                                // candidate.
                                _interceptInProgress.Add(ocsCallId, interceptState);
                            }
                            catch (ArgumentException ex)
                            {
                                log.Warn(
                                    "Found call to intercept, but it's already handled by another interceptor",
                                    ex);
                                continue;
                            }

                            new InterceptTimer(_interceptInProgress, ocsCallId);
                            return interceptState;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the tracked ToOcs call whose outgoing leg is the interceptor call and returns that
        /// call's incoming leg, so a failed intercept can be declined on that leg.
        /// </summary>
        private AudioVideoCall GetFsCallFromInterceptorCall(AudioVideoCall interceptorCall)
        {
            foreach (int key in _tordalorCallsDict.Keys.ToArray())
            {
                TordalorCallInfo tordalorCallInfo;
                if (_tordalorCallsDict.TryGetValue(key, out tordalorCallInfo) &&
                    tordalorCallInfo.Direction == TordalorCallDirection.ToOcs &&
                    tordalorCallInfo.TordalorCall.OutgoingCall.CallId == interceptorCall.CallId)
                {
                    return tordalorCallInfo.TordalorCall.IncomingCall as AudioVideoCall;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false only when the intercept header is absent; once the header is present the
        /// call is always consumed, either accepted or declined.
        /// </summary>
        private bool InterceptorCallHandler(UserEndpoint userEndpoint, CallReceivedEventArgs<AudioVideoCall> e,
            Dictionary<string, SignalingHeader> tordalorHeaders)
        {
            AudioVideoCall interceptorCall = e.Call;
            SignalingHeader tordalorHeader;
            if (tordalorHeaders == null || !tordalorHeaders.TryGetValue("X-TORDALOR-INTERCEPT-DIALED", out tordalorHeader))
            {
                return false;
            }

            string dialedUri;
            try
            {
                dialedUri = tordalorHeader.GetValue();
            }
            catch (Exception ex)
            {
                log.WarnException(String.Format("Error parsing '{0}'", "X-TORDALOR-INTERCEPT-DIALED"), ex);
                // 500 marks failures inside this handler, as opposed to 486 for having nothing to
                // intercept.
                SafeDecline(interceptorCall, 500);
                return true;
            }

            string interceptor = interceptorCall.RemoteEndpoint.Participant.Uri;
            log.Info("Got call intercept request from '{0}'", interceptor);

            InterceptState interceptState = GetNewInterceptSate(dialedUri, interceptorCall);
            if (interceptState == null)
            {
                log.Info("Cannot find call to intercept for '{0}'", interceptor);
                // When no call can be taken, the paired incoming leg is declined with 486 (Busy
                // Here), and the interceptor call gets 500 only if no such leg is found.
                AudioVideoCall fsCall = GetFsCallFromInterceptorCall(interceptorCall);
                if (fsCall != null)
                {
                    SafeDecline(fsCall, 486);
                }
                else
                {
                    log.Warn("Cannot find FS call decline for '{0}'", interceptor);
                    SafeDecline(interceptorCall, 500);
                }
                return true;
            }

            try
            {
                // The state travels as AsyncState so InterceptorCallAccepted can reach both calls.
                interceptorCall.BeginAccept(InterceptorCallAccepted, interceptState);
            }
            catch (Exception ex)
            {
                log.WarnException("Interceptor call BeginAccept error", ex);
                SafeDecline(interceptorCall, 500);
                // By this point GetNewInterceptSate has already stored the state in
                // _interceptInProgress, so this failure path also calls Cleanup on it.
                interceptState.Cleanup();
                return true;
            }

            return true;
        }

        /// <summary>
        /// Completes the interceptor accept and then forwards the still-ringing call to this
        /// endpoint's EndpointUri; the forwarded call comes back through
        /// CallToInterceptForwardedHandler.
        /// </summary>
        private void InterceptorCallAccepted(IAsyncResult ar)
        {
            var interceptState = ar.AsyncState as InterceptState;
            try
            {
                interceptState.InterceptorCall.EndAccept(ar);
            }
            catch (Exception ex)
            {
                log.WarnException("Interceptor call EndAccept error", ex);
                interceptState.Cleanup();
                return;
            }

            try
            {
                // Forwarding only after EndAccept succeeds means a failed accept leaves the
                // ringing call where it was.
                interceptState.OcsCallToForward.Forward(interceptState.InterceptorCall.Conversation.Endpoint
                    .EndpointUri);
            }
            catch (Exception ex)
            {
                log.WarnException("Error forwarding call to intercept", ex);
                interceptState.Cleanup();
            }
        }

        private void CallTerminateCompleted(IAsyncResult ar)
        {
            var call = ar.AsyncState as AudioVideoCall;
            call.EndTerminate(ar);
        }

        /// <summary>
        /// Recognizes the forwarded copy of a claimed call; the lookup relies on the forwarded call
        /// keeping the CallId stored by GetNewInterceptSate.
        /// </summary>
        private bool CallToInterceptForwardedHandler(UserEndpoint userEndpoint,
            CallReceivedEventArgs<AudioVideoCall> e,
            Dictionary<string, SignalingHeader> tordalorHeaders)
        {
            // A call without TransferredBy is not a forwarded one and is left to other handlers.
            if (string.IsNullOrEmpty(((InviteReceivedEventArgs) e).TransferredBy))
            {
                return false;
            }

            AudioVideoCall ocsCallToIntercept = e.Call;

            InterceptState interceptState;
            if (!_interceptInProgress.TryGetValue(ocsCallToIntercept.CallId, out interceptState))
            {
                return false;
            }

            // The entry is removed before accepting, so a repeated delivery with the same CallId
            // finds nothing and returns false.
            _interceptInProgress.RemoveSafe(ocsCallToIntercept.CallId);

            // Later steps reach the new call object through CallToIntercept.
            interceptState.SetCallToIntercept(ocsCallToIntercept);
            log.Info("User endpoint '{0}' received forwarded call to intercept from '{1}' to '{2}'",
                ((LocalEndpoint) userEndpoint).OwnerUri, ((InviteReceivedEventArgs) e).RemoteParticipant.Uri,
                ((InviteReceivedEventArgs) e).TransferredBy);

            try
            {
                ocsCallToIntercept.BeginAccept(CallToInterceptAccpetCompleted, interceptState);
            }
            catch (Exception ex)
            {
                log.WarnException("Call to intercept BeginAccept error", ex);
                interceptState.Cleanup();
                return true;
            }

            return true;
        }

        /// <summary>
        /// Once the forwarded call is accepted, BeginTransfer on the interceptor call with the
        /// accepted call as target connects the two legs.
        /// </summary>
        private void CallToInterceptAccpetCompleted(IAsyncResult ar)
        {
            var interceptState = ar.AsyncState as InterceptState;
            try
            {
                interceptState.CallToIntercept.EndAccept(ar);
            }
            catch (Exception ex)
            {
                log.WarnException("Call to intercept EndAccept error", ex);
                interceptState.Cleanup();
                return;
            }

            log.Info("Trying to connect interceptor and intercepted calls");
            try
            {
                interceptState.InterceptorCall.BeginTransfer(interceptState.CallToIntercept, TransferCompleted,
                    interceptState);
            }
            catch (Exception ex)
            {
                log.WarnException("Call to intercept BeginTransfer error", ex);
                interceptState.Cleanup();
            }
        }

        /// <summary>
        /// Ends the transfer and logs the outcome; no further step follows.
        /// </summary>
        private void TransferCompleted(IAsyncResult ar)
        {
            var interceptState = ar.AsyncState as InterceptState;
            try
            {
                interceptState.InterceptorCall.EndTransfer(ar);
            }
            catch (Exception ex)
            {
                log.WarnException("Call to intercept EndTransfer error", ex);
                return;
            }

            log.Info("Call intercept completed successfully!");
        }
    }
}
