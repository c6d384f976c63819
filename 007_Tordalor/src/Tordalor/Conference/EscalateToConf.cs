namespace Tordalor.Conference
{
    using Microsoft.Rtc.Collaboration;
    using Microsoft.Rtc.Collaboration.AudioVideo;
    using Microsoft.Rtc.Signaling;
    using System;

    /// <summary>
    /// Moves a call into a conference. The call's conversation joins its conference session, a
    /// second conversation joins the same conference URI, and that second conversation's MCU dials
    /// out with a Replaces header to take over the original call. Errors are only logged, and
    /// nothing is torn down.
    /// </summary>
    internal class EscalateToConf
    {
        private Conversation _convToEscalate;
        private Conversation _conv2;

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        // ###############
        // ## CONSTRUCTORS
        // ###############

        public EscalateToConf(Conversation convToEscalate)
        {
            _convToEscalate = convToEscalate;

            log.Info("Escalation to conference requested");
        }

        // ############
        // ## PUBLIC
        // ############

        public void Start()
        {
            // Events are hooked before the join, so state changes during the join are logged.
            HookConversationEvents(_convToEscalate);

            ConferenceSession origConfSession = _convToEscalate.ConferenceSession;
            try
            {
                ConferenceJoinOptions options = new ConferenceJoinOptions();
                origConfSession.BeginJoin(options, ConvToEscalateConfJoinEnd, origConfSession);
            }
            catch (Exception exc)
            {
                log.WarnException("Conference BeginJoin error", exc);
            }
        }

        /// <summary>
        /// HookConversationEvents and UnhookConversationEvents must cover the same three events, or
        /// handlers stay attached after termination.
        /// </summary>
        private void HookConversationEvents(Conversation conv)
        {
            conv.StateChanged += new EventHandler<StateChangedEventArgs<ConversationState>>(ConvStateChanged);
            conv.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(ConvAttendanceChanged);
            conv.ConferenceSession.StateChanged += ConfSessStateChanged;
        }

        private void UnhookConversationEvents(Conversation conv)
        {
            // A new delegate instance still removes the handler, because delegates compare equal
            // by target and method.
            conv.StateChanged -= new EventHandler<StateChangedEventArgs<ConversationState>>(ConvStateChanged);
            conv.RemoteParticipantAttendanceChanged -= new EventHandler<ParticipantAttendanceChangedEventArgs>(ConvAttendanceChanged);
            conv.ConferenceSession.StateChanged -= ConfSessStateChanged;
        }

        // ######################
        // ## EVENTS
        // ######################

        private void ConvAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
        {
            Conversation modifiedConv = sender as Conversation;
            string conv;
            // The conversation is identified here only to label the log lines.
            if (modifiedConv.Equals(_convToEscalate))
                conv = "Conv to escalate";
            else if (modifiedConv.Equals(_conv2))
                conv = "Conv2";
            else
                conv = "Unknown conv (??)";

            foreach (ConversationParticipant p in e.Added)
            {
                log.Debug("'{0}' added '{1}'", conv, p.Uri);
            }

            foreach (ConversationParticipant p in e.Removed)
            {
                log.Debug("'{0}' removed '{1}'", conv, p.Uri);
            }
        }

        private void ConfSessStateChanged(object sender, StateChangedEventArgs<ConferenceSessionState> e)
        {
            ConferenceSession modifiedConfSession = sender as ConferenceSession;
            if (modifiedConfSession.Conversation.Equals(_convToEscalate))
                log.Debug("Conf session to escalate '{0}'->'{1}'", e.PreviousState, e.State);
            else if (modifiedConfSession.Conversation.Equals(_conv2))
                log.Debug("Conf2 '{0}'->'{1}'", e.PreviousState, e.State);
            else
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.UnknownConfSession, "Unknown conf session '{0}'->'{1}'", e.PreviousState, e.State);
        }

        private void ConvStateChanged(object sender, StateChangedEventArgs<ConversationState> e)
        {
            Conversation modifiedConv = sender as Conversation;
            if (modifiedConv.Equals(_convToEscalate))
                log.Debug("Conversation to escalate state '{0}'->'{1}'", e.PreviousState, e.State);
            else if (modifiedConv.Equals(_conv2))
                log.Debug("Conv2 state '{0}'->'{1}'", e.PreviousState, e.State);
            else
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.UnknownConversationState, "Unknown conversation state '{0}'->'{1}'", e.PreviousState, e.State);

            // Handlers are detached on termination so a finished conversation stops calling back
            // into this object.
            if (e.State == ConversationState.Terminated)
            {
                UnhookConversationEvents(modifiedConv);
            }
        }

        // #########################
        // ## ASYNC CALLBACK METHODS
        // #########################

        private void ConvToEscalateConfJoinEnd(IAsyncResult ar)
        {
            ConferenceSession origConfSession = (ConferenceSession)ar.AsyncState;

            try
            {
                origConfSession.EndJoin(ar);
            }
            catch (Exception exc)
            {
                log.WarnException("Conference EndJoin error", exc);
                return;
            }

            log.Debug("Escalation join 1 OK");

            try
            {
                // _conv2 is assigned before its events are hooked, so the handlers can already
                // tell it apart from the escalated conversation.
                _conv2 = new Conversation(_convToEscalate.Endpoint);
                HookConversationEvents(_conv2);
                ConferenceJoinOptions opts = new ConferenceJoinOptions();
                // Joins by the escalated conversation's conference URI, so both conversations are
                // in the same conference.
                _conv2.ConferenceSession.BeginJoin(_convToEscalate.ConferenceSession.ConferenceUri, opts, Conv2ConfJoinEnd, _conv2.ConferenceSession);
            }
            catch (Exception exc)
            {
                log.WarnException("Escalation conf2 BeginJoin error", exc);
            }
        }

        private void Conf2StateChanged(object sender, StateChangedEventArgs<ConferenceSessionState> e)
        {
            log.Info("Conf2 session state '{0}'->'{1}'", e.PreviousState, e.State);
        }

        private void conv2_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
        {
            foreach (ConversationParticipant p in e.Added)
            {
                log.Warn("Conv2 added '{0}'", p.Uri);
            }
            foreach (ConversationParticipant p in e.Removed)
            {
                log.Warn("Conv2 removed '{0}'", p.Uri);
            }
        }

        private void conv2_StateChanged(object sender, StateChangedEventArgs<ConversationState> e)
        {
            log.Info("Conv2 state '{0}' -> '{1}'", e.PreviousState, e.State);
        }

        private void Conv2ConfJoinEnd(IAsyncResult ar)
        {
            ConferenceSession conv2ConfSession = (ConferenceSession)ar.AsyncState;
            try
            {
                conv2ConfSession.EndJoin(ar);
            }
            catch (Exception exc)
            {
                log.WarnException("Escalation conf2 EndJoin error", exc);
            }

            AudioVideoCall callToEscalate;
            try
            {
                // Only the first call of the conversation is taken over. With no calls, the step
                // stops here.
                callToEscalate = (AudioVideoCall)_convToEscalate.Calls[0];
            }
            catch (Exception exc)
            {
                log.WarnException("Error getting call to escalate", exc);
                return;
            }

            // The Replaces dial-out targets this endpoint's own URI and names the original call,
            // so the conference audio replaces that call.
            string dialoutUriReplaces = DialoutReplaceHelper.GetDialoutReplacesUri(_convToEscalate.Endpoint.EndpointUri, callToEscalate);

            AudioVideoMcuDialOutOptions redial = new AudioVideoMcuDialOutOptions();
            redial.PrivateAssistantDisabled = false;  // false: do not disable automatic private app, true: disable

            try
            {
                conv2ConfSession.AudioVideoMcuSession.BeginDialOut(dialoutUriReplaces, redial, Conf2DialoutReplaceOriginalCompleted, conv2ConfSession.AudioVideoMcuSession);
            }
            catch (Exception exc)
            {
                log.WarnException("Conf2 BeginDialOut error", exc);
            }
        }

        private void Conf2DialoutReplaceOriginalCompleted(IAsyncResult ar)
        {
            AudioVideoMcuSession conv2MCUSession = (AudioVideoMcuSession)ar.AsyncState;

            try
            {
                conv2MCUSession.EndDialOut(ar);
                log.Debug("Escalation dialout OK");
            }
            catch (Exception exc)
            {
                log.WarnException("Conf2 replaces original EndDialOut error", exc);
            }
        }

        private void Conf2DialoutCompleted(IAsyncResult ar)
        {
            AudioVideoMcuSession conv2MCUSession = (AudioVideoMcuSession)ar.AsyncState;

            try
            {
                conv2MCUSession.EndDialOut(ar);
            }
            catch (Exception exc)
            {
                log.WarnException("Conf2 EndDialOut error", exc);
            }
            
        }
    }
}
