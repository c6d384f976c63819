namespace Tordalor.Transfer
{
    using NLog;
    using Microsoft.Rtc.Collaboration;
    using Microsoft.Rtc.Collaboration.AudioVideo;
    using Microsoft.Rtc.Signaling;
    using System;
    using global::Tordalor.Utils;

    /// <summary>
    /// Handling transfer between FS call and outgoing OCS call via media relay
    /// That is, we replace Lync/ExUM endpoint for FS call, thereby initiating media relay with the FS endpoint
    /// </summary>
    internal class TransferFsToMediaRelay
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These three names are written into the Referred-By URI here and looked up again by
        /// MediaRelayCallInfo, so both sides must use the same strings.
        /// </summary>
        public const string UseMediaRelayParamName = "X-TORDALOR-USE-MEDIA-RELAY";
        public const string ReplacesParamName = "Replaces";
        public const string OcsDstParamName = "Dst";

        public AudioVideoCall FsCall { get; private set; }
        public AudioVideoCall OcsCall { get; private set; }

        /// <summary>
        /// Neither call is checked for null, and Start dereferences OcsCall straight away.
        /// </summary>
        public TransferFsToMediaRelay(AudioVideoCall fsCall, AudioVideoCall ocsCall)
        {
            FsCall = fsCall;
            OcsCall = ocsCall;
        }

        /// https://tools.ietf.org/html/rfc3891#section-3
        /// "A refer extension MAY contain a Replaces header field in the Refer-To header field. 
        /// This Replaces header field identifies a dialog that is to be taken over by the agent 
        /// which is the recipient of the Refer request."
        /// 
        /// Refer-To: <call from FS to Lync>?Replaces=<call from TORDALOR to Lync>
        /// Referred-By: sip:<call from from TORDALOR to Lync>
        ///  
        /// Refer-To: <call from FS to Lync>?Replaces=<call from TORDALOR to Lync>
        /// Referred-By: sip:<call from from TORDALOR to Lync>?X-TORDALOR-REFER-FROM-OCS&X-TORDALOR-USE-MEDIA-RELAY
        /// In the latter case we got "USE-MEDIA-RELAY" token in Referred-By header field, then ignore the Replaces header field and creat a new call from Lync to TORDALOR.
        public void Start()
        {
            CallTransferOptions opts = new CallTransferOptions(CallTransferType.Attended);
            try
            {
                // The OCS endpoint's owner URI is both the REFER target and the base of the
                // Referred-By URI that carries the media relay parameters.
                string transferTo = OcsCall.Conversation.Endpoint.OwnerUri; // Lync/ExUM owner - we replace incoming Lync/ExUM endpoint to media relay endpoint

                SipUriParser transferBy = new SipUriParser(transferTo);
                transferBy.AddParameter(new SipUriParameter("X-TORDALOR-REFER-FROM-OCS"));
                // The receiver checks only that this parameter is present. Without it,
                // GetMediaRelayCallInfo returns null and the media relay path is not taken.
                transferBy.AddParameter(new SipUriParameter(UseMediaRelayParamName));

                if (VoicemailHelper.IsVoicemailCall(OcsCall))
                {
                    string UserUri = OcsCall.RemoteEndpoint.Participant.Uri;
                    string VmUri;

                    // The remote participant equals the endpoint owner when this is the owner's
                    // own monitor call, so the voicemail URI comes from the UserEndpoint.
                    // Otherwise the call is for another user, whose deposit URI is looked up.
                    if (SipUriParser.CompareEqual(UserUri, OcsCall.Conversation.Endpoint.OwnerUri, true))
                    {
                        // monitor call
                        UserEndpoint userEp = OcsCall.Conversation.Endpoint as UserEndpoint;
                        if (userEp != null)
                        {
                            VmUri = userEp.OwnerVoicemailUri;
                        }
                        else
                        {
                            // Caught below: the transfer is not started and both calls are
                            // terminated.
                            throw new ArgumentNullException("Unexpected null UserEndpoint for " + OcsCall.Conversation.Endpoint.OwnerUri);
                        }
                    }
                    else
                    {
                        // in-call
                        VmUri = VoicemailHelper.GetUserVoicemailDepositUri(UserUri);
                    }

                    if (string.IsNullOrEmpty(VmUri))
                    {
                        throw new ArgumentNullException("Cannot get voicemail uri for: " + UserUri);
                    }

                    // Base32 output holds only letters and digits, so the URI's own ':', ';' and
                    // '=' cannot break the parameter. MediaRelayCallInfo decodes it back.
                    string dst = Base32Url.ConvertToBase32String(VmUri);

                    transferBy.AddParameter(new SipUriParameter(OcsDstParamName, dst));

                    log.Info("Transfer to voicemail using media relay. Call will not be replaced. Dst URI: '{0}'", VmUri);

                    // The voicemail path never adds Replaces, so the relay always sets up a new
                    // call. This header rides in the URI headers, which the receiver reads only
                    // when Dst is present.
                    if (AppConfig.Instance.GeneralConfig.exchUmNoPin)
                    {
                        transferBy.AddHeader(new SignalingHeader("Ms-Exchange-Command", "skip-pin"));
                    }
                }
                else
                {
                    string dst = Base32Url.ConvertToBase32String(OcsCall.OriginalDestinationUri);

                    transferBy.AddParameter(new SipUriParameter(OcsDstParamName, dst));

                    if (OcsCall.RemoteEndpointProperties.IsCapabilitySupported(ReplacesParamName))
                    {
                        // Identifies the OCS dialog by Call-ID and both tags, e.g.
                        // "abc@host;from-tag=1;to-tag=2". Base32 encoded as Dst is, so its ';' and '='
                        // stay in the one parameter. MediaRelayCallInfo decodes it back.
                        string replacesHeader = String.Format("{0};from-tag={1};to-tag={2}",
                            OcsCall.CallId,
                            OcsCall.LocalTag,
                            OcsCall.RemoteTag);

                        transferBy.AddParameter(new SipUriParameter(ReplacesParamName, Base32Url.ConvertToBase32String(replacesHeader)));
                    }
                    else
                    {
                        // no 'Replaces' SIP option supported by remote side - media relay will create a *new* call,
                        // When media relay session and this call will be terminated to finish transfer
                        log.Info("TransferFsToMediaRelay: remote endpoint '{0}' does not support 'Replaces'. A *new* call will be established", OcsCall.RemoteEndpoint.Uri);
                    }
                }

                opts.Transferor = transferBy.ToString();
                // FsCall is passed as the async state because the callback reads the call from
                // there.
                FsCall.BeginTransfer(transferTo, opts, FsCallTransferCompleted, FsCall);
            }
            catch (Exception ex)
            {
                log.WarnException("Error start transferring FS call to media relay", ex);
                TerminateCall(FsCall);
                TerminateCall(OcsCall);
            }
        }

        private void FsCallTransferCompleted(IAsyncResult ar)
        {
            AudioVideoCall fsCall = ar.AsyncState as AudioVideoCall;
            try
            {
                // indicates whether the referee sends a NOTIFY successfully
                fsCall.EndTransfer(ar);

                // This only logs. The OCS call is terminated below in every case, whether it was
                // replaced or not.
                if (OcsCall.State == CallState.Established)
                {
                    // When media relay session and this call will be terminated to finish transfer
                    log.Info("TransferFsToMediaRelay: Terminating established OCS call because a new call was established and not replaced");
                }

                TerminateCall(OcsCall);
            }
            catch (Exception ex)
            {
                log.InfoException("Error end transferring FS call to media relay (can be ignored for 'Call terminated before successful refer notification.')", ex);
                // On a failed transfer both legs are torn down, so neither call is left hanging.
                TerminateCall(FsCall);
                TerminateCall(OcsCall);
            }
        }

        private void TerminateCall(AudioVideoCall call)
        {
            call.BeginTerminate(CallTerminated, call);
        }

        private void CallTerminated(IAsyncResult ar)
        {
            (ar.AsyncState as AudioVideoCall).EndTerminate(ar);
        }
    }
}
