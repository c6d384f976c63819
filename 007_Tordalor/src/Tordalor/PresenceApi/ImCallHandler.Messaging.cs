using System;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using HttpUtils;


namespace Tordalor.PresenceApi
{
    ///////////////////////////////////////////////////////////////////////

    // Handle outgoing IM calls

    internal partial class ImCallHandler
    {         
        /*************************************
         * Outgoing IM Messaging             *
         *************************************/

        protected void ImSend(string destUri, string text)
        {
            // Every conversation that has destUri among its remote participants counts, so one
            // send can go out over several calls and raise several result notifications; an empty
            // result starts a new call.
            var imCalls = GetEstablishedCall(destUri);
            if (imCalls.Count == 0)
            {
                // Couldn't find a valid call - create a new one
                try
                {
                    Conversation conversation = new Conversation(UserEndpoint);
                    // ImCall is replaced by the new outgoing call, so later toast-flag checks and
                    // display-name lookups use this call.
                    ImCall = new InstantMessagingCall(conversation);
                    // Handlers and a fresh ImCallAppContext must be in place before
                    // BeginEstablish, or the flow configuration event and the expire state would
                    // be missed.
                    SetCall_Callbacks(ImCall, true);

                    // The text travels in the async state because it can only be sent once
                    // establishment completes.
                    var callState = new ImCallState(ImCall, text);
                    // The text also rides on the invitation as a toast, then is sent again as a
                    // normal message after establishment.
                    ImCall.BeginEstablish(destUri, new ToastMessage(text),
                        new CallEstablishOptions(), ImCallEstablished, callState);

                }
                catch (Exception ex)
                {
                    _log.WarnException(string.Format("Error: failed when Begin Establish instant messaging call {0}", LocalUri), ex);
                    ImAsyncResultNotify(ResponseStatus.Failed, NotifMsg.FailMsg_721_CanNotEstablishOutgoungCall);
                    return;
                }
            }
            else
            {
                // Send the IM message over all available calls
                foreach (var imCall in imCalls)
                {
                    try
                    {                        
                        // Flow stays null until the call is established; this is reported as 726
                        // instead of letting the send throw.
                        if (imCall != null && imCall.Flow != null)
                        {
                            // The flow is passed as async state so ImSendCompleted can end the
                            // send and find the remote URI.
                            imCall.Flow.BeginSendInstantMessage(text, ImSendCompleted, imCall.Flow);
                            // Updating the expire state here is what CloseExpiredCalls later
                            // judges with IsExpire().
                            var callContext = imCall.ApplicationContext as ImCallAppContext;
                            if (callContext != null)
                                callContext.ImCallExpireState.Update();
                            else
                                _log.Warn("'{0}' fail in ImSend(), has no AppContext", LocalUri);
                        }
                        else {
                            _log.Warn(string.Format("Error: failed when Begin Send instant message {0}, flow is not ready", LocalUri));
                            ImAsyncResultNotify(ResponseStatus.Failed, NotifMsg.FailMsg_726_CallExistButFlowIsNotReady);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.WarnException(string.Format("Error: failed when Begin Send instant message {0}", LocalUri), ex);
                        ImAsyncResultNotify(ResponseStatus.Failed, NotifMsg.FailMsg_723_CallExistButCanNotSendMessage);
                    }
                }
            }
        }


        private void ImCallEstablished(IAsyncResult ar)
        {
            var callState = ar.AsyncState as ImCallState;
            var destUri = SendCallArgs.DestUri;
            try
            {
                // Throws when the remote side rejects or the call was closed; the outer catch
                // reports that as 725.
                callState.ImCall.EndEstablish(ar);
                _log.Debug(string.Format("Instant Messaging call '{0}' --> '{1}' is now in the established state", LocalUri, destUri));
                try
                {
                    var text = callState.Text;
                    callState.ImCall.Flow.BeginSendInstantMessage(text, ImSendCompleted, callState.ImCall.Flow);
                }
                catch (Exception ex)
                {
                    _log.WarnException(string.Format("Error: failed when Begin Send instant message '{0}' --> '{1}'", LocalUri, destUri), ex);
                    ImAsyncResultNotify(ResponseStatus.Failed, NotifMsg.FailMsg_722_EstablishSuccessedButCanNotSend);
                }
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Possible, closed manualy or fail when End Establish instant messaging call '{0}' --> '{1}', ensure the destination Uri is exists.", LocalUri, destUri), ex);
                string msg = string.Format("{0} to '{1}'", NotifMsg.FailMsg_725_CanNotEndEstablishOutgoungCall, destUri);
                ImAsyncResultNotify(ResponseStatus.Failed, msg);
            }
        }


        private void ImSendCompleted(IAsyncResult ar)
        {
            var flow = ar.AsyncState as InstantMessagingFlow;
            string remoteUri = flow.Call.RemoteEndpoint.Participant.Uri;
            try
            {
                // A delivery failure surfaces here and is reported as TempError, unlike the Error
                // used for failures before sending.
                flow.EndSendInstantMessage(ar);
                _log.Info(string.Format("{0} sent instant message to '{1}'", LocalUri, remoteUri));
                ImAsyncResultNotify(ResponseStatus.OK, NotifMsg.OkMsg_711_MessageDelivered);
            }
            catch (Exception ex)
            {
                _log.WarnException(string.Format("Error: fail when End Send instant message {0}", LocalUri), ex);
                string msg = string.Format("{0} to '{1}'", NotifMsg.FailMsg_724_MessageWasNotDelivered, remoteUri);
                ImAsyncResultNotify(ResponseStatus.Failed, msg);
            }
        }


        /*************************************
         * IM wake-up mechanism to xmpp.sip
         *************************************/
        private void imCall_InstantMessagingFlowConfigurationRequested(object sender, InstantMessagingFlowConfigurationRequestedEventArgs e)
        {
            // The flow only exists from this event on, so its handlers cannot be attached earlier.
            SetFlow_Callbacks(e.Flow, true);
        }


        private void imFlow_MessageReceived(object sender, InstantMessageReceivedEventArgs e)
        {
            // The first message on a call is taken as the toast already delivered with the
            // invitation and only sets the flag; later messages are forwarded.
            if (IsToastMessageAlreadyReceived())
            {
                if (e.HasTextBody)
                {
                    _log.Info("IM message received of '{0}' symbols length", e.TextBody.Length);
                    if (TordalorImReceived != null) {
                        string remoteDisplayName = ImCall.RemoteEndpoint.Participant.DisplayName;
                        // The destination is this endpoint's owner URI, and the sender URI comes
                        // from the message itself.
                        TordalorImReceived(this, new TordalorImReceivedArgs(((LocalEndpoint)UserEndpoint).OwnerUri, e.Sender.Uri, remoteDisplayName, e.TextBody));
                    }
                }
            }
            else
            {
                // Skip this and next messages only when the first one has come (in Lync client)
                // Sending from PIDGIN client to LYNC - don't generate any filter here
                SetToastMessageAlreadyReceived(true);
            }
        }       
    }
}
