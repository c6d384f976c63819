/*
 * Accepts an incoming audio/video call for a user endpoint, parks the single call in that
 * endpoint's single conversation, then reads the returned orbit number back to the incoming call.
 * The constructor subscribes to call state and flow events before run() starts the accept, so no
 * transition during acceptance is missed. Parking starts once the call is Established and its flow
 * is Active, from whichever handler sees that combination, and an interlocked flag runs it at most
 * once. Each failure, and any case other than exactly one conversation with one call, ends by
 * terminating the incoming call.
 */
using System;
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;


namespace Tordalor.Park
{
    internal class CallPark
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private AudioVideoCall _fsCall;
        private TordalorUserEndpoint _userEndPoint;
        /// <summary>
        /// 0 until doCallPark first runs, then 1; changed only through Interlocked.Exchange so
        /// concurrent state and flow events start parking at most once.
        /// </summary>
        private int _isBrowserOpened;

        public CallPark(AudioVideoCall call,TordalorUserEndpoint userEndPoint)
        {
            _fsCall = call;
            _userEndPoint = userEndPoint;
            _fsCall.StateChanged += FsCallParkStateChanged;
            // The flow doesn't exist yet at construction, so its state handler is attached when
            // the platform configures the flow.
            _fsCall.AudioVideoFlowConfigurationRequested += fsCall_AudioVideoFlowConfigurationRequested;
        }

        public AudioVideoCall FsCall
        {
            get { return _fsCall; }
        }

        public TordalorUserEndpoint UserEndPoint
        {
            get { return _userEndPoint; }
        }

        void fsCall_AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            e.Flow.StateChanged += flow_StateChanged;
        }

        void flow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            log.Debug("FS call park flow state '{0}' -> '{1}' ", e.PreviousState, e.State);

            // Covers the order where the call was already Established before the flow became
            // Active; FsCallParkStateChanged covers the reverse order.
            if (e.State == MediaFlowState.Active && _fsCall.State == CallState.Established)
            {
                doCallPark();
            }
            else if (e.State == MediaFlowState.Terminated)
            {
                // Once the flow has ended, no parking can start from it, so both flow-related
                // handlers are detached.
                _fsCall.Flow.StateChanged -= flow_StateChanged;
                _fsCall.AudioVideoFlowConfigurationRequested -= fsCall_AudioVideoFlowConfigurationRequested;
            }
        }

        private void FsCallParkStateChanged(object sender, CallStateChangedEventArgs e)
        {
            var call = sender as AudioVideoCall;
            log.Debug("FS call park state '{0}' -> '{1}' (Reason: {2})", e.PreviousState, e.State, e.TransitionReason);

            // Mirror of the flow check: fires when the flow was already Active before the call
            // reached Established.
            if (e.State == CallState.Established && call.Flow.State == MediaFlowState.Active)
            {
                doCallPark();
            }
            else if (e.State == CallState.Terminated)
            {
                // Only the call state handler is removed here; the flow handlers are removed in
                // flow_StateChanged when the flow terminates.
                call.StateChanged -= FsCallParkStateChanged;
            }
        }

        public void run()
        {
            log.Debug("Accepting call from '{0}' for call park service", _userEndPoint.UserEndpoint.OwnerUri);

            // Accept Call
            try
            {
                // Null options accept without custom settings; IncomingCallEstablished receives
                // the call back through the async state.
                _fsCall.BeginAccept(null, IncomingCallEstablished, _fsCall);
            }
            catch (Exception e)
            {
                // Exceptions thrown while starting the accept are logged and the method returns.
                log.WarnException("Exception in class CallPark, method Run(), call.beginAccept ", e);
            }
        }

        private void doCallPark()
        {

            // Exchange returns the previous value, so only the first caller sees 0 and proceeds;
            // later callers see 1 and do nothing, even if this attempt fails.
            if (Interlocked.Exchange(ref _isBrowserOpened, 1) == 0)
            {
                AudioVideoCall avCall = null;
                //  park call
                try
                {
                    // The call to park is looked up from the endpoint's conversations, not taken
                    // from _fsCall; anything other than exactly one conversation holding exactly
                    // one call terminates _fsCall instead.
                    var conv = _userEndPoint.UserEndpoint.GetConversations();

                    if (conv.Count.Equals(1))
                    {
                        var convcalls = conv[0].Calls;
                        if (convcalls.Count.Equals(1))
                        {
                            // The cast throws InvalidCastException if that call is not an
                            // AudioVideoCall, and the outer catch then terminates _fsCall.
                            avCall = (AudioVideoCall)convcalls[0];
                            log.Debug("Starting parking the call");
                            try
                            {
                                // EndCallParkEstablish gets the parked call back through the async
                                // state and the orbit from EndPark.
                                avCall.BeginPark(null, EndCallParkEstablish, avCall);
                            }
                            catch (Exception e)
                            {
                                log.WarnException("Exception on incomingCallEstablished ,avCall.BeginPark ", e);
                                _fsCall.BeginTerminate(EndTerminateCall, _fsCall);
                            }

                        }
                        else
                        {
                            log.Debug("Terminating park service call");
                            _fsCall.BeginTerminate(EndTerminateCall, _fsCall);
                        }
                    }
                    else
                    {
                        log.Debug("Terminating park service call");
                        _fsCall.BeginTerminate(EndTerminateCall, _fsCall);
                    }
                }
                catch (Exception e)
                {
                    log.WarnException("Exception on doCallPark(), incomingCallEstablished ", e);
                    _fsCall.BeginTerminate(EndTerminateCall, _fsCall);
                }
            }
        }

        /// <summary>
        /// Ends the operation for call termination
        /// </summary>
        /// <param name="ar">Ends the operation for call termination</param>
        private void EndTerminateCall(IAsyncResult ar)
        {
            // Every BeginTerminate in this class passes _fsCall as the async state, so this is the
            // call being ended.
            var call = ar.AsyncState as AudioVideoCall;
            call.EndTerminate(ar);
            log.Debug("Parking service call terminated");
        }

        /// <summary>
        /// Ends the operation for call acceptance
        /// </summary>
        /// <param name="ar">Ends the operation for call acceptance</param>
        private void IncomingCallEstablished(IAsyncResult ar)
        {
            var avCall = ar.AsyncState as AudioVideoCall;

            try
            {
                // EndAccept rethrows any failure of the accept, and the catch then terminates the
                // call; parking is started by the state and flow handlers, not here.
                avCall.EndAccept(ar);
                log.Debug("Call from '{0}' for call park service accepted ", _userEndPoint.UserEndpoint.OwnerUri);
            }
            catch (Exception e)
            {
                log.WarnException("Exception on IncomingCallEstablished, EndAccept(ar) :", e);
                _fsCall.BeginTerminate(EndTerminateCall, _fsCall);
            }
        }

        /// <summary>
        /// Ends the operation for call park completion
        /// </summary>
        /// <param name="ar">Ends the operation for call park completion</param>
        private void EndCallParkEstablish(IAsyncResult ar)
        {
            var call = ar.AsyncState as AudioVideoCall;
            CallParkResponseData response = null;

            try
            {
                // The result's Orbit.OrbitNumber is what gets announced; on failure nothing is
                // announced and the incoming call is terminated.
                response = call.EndPark(ar);
                log.Debug("Call '{0}' parked successfully, orbit number is '{1}'", call.CallId, response.Orbit.OrbitNumber);
            }
            catch (Exception e)
            {
                log.WarnException("Exception on EndCallEstablish, call.EndPark : ", e);
                _fsCall.BeginTerminate(EndTerminateCall, _fsCall);
                return;
            }
            try
            {
                // The orbit is read out on _fsCall, not on the parked call; ParkTtsAnnounce.Run
                // catches its own errors and terminates _fsCall after speaking, so ending _fsCall
                // passes to it from here.
                var spk = new ParkTtsAnnounce(_fsCall, response.Orbit.OrbitNumber);
                spk.Run();
            }
            catch (Exception e)
            {
                log.WarnException("Exception on EndCallParkEstablish", e);
                _fsCall.BeginTerminate(EndTerminateCall, _fsCall);
            }
        }
    }
}
