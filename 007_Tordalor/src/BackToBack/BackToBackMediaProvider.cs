/*
 * Acts as a back-to-back media provider: it produces no media itself, but gives each leg of a
 * paired call the SDP offers and answers that arrived on the other leg, and relays in-dialog
 * messages between the legs. SetMatchingMohMusicDialog pairs two legs by making each
 * DialogContext's ApplicationContext point at the other. GetMatchingDialog follows that link, and
 * the offer and answer tables are keyed by the leg that supplied the SDP, so the opposite leg is
 * the one that reads it. The incoming call's first offer is cached by SetIncomingCallOffer and
 * handed out once to the outgoing INVITE, while a renegotiation on one leg starts a renegotiation
 * on the other and completes once SetAnswer has cached that leg's answer. Only headers named in
 * the configured list are copied across, and one lock object guards all shared state.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Internal.Collaboration.ComponentModel;
using Microsoft.Rtc.Signaling;
using NLog;
using Tordalor.Utils;
using Utilities;

namespace BackToBack
{
    /// <summary>
    /// Holds no media resources; its state is limited to cached SDP, dialog pairings and pending
    /// renegotiations, all guarded by m_syncRoot.
    /// </summary>
    public class BackToBackMediaProvider : MediaProviderInternal
    {
        /// <summary>
        /// Guards every table below plus m_initialIncomingSdpOffer and _incomingDialogContext;
        /// Monitor locks are reentrant, so a locked method may call another locking method, as
        /// SetAnswer does through UpdateCachedOfferWithNonMimeOffer and ExtractCachedOffer.
        /// </summary>
        private readonly object m_syncRoot = new object();
        /// <summary>
        /// First offer received on the incoming call, with its headers filtered; ExtractCachedOffer
        /// returns it once for the outgoing INVITE and then sets it to null, and
        /// UpdateCachedOfferWithNonMimeOffer may replace it.
        /// </summary>
        private SdpOffer m_initialIncomingSdpOffer;
        /// <summary>
        /// Renegotiation offers keyed by the dialog that received them; the other leg reads them
        /// through its matching dialog, and each entry is removed when read.
        /// </summary>
        private readonly Dictionary<DialogContext, SdpOffer> m_offerTable;
        /// <summary>
        /// Answers keyed by the dialog that produced them; the opposite leg reads them and they
        /// stay cached while that leg is still an early dialog.
        /// </summary>
        private readonly Dictionary<DialogContext, SdpAnswer> m_answerTable;
        /// <summary>
        /// Incoming renegotiations whose answer waits on the renegotiation started on the other
        /// leg.
        /// </summary>
        private readonly Dictionary<OfferAnswerContext, GetAnswerAsyncResult> m_pendingIncomingRenegotiations;
        /// <summary>
        /// Maps a DialogContext to the CallDialogContext that owns it, so
        /// GetCorrespondingCallDialogContext can turn the matching DialogContext into a call dialog
        /// that messages and renegotiations can be sent on.
        /// </summary>
        private readonly Dictionary<DialogContext, CallDialogContext> _callDialogContextTable;
        private readonly string[] m_supportedMediaTypes;
        /// <summary>
        /// Header names compared case-insensitively in GetHeadersToPass; null means no header is
        /// copied across.
        /// </summary>
        private IEnumerable<string> _headersToPass;
        /// <summary>
        /// Dialog of the incoming call, set by SetIncomingCallOffer and consumed by
        /// SetMatchingMohMusicDialog.
        /// </summary>
        private DialogContext _incomingDialogContext;
        public override IEnumerable<string> SupportedMediaTypes => m_supportedMediaTypes;
        public IEnumerable<string> HeadersToPass => _headersToPass;

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// headersToPass may be null, in which case every forwarded offer, answer, message and
        /// response carries no copied headers.
        /// </summary>
        public BackToBackMediaProvider(IEnumerable<string> headersToPass)
        {
            // A single "*" entry accepts any media type; SDP is forwarded, not interpreted.
            m_supportedMediaTypes = new[] {"*"};
            m_answerTable = new Dictionary<DialogContext, SdpAnswer>();
            m_offerTable = new Dictionary<DialogContext, SdpOffer>();
            m_pendingIncomingRenegotiations = new Dictionary<OfferAnswerContext, GetAnswerAsyncResult>();
            _callDialogContextTable = new Dictionary<DialogContext, CallDialogContext>();
            _headersToPass = headersToPass;
            SupportsMediaBypass = true;
        }

        /// <summary>
        /// Unlike SetCallDialogContext, Dictionary.Add throws ArgumentException if the key is
        /// already present.
        /// </summary>
        private void AddCallDialogContext(DialogContext key, CallDialogContext value)
        {
            lock (m_syncRoot)
            {
                _callDialogContextTable.Add(key, value);
            }
        }

        /// <summary>
        /// Overwrites any existing entry, so registering the same dialog twice just replaces the
        /// value.
        /// </summary>
        private void SetCallDialogContext(DialogContext key, CallDialogContext value)
        {
            lock (m_syncRoot)
            {
                _callDialogContextTable[key] = value;
            }
        }

        /// <summary>
        /// Returns false when the key was not registered.
        /// </summary>
        private bool RemoveCallDialogContext(DialogContext key)
        {
            var res = false;
            lock (m_syncRoot)
            {
                res = _callDialogContextTable.Remove(key);
            }
            return res;
        }

        /// <summary>
        /// found is null when the key is not registered.
        /// </summary>
        private bool FindCallDialogContext(DialogContext key, out CallDialogContext found)
        {
            var res = false;
            lock (m_syncRoot)
            {
                res = _callDialogContextTable.TryGetValue(key, out found);
            }
            return res;
        }

        /// <summary>
        /// Removes every entry whose key is not in dialogContextsToKeep; the keys are copied to an
        /// array first because removing from a Dictionary while enumerating its Keys throws
        /// InvalidOperationException, and List.Contains is a linear scan per key.
        /// </summary>
        private void CleanupUnnecessaryDialogContexts(List<DialogContext> dialogContextsToKeep)
        {
            lock (m_syncRoot)
            {
                var keys = new DialogContext[_callDialogContextTable.Count];
                _callDialogContextTable.Keys.CopyTo(keys, 0);
                foreach (var key in keys)
                { 
                    if (dialogContextsToKeep.Contains(key))
                        continue;
                    _callDialogContextTable.Remove(key);
                }
            }
        }

        /// <summary>
        /// Gets the hold request.
        /// </summary>
        /// <param name="sdpOffer">The SDP offer.</param>
        /// <returns>The hold request information, or null if the offer cannot be parsed.</returns>
        static HoldRequestInfo GetHoldRequestInfo(SdpOffer sdpOffer, DialogContext dialogContext, DialogContext matchingDialogContext)
        {
            var holdRequest = HoldRequestType.Unhold;
            var secure = false;

            if (sdpOffer.Offers != null)
            {
                var sdp = new Sdp<SdpGlobalDescription, SdpMediaDescription>();
                if (!sdp.TryParse(sdpOffer.Offers[0].GetBody())) 
                    return null;

                foreach (var media in sdp.MediaDescriptions)
                {
                    foreach (var attribute in media.Attributes)
                    {
                        if (attribute.Name.Equals("inactive", StringComparison.OrdinalIgnoreCase) || attribute.Name.Equals("sendonly", StringComparison.OrdinalIgnoreCase))
                            holdRequest = HoldRequestType.Hold;
                        else if (attribute.Name.StartsWith("crypto", StringComparison.OrdinalIgnoreCase))
                            secure = true;
                    }
                }

                if (sdp.GlobalDescription.Connection.IPAddress != null && sdp.GlobalDescription.Connection.IPAddress.ToString().Equals("0.0.0.0"))
                    holdRequest = HoldRequestType.Hold;
            }

            return new HoldRequestInfo(holdRequest, secure, dialogContext, matchingDialogContext);
        }

        /// <summary>
        /// Recognises offers this provider forwarded itself: ExtractCachedOffer adds the
        /// X-TORDALOR-ORIGINATED header to each renegotiation offer it hands to the other leg. The
        /// name comparison is case-sensitive.
        /// </summary>
        private static bool IsRedundantHoldRequest(SdpOffer offer)
        {
            foreach (var sipHeader in offer.MessageHeaders)
            {
                if (sipHeader.Name.Equals("X-TORDALOR-ORIGINATED"))
                    return true;
            }
            return false;
        }

        protected override IAsyncResult BeginGetAnswer(OfferAnswerContext context, SdpOffer offer, AsyncCallback userCallback, object state)
           {
               // Created before branching so the Renegotiate branch can record it as pending
               // before processing starts.
               var asyncResult = new GetAnswerAsyncResult(userCallback, state, this, context, offer);
               if (context.Reason == SdpOfferAnswerReason.IncomingCall)
                {
                    // Registering the call dialog lets the other leg reach it through
                    // GetCorrespondingCallDialogContext when it relays messages or renegotiations.
                    SetCallDialogContext(context.CallDialogContext.DialogContext, context.CallDialogContext);
                }
                else if (context.Reason == SdpOfferAnswerReason.Renegotiate)
                {
                    // The offer cache and the pending entry change under one lock, so no reader
                    // sees one without the other.
                    lock (m_syncRoot)
                    {
                        ICollection<SignalingHeader> headersToPass = null;
                        if (offer.MessageHeaders != null)
                        {
                            headersToPass = GetHeadersToPass(offer.MessageHeaders);
                        }

                        // Rebuilt with only the configured headers; headersToPass stays null when
                        // none match.
                        var offerWithHeadersToPass = new SdpOffer(offer.Offers, headersToPass);
                        // Keyed by this leg's dialog; the renegotiation started on the other leg
                        // retrieves it in ExtractCachedOffer through GetMatchingDialog and removes
                        // it. A second renegotiation before that read replaces the earlier offer.
                        m_offerTable[context.CallDialogContext.DialogContext] = offerWithHeadersToPass;
                        m_pendingIncomingRenegotiations[context] = asyncResult;
                    }
                }

               // For IncomingCall this completes at once from the answer cache; for Renegotiate it
               // only starts the other leg's renegotiation and completes later; any other reason
               // throws here, before an IAsyncResult is returned.
               asyncResult.ProcessCoreHelper();
               return asyncResult;
           }

        protected override IAsyncResult BeginGetOffer(OfferAnswerContext context, System.Collections.ObjectModel.Collection<SdpContentDescription> lastLocalOutgoingSdps, AsyncCallback userCallback, object state)
        {
            // Completes inside ProcessCoreHelper, either with the cached offer or with an
            // InvalidOffer failure.
            var asyncResult = new GetOfferAsyncResult(userCallback, state, this, context);
            asyncResult.ProcessCoreHelper();
            return asyncResult;
        }
        
        protected override IAsyncResult BeginTerminateMedia(CallDialogContext callDialogContext, bool isTerminatingSignalingSession, AsyncCallback userCallback, object state)
        {
            // There is nothing to release, so termination completes at once.
            var asyncResult = new AsyncResultNoResult(userCallback, state);
            asyncResult.SetAsCompleted(null, true);
            return asyncResult;
        }

        // ReSharper disable once InconsistentNaming
        protected override SdpAnswer EndGetAnswer(IAsyncResult result)
        {
            // The as-cast relies on result coming from BeginGetAnswer; any other IAsyncResult
            // makes it null and the call throws NullReferenceException.
            return (result as GetAnswerAsyncResult).EndInvoke();
        }

        protected override SdpOffer EndGetOffer(IAsyncResult result)
        {
            // Same pairing rule as EndGetAnswer: result must come from BeginGetOffer.
            return (result as GetOfferAsyncResult).EndInvoke();
        }

        protected override void EndTerminateMedia(IAsyncResult result)
        {
            (result as AsyncResultNoResult).EndInvoke();
        }

        protected override void SetAnswer(OfferAnswerContext context, SdpOffer originalOffer, SdpAnswer answer)
        {
            // The outgoing INVITE leg is registered when its answer arrives, the counterpart of
            // the IncomingCall registration in BeginGetAnswer.
            if (context.Reason == SdpOfferAnswerReason.Invite)
            {
                SetCallDialogContext(context.CallDialogContext.DialogContext, context.CallDialogContext);
            }

            lock (m_syncRoot )
            {
                ICollection<SignalingHeader> headersToPass = null;
                if (answer.MessageHeaders != null)
                {
                    headersToPass = GetHeadersToPass(answer.MessageHeaders);
                }

                // Only configured headers survive into the cached copy, which is what the opposite
                // leg receives.
                var answerWithHeadersToPass = new SdpAnswer(answer.Answer, answer.Status, headersToPass);

                // Before the new answer is cached, an address change drops the early answers for
                // this Call-ID and every cached offer, so early SDP from before the change is not
                // handed out.
                if (answerWithHeadersToPass.Status == SdpAnswerStatus.AddressChange)
                {
                    ClearAllRelatedEarlyOfferAnswers(context.CallDialogContext);
                    m_answerTable[context.CallDialogContext.DialogContext] = answerWithHeadersToPass;
                }
                else if (answerWithHeadersToPass.Status == SdpAnswerStatus.UnsupportedMimeType)
                {
                    // ms-proxy-2007fallback support. We thought MP supports ms-proxy-2007fallback crypto-suite but in fact it does not.
                    // we will retry the renegotiation with original non-MIME offer.
                    UpdateCachedOfferWithNonMimeOffer(context);
                }
                else
                {
                    // Cached under this leg's dialog; ExtractCachedAnswer on the opposite leg
                    // reads it.
                    m_answerTable[context.CallDialogContext.DialogContext] = answerWithHeadersToPass;
                }
            }
        }

        /// <summary>
        /// Cache local logic
        /// </summary>
        /// <param name="offerAnswerContext">The context.</param>
        /// <param name="offer">The offer.</param>
        protected override void SetIncomingCallOffer(OfferAnswerContext offerAnswerContext, SdpOffer offer)
        {
            // An offer with no SDP bodies leaves both the cached offer and the recorded incoming
            // dialog unchanged, so a following SetMatchingMohMusicDialog may throw.
            if (offer.Offers != null && offer.Offers.Count > 0)
            {
                lock (m_syncRoot)
                {
                    // save the first incoming offer as the offer for the outgoing call
                    // Cache headers to pass
                    ICollection<SignalingHeader> headersToPass = null;
                    if (offer.MessageHeaders != null)
                    {
                        headersToPass = GetHeadersToPass(offer.MessageHeaders);
                    }

                    // Replaces any earlier cached offer; the header list is null when none of the
                    // configured names appear.
                    m_initialIncomingSdpOffer = new SdpOffer(offer.Offers, headersToPass);
                    // Recorded so SetMatchingMohMusicDialog can pair it with the outgoing leg.
                    _incomingDialogContext = offerAnswerContext.CallDialogContext.DialogContext;
                }
            }
        }
        /// <summary>
        /// Sets the answer acknowledgement.
        /// </summary>
        /// <param name="context">The context.</param>
        internal void SetAnswerAcknowledgement(OfferAnswerContext context)
        {
            // Caching local logic
            if (context.IsEarlyDialog == false)
            {
                // Once the dialog is no longer early, the cached early answers for its Call-ID are
                // discarded and the offer table is emptied completely.
                ClearAllRelatedEarlyOfferAnswers(context.CallDialogContext);
            }
        }
        /// <summary>
        /// Handles the incoming a renegotiation cancel.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="cancelRequest">The cancel request.</param>
        internal void HandleIncomingRenegotiationCancel(OfferAnswerContext context, SipRequestData cancelRequest)
        {
            // Caching local logic
            if (context.Reason == SdpOfferAnswerReason.Renegotiate)
            {
                GetAnswerAsyncResult asyncResult = null;
                lock (m_syncRoot)
                {
                    if (m_pendingIncomingRenegotiations.ContainsKey(context))
                        asyncResult = m_pendingIncomingRenegotiations[context];
                }
            }
        }

        protected override bool HandleMessage(CallDialogContext callDialog, CallMessageReceivedEventArgs eventArg)
        {
            var requestData = eventArg.RequestData;
            // The reply leg is found through the paired DialogContext and then the
            // CallDialogContext table; it is null when either link is missing.
            var matchingCallDialog = GetCorrespondingCallDialogContext(callDialog);

            ICollection<SignalingHeader> responseHeaders = null;
            if (requestData.SignalingHeaders != null)
            {
                // Only configured headers travel with the forwarded message.
                responseHeaders = GetHeadersToPass(requestData.SignalingHeaders);
            }

            var failToSend = true;
            try
            {
                // The pair carries the target leg and the original event, so SendMessageCompleted
                // can answer the original request with the other leg's response.
                BeginSendMessage(matchingCallDialog, 
                    eventArg.MessageType, 
                    eventArg.ContentDescription, 
                    responseHeaders, 
                    SendMessageCompleted, 
                    new Pair<CallDialogContext, CallMessageReceivedEventArgs>(matchingCallDialog, eventArg));
                // Set only after BeginSendMessage returns: the platform must not reply
                // automatically, because SendMessageCompleted sends the reply later.
                eventArg.DisableAutomaticResponse = true;
                failToSend = false;
            }
            catch (InvalidOperationException ex)
            {
                log.WarnException("B2B MediaProvider: BeginSendMessage error", ex);
            }
            catch (RealTimeException ex)
            {
                log.WarnException("B2B MediaProvider: BeginSendMessage error", ex);
            }
            finally
            {
                // failToSend stays true whenever forwarding did not start, so the sender gets 480
                // (Temporarily Unavailable); exceptions of types not caught here still propagate
                // after this reply.
                if (failToSend)
                {
                    // Send a failure response if we weren't able to send the message
                    TryResponseToMessage(eventArg, 480, null, null, null);
                }
            }

            // Every message is reported as handled; its response is sent either here or in
            // SendMessageCompleted.
            return true;
        }

        /// <summary>
        /// Extracts the cached offer.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        private SdpOffer ExtractCachedOffer(OfferAnswerContext context)
        {
            SdpOffer cachedOffer = null;
            lock (m_syncRoot)
            {
                // For an INVITE the initial incoming offer is handed out once and cleared, so a
                // second request gets null and GetOfferAsyncResult fails with InvalidOffer.
                if (context.Reason == SdpOfferAnswerReason.Invite)
                {
                     var initialOffer = m_initialIncomingSdpOffer;
                     m_initialIncomingSdpOffer = null;
                     return initialOffer;
                }

                // For other reasons the offer comes from the opposite leg's dialog, which is where
                // BeginGetAnswer cached the renegotiation offer; no pairing yields null.
                var matchingDialogContext = GetMatchingDialog(context.CallDialogContext);
                if (matchingDialogContext != null)
                {
                    if (m_offerTable.TryGetValue(matchingDialogContext, out cachedOffer))
                    {
                        // Removed so each cached renegotiation offer is used only once.
                        m_offerTable.Remove(matchingDialogContext);
                        // The marker header lets IsRedundantHoldRequest recognise this offer as
                        // one forwarded by this provider; it is added to the header collection of
                        // the cached object.
                        cachedOffer.MessageHeaders.Add(new SignalingHeader("X-TORDALOR-ORIGINATED", "true"));
                    }
                    else
                    {
                        cachedOffer = null;
                    }
                }
            }
            return cachedOffer;
        }

        private static SdpOffer FixMohOffer(SdpOffer mohOffer)
        {
            // Only the first SDP body is rewritten; null Offers or an unparsable body gives null.
            if (mohOffer.Offers == null) return null;

            var sdp = new Sdp<SdpGlobalDescription, SdpMediaDescription>();
            if (!sdp.TryParse(mohOffer.Offers[0].GetBody())) return null;

            foreach (var media in sdp.MediaDescriptions)
            {
                // Rescans from the start after each removal, because the attribute collection
                // cannot change while its foreach is running; a media line with three candidate
                // attributes takes four passes, the last one finding none.
                bool done = false;
                while (!done)
                {
                    SdpAttribute candidate = null;
                    foreach (var attribute in media.Attributes)
                    {
                        if (attribute.Name.Equals("candidate", StringComparison.OrdinalIgnoreCase))
                        {
                            candidate = attribute;
                            break;
                        }
                    }
                    if (candidate == null)
                    {
                        done = true;
                    }
                    else
                    {
                        media.Attributes.Remove(candidate);
                    }
                }
            }
            // The new offer is built from the rewritten SDP alone; other bodies of mohOffer are
            // not copied.
            return new SdpOffer(new SdpContentDescription(sdp.GetBytes()));
        }
        
        /// <summary>
        /// Extracts the cached answer.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        private SdpAnswer ExtractCachedAnswer(OfferAnswerContext context)
        {
            SdpAnswer cachedAnswer = null;
            lock (m_syncRoot )
            {
                // Looks up the answer cached by the opposite leg's SetAnswer; null when the legs
                // are not paired or no answer is cached.
                var matchingDialogContext = GetMatchingDialog(context.CallDialogContext);
                if (matchingDialogContext != null)
                {
                    if (!m_answerTable.TryGetValue(matchingDialogContext, out cachedAnswer))
                    {
                        cachedAnswer = null;
                    }
                    else
                    {
                        // We are using caching logic for early dialog, if the passed in call is not early dialog,  we can remove it.
                        if (!context.IsEarlyDialog)
                        {
                            // While the requesting leg is early, the answer stays cached so a
                            // repeated early request gets the same SDP; the first non-early read
                            // removes it.
                            m_answerTable.Remove(matchingDialogContext);
                        }
                    }
                }
            }
            return cachedAnswer;
        }
        /// <summary>
        /// Updates the cached offer with non mime offer.
        /// </summary>
        /// <param name="context">The context.</param>
        private void UpdateCachedOfferWithNonMimeOffer(OfferAnswerContext context)
        {
            // Called from SetAnswer while m_syncRoot is already held; Monitor reentrancy lets the
            // nested lock succeed.
            try
            {
                lock (m_syncRoot)
                {
                    // ExtractCachedOffer consumes the offer: for an INVITE it clears
                    // m_initialIncomingSdpOffer, otherwise it removes the opposite leg's entry,
                    // and if no body carries the parameter, nothing takes its place.
                    var offer = ExtractCachedOffer(context);
                    if (offer != null && offer.Offers.Count > 0)
                    {
                        foreach (var content in offer.Offers)
                        {
                            // Checks each body's Content-Disposition parameters for
                            // ms-proxy-2007fallback; on a match that single body becomes the new
                            // initial offer.
                            var parser = new SignalingHeaderParser(content.ContentDisposition);
                            foreach (var paramName in parser.GetParameters().Keys)
                            {
                                if (!string.IsNullOrEmpty(paramName) && paramName.Equals(@"ms-proxy-2007fallback", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Cache headers to pass
                                    ICollection<SignalingHeader> headersToPass = null;
                                    if (offer.MessageHeaders != null)
                                    {
                                        headersToPass = GetHeadersToPass(offer.MessageHeaders);
                                    }

                                    // save the non-MIME offer for the next renegotiation.
                                    m_initialIncomingSdpOffer = new SdpOffer(content, headersToPass);
                                    // break leaves only the parameter loop, so a later matching
                                    // body overwrites m_initialIncomingSdpOffer and the last match
                                    // wins.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (RealTimeException)
            { }
        }
        /// <summary>
        /// Gets the matching dialog context.
        /// </summary>
        /// <param name="calldialog">The calldialog.</param>
        /// <returns></returns>
        private static DialogContext GetMatchingDialog(CallDialogContext calldialog)
        {
            // SetMatchingMohMusicDialog sets the ApplicationContext link in both directions; if
            // the link is unset or not a DialogContext the result is null.
            return calldialog.DialogContext.ApplicationContext as DialogContext;
        }

        private CallDialogContext GetCorrespondingCallDialogContext(CallDialogContext calldialog)
        {
            // Takes two steps, from the matching DialogContext to its registered
            // CallDialogContext; null if either is missing.
            CallDialogContext res = null;
            var matchingContext = GetMatchingDialog(calldialog);
            if (matchingContext != null)
            {
                FindCallDialogContext(matchingContext, out res);
            }
            return res;
        }

        private ICollection<SignalingHeader> GetHeadersToPass(IEnumerable<SignalingHeader> headers)
        {
            // Stays null when nothing matches or no names are configured, so callers get null
            // rather than an empty collection.
            List<SignalingHeader> responseHeaders = null;

            if (_headersToPass != null)
            {
                // Looping over the configured names first makes the output follow configuration
                // order, and a name listed twice adds its headers twice; for example, configured
                // {"X-Id"} and incoming headers x-id and Via yield a list holding only x-id.
                foreach (var headerToPass in _headersToPass)
                {
                    foreach (var signalingHeader in headers)
                    {
                        if (headerToPass.Equals(signalingHeader.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            if (responseHeaders == null)
                                responseHeaders = new List<SignalingHeader>();
                            responseHeaders.Add(signalingHeader);
                        }
                    }
                }
            }
            return responseHeaders;
        }

        private void ClearAllRelatedEarlyOfferAnswers(CallDialogContext callDialog)
        {
            lock (m_syncRoot )
            {
                var relatedDialogContext = callDialog.DialogContext;

                // Entries count as related when their DialogContext has the same CallID as
                // callDialog.
                var relatedDialogContexts = new List<DialogContext>();
                foreach (var dialogContext in m_offerTable.Keys)
                {
                    if (dialogContext.CallID == relatedDialogContext.CallID)
                    {
                        relatedDialogContexts.Add(dialogContext);
                    }
                }
                foreach (var dialogContext in relatedDialogContexts)
                {
                    m_offerTable.Remove(dialogContext);
                }
                // After the same-CallID offers are removed, the whole offer table is cleared, so
                // offers cached for other dialogs go too; the answer table below loses only the
                // same-CallID entries.
                m_offerTable.Clear();

                var relatedAnswerContexts = new List<DialogContext>();
                foreach (var dialogContext in m_answerTable.Keys)
                {
                    if (dialogContext.CallID == relatedDialogContext.CallID)
                    {
                        relatedAnswerContexts.Add(dialogContext);
                    }
                }
                foreach (var dialogContext in relatedAnswerContexts)
                {
                    m_answerTable.Remove(dialogContext);
                }              
            }
        }

        private void SendMessageCompleted(IAsyncResult result)
        {
            // The async state is the pair built in HandleMessage: First is the leg the message
            // went to, Second is the original event to answer.
            Pair<CallDialogContext, CallMessageReceivedEventArgs> state = result.AsyncState as Pair<CallDialogContext, CallMessageReceivedEventArgs>;
            CallMessageReceivedEventArgs args = state.Second;
            CallDialogContext relForwardedCallDialogState = state.First;

            SipResponseData responseData = null;
            try
            {
                responseData = EndSendMessage(result);
            }
            catch (FailureResponseException ex)
            {
                // A failure response is still relayed: its code, body and headers become the reply
                // to the original sender.
                responseData = ex.ResponseData;
                log.WarnException("B2B MediaProvider: EndSendMessage error", ex);
            }
            catch (RealTimeException ex)
            {
                log.WarnException("B2B MediaProvider: EndSendMessage error", ex);
            }
            finally
            {
                // 480 is the reply when no response was obtained at all, for example on a
                // RealTimeException without response data.
                var responseCode = 480;
                System.Net.Mime.ContentType contentType = null;
                string msgBody = null;
                ICollection<SignalingHeader> responseHeaders = null;
                if (responseData != null)
                {
                    responseCode = responseData.ResponseCode;

                    if (responseData.ContentType != null)
                    {
                        contentType = responseData.ContentType;
                        msgBody = responseData.GetMessageBodyString();
                    }

                    if (responseData.SignalingHeaders != null)
                    {
                        responseHeaders = GetHeadersToPass(responseData.SignalingHeaders);
                    }
                }

                // A response code of 0 means no reply is sent.
                if (responseCode != 0)
                {
                    TryResponseToMessage(args,
                        responseCode,
                        contentType,
                        msgBody,
                        responseHeaders);
                }
            }
        }

        private bool ClearPendingRenegotiateAsyncResult(OfferAnswerContext context)
        {
            lock (m_syncRoot)
            {
                // Returns false when no renegotiation was pending for this context.
                return m_pendingIncomingRenegotiations.Remove(context);
            }
        }

        private bool TryResponseToMessage(CallMessageReceivedEventArgs eventArg, int responseCode, System.Net.Mime.ContentType contentType, string msgBody, IEnumerable<SignalingHeader> headers)
        {
            var success = false;
            try
            {
                // Any caught failure is logged and false returned; HandleMessage and
                // SendMessageCompleted do not check the result.
                var responseOptions = new CallSendMessageResponseOptions();
                if (headers != null)
                {
                    responseOptions.Headers.AddRange(headers);
                }

                // contentType and msgBody are both null for the plain 480 reply.
                var data = new ContentDescription(contentType, msgBody);
                eventArg.SendResponse(responseCode, data, responseOptions);
                success = true;
            }
            catch (InvalidOperationException ex)
            {
                log.WarnException("B2B MediaProvider: SendResponse error", ex);
            }
            catch (RealTimeException ex)
            {
                log.WarnException("B2B MediaProvider: SendResponse error", ex);
            }
            return success;
        }

        /// <summary>
        /// Must follow SetIncomingCallOffer: it links the recorded incoming dialog and the given
        /// dialog through ApplicationContext in both directions, which GetMatchingDialog relies on,
        /// then clears the record so each incoming dialog is paired once; with nothing recorded it
        /// throws OfferAnswerException.
        /// </summary>
        public void SetMatchingMohMusicDialog(DialogContext callOnHoldDialogContext)
        {
            lock (m_syncRoot)
            {
                if (_incomingDialogContext != null)
                {
                    _incomingDialogContext.ApplicationContext = callOnHoldDialogContext;
                    callOnHoldDialogContext.ApplicationContext = _incomingDialogContext;
                    _incomingDialogContext = null;
                }
                else
                {
                    throw new OfferAnswerException("Unexpected null incoming dialog context");
                }
            }
        }

        /// <summary>
        /// Answers a GetOffer request from the provider's cache within ProcessCoreHelper.
        /// </summary>
        class GetOfferAsyncResult : AsyncResult<SdpOffer>
        {
            private readonly BackToBackMediaProvider m_provider;
            private readonly OfferAnswerContext m_offerAnswerContext;

            public GetOfferAsyncResult(AsyncCallback userCallback,
                object state,
                BackToBackMediaProvider provider,
                OfferAnswerContext offerAnswerContext) :
                base(userCallback, state)
            {
                m_provider = provider;
                m_offerAnswerContext = offerAnswerContext;
            }

            public void ProcessCoreHelper()
            {
                RealTimeException exception = null;

                // Consumes the cached offer; null means there is no initial offer or no
                // renegotiation offer from the opposite leg, and the request fails with
                // InvalidOffer.
                var offer = m_provider.ExtractCachedOffer(m_offerAnswerContext);
                if (offer == null)
                {
                    exception = new OfferAnswerException(OfferAnswerFailureReason.InvalidOffer,
                        "MediaProviderInvalidOffer", null);
                    log.WarnException("B2B MediaProvider: no offer found", exception);
                    SetAsCompleted(exception, false);
                    return;
                }
                SetAsCompleted(offer, false);
            }
        }

        /// <summary>
        /// Supplies answers: for an incoming call straight from the answer cache, for a
        /// renegotiation only after the same renegotiation has run on the other leg.
        /// </summary>
        class GetAnswerAsyncResult : AsyncResult<SdpAnswer>
        {
            private readonly BackToBackMediaProvider m_provider;
            private readonly OfferAnswerContext m_offerAnswerContext;
            private readonly SdpOffer _offer;
            private object m_syncRoot = new object();

            public GetAnswerAsyncResult(AsyncCallback userCallback,
                object state,
                BackToBackMediaProvider provider,
                OfferAnswerContext offerAnswerContext,
                SdpOffer offer) :
                base(userCallback, state)
            {
                m_provider = provider;
                m_offerAnswerContext = offerAnswerContext;
                _offer = offer;
            }
            public void ProcessCoreHelper()
            {
                // For an incoming call, the outgoing leg's answer must already be cached by
                // SetAnswer; otherwise the result completes with InvalidOffer.
                if (m_offerAnswerContext.Reason == SdpOfferAnswerReason.IncomingCall)
                {
                    RealTimeException exception = null;
                    var answer = m_provider.ExtractCachedAnswer(m_offerAnswerContext);
                    if (answer == null)
                    {
                        exception = new OfferAnswerException(OfferAnswerFailureReason.InvalidOffer,
                            "B2B MediaProvider InvalidAnswer", null);
                        log.WarnException("B2B MediaProvider: no answer found", exception);
                        SetAsCompleted(exception, false);
                        return;
                    }
                    SetAsCompleted(answer, false);
                }
                else if (m_offerAnswerContext.Reason == SdpOfferAnswerReason.Renegotiate)
                {
                    // delayedProcess stays true if any exception leaves the try; for a type not
                    // caught below, finally still completes the result with
                    // OperationFailureException, and the exception then propagates.
                    var delayedProcess = true;
                    RealTimeException exception = null;
                    try
                    {
                        // Renegotiates on the opposite leg; RengotiationCompleted then reads the
                        // answer that leg's SetAnswer caches.
                        var correspondCallDialogContext = m_provider.GetCorrespondingCallDialogContext(m_offerAnswerContext.CallDialogContext);
                        m_provider.BeginSdpRenegotiation(correspondCallDialogContext, RengotiationCompleted, m_provider);
                        delayedProcess = false;
                    }
                    catch (InvalidOperationException ex)
                    {
                        exception = new OperationFailureException("B2B BeginSdpRenegotiation Failed", ex);
                    }
                    catch (ArgumentException ex)
                    {
                        exception = new OperationFailureException("B2B BeginSdpRenegotiation Failed", ex);
                    }
                    catch (RealTimeException ex)
                    {
                        exception = ex;
                    }
                    finally
                    {
                        if (delayedProcess && exception == null)
                        {
                            exception = new OperationFailureException("B2B BeginSdpRenegotiation Unhandled Exception Detected", null);
                        }

                        // On a start failure the pending entry is dropped and the result completed
                        // with the error; on success completion is left to RengotiationCompleted.
                        if (exception != null)
                        {
                            log.WarnException("B2B BeginSdpRenegotiation Failed", exception);
                            CompleteCore(exception);
                            SetAsCompleted(exception, false);
                        }
                    }
                }
                else
                {
                    var exception = new OfferAnswerException(OfferAnswerFailureReason.InvalidOffer, "Unexpected offerAnswer reason:" + m_offerAnswerContext.Reason, null);
                    log.WarnException("B2B MediaProvider Unexpected offerAnswer reason", exception);
                    throw exception;
                }
            }

            /// <summary>
            /// Only renegotiations are recorded as pending, so other reasons have nothing to clear.
            /// </summary>
            private void CompleteCore(RealTimeException exception)
            {
                if (m_offerAnswerContext.Reason == SdpOfferAnswerReason.Renegotiate)
                {
                    m_provider.ClearPendingRenegotiateAsyncResult(m_offerAnswerContext);
                }
            }

            private void RengotiationCompleted(IAsyncResult result)
            {
                SdpAnswer answer = null;
                var delayedProcess = true;
                RealTimeException exception = null;
                try
                {
                    // EndSdpRenegotiation throws on failure; on success the answer is read from
                    // the cache that SetAnswer fills for the opposite leg.
                    m_provider.EndSdpRenegotiation(result);

                    answer = m_provider.ExtractCachedAnswer(m_offerAnswerContext);
                    if (answer == null)
                    {
                        exception = new OfferAnswerException(OfferAnswerFailureReason.InvalidOffer,
                            "B2B MediaProvider Invalid Answer", null);
                    }
                    else
                    {
                        OfferAnswerFailureReason failureReason;
                        // An answer with a failure status becomes an error even though the
                        // renegotiation itself ended normally.
                        if (TryGetAnswerFailureReason(answer.Status, out failureReason))
                        {
                            exception = new OfferAnswerException(failureReason, "B2B MediaProvider Invalid Answer", null);
                        }
                    }

                    delayedProcess = false;
                }
                catch (FailureResponseException ex)
                {
	                // Starts as Generic and later checks override earlier ones: 415 gives
	                // UnsupportedMediaType, 491 gives RequestTimeout, and 488 with a warning code
	                // 370 or 371 gives BandwidthCheckFailure, while 488 without such a warning
	                // stays Generic.
	                OfferAnswerFailureReason failureReason = OfferAnswerFailureReason.Generic;
                    if (ex.ResponseData != null)
                    {
                        if (ex.ResponseData.ResponseCode == (int)SipResponseCode.UnsupportedMediaType)
                                    failureReason = OfferAnswerFailureReason.UnsupportedMediaType;

                                if (ex.ResponseData.ResponseCode == 491)
                                    failureReason = OfferAnswerFailureReason.RequestTimeout;

                                if (ex.ResponseData.ResponseCode == (int)SipResponseCode.NotAcceptableHere
                            && ex.WarningInformation.Count > 0 && IsBandwidthFailure(ex.WarningInformation))
                                    failureReason = OfferAnswerFailureReason.BandwidthCheckFailure;

                        exception = new OfferAnswerException(failureReason, ex.Message, ex);
                    }
                    else
                    {
                        exception = new OfferAnswerException(failureReason, ex.Message, ex);
                    }
                }
                catch (RealTimeException ex)
                {
                    exception = new OfferAnswerException(OfferAnswerFailureReason.Generic, ex.Message, ex);
                }
                finally
                {
                    // Same guard as in ProcessCoreHelper: an exception of a type not caught above
                    // still completes the result before it propagates.
                    if (delayedProcess && exception == null)
                    {
                        exception = new OperationFailureException("B2B EndSdpRenegotiation Unhandled Exception Detected", null);
                    }

                    if (exception != null)
                    {
                        log.WarnException("B2B EndSdpRenegotiation failed", exception);
                        SetAsCompleted(exception, false);
                    }
                    else
                    {
                        SetAsCompleted(answer, false);
                    }
                }
            }

            /// <summary>
            /// Returns true at the first warning with code 370 or 371; an empty collection gives
            /// false.
            /// </summary>
            internal static bool IsBandwidthFailure(System.Collections.ObjectModel.Collection<WarningHeader> warnHeaderInfoCollection)
            {
	            var isBandwidthFailure = false;
                var count = warnHeaderInfoCollection.Count;
                for (var i = 0; i < count; i++)
                {
                    var header = warnHeaderInfoCollection[i];
                    if (header.Code == 370 || header.Code == 371)
                    {
                        isBandwidthFailure = true;
                        break;
                    }
                }
                return isBandwidthFailure;
            }

			/// <summary>
			/// Returns true when the status counts as a failure, with the mapped reason in
			/// failureReason; Ok and AddressChange return false, and any status not listed falls
			/// through as a failure with Generic. For example, AnswerBandwidthUnavailable returns
			/// true with BandwidthCheckFailure.
			/// </summary>
			private static bool TryGetAnswerFailureReason(SdpAnswerStatus answerStatus, out OfferAnswerFailureReason failureReason)
			{
				failureReason = OfferAnswerFailureReason.Generic;
                var failed = true;

				if (answerStatus == SdpAnswerStatus.Ok || answerStatus == SdpAnswerStatus.AddressChange)
				{
                    failed = false;
				}
				else if (answerStatus == SdpAnswerStatus.ValidationFailure || answerStatus == SdpAnswerStatus.ProtocolFailure)
				{
					failureReason = OfferAnswerFailureReason.Generic;
				}
				else if (answerStatus == SdpAnswerStatus.AnswerBandwidthUnavailable)
				{
					failureReason = OfferAnswerFailureReason.BandwidthCheckFailure;
				}
				else if (answerStatus == SdpAnswerStatus.InvalidOffer)
				{
					failureReason = OfferAnswerFailureReason.RequestTimeout;
				}
				else if (answerStatus == SdpAnswerStatus.UnsupportedMimeType || answerStatus == SdpAnswerStatus.UnsupportedMediaContent)
				{
					failureReason = OfferAnswerFailureReason.UnsupportedMediaType;
				}
                return failed;
			}          
        }
    }
}
