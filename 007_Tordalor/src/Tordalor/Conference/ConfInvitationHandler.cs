using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System;

namespace Tordalor.Conference
{
    /// <summary>
    /// Handles one conference invitation as a chain of async steps: join a helper conference, dial
    /// out from it as the inviter, join the invited conference, then dial out into it with a
    /// Replaces header that takes over the helper's MCU call. Any failing step calls Cleanup, which
    /// ends both conversations.
    /// </summary>
    internal class ConfInvitationHandler
    {
        // ########
        // ## FIELDS
        // ########

        private ConferenceInvitationReceivedEventArgs _invitationReceivedArgs;
        private ConferenceInvitation _invitation;
        private Conversation _helperConv;

        private string _confOriginatorUri;
        private string _confOriginatorName;
        private string _confOriginatorPhone;

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        // ############
        // ## PROPERTIES
        // ############

        public ConferenceInvitationReceivedEventArgs InvitationReceivedArgs { get { return _invitationReceivedArgs; } } 

        // ###############
        // ## CONSTRUCTORS
        // ###############

        public ConfInvitationHandler(ConferenceInvitationReceivedEventArgs e)
        {
            _invitationReceivedArgs = e;
            _invitation = e.Invitation;
            _helperConv = null;

            // The inviter's identity is read once here, and every later dial-out uses these copies
            // to present itself as the inviter.
            _confOriginatorUri = e.RemoteParticipant.Uri;
            _confOriginatorName = e.RemoteParticipant.DisplayName;
            _confOriginatorPhone = e.RemoteParticipant.PhoneUri;

            log.Info("New conference invitation '{0}' --> '{1}'", _confOriginatorUri, e.Invitation.Conversation.Endpoint.OwnerUri);
        }

        /// <summary>
        /// Can run several times for one invitation, because each Terminated handler calls it
        /// again. The original conversation is skipped only while it is already Terminating. The
        /// helper is terminated whenever it exists.
        /// </summary>
        private void Cleanup()
        {
            // End orig conference conv
            if (_invitation != null && _invitation.Conversation.State != ConversationState.Terminating)
            {
                _invitation.Conversation.BeginTerminate(ConversationTerminated, _invitation.Conversation);
            }

            // End helper conv
            if (_helperConv != null)
            {
                _helperConv.BeginTerminate(ConversationTerminated, _helperConv);
            }
        }

        /// <summary>
        /// Shared by both BeginTerminate calls, so the conversation to end comes from AsyncState
        /// rather than from a field.
        /// </summary>
        private void ConversationTerminated(IAsyncResult result)
        {
            Conversation conv = result.AsyncState as Conversation;
            conv.EndTerminate(result);
        }

        /// <summary>
        /// Audio invitations start the join chain. Any other invitation is declined, and Cleanup
        /// runs only if declining throws.
        /// </summary>
        public void Run()
        {
            // #############
            // ## AUDIO ONLY
            // #############
            if (_invitation.AvailableMediaTypes.Contains("audio"))
            {
                // These handlers are attached before the chain starts, so the original
                // conversation ending at any step still triggers Cleanup.
                _invitation.Conversation.StateChanged += ConversationStateChanged;
                _invitation.Conversation.ConferenceSession.StateChanged += ConferenceSessionStateChanged;

                // Join an aodio helper conference
                try
                {
                    // The helper runs on the same endpoint as the invitation, so its dial-outs and
                    // the later Replaces target the same endpoint URI.
                    _helperConv = new Conversation(_invitation.Conversation.Endpoint);
                    _helperConv.StateChanged += HelperConvStateChanged;
                    _helperConv.ConferenceSession.BeginJoin(new ConferenceJoinOptions(), HelperConfJoinCompleted, _helperConv.ConferenceSession);
                }
                catch (Exception excBeginJoin)
                {
                    log.WarnException("Helper conference BeginJoin error", excBeginJoin);
                    Cleanup();
                }
            }
            // #############
            // ## NON AUDIO
            // #############
            else
            {
                try
                {
                    // Decline orig conference invitation
                    _invitation.Decline(new ConferenceInvitationDeclineOptions(415));
                    log.Info("Conference invitation declined because audio not contained in media types");
                }
                catch (Exception exc)
                {
                    log.WarnException("Error declining conference invitation", exc);
                    Cleanup();
                }
            }
        }

        /// <summary>
        /// The helper ending stops the whole attempt, including the original conversation.
        /// </summary>
        private void HelperConvStateChanged(object sender, Microsoft.Rtc.Signaling.StateChangedEventArgs<ConversationState> e)
        {
            log.Debug("Helper conv '{0}' --> '{1}'", e.PreviousState, e.State);

            if (e.State == ConversationState.Terminated)
            {
                ((Conversation)sender).StateChanged -= ConversationStateChanged;
                Cleanup();
            }
        }

        private void ConversationStateChanged(object sender, Microsoft.Rtc.Signaling.StateChangedEventArgs<ConversationState> e)
        {
            log.Debug("Orig conf conversation '{0}' --> '{1}'", e.PreviousState, e.State);

            // The original conversation ending tears down the helper too, so the helper never
            // outlives it.
            if (e.State == ConversationState.Terminated)
            {
                ((Conversation)sender).StateChanged -= ConversationStateChanged;
                Cleanup();
            }
        }

        private void ConferenceSessionStateChanged(object sender, Microsoft.Rtc.Signaling.StateChangedEventArgs<ConferenceSessionState> e)
        {
            log.Info("Conf '{0}' -> '{1}'", e.PreviousState, e.State);

            // This handler only logs, so it is detached once the session is disconnected.
            if (e.State == ConferenceSessionState.Disconnected)
            {
                ((ConferenceSession)sender).StateChanged -= ConferenceSessionStateChanged;
            }
        }

        /// <summary>
        /// Step 2: after the helper join completes, the helper MCU dials this endpoint as the
        /// inviter.
        /// </summary>
        private void HelperConfJoinCompleted(IAsyncResult ar)
        {
            ConferenceSession helperConf = (ar.AsyncState as ConferenceSession);

            try
            {
                helperConf.EndJoin(ar);
            }
            catch (Exception exc)
            {
                log.WarnException("Helper conf join error", exc);
                Cleanup();
                return;
            }

            // Originator uri as To and From and displayname
            try
            {
                // Null or empty identity fields are left out of the dial-out URI.
                ImpersonationInfo impersonation = new ImpersonationInfo(_confOriginatorUri, _confOriginatorPhone, _confOriginatorName);
                // The dial-out target is this endpoint's own URI, so the MCU call lands back on
                // this endpoint carrying the inviter's identity.
                string dialoutUri = DialoutImpersonationHelper.Encode(_invitationReceivedArgs.Invitation.Conversation.Endpoint.EndpointUri, impersonation);

                AudioVideoMcuDialOutOptions redial = new AudioVideoMcuDialOutOptions();
                redial.PrivateAssistantDisabled = false;  // false: do not disable automatic private app, true: disable
                helperConf.AudioVideoMcuSession.BeginDialOut(dialoutUri, redial, HelperConfDialoutEnd, helperConf.AudioVideoMcuSession);
            }
            catch (Exception exc)
            {
                log.WarnException("Helper conf dialout error", exc);
                Cleanup();
            }
        }

        /// <summary>
        /// Step 3: the original conference is joined only after the helper dial-out has connected.
        /// </summary>
        private void HelperConfDialoutEnd(IAsyncResult ar)
        {
            AudioVideoMcuSession mcuSession = ar.AsyncState as AudioVideoMcuSession;
            ConferenceSession origConf;

            try
            {
                mcuSession.EndDialOut(ar);
            }
            catch (Exception excHelperConfDialoutEnd)
            {
                log.WarnException("Helper conference EndDialOut error", excHelperConfDialoutEnd);
                Cleanup();
                return;
            }

            // The session is read at this point from the invitation's conversation, not captured
            // when Run starts.
            origConf = _invitation.Conversation.ConferenceSession;

            // BEGIN JOIN ORIGINAL CONFERENCE

            try
            {
                // Join original conference
                origConf.BeginJoin(new ConferenceJoinOptions(), OrigConfJoinCompleted, origConf);
            }
            catch (Exception exc)
            {
                log.WarnException("conf BeginJoin error", exc);
                Cleanup();
            }
        }
        
        /// <summary>
        /// Step 4: after joining the original conference, its MCU dials out to take over the
        /// helper's MCU call.
        /// </summary>
        private void OrigConfJoinCompleted(IAsyncResult ar)
        {
            ConferenceSession origConf = ar.AsyncState as ConferenceSession;

            try
            {
                origConf.EndJoin(ar);
            }
            catch (Exception exc)
            {
                log.WarnException("conf EndJoin error", exc);
                Cleanup();
                return;
            }

            try
            {
                // Define replaces dial out
                AudioVideoCall callToReplace = null;
                // The helper's MCU call is the one whose remote URI matches the helper MCU's URI.
                // Its Call-ID and tags build the Replaces header. If no call matches, the attempt
                // is abandoned.
                foreach (Call call in _helperConv.Calls)
                {
                    if(Microsoft.Rtc.Signaling.SipUriParser.CompareEqual(call.RemoteEndpoint.Uri, _helperConv.ConferenceSession.AudioVideoMcuSession.McuInformation.Uri))
                    {
                        callToReplace = call as AudioVideoCall;
                        break;
                    }
                }
                if (callToReplace == null)
                {
                    log.Warn("Cannot find matching mcu call");
                    Cleanup();
                    return;
                }

                string dialoutUriReplaces = DialoutReplaceHelper.GetDialoutReplacesUri(_invitation.Conversation.Endpoint.EndpointUri, callToReplace);
                if (dialoutUriReplaces == null)
                {
                    log.Warn("Error building dialout URI");
                    Cleanup();
                    return;
                }

                // Encode originator impersonation
                string encodedDialtoutUri = DialoutImpersonationHelper.Encode(dialoutUriReplaces, 
                    new ImpersonationInfo(_confOriginatorUri, _confOriginatorPhone, _confOriginatorName));

                AudioVideoMcuDialOutOptions redial = new AudioVideoMcuDialOutOptions();
                redial.PrivateAssistantDisabled = false;  // false: do not disable automatic private app, true: disable
                // The original conference's MCU dials this endpoint with a Replaces header for the
                // helper MCU call, so that call is swapped for the original conference's audio.
                origConf.AudioVideoMcuSession.BeginDialOut(encodedDialtoutUri, redial, OrigConfDialoutReplaceCompleted, origConf.AudioVideoMcuSession);

            }
            catch (Exception excOrigConfJoinCompleted)
            {
                log.WarnException("BeginDialOut error", excOrigConfJoinCompleted);
                Cleanup();
            }
        }

        /// <summary>
        /// Final step. On success the conversations stay up and are only logged.
        /// </summary>
        private void OrigConfDialoutReplaceCompleted(IAsyncResult ar)
        {
            AudioVideoMcuSession origMcuSession = ar.AsyncState as AudioVideoMcuSession;

            try
            {
                origMcuSession.EndDialOut(ar);
            }
            catch (Exception exc)
            {
                log.WarnException("EndDialOut error", exc);
                Cleanup();
                return;
            }

            log.Info("'{0}' successfuly joined conference!", origMcuSession.ConferenceSession.Conversation.Endpoint.OwnerUri);
        }
    }
}
