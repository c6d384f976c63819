/*
 * Bridges one outgoing OCS call to a pair of incoming FS calls for the same session, one marked as
 * direct media and one not, by handing the work to a standard BackToBackUserAgent. The calls must
 * come in order: the constructor with the first FS call, SetSecondIncomingCall with the other
 * kind, SetOutgoingCall, then BeginParticipate. The bridge starts by relaying through the
 * non-direct FS call. When the FsDirectMediaProvider reports a direct answer, the incoming leg is
 * switched to the direct FS call. Call-state handlers keep only one FS leg alive, and the static
 * regexes decide through IsUaAllowed which user agents may use direct media.
 */
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Text.RegularExpressions;
using BackToBack;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using Tordalor.Utils;

namespace Tordalor.DirectMedia
{
    class DirectMediaB2bua : IBackToBackCall
    {
        //
        // One instance of this class is created for each two legged call
        //
        private static Logger log = LogManager.GetCurrentClassLogger();
        private AudioVideoCall _inFsCallDirect;
        private AudioVideoCall _inFsCallNonDirect;
        private AudioVideoCall _outOcsCall;
        private BackToBackUserAgentSettings _settings;
        /// <summary>
        /// Records which kind of FS call the constructor got, so SetSecondIncomingCall can reject a
        /// second call of the same kind.
        /// </summary>
        private Boolean _firstCallIsDirect;
        private FsDirectMediaProvider _fsDirectMediaProvider;
        private MediationBypassConfig _mediationBypassConfig;
        private BackToBackUserAgent _standardB2bua;
        /// <summary>
        /// Stays false until MediaProviderDirectAnswerReceivedEvent switches the incoming leg;
        /// IncomingCall reads it to choose which FS call to return.
        /// </summary>
        private Boolean _directMediaMode;
        /// <summary>
        /// Stamped once at construction; DirectMediaDictionary compares it with the current time to
        /// expire entries that never got their second call.
        /// </summary>
        private DateTime _createTime;

        public AudioVideoCall InFsCallDirect { get { return _inFsCallDirect; } }
        public AudioVideoCall InFsCallNonDirect { get { return _inFsCallNonDirect; } }
        public AudioVideoCall OutOcsCall { get { return _outOcsCall; } }
        public Boolean DirectMediaMode { get { return _directMediaMode; } }
        public DateTime CreateTime { get { return _createTime; } }

        /// <summary>
        /// Shared by all instances and built once by the static constructor from configuration.
        /// </summary>
        private static Regex _directMediaAllowedUa = null;
        private static Regex _directMediaDeniedUa = null;

        static DirectMediaB2bua()
        {
            // If either configured pattern fails to compile, the error is logged and both fields
            // are still assigned, so IsUaAllowed never sees a null Regex.
            try
            {
                _directMediaAllowedUa = new Regex(AppConfig.Instance.GeneralConfig.directMediaAllowedUaRegex, RegexOptions.Compiled);
                _directMediaDeniedUa = new Regex(AppConfig.Instance.GeneralConfig.directMediaDeniedUaRegex, RegexOptions.Compiled);
            }
            catch (Exception exc)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.InitRegexFailure, exc, "Error initializing Regex directMediaAllowedUaRegex/directMediaDeniedUaRegex '{0}'/'{1}'. Value ignored", AppConfig.Instance.GeneralConfig.directMediaAllowedUaRegex, AppConfig.Instance.GeneralConfig.directMediaDeniedUaRegex);
                _directMediaAllowedUa = new Regex(string.Empty, RegexOptions.Compiled);
                _directMediaDeniedUa = new Regex(string.Empty, RegexOptions.Compiled);
            }

        }


        /// <summary>
        /// Puts the call in the slot for its kind and subscribes the matching state handler; the
        /// other slot stays null until SetSecondIncomingCall fills it.
        /// </summary>
        public DirectMediaB2bua(AudioVideoCall inFsCall, Boolean isFsCallDirect)
        {
            _firstCallIsDirect = isFsCallDirect;

            if (isFsCallDirect == true)
            {
                _inFsCallDirect = inFsCall;
                inFsCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(InFsCallDirectStateChanged);
            }
            else
            {
                _inFsCallNonDirect = inFsCall;
                _inFsCallNonDirect.StateChanged += new EventHandler<CallStateChangedEventArgs>(InFsCallNonDirectStateChanged);
            }
            _directMediaMode = false;
            _createTime = DateTime.Now;
        }

        /// <summary>
        /// Example: the first call was direct (true) and this one is also true, so every leg
        /// already held is told to terminate and ArgumentException is thrown; otherwise the empty
        /// slot is filled as in the constructor.
        /// </summary>
        public void SetSecondIncomingCall(AudioVideoCall inFsCall, Boolean isFsCallDirect)
        {
            if (isFsCallDirect == _firstCallIsDirect)
            {
                TerminateAndCleanup();
                throw new ArgumentException("Both FS calls passed to direct media b2b are of same direct type: " + isFsCallDirect);
            }

            if (isFsCallDirect == true)
            {
                _inFsCallDirect = inFsCall;
                inFsCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(InFsCallDirectStateChanged);
            }
            else
            {
                _inFsCallNonDirect = inFsCall;
                _inFsCallNonDirect.StateChanged += new EventHandler<CallStateChangedEventArgs>(InFsCallNonDirectStateChanged);
            }
        }

        public void SetOutgoingCall(AudioVideoCall outOcsCall, BackToBackUserAgentSettings settings, MediationBypassConfig mediationBypassConfig)
        {
            _outOcsCall = outOcsCall;
            _outOcsCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(OutOcsCallStateChanged);
            _settings = settings;
            // Changes the caller's settings object itself before it is stored and later passed to
            // BackToBackUserAgent.
            settings.IsFromDirectMedia = true;
            _mediationBypassConfig = mediationBypassConfig;
        }

        public event EventHandler<BackToBackStateChangedEventArgs> StateChanged;
        public event EventHandler<CallProvisionalResponseReceivedEventArgs> ProvisionalResponsePreRelay;

        //
        // IBackToBackCall implementation follows
        //
        public BackToBackState State
        {
            // Reports Idle until BeginParticipate has created the inner agent; after that it
            // mirrors the inner agent's state.
            get {
                if (_standardB2bua != null)
                {
                    return _standardB2bua.State;
                }
                else
                {
                    return BackToBackState.Idle;
                }
            }
        }

        public Call IncomingCall
        {
            // Gives the non-direct FS call until a direct answer arrives, then the direct one.
            get {
                if (_directMediaMode == true)
                {
                    return _inFsCallDirect;
                }
                else
                {
                    return _inFsCallNonDirect;
                }
            }
        }

        public Call OutgoingCall {
            get { return _outOcsCall;}
        }

        public IAsyncResult BeginParticipate(string destinationUri, IEnumerable<SignalingHeader> headers,
            MimePartContentDescription customMimePart, AsyncCallback userCallback, object state)
        {
            // Both FS legs are required; if one is missing, all known legs are terminated before
            // the exception, so the caller does not need to clean up.
            if (_inFsCallDirect == null || _inFsCallNonDirect == null)
            {
                TerminateAndCleanup();
                throw new OperationFailureException("Second FS call not set");
            }
            // The provider is bound to the direct FS call, and its FsDirectMediaSdpOffer is read
            // right away; exactly one SDP offer must be present there.
            _fsDirectMediaProvider = new FsDirectMediaProvider(_mediationBypassConfig, TordalorHeaders.DirectMediaHeadersToPass);
            _inFsCallDirect.BindMediaProvider(_fsDirectMediaProvider);
            SdpOffer fsDirectMediaSdpOffer = _fsDirectMediaProvider.FsDirectMediaSdpOffer;

            if (fsDirectMediaSdpOffer == null || fsDirectMediaSdpOffer.Offers == null || fsDirectMediaSdpOffer.Offers.Count != 1)
            {
                // Unbinds the provider before the teardown so the failed direct call does not keep
                // it.
                _inFsCallDirect.UnbindMediaProvider();
                TerminateAndCleanup();
                throw new OperationFailureException("Direct media SDP not found in FS direct call");
            }

            // The inner agent bridges the non-direct FS call to the OCS call but is given the
            // direct-media provider. This is what later allows the switch to the direct call.
            _standardB2bua = new BackToBackUserAgent(_inFsCallNonDirect, _outOcsCall, _fsDirectMediaProvider, _settings);
            _standardB2bua.StateChanged += StandardB2buaStateChanged;
            _standardB2bua.ProvisionalResponsePreRelay += StandardB2buaProvisionalResponsePreRelay;
            // Subscribed only after the inner agent exists, because the handler calls
            // _standardB2bua.SetNewIncomingCallToAccept.
            _fsDirectMediaProvider.DirectAnswerReceivedEvent += MediaProviderDirectAnswerReceivedEvent;

            // The FS direct-media SDP goes out as an extra session MIME part of type
            // application/tordalor-sdp, not marked handling-required, next to the relayed offer.
            ContentType sdpContentType = new ContentType("application/tordalor-sdp");
            byte[] fsSdpBytes = fsDirectMediaSdpOffer.Offers[0].GetBody();
            MimePartContentDescription brokeredCallOfferMime = new MimePartContentDescription(sdpContentType, fsSdpBytes);
            brokeredCallOfferMime.ContentDispositionType = "session";
            brokeredCallOfferMime.IsHandlingRequired = false;

            return _standardB2bua.BeginParticipate(destinationUri, headers, brokeredCallOfferMime, userCallback, state);
        }

        //
        // FsDirectMediaProvider event handling
        //
        private void MediaProviderDirectAnswerReceivedEvent(object sender, EventArgs e)
        {
            (sender as FsDirectMediaProvider).DirectAnswerReceivedEvent -= MediaProviderDirectAnswerReceivedEvent;
            // The handler unsubscribes itself first, so the switch to the direct call happens at
            // most once; if the switch throws, every leg is torn down.
            try
            {
                _standardB2bua.SetNewIncomingCallToAccept(_inFsCallDirect);
                _directMediaMode = true;
                log.Debug("'{0}' received direct media answer!", _outOcsCall.Conversation.Endpoint.OwnerUri);
            }
            catch (Exception exc)
            {
                log.WarnException("Failed to change incoming call to direct media", exc);
                TerminateAndCleanup();
            }

        }

        private void StandardB2buaStateChanged(object sender, BackToBackStateChangedEventArgs e)
        {
            // Re-raises the inner agent's state change with this bridge as the sender.
            if (StateChanged != null)
            {
                StateChanged(this, e);
            }
            // On Terminated, both relay handlers are detached from the inner agent.
            if (e.NewState == BackToBackState.Terminated)
            {
                var castSender = sender as BackToBackUserAgent;
                castSender.StateChanged -= StandardB2buaStateChanged;
                castSender.ProvisionalResponsePreRelay -= StandardB2buaProvisionalResponsePreRelay;
            }

        }

        private void StandardB2buaProvisionalResponsePreRelay(object sender, CallProvisionalResponseReceivedEventArgs e)
        {
            // Passes provisional responses from the inner agent on to this bridge's subscribers
            // before they are relayed.
            if (ProvisionalResponsePreRelay != null)
            {
                ProvisionalResponsePreRelay(this, e);
            }
        }

        public void EndParticipate(IAsyncResult result)
        {
            // Only valid after BeginParticipate has created the inner agent.
            _standardB2bua.EndParticipate(result);
        }

        public IAsyncResult BeginTerminate(AsyncCallback userCallback, object state)
        {
            // The caller gets this bridge's own AsyncResultNoResult. If no inner agent was ever
            // created, it completes synchronously (true) at once.
            Utilities.AsyncResultNoResult ar = new Utilities.AsyncResultNoResult(userCallback, state);
            if (_standardB2bua == null)
            {
                ar.SetAsCompleted(null, true);
                return ar;
            }
            // The caller's result object rides along as AsyncState, so StandardB2BCompleted can
            // complete it after the inner termination ends.
            _standardB2bua.BeginTerminate(StandardB2BCompleted, ar);
            return ar;
        }

        private void StandardB2BCompleted(IAsyncResult ar)
        {
            Utilities.AsyncResultNoResult innerAr = ar.AsyncState as Utilities.AsyncResultNoResult;
            // Exceptions from the inner EndTerminate propagate before the caller's result is
            // completed.
            _standardB2bua.EndTerminate(ar);
            innerAr.SetAsCompleted(null,false);
        }

        public void EndTerminate(IAsyncResult result)
        {
            (result as Utilities.AsyncResultNoResult).EndInvoke();
        }

        public void DisableOtherCallTerminateOnRemoteTermination(bool val)
        {
            // Has no effect before BeginParticipate has created the inner agent.
            if (_standardB2bua != null)
            {
                _standardB2bua.DisableOtherCallTerminateOnRemoteTermination(val);
            }
        }

        /// <summary>
        /// Starts termination of every non-null leg without checking its state and without a reason
        /// header; CallTerminated ends each one, using the call passed as AsyncState.
        /// </summary>
        private void TerminateAndCleanup()
        {
            if (_inFsCallDirect != null)
            {
                _inFsCallDirect.BeginTerminate(CallTerminated, _inFsCallDirect);
            }
            if (_inFsCallNonDirect != null)
            {
                _inFsCallNonDirect.BeginTerminate(CallTerminated, _inFsCallNonDirect);
            }
            if (_outOcsCall != null)
            {
                _outOcsCall.BeginTerminate(CallTerminated, _outOcsCall);
            }
        }

        private void TerminateCall(AudioVideoCall avCall, SignalingHeader reason)
        {
            // Skips null calls and calls already terminating or terminated, so the state handlers
            // can call this for both legs without checking first.
            if (avCall != null && avCall.State != CallState.Terminating && avCall.State != CallState.Terminated)
            {
                CallTerminateOptions terminateOptions = null;
                if (reason != null)
                {
                    // A reason header, such as AnsweredElsewhereReason, is sent only when one is
                    // given.
                    terminateOptions = new CallTerminateOptions();
                    terminateOptions.Headers.Add(reason);
                }
                avCall.BeginTerminate(terminateOptions, CallTerminated, avCall);
            }
        }

        private void CallTerminated(IAsyncResult ar)
        {
            (ar.AsyncState as AudioVideoCall).EndTerminate(ar);
        }

        //
        // Call State handling
        //

        private void InFsCallDirectStateChanged(object sender, CallStateChangedEventArgs e)
        {
            var castSender = sender as AudioVideoCall;
            // The first FS leg to be established wins, and the other is hung up with the
            // answered-elsewhere reason.
            if (e.State == CallState.Established)
            {
                //
                // The direct call has been established
                // Notify and hang up the other non-direct call
                //
                TerminateCall(_inFsCallNonDirect, TordalorHeaders.AnsweredElsewhereReason);
            }
            else if (e.State == CallState.Terminated)
            {
                // On termination the handler, the direct-answer subscription and the media
                // provider are all released from this call.
                castSender.StateChanged -= InFsCallDirectStateChanged;
                if (_fsDirectMediaProvider != null)
                {
                    _fsDirectMediaProvider.DirectAnswerReceivedEvent -= MediaProviderDirectAnswerReceivedEvent;
                }
                castSender.UnbindMediaProvider();
                castSender.ApplicationContext = null;
                // With no outgoing call set yet, there is no inner agent to end the session, so
                // the other FS leg is ended here.
                if (_outOcsCall == null)
                {
                    TerminateCall(_inFsCallNonDirect, null);
                }
            }
        }

        private void InFsCallNonDirectStateChanged(object sender, CallStateChangedEventArgs e)
        {
            var castSender = (sender as AudioVideoCall);
            // Mirrors InFsCallDirectStateChanged: an established non-direct leg hangs up the
            // direct leg.
            if (e.State == CallState.Established)
            {
                //
                // The unbridged call has been established
                // Notify and hang up the other direct call
                //
                TerminateCall(_inFsCallDirect, TordalorHeaders.AnsweredElsewhereReason);
            }
            else if (e.State == CallState.Terminated)
            {
                castSender.StateChanged -= InFsCallNonDirectStateChanged;
                castSender.UnbindMediaProvider();
                castSender.ApplicationContext = null;
                // As with the direct leg, the other FS leg is ended only when no outgoing call was
                // set.
                if (_outOcsCall == null)
                {
                    TerminateCall(_inFsCallDirect, null);
                }
            }
        }

        private void OutOcsCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            var castSender = (sender as AudioVideoCall);
            if (e.State == CallState.Established)
            {
                // Once the OCS leg is established, this handler detaches, so later termination of
                // the OCS call does not reach it.
                castSender.StateChanged -= OutOcsCallStateChanged;
            }
            else if (e.State == CallState.Terminated)
            {
                // Terminate the other calls in this bridge
                TerminateCall(_inFsCallNonDirect, null);
                // Both FS legs are ended without a reason header; TerminateCall ignores any that
                // are null or already ending.
                TerminateCall(_inFsCallDirect, null);

                castSender.UnbindMediaProvider();
                castSender.StateChanged -= OutOcsCallStateChanged;
            }
        }

        /// <summary>
        /// Deny takes precedence: an agent that matches both patterns gets false, and one that
        /// matches neither also gets false; only a match on the allow pattern alone gives true.
        /// </summary>
        public static Boolean IsUaAllowed(string userAgent)
        {
            if (_directMediaDeniedUa.IsMatch(userAgent))
            {
                return false;
            }
            if (_directMediaAllowedUa.IsMatch(userAgent))
            {
                return true;
            }
            return false;
        }
    }
}
