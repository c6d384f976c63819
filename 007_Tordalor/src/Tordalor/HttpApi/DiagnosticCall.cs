/*
 * Runs one diagnostic against a UCMA user endpoint for a single HTTP request: it signs the
 * endpoint in, then either signs it straight out, waits for one incoming audio/video call, or
 * places one outgoing call, and finally writes the collected result into the XML response. Control
 * passes along chained async callbacks: Begin starts the sign-in, CompleteUserEndpointEstablished
 * picks the flow from the OperationFunc, and the paths lead into TerminateUserEndpoint, whose
 * completion sends the response. The DbgResult text is shared across these callbacks; some steps
 * append to it and some overwrite it. A timer item from the shared wheel is started in Begin and
 * forces sign-out when it expires; StopTimer sets _timerItem to null, and other steps test for
 * that.
 */
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System.Net;
using HttpUtils;
using NLog;
using Microsoft.Rtc.Signaling;


namespace Tordalor.HttpApi
{
    /// <summary>
    /// Calling Begin a second time after the timer has stopped does nothing, because StopTimer
    /// nulls _timerItem and Begin checks it.
    /// </summary>
    class DiagnosticCall
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private UserEndpoint _userEndpoint;
        /// <summary>
        /// Passed to AudioVideoCall.BeginEstablish as the call target in the outgoing-call flow;
        /// the first constructor leaves it null.
        /// </summary>
        private string _callToUser;
        private HttpListenerContext _tordalorContext;
        private TordalorResponse _tordalorResponse;
        private AudioVideoCall _audioVideoCall;
        /// <summary>
        /// Decides which flow runs after sign-in and which wording the final termination message
        /// uses.
        /// </summary>
        private OperationFunc _operationFunc;
        /// <summary>
        /// Static and shared by every instance; each TimerItem reads it when it is created, so a
        /// change only affects instances built afterwards.
        /// </summary>
        public static TimeSpan _UserEndpointLiveDuration = new TimeSpan(0, 0, 30);
        private TimerWheel _timerWheel = GlobalTimerWheel.Instance.TmrWheel;
        /// <summary>
        /// Non-null from construction until StopTimer runs, null afterwards.
        /// </summary>
        private TimerItem _timerItem;

        /// <summary>
        /// Leaves _callToUser null; the timer item is created here but is not started until Begin.
        /// </summary>
        public DiagnosticCall(UserEndpoint userEndpoint, HttpListenerContext context, TordalorResponse rsp, OperationFunc operationFunc)
        {
            _userEndpoint = userEndpoint;
            _callToUser = null;
            _tordalorContext = context;
            _tordalorResponse = rsp;
            _audioVideoCall = null;
            _operationFunc = operationFunc;
            _timerItem = new TimerItem(_timerWheel, _UserEndpointLiveDuration);
        }

        /// <summary>
        /// Same as the other constructor, but it also stores the user that the outgoing-call flow
        /// dials.
        /// </summary>
        public DiagnosticCall(UserEndpoint userEndpoint, HttpListenerContext context, TordalorResponse rsp, OperationFunc operationFunc, string callToUser)
        {
            _userEndpoint = userEndpoint;
            _callToUser = callToUser;
            _tordalorContext = context;
            _tordalorResponse = rsp;
            _audioVideoCall = null;
            _operationFunc = operationFunc;
            _timerItem = new TimerItem(_timerWheel, _UserEndpointLiveDuration);
        }

        /// <summary>
        /// Do the first asynch operation
        /// </summary>
        public void Begin()
        {
            // _timerItem is null only after StopTimer has run, so this stops the flow from
            // restarting once it has finished or expired.
            if (_timerItem != null)
            {
                // The timer starts before sign-in, so sign-in time counts toward the 30-second
                // limit.
                StartTimer();
                try
                {
                    // The endpoint is passed as async state so the callback can get it back from
                    // ar.AsyncState.
                    _userEndpoint.BeginEstablish(new AsyncCallback(this.CompleteUserEndpointEstablished),
                        _userEndpoint);
                }
                catch (Exception ex)
                {
                    ex = MostInnerException(ex);
                    log.WarnException(String.Format("Error on BeginEstablish {0}", _userEndpoint.OwnerUri), ex);
                    _tordalorResponse.DbgResult.Result += String.Format("Error establishing of UserEndpoint '{0}': '{1}'", _userEndpoint.OwnerUri, ex.Message);
                    // A synchronous failure sends the response here and no callback follows.
                    HttpUtils.XmlResponder.SendResponse(_tordalorContext, _tordalorResponse);
                    return;
                }
            }
        }

        private void CompleteUserEndpointEstablished(IAsyncResult ar)
        {
            // AsyncState holds the endpoint passed in Begin.
            LocalEndpoint userEndpoint = ar.AsyncState as LocalEndpoint;
            try
            {
                userEndpoint.EndEstablish(ar);
            }
            catch (Exception ex)
            {
                ex = MostInnerException(ex);
                _tordalorResponse.DbgResult.Result += String.Format("Error establishing of UserEndpoint '{0}': '{1}'", userEndpoint.OwnerUri, ex.Message);
                HttpUtils.XmlResponder.SendResponse(_tordalorContext, _tordalorResponse);
                return;
            }

            // Uses plain assignment, so this sentence replaces any earlier text and begins the
            // result that later steps extend with " ,..." fragments.
            _tordalorResponse.DbgResult.Result = string.Format("UserEndpoint '{0}' established OK", userEndpoint.OwnerUri);
            // If the timer expired during sign-in, TerminateUserEndpoint skipped the endpoint
            // because it was not yet Established, so this is where sign-out actually happens.
            if (_timerItem == null)
            {
                // The live duration ran out while signing in, so sign out now.
                TerminateUserEndpoint();
                return;
            }
            DoOperateEstablishedUserEndpoint();
        }

        private void DoOperateEstablishedUserEndpoint()
        {
            // Any other OperationFunc value leaves the endpoint signed in with no further action
            // until the timer expires and terminates it.
            if (_operationFunc == OperationFunc.EstablishAndTerminate)
            {
                TerminateUserEndpoint();
            }
            else if (_operationFunc == OperationFunc.EstablishIncomingCallTerminate)
            {
                // From here on, only an arriving call or the timer ends the flow.
                _userEndpoint.RegisterForIncomingCall<AudioVideoCall>(this.Endpoint_CallReceived);
            }
            else if (_operationFunc == OperationFunc.EstablishOutgoingCallTerminate)
            {
                Establish_OutgoingCall_Terminate();
            }
        }

        /// <summary>
        /// Receive an incoming call for an endpoint.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Endpoint_CallReceived(object sender, CallReceivedEventArgs<AudioVideoCall> e)
        {
            try
            {
                // No accept options are given; the call is passed as state so
                // IncomingCallEstablished can call EndAccept on it.
                e.Call.BeginAccept(null, new AsyncCallback(this.IncomingCallEstablished), e.Call);
            }
            catch (Exception ex)
            {
                ex = MostInnerException(ex);
                log.WarnException("Error in Endpoint_CallReceived, e.Call.BeginAccept", ex);
                _tordalorResponse.DbgResult.Result += String.Format("Error in BeginAccept of incoming call, error details: '{0}' ", ex.Message);
                TerminateUserEndpoint();
            }
        }

        private void IncomingCallEstablished(IAsyncResult ar)
        {
            AudioVideoCall audioVideoCall = ar.AsyncState as AudioVideoCall;
            // Unregistering first means no later incoming call reaches the handler, so each
            // diagnostic accepts at most one call.
            _userEndpoint.UnregisterForIncomingCall<AudioVideoCall>(this.Endpoint_CallReceived);

            string detail;
            try
            {
                audioVideoCall.EndAccept(ar);
            }
            catch (Exception ex)
            {
                ex = MostInnerException(ex);
                log.WarnException("Error in IncomingCallEstablished: call.EndAccept ", ex);
                detail = String.Format(" ,Establishing incoming call failed. Error datails '{0}'", ex.Message);
                _tordalorResponse.DbgResult.Result += detail;
                TerminateUserEndpoint();
                return;
            }

            detail = " ,Call received successfully";
            log.Debug(detail);
            _tordalorResponse.DbgResult.Result += detail;
            // The endpoint is terminated right after the accept, so the accepted call is held only
            // briefly.
            TerminateUserEndpoint();
        }

        private void Establish_OutgoingCall_Terminate()
        {
            ConversationSettings settings = new ConversationSettings();
            settings.Priority = "Normal";
            settings.Subject = "Diagnostic call test";
            Conversation conversation = new Conversation(_userEndpoint, settings);
            _audioVideoCall = new AudioVideoCall(conversation);
            // The handler is attached before BeginEstablish, so the switch to Established is seen.
            _audioVideoCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(AudioVideoCall_StateChanged);
            try
            {
                _audioVideoCall.BeginEstablish(_callToUser, null, new AsyncCallback(this.CompleteCallEstablish), _audioVideoCall);
            }
            catch (Exception ex)
            {
                ex = MostInnerException(ex);
                log.WarnException(String.Format("Error on BeginEstablish {0}", _userEndpoint.OwnerUri), ex);
                _tordalorResponse.DbgResult.Result += String.Format(" ,Error establishing of call '{0}'", ex.Message);
                TerminateUserEndpoint();
                return;
            }
        }

        private void CompleteCallEstablish(IAsyncResult ar)
        {
            AudioVideoCall audioVideoCall = ar.AsyncState as AudioVideoCall;
            try
            {
                // On success nothing is terminated here; sign-out waits for
                // AudioVideoCall_StateChanged to see Terminated, or for the timer.
                audioVideoCall.EndEstablish(ar);
                log.Debug("The call with Local Participant: " + audioVideoCall.Conversation.LocalParticipant + " and Remote Participant: " +
                                                        audioVideoCall.RemoteEndpoint.Participant + " is now in the established state.");
            }
            catch (Exception ex)
            {
                ex = MostInnerException(ex);
                log.WarnException("Error in CompleteCallEstablish ", ex);
                _tordalorResponse.DbgResult.Result += String.Format(" ,call failed to establish. reason: '{0}'", ex.Message);
                TerminateUserEndpoint();
            }
        }

        private void AudioVideoCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            log.Debug("Call has changed state. The previous call state was: " + e.PreviousState + " and the current state is: " + e.State);
            if (e.State == CallState.Established)
            {
                // Assignment replaces the whole result, including the earlier "established OK"
                // text.
                _tordalorResponse.DbgResult.Result = "Call established successfully";
                return;
            }
            else if (e.State == CallState.Terminated)
            {
                // Removing a newly built delegate still works, because delegate equality compares
                // target and method.
                _audioVideoCall.StateChanged -= new EventHandler<CallStateChangedEventArgs>(AudioVideoCall_StateChanged);
                TerminateUserEndpoint();
            }
        }

        /// <summary>
        /// Last step of the normal paths: it builds the final message, stops the timer, and sends
        /// the response.
        /// </summary>
        private void CompleteUserEndpointTerminate(IAsyncResult ar)
        {
            UserEndpoint userEndpoint = ar.AsyncState as UserEndpoint;
            try
            {
                userEndpoint.EndTerminate(ar);
            }
            catch (Exception ex)
            {
                ex = MostInnerException(ex);
                string detail = String.Format(" ,Error terminating user '{0}' '{1}'", userEndpoint.OwnerUri, ex.Message);
                log.WarnException(detail, ex);
                // On failure the detail replaces the collected result instead of being appended to
                // it.
                _tordalorResponse.DbgResult.Result = detail;
                HttpUtils.XmlResponder.SendResponse(_tordalorContext, _tordalorResponse);
                return;
            }

            string result;
            if (_operationFunc == OperationFunc.EstablishAndTerminate)
            {
                result = String.Format("UserEndpoint '{0}' terminated OK ", userEndpoint.OwnerUri);
            }
            else
            {
                result = String.Format("UserEndpoint '{0}' and inner calls terminated OK ", userEndpoint.OwnerUri);
            }

            log.Debug(result);
            StopTimer();
            // The termination message is added after the existing result, separated by ", ".
            _tordalorResponse.DbgResult.Result = _tordalorResponse.DbgResult.Result + ", " + result;
            HttpUtils.XmlResponder.SendResponse(_tordalorContext, _tordalorResponse);
        }

        /// <summary>
        /// Raised by the timer wheel once the live duration has passed; the detail is logged only
        /// and is not added to the result.
        /// </summary>
        private void _timerItem_Expired(object sender, EventArgs e)
        {
            string detail = String.Format(" ,Terminate on timer invoke user '{0}'", _userEndpoint.OwnerUri);

            log.Info(detail);
            // Stopping first nulls _timerItem, and CompleteUserEndpointEstablished uses that to
            // tell an expiry during sign-in.
            StopTimer();
            TerminateUserEndpoint();
        }

        private void TerminateUserEndpoint()
        {
            // Only an Established endpoint is terminated; in any other state this does nothing and
            // no response is sent from here.
            if (_userEndpoint != null && _userEndpoint.State == LocalEndpointState.Established)
            {
                try
                {
                    _userEndpoint.BeginTerminate(new AsyncCallback(this.CompleteUserEndpointTerminate),
                                                                       _userEndpoint);
                }
                catch (Exception ex)
                {
                    ex = MostInnerException(ex);
                    log.WarnException(String.Format("Error on BeginTerminate {0}", _userEndpoint.OwnerUri), ex);
                    _tordalorResponse.DbgResult.Result += String.Format(" ,Error terminating of user '{0}' {1}", _userEndpoint.OwnerUri, ex.Message);
                    HttpUtils.XmlResponder.SendResponse(_tordalorContext, _tordalorResponse);
                    return;
                }
            }
        }

        private void StartTimer()
        {
            // Attached here and detached in StopTimer, so the handler is attached only while the
            // timer runs.
            _timerItem.Expired += new EventHandler(_timerItem_Expired);
            _timerItem.Start();
        }

        private void StopTimer()
        {
            if (_timerItem != null)
            {
                _timerItem.Stop();
                _timerItem.Expired -= new EventHandler(_timerItem_Expired);
                _timerItem = null;
            }
        }

        /// <summary>
        /// Follows InnerException down to the deepest exception: if A wraps B and B wraps C, C is
        /// returned, and an exception with no inner one returns itself. ex must not be null.
        /// </summary>
        static public Exception MostInnerException(Exception ex)
        {
            Exception curr = ex;
            while (curr.InnerException != null)
            {
                curr = curr.InnerException;
            }

            return curr;
        }

    }
}
