/*
 * Wraps one UCMA instant-messaging call of a user endpoint, set up in one of three modes by the
 * constructor used: a call already received, a handler waiting for a call, or an outgoing send.
 * For an incoming call, HandleIncomingCall attaches the call and conversation handlers and a fresh
 * ImCallAppContext, then begins accepting. ImCallAccepted sends the stored text once the accept
 * completes. When the call reaches Terminated, its handlers and context are removed and
 * TordalorImTerminated is raised. CloseExpiredCalls scans every conversation of the endpoint and
 * terminates calls whose context reports expiry, and escalation requests run as a
 * join-then-escalate chain of async callbacks.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Rtc.Collaboration;
using HttpUtils;
using Microsoft.Rtc.Signaling;

namespace Tordalor.PresenceApi
{
    ////////////////////////////////////////////////////////////////////////////////

    // Handles incoming and outgoing IM calls of a user endpoint

    internal partial class ImCallHandler
    {
        /// <summary>
        /// Cast to LocalEndpoint wherever OwnerUri or GetConversations is needed.
        /// </summary>
        public UserEndpoint UserEndpoint { get; private set; }
        public CallReceivedEventArgs<InstantMessagingCall> ReceivedCallArgs { get; private set; }
        /// <summary>
        /// Set by the send constructor or by HandleIncomingCall(args), and null after the other
        /// constructors. ImCallAccepted sends only when it is non-null, and ImAsyncResultNotify
        /// reads its UserRequest.
        /// </summary>
        public TordalorImSendArgs SendCallArgs { get; set; }
        /// <summary>
        /// Only the received-call constructor assigns ImCall here. The toast-flag methods and
        /// HandleIncomingCall dereference it, so it must be set before they run.
        /// </summary>
        public InstantMessagingCall ImCall { get; protected set; }
        /// <summary>
        /// Computed on each read and used as the identifying value in every log message.
        /// </summary>
        public string LocalUri { get { return ((LocalEndpoint)UserEndpoint).OwnerUri; } }

        public event EventHandler<TordalorImReceivedArgs> TordalorImReceived;
        public event EventHandler<TordalorImAsyncResultNotifArgs> TordalorImAsyncResultNotif;
        public event EventHandler TordalorImTerminated;

        public ImCallHandler(UserEndpoint userEndpoint, CallReceivedEventArgs<InstantMessagingCall> args)
        {
            // IM (Receive), received a new call: handle new IM
            UserEndpoint = userEndpoint;
            ImCall = args.Call;
            ReceivedCallArgs = args;
        }

        /// <summary>
        /// Leaves both ImCall and SendCallArgs null.
        /// </summary>
        public ImCallHandler(UserEndpoint userEndpoint)
        {
            // IM (Receive), waiting for a new call
            UserEndpoint = userEndpoint;
        }

        public ImCallHandler(UserEndpoint userEndpoint, TordalorImSendArgs args)
        {
            // IM (Send) : user handles IM operations with the available API
            UserEndpoint = userEndpoint;
            SendCallArgs = args;
        }
        
        /// <summary>
        /// Requires SendCallArgs to be non-null, as only the send constructor guarantees.
        /// </summary>
        public void HandleOutgoingCall() {
            this.ImSend(SendCallArgs.DestUri, SendCallArgs.Text);
        }

        /// Skip duplicate toast message
               
        public bool IsToastMessageAlreadyReceived()
        {
            // Returns false when the call has no ImCallAppContext. That happens before
            // SetCall_Callbacks(true) has run or after termination has cleared the context.
            bool isReceived = false;
            var callContext = ImCall.ApplicationContext as ImCallAppContext;
            if (callContext != null)
                isReceived = callContext.ToastMessageAlreadyReceived;
            else
                _log.Warn("'{0}' fail in IsToastMessageAlreadyReceived(), has no AppContext", LocalUri);
            return isReceived;
        }

        /// <summary>
        /// Does nothing except log a warning when the context is missing, so the flag is lost
        /// rather than stored.
        /// </summary>
        public void SetToastMessageAlreadyReceived(bool set)
        {
            var callContext = ImCall.ApplicationContext as ImCallAppContext;
            if (callContext != null)
                callContext.ToastMessageAlreadyReceived = set;
            else
                _log.Warn("'{0}' fail in SetToastMessageAlreadyReceived(), has no AppContext", LocalUri);
        }

        /*************************************
         * Call callbacks of IM
         *************************************/        
        protected void SetCall_Callbacks(InstantMessagingCall imCall, bool set)
        {            
            // Attaching creates a new ImCallAppContext, which replaces any earlier one, so the
            // toast flag and expire state start fresh. Detaching nulls the context, which makes
            // the toast methods warn and makes CloseExpiredCalls skip the call.
            if (set)
            {
                imCall.InstantMessagingFlowConfigurationRequested += imCall_InstantMessagingFlowConfigurationRequested;
                imCall.StateChanged += imCall_StateChanged;

                imCall.ApplicationContext = new ImCallAppContext();
                imCall.Conversation.EscalateToConferenceRequested += Conversation_EscalateToConferenceRequested;
                // This handler only logs state changes.
                imCall.Conversation.ConferenceSession.StateChanged += ConferenceSession_StateChanged;
            }
            else
            {
                imCall.StateChanged -= imCall_StateChanged;
                imCall.InstantMessagingFlowConfigurationRequested -= imCall_InstantMessagingFlowConfigurationRequested;

                imCall.ApplicationContext = null;
                imCall.Conversation.EscalateToConferenceRequested -= Conversation_EscalateToConferenceRequested;
                imCall.Conversation.ConferenceSession.StateChanged -= ConferenceSession_StateChanged;
            }
        }

        /*************************************
         * Incoming IM Messaging             *
         *************************************/
        public void HandleIncomingCall(TordalorImSendArgs waitingImSendArgs)
        {
            // Stores the args before accepting so that ImCallAccepted can send them once the
            // accept completes.
            SendCallArgs = waitingImSendArgs;
            HandleIncomingCall();
        }

        public void HandleIncomingCall()
        {
            SetCall_Callbacks(ImCall, true);
            SetToastMessageAlreadyReceived(false);
            try {
                // The call is passed as async state so ImCallAccepted can recover it. A throw from
                // BeginAccept is only logged, and the handlers attached above stay registered.
                ImCall.BeginAccept(ImCallAccepted, ImCall);
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Error: call was disconnected: {0}", LocalUri), ex);
            }
        }

        /***************************************
         * Async result notification mechanism
         ***************************************/
        private void ImAsyncResultNotify(ResponseStatus status, String  message)
        {
            // Does nothing when there are no subscribers. Otherwise it builds args from
            // SendCallArgs.UserRequest, so SendCallArgs must not be null at that point.
            if (this.TordalorImAsyncResultNotif != null)
            {
                TordalorImAsyncResultNotifArgs callback = new TordalorImAsyncResultNotifArgs(SendCallArgs.UserRequest, status, message);
                this.TordalorImAsyncResultNotif(this, callback);
            }
        }

        private void imCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            _log.Debug(string.Format("{0} has changed state :{1} -> {2}", LocalUri, e.PreviousState, e.State));
            // Only Terminated triggers cleanup; every other transition is just logged.
            if (e.State == CallState.Terminated)
            {
                // The sender is the call whose StateChanged was subscribed in SetCall_Callbacks,
                // so the detach acts on that same call.
                var call = sender as InstantMessagingCall;
                SetCall_Callbacks(call, false);
                if (TordalorImTerminated != null)
                    TordalorImTerminated(this, EventArgs.Empty);
                _log.Debug(string.Format("{0} unregister callbacks", LocalUri));
            }
        }


        /// <summary>
        /// Detaches in the reverse order of attaching; imFlow_StateChanged calls it with false when
        /// the flow terminates.
        /// </summary>
        private void SetFlow_Callbacks(InstantMessagingFlow flow, bool set)
        {
            if (set)
            {
                flow.MessageReceived += imFlow_MessageReceived;
                flow.StateChanged += imFlow_StateChanged;
            }
            else
            {
                flow.StateChanged -= imFlow_StateChanged;
                flow.MessageReceived -= imFlow_MessageReceived;
            }
        }

        private void imFlow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            _log.Debug(string.Format("Flow of {0} has changed state :{1} -> {2}", LocalUri, e.PreviousState, e.State));
            // Unregister event handlers for the flow
            if (e.State == MediaFlowState.Terminated)
            {
                // Unregisters from the terminated flow so its handlers are not kept on it.
                var flow = sender as InstantMessagingFlow;
                SetFlow_Callbacks(flow, false);
                _log.Debug(string.Format("Flow of {0} unregister callbacks", LocalUri));
            }
        }

        private void ImCallAccepted(IAsyncResult ar)
        {
            var call = ar.AsyncState as InstantMessagingCall;
            try
            {
                // EndAccept rethrows an accept failure, which skips ImSend and leads only to the
                // warning below.
                call.EndAccept(ar);
                if (SendCallArgs != null)
                    ImSend(SendCallArgs.DestUri, SendCallArgs.Text);
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Error: call accept failed {0}", LocalUri), ex);
            }
        }

        /**********************
         * Misc common utilities
         **********************/
        private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns Calls[0] of each conversation where any remote participant URI matches, ignoring
        /// case; for example "SIP:Bob@x" matches "sip:bob@x". A first call that is not an
        /// InstantMessagingCall is added as null.
        /// </summary>
        private Collection<InstantMessagingCall> GetEstablishedCall(string remoteEndpointUri)
        {
            var result = new Collection<InstantMessagingCall>();
            var conversations = ((LocalEndpoint)UserEndpoint).GetConversations();

            foreach (var conversation in conversations)
            {
                bool isRemoteEndpointMember = false;
                foreach (ConversationParticipant participant in conversation.RemoteParticipants)
                {
                    if (participant.Uri.Equals(remoteEndpointUri, StringComparison.OrdinalIgnoreCase))
                        isRemoteEndpointMember = true;
                }

                if (isRemoteEndpointMember)
                    result.Add(conversation.Calls[0] as InstantMessagingCall);
            }

            return result;
        }

        public void CloseExpiredCalls()
        {
            var conversations = ((LocalEndpoint)UserEndpoint).GetConversations();
            foreach (var conversation in conversations)
            {
                foreach (var call in conversation.Calls)
                {                    
                    // A call without an ImCallAppContext was either never set up or has already
                    // been terminated, and is only logged.
                    if (call.ApplicationContext is ImCallAppContext callContext)
                    {
                        // More than one remote participant marks a multi-party conversation, which
                        // gets an ImConferenceExpireState. The IsConference check keeps an
                        // existing conference state from being replaced on each scan.
                        if (conversation.RemoteParticipants.Count > 1 && !callContext.ImCallExpireState.IsConference())
                        {
                            callContext.ImCallExpireState = new ImConferenceExpireState();
                        }
                        // Termination completes in ImCallTerminated, with the call passed as async
                        // state.
                        if (callContext.ImCallExpireState.IsExpire())
                        {
                            // Termination later fires imCall_StateChanged, which clears the
                            // context and raises TordalorImTerminated.
                            call.BeginTerminate(ImCallTerminated, call);
                        }
                    }
                    else
                    {
                        _log.Warn("'{0}' fail in CloseExpiredCalls(), has no AppContext", call.Conversation.Endpoint.OwnerUri);
                    }                                            
                }
            }
        }

        private void ImCallTerminated(IAsyncResult ar)
        {
            var call = ar.AsyncState as InstantMessagingCall;
            try
            {
                call.EndTerminate(ar);
                // The remote URI is read only for the log line after a successful EndTerminate; a
                // throw here is caught as a termination failure.
                string remoteUri = call.RemoteEndpoint.Participant.Uri;
                _log.Debug(string.Format("Instant Messaging call '{0}' --> '{1}' completed termination", LocalUri, remoteUri));
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Error: call termination failed {0}", LocalUri), ex);
            }
        }

        private void Conversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            try
            {
                var conversation = sender as Conversation;
                // Joins the conference with null options first. The conversation travels as async
                // state so the join callback can continue the chain to escalation.
                conversation.ConferenceSession.BeginJoin(null, ConferenceSessionJoinCompleted, conversation);
                _log.Debug(string.Format("call {0} BeginJoin()", LocalUri));
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Error: call BeginJoin() failed {0}", LocalUri), ex);
            }            
        }

        public void ConferenceSessionJoinCompleted(IAsyncResult ar)
        {
            try
            {
                // Recovers the conversation passed as async state by
                // Conversation_EscalateToConferenceRequested.
                var cSession = (ar.AsyncState as Conversation).ConferenceSession;
                cSession.EndJoin(ar);
                _log.Debug(string.Format("call {0} EndJoin()", LocalUri));
                // Escalation starts only after EndJoin succeeds. A failed join throws from EndJoin
                // and skips it, leaving just the logged warning.
                cSession.Conversation.BeginEscalateToConference(EscalateToConferenceCompleted, cSession.Conversation);
                _log.Debug(string.Format("call {0} BeginEscalateToConference()", LocalUri));
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Error: call EndJoin()/BeginEscalateToConference() failed {0}", LocalUri), ex);
            }        
        }

        private void EscalateToConferenceCompleted(IAsyncResult ar)
        {
            try
            {
                var conversation = ar.AsyncState as Conversation;
                // Completes the escalation; a failure is only logged and the conversation is left
                // unescalated by this handler.
                conversation.EndEscalateToConference(ar);
                _log.Debug(string.Format("call {0} EndEscalateToConference()", LocalUri));
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Error: call EndEscalateToConference() failed {0}", LocalUri), ex);
            }            
        }

        private void ConferenceSession_StateChanged(object sender, StateChangedEventArgs<ConferenceSessionState> e)
        {
            // Logs each conference session state change and takes no other action.
            _log.Debug(string.Format("call {0} ConferenceSession_StateChanged() in state '{1}'", LocalUri, e.State.ToString()));            
        }
    }

    
}
