/*
 * Relays audio between two audio/video calls, an incoming leg and an outgoing leg, as a
 * back-to-back user agent. BeginParticipate hooks events on both legs, may first set up early
 * media on the incoming leg, then dials the outgoing leg and accepts the incoming leg only once
 * the outgoing leg is established; a failure declines the incoming leg with a response taken from
 * the error. Each leg's media flow is set to 16 kHz audio as it is configured. When a flow turns
 * active, a thread-pool worker reads its audio and writes it into the other call's speech
 * synthesis connector. State changes on either leg drive one relay state machine guarded by
 * _syncRoot, which raises StateChanged and ends the other leg when one starts terminating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;

using BackToBack;

using Utilities;

using Tordalor.Utils;

using NLog;

namespace Tordalor.MediaRelaying
{
    /// <summary>
    /// Owns both legs for the lifetime of one relayed call; no events are hooked until
    /// BeginParticipate runs.
    /// </summary>
    class MediaRelay : IBackToBackCall
    {
        /// <summary>
        /// One logger shared by every relay instance.
        /// </summary>
        static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so it counts running copy workers across all relays in the process; it is
        /// changed only through Interlocked and is read without it just for log lines.
        /// </summary>
        static int _numMediaCopyWorkers = 0;
        
        /// <summary>
        /// Taken only in TryUpdateState, so the read-check-write of the relay state stays atomic
        /// while events from both legs arrive on different threads.
        /// </summary>
        private readonly Object _syncRoot = new Object();

        // Media Relay state
        private BackToBackState _currentMediaRelayState;

        // input call context
        private AudioVideoCall _inAvCall = null;

        // output call context
        private AudioVideoCall _outAvCall = null;

        // input call flow
        private AudioVideoFlow _inCallFlow = null;

        // output call flow
        private AudioVideoFlow _outCallFlow = null;

        // we shouldn't send more than one early-offer to the UA
        private int _earlyMediaOfferCnt = 0;
        /// <summary>
        /// Set when BeginParticipate starts early media on the incoming leg;
        /// OutAvCallProvisionalResponseReceived then does not start a second early-media
        /// negotiation.
        /// </summary>
        private bool _earlyMediaTried = false;
        /// <summary>
        /// Set through DisableOtherCallTerminateOnRemoteTermination; when true, a leg ended by its
        /// remote side does not cause the other leg to be terminated.
        /// </summary>
        private bool _disableOtherCallTerminateOnRemoteTermination = false;
        /// <summary>
        /// Both policies are read when a leg's flow is configured, so changes only affect flows
        /// configured afterwards.
        /// </summary>
        private MediaEncryption _outEncryptionPolicy = MediaEncryption.Required;
        private MediaEncryption _inEncryptionPolicy = MediaEncryption.Required;

        /// <summary>
        /// Supplies the early-media capability, the IsCallFromOcs flag and the user-agent filter
        /// used when relaying provisional responses.
        /// </summary>
        private BackToBackUserAgentSettings _b2bSettings;
        public BackToBackUserAgentSettings B2bSettings { get { return _b2bSettings; } }

        #region Ctor
        /// <summary>
        /// Only stores the arguments; both calls are dereferenced later without null checks, so
        /// they must not be null.
        /// </summary>
        public MediaRelay(AudioVideoCall inAvCall, AudioVideoCall outAvCall, BackToBackUserAgentSettings b2bSettings)
        {
            _inAvCall = inAvCall;
            _outAvCall = outAvCall;
            _b2bSettings = b2bSettings;
        }
        #endregion Ctor


        /// <summary>
        /// Encryption applied to the outgoing leg's flow template in InitializeAvOutTemplate.
        /// </summary>
        public MediaEncryption OutMediaEncryptionPolicy
        {
            get { return _outEncryptionPolicy; }
            set { _outEncryptionPolicy = value; }
        }

        /// <summary>
        /// Encryption applied to the incoming leg's flow template in InitializeAvInTemplate.
        /// </summary>
        public MediaEncryption InMediaEncryptionPolicy
        {
            get { return _inEncryptionPolicy; }
            set { _inEncryptionPolicy = value; }
        }

        /// <summary>
        /// When true, and the call comes from OCS per the settings and the incoming remote endpoint
        /// supports early media, BeginParticipate sets up early media on the incoming leg before
        /// dialing out.
        /// </summary>
        public bool VerifyEarlyMedia { get; set; }

        #region IMediaRelayState Members
        /// <summary>
        /// Raised by UpdateStateAndRaiseEvent outside the lock, on the thread of whichever call
        /// event caused the transition.
        /// </summary>
        public event System.EventHandler<BackToBackStateChangedEventArgs> StateChanged;
        /// <summary>
        /// Raised synchronously before a provisional response from the outgoing leg is relayed,
        /// while the incoming leg is still Incoming.
        /// </summary>
        public event EventHandler<CallProvisionalResponseReceivedEventArgs> ProvisionalResponsePreRelay;

        /// <summary>
        /// The setter is private and is called only from TryUpdateState under _syncRoot.
        /// </summary>
        public BackToBackState State
        {
            get
            {
                return this._currentMediaRelayState;
            }
            private set
            {
                this._currentMediaRelayState = value;
            }
        }

        /// <summary>
        /// The state check throws synchronously, before any handler is hooked. The returned result
        /// completes when the incoming leg is accepted or when any step fails. Later steps pass it
        /// along as AsyncState.
        /// </summary>
        public IAsyncResult BeginParticipate(string destinationUri, IEnumerable<SignalingHeader> headers, MimePartContentDescription customMimePart,
            System.AsyncCallback userCallback, object state)
        {
            log.Debug("MediaRelay.BeginParticipate()");

            if (_inAvCall.State != CallState.Incoming)
            {
                throw new System.InvalidOperationException(string.Format("Media relay call must be in incoming state. Current state: {0}", _inAvCall.State.ToString()));
            }

            // Handlers go on before anything is established, so the first flow-configuration and
            // state events from either leg are not missed.
            this.RegisterInCallEvents(true);
            this.RegisterOutCallEvents(true);
            var dtmfRelay = new DtmfRelay(_inAvCall, _outAvCall);

            var mediaRelayAsyncResult = new AsyncResultNoResult(userCallback, state);

            var establishOptions = new CallEstablishOptions();

            // With EarlyMediaSupported.None the outgoing invite advertises early media as
            // unsupported; any other setting advertises it as supported.
            if (_b2bSettings.EarlyMediaSupport == EarlyMediaSupported.None)
            {
                establishOptions.SupportsEarlyMedia = CapabilitySupport.Unsupported; // override default from app setting
            }
            else
            {
                establishOptions.SupportsEarlyMedia = CapabilitySupport.Supported;
            }

            establishOptions.SupportsReplaces = CapabilitySupport.Supported;


            // Null headers or a null MIME part simply add nothing to the establish options.
            if (headers != null)
            {
                foreach (var h in headers)
                    establishOptions.Headers.Add(h);
            }

            if (customMimePart != null)
            {
                establishOptions.CustomMimeParts.Add(customMimePart);
            }

            // All three conditions must hold; otherwise the outgoing leg is dialed directly.
            if (_b2bSettings.IsCallFromOcs && VerifyEarlyMedia && _inAvCall.RemoteEndpointProperties.IsEarlyMediaSupported)
            {
                try
                {
                    log.Debug("MediaRelay start establishing early media");

                    var earlyMediaOptions = new CallProvisionalResponseOptions();
                    // Marks the provisional response sent on the incoming leg with a custom
                    // header.
                    earlyMediaOptions.Headers.Add(new SignalingHeader("X-TORDALOR-EARLY-MEDIA-GENERATED", "true"));

                    // The destination and options ride in Data so that InCallEarlyMediaEstablished
                    // can continue with BeginParticipatePart2 after the asynchronous step.
                    var pair = new Pair<string, CallEstablishOptions>(destinationUri, establishOptions);
                    mediaRelayAsyncResult.Data = pair;

                    // Set before the begin call, so the provisional-response handler skips its own
                    // early-media attempt even if this one fails.
                    this._earlyMediaTried = true;
                    this._inAvCall.BeginEstablishEarlyMedia(earlyMediaOptions, this.InCallEarlyMediaEstablished, mediaRelayAsyncResult);
                }
                catch (Exception ex)
                {
                    log.WarnException("MediaRelay in call BeginEstablishEarlyMedia error", ex);
                    // Completed as synchronous because the failure happened on the caller's
                    // thread.
                    mediaRelayAsyncResult.SetAsCompleted(ex, true);
                }
            }
            else
            {
                try
                {
                    // Part2 gets its own async result whose AsyncState is the outer result;
                    // ParticipatePart2Completed later copies its outcome onto the outer result.
                    this.BeginParticipatePart2(destinationUri, establishOptions, this.ParticipatePart2Completed, mediaRelayAsyncResult);
                }
                catch (Exception ex)
                {
                    log.WarnException("MediaRelay BeginParticipatePart2 error", ex);
                    mediaRelayAsyncResult.SetAsCompleted(ex, true);
                }
            }

            return mediaRelayAsyncResult;
        }

        /// <summary>
        /// Bridges the inner Part2 result to the outer BeginParticipate result. EndParticipatePart2
        /// surfaces any exception stored on the inner result, which then completes the outer one.
        /// </summary>
        private void ParticipatePart2Completed(IAsyncResult ar)
        {
            var mediaRelayAsyncResult = ar.AsyncState as AsyncResultNoResult;
            try
            {
                this.EndParticipatePart2(ar);
                mediaRelayAsyncResult.SetAsCompleted(null, false);
            }
            catch (Exception ex)
            {
                log.WarnException("MediaRelay EndParticipatePart2 error", ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, false);
            }
        }

        /// <summary>
        /// The result must be the AsyncResultNoResult returned by BeginParticipate; any other type
        /// makes the cast yield null and the call throw.
        /// </summary>
        public void EndParticipate(IAsyncResult result)
        {
            log.Debug("MediaRelay EndMediaRelay");
            (result as AsyncResultNoResult).EndInvoke();
        }

        /// <summary>
        /// A null or empty destination uses the overload without a URI, so the outgoing call's own
        /// conversation destination is dialed. Only InvalidOperationException and ArgumentException
        /// become a synchronous completion here; other exceptions propagate to the caller's
        /// try/catch.
        /// </summary>
        private IAsyncResult BeginParticipatePart2(string destinationUri, CallEstablishOptions establishOptions,
            System.AsyncCallback callback, object state)
        {
            var mediaRelayAsyncResult = new AsyncResultNoResult(callback, state);

            try
            {
                if (string.IsNullOrEmpty(destinationUri))
                {
                    log.Debug("MediaRelay start establishing out call to default conversation destination");
                    _outAvCall.BeginEstablish(establishOptions, this.OutCallEstablished, mediaRelayAsyncResult);
                }
                else
                {
                    log.Debug("MediaRelay start establishing out call to '{0}'", destinationUri);
                    _outAvCall.BeginEstablish(destinationUri, establishOptions, this.OutCallEstablished, mediaRelayAsyncResult);
                }
            }
            catch (InvalidOperationException ex)
            {
                log.WarnException("MediaRelay out call BeginEstablish error", ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, true);
            }
            catch (ArgumentException ex)
            {
                log.WarnException("MediaRelay out call BeginEstablish error", ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, true);
            }

            return mediaRelayAsyncResult;
        }

        /// <summary>
        /// Hands the inner result to EndInvoke, where the outcome set by OutCallEstablished or
        /// InCallAccepted comes out.
        /// </summary>
        private void EndParticipatePart2(IAsyncResult result)
        {
            log.Debug("MediaRelay EndParticipatePart2");
            (result as AsyncResultNoResult).EndInvoke();
        }

        /// <summary>
        /// Terminates the outgoing leg first, and only in its callback starts terminating the
        /// incoming leg. The returned result is completed by Call_TerminateCompleted_Callback once
        /// the incoming leg has ended.
        /// </summary>
        public IAsyncResult BeginTerminate(System.AsyncCallback userCallback, object state)
        {
            AsyncResultNoResult MediaRelayTerminateAsyncResult = new
            AsyncResultNoResult(userCallback, state);

            log.Debug("MediaRelay BeginTerminate");

            _outAvCall.BeginTerminate(asyncResult =>
            {
                _outAvCall.EndTerminate(asyncResult);
                // Data tells the shared completion callback which call to pass to EndTerminate.
                MediaRelayTerminateAsyncResult.Data = _inAvCall;
                _inAvCall.BeginTerminate(this.Call_TerminateCompleted_Callback, MediaRelayTerminateAsyncResult);
            },
            _outAvCall);
            
            return MediaRelayTerminateAsyncResult;
        }

        /// <summary>
        /// Expects the result returned by BeginTerminate.
        /// </summary>
        public void EndTerminate(IAsyncResult asyncResult)
        {
            log.Debug("MediaRelay EndTerminate");
            (asyncResult as AsyncResultNoResult).EndInvoke();
        }

        #endregion

        #region AVCall event handling
        /// <summary>
        /// Runs when dialing the outgoing leg finishes; the AsyncState is the inner Part2 result.
        /// On failure, the incoming leg is declined with a matching response and the result is
        /// completed unless another path already completed it.
        /// </summary>
        private void OutCallEstablished(IAsyncResult ar)
        {
            var mediaRelayAsyncResult = ar.AsyncState as AsyncResultNoResult;

            try
            {
                _outAvCall.EndEstablish(ar);
                log.Debug("MediaRelay _outAvCall.EndEstablish OK");
            }
            catch (FailureResponseException ex)
            {
                // 487 is the SIP Request Terminated code that a cancelled attempt produces, so it
                // is logged at info level; every other failure code is logged as a warning.
                if (ex.ResponseData.ResponseCode == 487)
                {
                    log.InfoException("MediaRelay _outAvCall.EndEstablish error", ex);
                }
                else
                {
                    log.WarnException("MediaRelay _outAvCall.EndEstablish error", ex);
                }
                this.SafeDeclineCall(_inAvCall, ex);
                if (!mediaRelayAsyncResult.IsCompleted)
                {
                    mediaRelayAsyncResult.SetAsCompleted(ex, false);
                }
                return;
            }
            catch (Exception ex)
            {
                log.WarnException("MediaRelay _outAvCall.EndEstablish error", ex);
                this.SafeDeclineCall(_inAvCall, ex);
                if (!mediaRelayAsyncResult.IsCompleted)
                {
                    mediaRelayAsyncResult.SetAsCompleted(ex, false);
                }
                return;
            }

            // The incoming leg is answered only after the outgoing leg is established, so the
            // caller is not connected before the far end answers.
            try
            {
                CallAcceptOptions acceptOptions = new CallAcceptOptions();
                _inAvCall.BeginAccept(this.InCallAccepted, mediaRelayAsyncResult);
                log.Debug("MediaRelay _inAvCall.BeginAccept OK");
            }
            catch (Exception ex)
            {
                log.WarnException("MediaRelay _inAvCall.BeginAccept error", ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, false);
            }
        }
        #endregion

        #region Early Media
        /// <summary>
        /// Continues BeginParticipate after early media is set up on the incoming leg. Every
        /// failure type declines the incoming leg and completes the outer result, so no outgoing
        /// call is attempted. Success moves on to dialing the outgoing leg.
        /// </summary>
        private void InCallEarlyMediaEstablished(IAsyncResult ar)
        {
            var mediaRelayAsyncResult = ar.AsyncState as AsyncResultNoResult;

            try
            {
                this._inAvCall.EndEstablishEarlyMedia(ar);
                log.Debug("MediaRelay _inAvCall.EndEstablishEarlyMedia OK");
            }
            catch (OfferAnswerException ex)
            {
                log.WarnException("MediaRelay _inAvCall.EndEstablishEarlyMedia error", ex);
                this.SafeDeclineCall(this._inAvCall, ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, false);
                return;
            }
            catch (FailureResponseException ex)
            {
                log.WarnException("MediaRelay _inAvCall.EndEstablishEarlyMedia error", ex);
                this.SafeDeclineCall(this._inAvCall, ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, false);
                return;
            }
            catch (Exception ex)
            {
                log.WarnException("MediaRelay _inAvCall.EndEstablishEarlyMedia error", ex);
                this.SafeDeclineCall(this._inAvCall, ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, false);
                return;
            }

            // The pair was stored by BeginParticipate on this same outer result.
            var pair = mediaRelayAsyncResult.Data as Pair<string, CallEstablishOptions>;

            try
            {
                this.BeginParticipatePart2(pair.First, pair.Second, this.ParticipatePart2Completed, mediaRelayAsyncResult);
            }
            catch (Exception ex)
            {
                log.WarnException("MediaRelay BeginParticipatePart2 error", ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, true);
            }
        }
        #endregion Early Media

        #region Incoming Call
        /// <summary>
        /// Final step of a successful relay setup: completes the inner Part2 result, which
        /// ParticipatePart2Completed passes on to the outer result. Only RealTimeException is
        /// caught.
        /// </summary>
        private void InCallAccepted(IAsyncResult ar)
        {
            var mediaRelayAsyncResult = ar.AsyncState as AsyncResultNoResult;
            try
            {
                _inAvCall.EndAccept(ar);
                log.Debug("MediaRelay _inAvCall.EndAccept OK");
                mediaRelayAsyncResult.SetAsCompleted(null, false);
            }
            catch (RealTimeException ex)
            {
                log.WarnException("MediaRelay _inAvCall.EndAccept error", ex);
                mediaRelayAsyncResult.SetAsCompleted(ex, false);
            }
        }
        #endregion

        #region Error Handling
        /// <summary>
        /// Does nothing if the call is already terminating or terminated. Otherwise it declines
        /// with 480 unless the error says more. A FailureResponseException passes on its code, text
        /// and diagnostic header; for example, an outgoing leg rejected with 486 declines the
        /// incoming leg with 486 and the same text. An OfferAnswerException becomes 488 with its
        /// diagnostics. Errors from Decline are only logged.
        /// </summary>
        private void SafeDeclineCall(AudioVideoCall call, Exception ex)
        {
            if (call.State == CallState.Terminated || call.State == CallState.Terminating)
            {
                return;
            }

            CallDeclineOptions options = new CallDeclineOptions(480);
            try
            {                
                if (ex is FailureResponseException)
                {
                    var failure = ex as FailureResponseException;
                    options.ResponseCode = failure.ResponseData.ResponseCode;
                    options.ResponseText = failure.ResponseData.ResponseText;
                    if (failure.DiagnosticInformation != null)
                    {
                        options.Headers.Add(new SignalingHeader(
                            failure.DiagnosticInformation.HeaderName, 
                            failure.DiagnosticInformation.GetValue()));
                    }
                }
                else if (ex is OfferAnswerException)
                {
                    var offanswEx = ex as OfferAnswerException;
                    options.ResponseCode = 488;
                    if (offanswEx.DiagnosticsInformation != null)
                    {
                        options.DiagnosticsInformation = offanswEx.DiagnosticsInformation;
                    }
                }

                call.Decline(options);
                log.Debug("MediaRelay Decline OK");
            }
            catch (Exception decEx)
            {
                log.WarnException("MediaRelay Decline error", decEx);
            }
        }
        #endregion Error Handling
        /// <summary>
        /// true hooks and false unhooks the incoming leg's handlers; unhooking happens when that
        /// leg reaches Terminated.
        /// </summary>
        private void RegisterInCallEvents(bool enable)
        {
            if (enable)
            {
                _inAvCall.StateChanged += this.InCallStateChanged;
                _inAvCall.AudioVideoFlowConfigurationRequested += this.InCallAudioVideoFlowConfigurationRequested;                
            }
            else
            {
                _inAvCall.StateChanged -= this.InCallStateChanged;
                _inAvCall.AudioVideoFlowConfigurationRequested -= this.InCallAudioVideoFlowConfigurationRequested;
            }
        }

        /// <summary>
        /// The template is applied before the flow is stored and hooked. FlowStateChanged compares
        /// the sender with _inCallFlow to decide the copy direction.
        /// </summary>
        private void InCallAudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {            
            InitializeAvInTemplate(e.Flow);
            _inCallFlow = e.Flow;
            _inCallFlow.StateChanged += FlowStateChanged;
        }

        // first flow
        private void InitializeAvInTemplate(AudioVideoFlow avFlow)
        {
            // Main audio channel set to high performance at 16 kHz with the incoming encryption
            // policy; differs from InitializeAvOutTemplate only in which policy is used.
            var template = new AudioVideoFlowTemplate(avFlow);
            template.EncryptionPolicy = _inEncryptionPolicy;
            template.Audio.GetChannels()[ChannelLabel.Main].UseHighPerformance = true;
            template.Audio.GetChannels()[ChannelLabel.Main].SamplingRate = AudioSamplingRate.Audio16kHz;

            avFlow.Initialize(template);
        }

        // second flow
        private void InitializeAvOutTemplate(AudioVideoFlow avFlow)
        {
            // Same setup as the incoming template, but with the outgoing encryption policy.
            var template = new AudioVideoFlowTemplate(avFlow);
            template.EncryptionPolicy = _outEncryptionPolicy;
            template.Audio.GetChannels()[ChannelLabel.Main].UseHighPerformance = true;
            template.Audio.GetChannels()[ChannelLabel.Main].SamplingRate = AudioSamplingRate.Audio16kHz;

            avFlow.Initialize(template);

        }

        /// <summary>
        /// Passes the outgoing call as the other leg, so the relay state reflects both legs
        /// together.
        /// </summary>
        private void InCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            log.Debug("MediaRelay InCallStateChanged '{0}' --> '{1}'", e.PreviousState, e.State);

            if (e.State == CallState.Terminated)
            {
                RegisterInCallEvents(false);
            }

            UpdateMediaRelayState(e, _outAvCall);
        }

        /// <summary>
        /// Besides state and flow events, the outgoing leg also feeds provisional responses to be
        /// relayed toward the caller.
        /// </summary>
        private void RegisterOutCallEvents(bool enable)
        {
            if (enable)
            {
                _outAvCall.StateChanged += this.OutCallStateChanged;
                _outAvCall.AudioVideoFlowConfigurationRequested += this.OutCallAudioVideoFlowConfigurationRequested;
                _outAvCall.ProvisionalResponseReceived += OutAvCallProvisionalResponseReceived;
            }
            else
            {
                _outAvCall.StateChanged -= this.OutCallStateChanged;
                _outAvCall.AudioVideoFlowConfigurationRequested -= this.OutCallAudioVideoFlowConfigurationRequested;
                _outAvCall.ProvisionalResponseReceived -= OutAvCallProvisionalResponseReceived;
            }
        }

        /// <summary>
        /// 180 response can be relayed with or without early media
        /// if it is early media, then we should respond to the out call with early offer
        /// and relay the sdp as common flow - this is the common mode for integrated TORDALOR <=> AA
        /// however, if the UA does not support early media, then we should relay the 180 without early offer - e.g. when using Avaya SBC
        /// </summary>
        private void OutAvCallProvisionalResponseReceived(object sender, CallProvisionalResponseReceivedEventArgs e)
        {
            // Provisional responses are relayed only while the incoming leg is still unanswered;
            // after it is accepted or ended they are ignored.
            if (_inAvCall.State != CallState.Incoming)
                return;

            if (ProvisionalResponsePreRelay != null)
            {
                ProvisionalResponsePreRelay(this, e);
            }

            var options = new CallProvisionalResponseOptions();
            // The response text is always copied; the response code is copied only in the
            // non-early-media branch.
            options.ResponseText = e.ResponseData.ResponseText;

            if (e.IsEarlyMedia)
            {
                // The counter is never reset, so only the first early-media response is handled; a
                // second one gets count 2 and returns before anything is sent.
                int count = Interlocked.Increment(ref _earlyMediaOfferCnt);
                if (count > 1) // we shouldn't send more than one early-offer to the UA
                    return;

                // With early media disabled in the settings, early-media responses from the
                // outgoing leg are not relayed at all.
                if (this.B2bSettings.EarlyMediaSupport != EarlyMediaSupported.None)
                {
                    // Early media is negotiated toward the caller only if the user agent value is
                    // non-empty, a filter regex is configured and does not match it,
                    // BeginParticipate did not already try early media, and the value does not
                    // contain "TORDALOR". In every other case a plain 180 Ringing is sent instead.
                    var UA = e.ResponseData.UserAgent;
                    // Avaya IP Touch Client does not support early-media, so the call fails on this side
                    // Since Alcatel-Lucent B2BUA is basically implemented in Lync, skip the early-media scenario from Alcatel-Lucent
                    
                    if (!string.IsNullOrEmpty(UA)
                        && B2bSettings.IgnoreEarlyMediaFromUaRegex != null
                        && !B2bSettings.IgnoreEarlyMediaFromUaRegex.IsMatch(UA)
                        && !_earlyMediaTried && !UA.Contains("TORDALOR"))

                    {
                        try
                        {
                            // The incoming call is passed as state so EarlyMediaEstablished can
                            // end the operation; a failure to start is only logged.
                            this._inAvCall.BeginEstablishEarlyMedia(options, this.EarlyMediaEstablished, this._inAvCall);
                        }
                        catch (Exception ex)
                        {
                            log.WarnException("Media relay BeginEstablishEarlyMedia error", ex);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Sends 180 whatever code the outgoing leg used in its early-media
                            // response.
                            this._inAvCall.SendProvisionalResponse(180, new CallProvisionalResponseOptions()
                            {
                                ResponseText = "Ringing"
                            });

                        }
                        catch (Exception ex)
                        {
                            log.WarnException("Media relay error relaying provisional response", ex);
                        }
                    }
                }
                else
                {
                    // call => not supported => do nothing!
                    return;
                }
            }
            else
            {
                try
                {
                    // Responses without early media are relayed with their original code and text.
                    this._inAvCall.SendProvisionalResponse(e.ResponseData.ResponseCode, options);
                }
                catch (Exception ex)
                {
                    log.WarnException("Media relay error relaying provisional response", ex);
                }
            }
        }

        /// <summary>
        /// Failures are only logged; the relay goes on without early media.
        /// </summary>
        private void EarlyMediaEstablished(IAsyncResult ar)
        {
            var call = ar.AsyncState as AudioVideoCall;

            try
            {
                call.EndEstablishEarlyMedia(ar);
            }
            catch (Exception ex)
            {
                log.WarnException("Media relay EndEstablishEarlyMedia error", ex);
            }
        }

        /// <summary>
        /// The outgoing flow is initialized before being stored, so FlowStateChanged can recognize
        /// it as _outCallFlow.
        /// </summary>
        private void OutCallAudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            log.Debug("MediaRelay OutCallAudioVideoFlowConfigurationRequested");

            InitializeAvOutTemplate(e.Flow);
            _outCallFlow = e.Flow;
            _outCallFlow.StateChanged += FlowStateChanged;
        }

        /// <summary>
        /// Shared by both flows; the sender identifies which one changed. When a flow turns active,
        /// a synthesis connector is attached to it and a worker is queued to copy its audio to the
        /// other call; for example, an active incoming flow starts the incoming -&gt; outgoing
        /// worker. A flow matching neither stored flow is reported to the event log and gets no
        /// worker.
        /// </summary>
        private void FlowStateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            log.Debug("MediaRelay CallFlowStateChanged '{0}' --> '{1}'", e.PreviousState, e.State);

            var mediaFlow = sender as AudioVideoFlow;
            if (e.State == MediaFlowState.Active)
            {
                // This connector is the write target that the opposite-direction worker finds
                // later through Flow.SpeechSynthesisConnector.
                var BVAConnector = new SpeechSynthesisConnector();
                BVAConnector.AttachFlow(mediaFlow);
                BVAConnector.Start();

                AudioVideoCall targetCall=null;
                string logmsg=null;
                if (mediaFlow == _inCallFlow)
                {
                    log.Debug("MediaRelay _inCallFlow is active. Starting copy worker.");
                    targetCall = _outAvCall;
                    logmsg = "incoming -> outgoing";
                }
                else if (mediaFlow == _outCallFlow)
                {
                    log.Debug("MediaRelay _outCallFlow is active. Starting copy worker.");
                    targetCall = _inAvCall;
                    logmsg = "outgoing -> incoming";
                }
                else
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.MediaRelayUnexpectedFlow, "MediaRelay unexpected flow!");
                }

                if (targetCall != null)
                {
                    var mediaCopyArgs = new MediaCopyArgs(mediaFlow, targetCall, logmsg);
                    ThreadPool.QueueUserWorkItem(this.CopyMediaWorker, mediaCopyArgs);
                }
            }
            else if (e.State == MediaFlowState.Terminated)
            {
                // Unhooks the handler and stops, detaches and disposes whichever connectors are
                // still attached. Each connector has its own try block, so a failure on one still
                // lets the other be cleaned up.
                mediaFlow.StateChanged -= FlowStateChanged;

                SpeechRecognitionConnector inRecoConn = mediaFlow.SpeechRecognitionConnector;
                if (inRecoConn != null)
                {
                    try
                    {
                        using (inRecoConn)
                        {
                            inRecoConn.Stop();
                            inRecoConn.DetachFlow();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("MediaRelay SpeechRecognitionConnector Stop/DetachFlow error", ex);
                    }
                }

                SpeechSynthesisConnector inSynthConn = mediaFlow.SpeechSynthesisConnector;
                if (inSynthConn != null)
                {
                    try
                    {
                        using (inSynthConn)
                        {
                            inSynthConn.Stop();
                            inSynthConn.DetachFlow();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("MediaRelay SpeechSynthesisConnector Stop/DetachFlow error", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors InCallStateChanged, with the incoming call as the other leg.
        /// </summary>
        private void OutCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            log.Debug("MediaRelay OutCallStateChanged '{0}' --> '{1}'", e.PreviousState, e.State);

            if (e.State == CallState.Terminated)
            {
                RegisterOutCallEvents(false);
            }

            UpdateMediaRelayState(e, _inAvCall);
        }

        /// <summary>
        /// The argument e describes the leg that changed and otherCall is the opposite leg.
        /// Connected requires both legs to be Established, so the leg that gets there second
        /// triggers it. The first leg to start terminating moves the relay to Terminating; the last
        /// to reach Terminated moves it to Terminated. TryUpdateState rejects repeats, such as a
        /// second Connected.
        /// </summary>
        private void UpdateMediaRelayState(CallStateChangedEventArgs e, AudioVideoCall otherCall)
        {
            // This leg establishing while the other is still Incoming marks the relay as
            // connecting.
            if (e.State == CallState.Establishing && otherCall.State == CallState.Incoming)
            {
                // For example, the outgoing leg starting to dial while the incoming leg is still
                // unanswered gives Connecting.
                UpdateStateAndRaiseEvent(BackToBackState.Connecting);
            }
            else if (e.State == CallState.Established && otherCall.State == CallState.Established)
            {
                UpdateStateAndRaiseEvent(BackToBackState.Connected);
            }
            else if (e.State == CallState.Terminating)
            {
                // If the other leg is already terminating or terminated, its own events drive the
                // state, and nothing is terminated here.
                if (otherCall.State != CallState.Terminating &&
                    otherCall.State != CallState.Terminated)
                {
                    UpdateStateAndRaiseEvent(BackToBackState.Terminating);

                    // The other call is kept only when both hold: this leg was ended by its remote
                    // side, and keeping the other call was requested through
                    // DisableOtherCallTerminateOnRemoteTermination.
                    if (e.TransitionReason != CallStateTransitionReason.TerminatedRemotely ||
                        !_disableOtherCallTerminateOnRemoteTermination)
                    {
                        // check if we have data so we can forward the reason header
                        // we need to copy headers from "data" object that we get as an EventArgument
                        SignalingHeader copiedReasonHeader = null;
                        // Only the first header named Reason, compared without regard to case, is
                        // carried over to the other leg. With no message data or no Reason header,
                        // null headers are passed.
                        if (e.MessageData != null)
                        {
                        foreach (var header in e.MessageData.SignalingHeaders)
                        {
                            if (header.Name.Equals("Reason", StringComparison.OrdinalIgnoreCase))
                            {
                                    copiedReasonHeader = header;
                                break;
                            }
                        }
                        }
                        
                        // An array is built only when a Reason header was found; otherwise null is
                        // passed.
                        var headers = copiedReasonHeader != null ? new[] { copiedReasonHeader} : null;
                        TerminateCall(otherCall, headers);
                    }
                }
            }
            else if (e.State == CallState.Terminated)
            {
                // Terminated is reached only when both legs have ended, whichever finishes last.
                if (otherCall.State == CallState.Terminated)
                {
                    UpdateStateAndRaiseEvent(BackToBackState.Terminated);
                }
            }
        }

        /// <summary>
        /// Terminate other call when state of one changed to terminating
        /// </summary>
        /// <param name="call"></param>
        private void TerminateCall(AudioVideoCall call, IEnumerable<SignalingHeader> headers)
        {
            log.Debug("MediaRelay TerminateCall");

            // Skips legs that are already ending. The async result has no user callback; its Data
            // holds the call so the shared completion callback can end it.
            if (call.State != CallState.Terminated && call.State != CallState.Terminating)
            {
                AsyncResultNoResult MediaRelayTerminateAsyncResult = new AsyncResultNoResult(null, null);
                MediaRelayTerminateAsyncResult.Data = call;
                call.BeginTerminate(headers, this.Call_TerminateCompleted_Callback, MediaRelayTerminateAsyncResult);
            }
        }

        /// <summary>
        /// Shared by BeginTerminate and TerminateCall; in both, Data holds the call being
        /// terminated.
        /// </summary>
        private void Call_TerminateCompleted_Callback(IAsyncResult asyncResult)
        {
            log.Debug("MediaRelay Call_TerminateCompleted_Callback");
            AsyncResultNoResult MediaRelayTerminateAsyncResult = asyncResult.AsyncState as AsyncResultNoResult;
            (MediaRelayTerminateAsyncResult.Data as AudioVideoCall).EndTerminate(asyncResult);
            MediaRelayTerminateAsyncResult.SetAsCompleted(null, false);
        }

        /// <summary>
        /// Allows only forward moves: Idle to Connecting, Terminating or Terminated; Connecting to
        /// Connected, Terminating or Terminated; Connected to Terminating or Terminated; and
        /// Terminating to Terminated. oldState is returned even when a request is rejected. A
        /// current state without a case rejects every request.
        /// </summary>
        private bool TryUpdateState(BackToBackState newState, out BackToBackState oldState)
        {
            bool success = false;

            lock (_syncRoot)
            {
                oldState = this.State;

                switch (oldState)
                {
                    case BackToBackState.Idle:
                        if (newState == BackToBackState.Connecting ||
                            newState == BackToBackState.Terminating ||
                            newState == BackToBackState.Terminated)
                        {
                            success = true;
                        }
                        break;
                    case BackToBackState.Connecting:
                        if (newState == BackToBackState.Connected ||
                            newState == BackToBackState.Terminating ||
                            newState == BackToBackState.Terminated           // When we set the call back to the DA on hold before giving the call path to the UA, we don't receive a confirmation and the call goes directly to Terminated
                            )
                        {
                            success = true;
                        }
                        break;
                    case BackToBackState.Connected:
                        if (newState == BackToBackState.Terminating ||
                            newState == BackToBackState.Terminated)
                        {
                            success = true;
                        }
                        break;
                    case BackToBackState.Terminating:
                        if (newState == BackToBackState.Terminated)
                        {
                            success = true;
                        }
                        break;
                    // No request is accepted once the state is Terminated, including Terminated
                    // itself, so the final StateChanged fires only once.
                    case BackToBackState.Terminated:
                        if (newState == BackToBackState.Terminated)
                        {
                            success = false;
                        }
                        break;
                }

                // Every attempt is logged, accepted or not, while the lock is held.
                log.Debug("MediaRelay TryUpdateState '{0}' --> '{1}'", oldState, newState);
                if (success)
                {
                    State = newState;
                }
            }

            return success;
        }

        /// <summary>
        /// The event is raised only for an accepted transition and outside the lock. The args carry
        /// the state before and after the change.
        /// </summary>
        private bool UpdateStateAndRaiseEvent(BackToBackState newState)
        {
            BackToBackState oldState;
            bool success = this.TryUpdateState(newState, out oldState);
            if (success)
            {
                if (StateChanged != null)
                {
                    StateChanged(this, new BackToBackStateChangedEventArgs(oldState, newState));
                }
            }
            return success;
        }

        #region Copy Flow network stream
        /// <summary>
        /// Copy network stream from incoming call flow to outgoing call and back
        /// </summary>      
        private void CopyMediaWorker(Object arg)
        {
            // The argument must be a MediaCopyArgs. The worker reads InFlow's audio through its
            // own recognition connector and writes it to the synthesis connector on OutCall's
            // flow. It runs until a read returns 0 bytes or throws.
            var mediaCopyParams = arg as MediaCopyArgs;
            // One buffer is reused for every read, and reads never ask for more than its length.
            byte[] buffer = new byte[160];
            var inCallFlow = mediaCopyParams.InFlow;
            var outCall = mediaCopyParams.OutCall;
            SpeechSynthesisConnector flush_conn = null;
            int worker_threads, completionPort_threads;

            // Available thread counts are read only for the start log line.
            ThreadPool.GetAvailableThreads(out worker_threads, out completionPort_threads);
            // The matching decrement runs after the catch, which swallows every exception, so the
            // counter drops however the loop ends.
            Interlocked.Increment(ref _numMediaCopyWorkers);
            log.Info("Starting CopyMediaWorker thread ID {0}, total running: {1},  Available workers: {2}, completion ports: {3}",
                Thread.CurrentThread.ManagedThreadId, _numMediaCopyWorkers, worker_threads, completionPort_threads);

            int copied_bytes = 0;
            int flushed_bytes = 0;

            try
            {
                // Disposing the recognition connector when the loop exits releases it from InFlow.
                using (var recoConnector = new SpeechRecognitionConnector())
                {
                    recoConnector.AttachFlow(inCallFlow);
                    var recoStream = recoConnector.Start();
                    bool recoStreamHandled = false;

                    while (true)
                    {
                        // A return of 0 bytes ends the copy.
                        int count = recoStream.Read(buffer, 0, 160);

                        if (count == 0)
                        {
                            log.Info("MediaRelay read 0 bytes, stopping copy");
                            break;
                        }

                        // The target connector is looked up lazily once the other call's flow is
                        // active, and is kept after that. Until then, read audio is counted as
                        // flushed and dropped; for example, five 160-byte reads before then give
                        // flushed = 800.
                        if (flush_conn == null && outCall.Flow != null && outCall.Flow.State == MediaFlowState.Active)
                        {
                            flush_conn = outCall.Flow.SpeechSynthesisConnector;
                        }

                        if (flush_conn == null)
                        {
                            flushed_bytes += count;
                            continue;
                        }

                        // The format is compared only once. On a mismatch, the synthesis connector
                        // is restarted with the recognition stream's format before the first
                        // write.
                        if (!recoStreamHandled)
                        {
                            if (recoStream.AudioFormat != flush_conn.AudioFormat)
                            {
                                flush_conn.Stop();
                                flush_conn.AudioFormat = recoStream.AudioFormat;
                                flush_conn.Start();
                            }

                            recoStreamHandled = true;
                        }

                        // Writes only the bytes actually read, which can be fewer than the buffer
                        // length.
                        flush_conn.Write(buffer, 0, count);
                        copied_bytes += count;

                        
                    } // end while

                } // end using recoConnector
            }
            catch (Exception ex)
            {
                // Any exception ends the copy, and it is logged only at info level.
                log.InfoException("Error copying media", ex);
            }

            Interlocked.Decrement(ref _numMediaCopyWorkers);
            log.Info("Terminating CopyMediaWorker thread ID {0}, total remaining: {1}. Total bytes copied: {2}, flushed: {3}",
                                Thread.CurrentThread.ManagedThreadId, _numMediaCopyWorkers, copied_bytes, flushed_bytes);

        }

        #endregion

        /// <summary>
        /// Exposes the incoming leg as its base Call type.
        /// </summary>
        public Call IncomingCall
        {
            get { return _inAvCall; }
        }
        /// <summary>
        /// Exposes the outgoing leg as its base Call type.
        /// </summary>
        public Call OutgoingCall
        {
            get { return _outAvCall; }
        }

        /// <summary>
        /// Read by UpdateMediaRelayState when a leg starts terminating, so it must be set before
        /// that happens to have any effect.
        /// </summary>
        public void DisableOtherCallTerminateOnRemoteTermination(bool val)
        {
            _disableOtherCallTerminateOnRemoteTermination = val;
        }
    }
}
