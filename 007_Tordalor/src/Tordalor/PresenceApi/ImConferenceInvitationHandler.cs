/*
 * Accepts conference invitations that offer the "message" media type, joins the conference
 * session, establishes a new IM call in that conference and, when SendCallArgs is set, sends its
 * text there. The steps chain through async callbacks in the order accept, join, establish, each
 * logging its own failure. The accepted conversation is kept in m_conversation, and its
 * StateChanged handler is removed when the conversation terminates.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using System;
using System.Linq;
using HttpUtils;


namespace Tordalor.PresenceApi
{    
    /////////////////////////////////////////////////////////////////////
    /// 
    // Handles conference invitations that carry instant messaging
    
    internal class ImConferenceInvitationHandler : ImCallHandler
    {
        /// <summary>
        /// Set when the invitation is accepted; the join, the call creation and the handler
        /// registration all use it.
        /// </summary>
        private Conversation m_conversation;

        public ImConferenceInvitationHandler(UserEndpoint endpoint) : base(endpoint){            
        }        

        /// <summary>
        /// Invitations without the "message" media type are ignored, neither accepted nor declined.
        /// </summary>
        public void ConferenceInvitationReceived(object sender, ConferenceInvitationReceivedEventArgs eventArgs)
        {
            ConferenceInvitation invitation = eventArgs.Invitation;
            if (invitation.AvailableMediaTypes.Contains("message"))
                invitation.BeginAccept(ConferenceInvitation_AcceptCompleted, invitation);
        }

        private void ConferenceInvitation_AcceptCompleted(IAsyncResult result)
        {
            try
            {
                ConferenceInvitation invitation = result.AsyncState as ConferenceInvitation;
                invitation.EndAccept(result);
                m_conversation = invitation.Conversation;
                RegisterConversationHandlers();
                ConferenceJoinOptions options = new ConferenceJoinOptions();
                options.JoinMode = JoinMode.Default;
                // The invitation is passed as async state so the join callback can read it back.
                m_conversation.ConferenceSession.BeginJoin(options, ConferenceSession_JoinCompleted, invitation);
            }
            catch (RealTimeException e)
            {
                _log.WarnException("invite.EndAccept failed", e);
            }
            catch (Exception e)
            {
                _log.WarnException("m_conversation.ConferenceSession.BeginJoin failed", e);
            }
        }

        private void ConferenceSession_JoinCompleted(IAsyncResult result)
        {
            try
            {
                var availibleMediaTypes = (result.AsyncState as ConferenceInvitation).AvailableMediaTypes;
                m_conversation.ConferenceSession.EndJoin(result);
                try
                {
                    // Callbacks are hooked before establishing so the flow configuration event is
                    // not missed and the context exists for the toast flag.
                    InstantMessagingCall imCall = new InstantMessagingCall(m_conversation);
                    SetCall_Callbacks(imCall, true);
                    // No destination URI is given, because the call is placed inside the joined
                    // conference conversation.
                    imCall.BeginEstablish(ImCall_EstablishCompleted, imCall);
                }
                catch (Exception e)
                {
                    _log.WarnException("imCall.BeginEstablish failed", e);
                }
            }
            catch (Exception e)
            {
                _log.WarnException("m_conversation.ConferenceSession.EndJoin failed.", e);
            }
        }

        private void ImCall_EstablishCompleted(IAsyncResult result)
        {
            try
            {
                InstantMessagingCall imCall = result.AsyncState as InstantMessagingCall;
                imCall.EndEstablish(result);
                // ImCall is assigned only after a successful establish, so the inherited helpers
                // act on the conference call.
                this.ImCall = imCall;
                // The flag starts set here, so every text message on this call is forwarded,
                // unlike an accepted incoming call where the first message is dropped.
                SetToastMessageAlreadyReceived(true);
                if (SendCallArgs != null)
                    ImSend(SendCallArgs.DestUri, SendCallArgs.Text);
            }
            catch (Exception e)
            {
                _log.WarnException("imCall.EndEstablish failed", e);
            }
        }

        public void RegisterConversationHandlers() { m_conversation.StateChanged += Conversation_StateChanged; }
        public void UnRegisterConversationHandlers() { m_conversation.StateChanged -= Conversation_StateChanged; }

        /// <summary>
        /// Only Terminated removes the handler; other conversation states are ignored.
        /// </summary>
        private void Conversation_StateChanged(object sender, StateChangedEventArgs<ConversationState> e)
        {
            if (e.State == ConversationState.Terminated)
            {
                UnRegisterConversationHandlers();
            }
        }

        private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
    }
}
