/*
 * Handles a transfer (REFER) received on an FS-side AudioVideoCall by carrying it out on the
 * paired OCS-side call, which OtherCallHelper finds. Start reads the Refer-To header. With a
 * Replaces parameter, it looks for an established OCS call to transfer onto, or else for an
 * establishing one that is terminated first. Without Replaces, it resolves the destination URI and
 * rewrites voicemail-deposit numbers. AcceptFsTransferAndTransferOcsCall accepts the FS transfer
 * with implicit notifications off, starts an attended transfer of the OCS call and relays each OCS
 * transfer status back over the FS REFER. TransferOcsCallEnd finishes the transfer, unhooks the
 * relay and terminates the call returned by accepting.
 */
using System;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System.Collections.Specialized;
using Microsoft.Rtc.Signaling;

namespace Tordalor.Transfer
{
	/// <summary>
	/// One instance serves one received REFER: the callbacks below all notify, accept or decline
	/// through the same _args.
	/// </summary>
	class FsTransferHandler
	{
		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// FS-side call on which the REFER arrived; its paired OCS call is the one that actually
		/// gets transferred.
		/// </summary>
		private AudioVideoCall _fsCall;
		/// <summary>
		/// Event args of the received transfer, used to decline it, accept it and send its status
		/// notifications.
		/// </summary>
		private AudioVideoCallTransferReceivedEventArgs _args;

		public FsTransferHandler(AudioVideoCall fsCall, AudioVideoCallTransferReceivedEventArgs args)
		{
			_fsCall = fsCall;
			_args = args;
		}

		/// <summary>
		/// Declines the REFER and only logs an exception, so a failed decline never escapes into
		/// Start's early returns.
		/// </summary>
		private void SafeTransferDecline()
		{
			try 
			{
				_args.Decline();
			}
			catch (Exception e)
			{
				log.WarnException("Error declining transfer", e);
			}
		}

		/// <summary>
		/// Returns the Replaces header embedded in the URI of the first Refer-To header, or null
		/// when there is no Refer-To, its URI is missing or parsing throws. Only the first Refer-To
		/// found is examined, because every branch inside the match returns.
		/// </summary>
		private SignalingHeader GetReferReplacesHeader()
		{
			foreach (SignalingHeader header in _args.MessageData.SignalingHeaders)
			{
				if (header.Name.Equals("Refer-To", StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						SignalingHeaderParser headerParser = new SignalingHeaderParser(header);
						SipUriParser uriParser = headerParser.Uri;
						if (uriParser == null)
						{
							return null;
						}
						return uriParser.FindHeader("Replaces");
					}
					catch (Exception e)
					{
						log.WarnException("Error parsing 'Refer-To' header", e); ;
						return null;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Finds an established OCS call to hand to a consultative transfer. The Replaces value
		/// gives the FS-side call id and its parameters give the tags. Each call on the endpoint
		/// that owns the OCS peer of _fsCall is mapped to its FS peer and compared. Tags match in
		/// either orientation: to-tag=a and from-tag=b accept a peer with LocalTag b and RemoteTag
		/// a, or LocalTag a and RemoteTag b. The OCS call, not its FS peer, is returned, and any
		/// exception yields null.
		/// </summary>
		private AudioVideoCall GetEstablishedOcsCallToReplace(SignalingHeader replacesHeader)
		{
			try
			{
				SignalingHeaderParser headerParser = new SignalingHeaderParser(replacesHeader);
				string callId = headerParser.ValueWithNoParameters;
				StringDictionary replacesParameters = headerParser.GetParameters();
				if (replacesParameters == null)
				{
					log.Warn("No parameters in replaces header");
					return null;
				}
				
				string callToReplaceToTag = replacesParameters["to-tag"];
				string callToReplaceFromTag = replacesParameters["from-tag"];
				if (string.IsNullOrEmpty(callToReplaceToTag) || string.IsNullOrEmpty(callToReplaceFromTag))
				{
					log.Warn("Null or empty 'to-tag' or 'from-tag' in replaces header");
					return null;
				}

				AudioVideoCall ocsMatchingCall = OtherCallHelper.GetOtherAudioVideoCall(_fsCall);
				if (ocsMatchingCall == null)
				{
					log.Warn("Matching ocs call for fs call not found");
					return null;
				}

				foreach (Conversation conversation in ocsMatchingCall.Conversation.Endpoint.GetConversations())
				{
					foreach (Call call in conversation.Calls)
					{
						AudioVideoCall avCall = OtherCallHelper.GetOtherAudioVideoCall(call as AudioVideoCall);
						if (avCall == null)
						{
							log.Warn("Matching fs call for ocs call not found");
							// A call with no FS peer is skipped rather than ending the search.
							continue;
						}

						if (avCall.CallId == callId)
						{
							if ((avCall.LocalTag == callToReplaceFromTag && avCall.RemoteTag == callToReplaceToTag) ||
								(avCall.LocalTag == callToReplaceToTag && avCall.RemoteTag == callToReplaceFromTag))
							{
								return call as AudioVideoCall;
							}
						}
					}
				}

				return null;
			}
			catch (Exception e)
			{
				log.WarnException("Error searching transfer call to replace", e);
				return null;
			}
		}

		/// <summary>
		/// Lookup for a call still being set up, found through TordalorCallTracker by call id. The
		/// tags must be present, but the match itself compares only the call id against the tracked
		/// incoming and outgoing calls. It returns the OCS peer of the matching call, or null.
		/// </summary>
		private AudioVideoCall GetEstablishingOcsCallToReplace(SignalingHeader replacesHeader)
		{
			try
			{
				SignalingHeaderParser headerParser = new SignalingHeaderParser(replacesHeader);
				string callId = headerParser.ValueWithNoParameters;
				StringDictionary replacesParameters = headerParser.GetParameters();
				if (replacesParameters == null)
				{
					log.Warn("No parameters in replaces header");
					return null;
				}

				string callToReplaceToTag = replacesParameters["to-tag"];
				string callToReplaceFromTag = replacesParameters["from-tag"];
				if (string.IsNullOrEmpty(callToReplaceToTag) || string.IsNullOrEmpty(callToReplaceFromTag))
				{
					log.Warn("Null or empty 'to-tag' or 'from-tag' in replaces header");
					return null;
				}

				TordalorCallInfo tordalorCallInfo = TordalorCallTracker.Instance.GetTordalorCallInfoByCallId(callId);
				if (tordalorCallInfo != null)
				{
					foreach (Call call in new Call[] { tordalorCallInfo.TordalorCall.IncomingCall, tordalorCallInfo.TordalorCall.OutgoingCall })
					{
						if (call.CallId == callId)
						{
							AudioVideoCall ocsMatchingCall = OtherCallHelper.GetOtherAudioVideoCall(call as AudioVideoCall);
							if (ocsMatchingCall == null)
							{
								log.Warn("Matching ocs call for fs call not found");
								return null;
							}

							return ocsMatchingCall;
						}
					}
				}

				log.Warn("OCS establishing call to replace from Refer-To header not found ({0}", callId);

				return null;
			}
			catch (Exception e)
			{
				log.WarnException("Error searching transfer call to replace", e);
				return null;
			}
		}

		/// <summary>
		/// Runs synchronously only until an asynchronous terminate or transfer is started; it does
		/// not wait for their outcome. Each failure it detects ends in SafeTransferDecline.
		/// </summary>
		public void Start()
		{
			log.Info("TransferReceived from FS for '{0}' to '{1}' by '{2}'", _fsCall.Conversation.LocalParticipant.Uri, _args.TransferDestination, _args.TransferredBy);

			AudioVideoCall ocsCall = OtherCallHelper.GetOtherAudioVideoCall(_fsCall);
			if (ocsCall == null)
			{
				TordalorEventLogger.Instance.Error(EventLogFailureDesc.NotFoundAVCall, "Didn't find an AudioVideoCall in application context of callToTransfer");
				SafeTransferDecline();
				return;
			}

			// Check if refer contains 'replaces'. This means that after a successful call to transferSource to 
			// transferTarget, a call to transferReplacesDestination should be created and replace it.
			SignalingHeader referReplacesHeader = GetReferReplacesHeader();
			if (referReplacesHeader != null)
			{
				// An established match is tried first; the establishing lookup is used only when
				// none is found.
				AudioVideoCall callToReplace = GetEstablishedOcsCallToReplace(referReplacesHeader);
				if (callToReplace != null)
				{
					// voicemailDst stays null in the common branch, so
					// AcceptFsTransferAndTransferOcsCall transfers onto callToReplace; the two
					// arguments are mutually exclusive there.
					string voicemailDst = null;
					if (Utils.VoicemailHelper.IsVoicemailCall(callToReplace))
					{
						// Consultation transfer to voicemail is broken in UCMA, since it does not support sending in response to REFER.
						// We are not wallowed to relly REFER from FS to this call since it may have resides on a different MCU.
						// WORKAROUND: Terminate the Voicemail call and then transfer the FS call directly to voicemail.
						voicemailDst = Utils.VoicemailHelper.GetUserVoicemailDepositUri(callToReplace.RemoteEndpoint.Participant.Uri);
						log.Info("Transfer to voicemail '{0}'. Voicemail call will be terminated and then '{1}' will be referred directly to voicemail",
							ocsCall.Conversation.Endpoint.OwnerUri, voicemailDst);
						// The state carries the OCS call and voicemail URI so that
						// CallTerminatedAndStartTransfer can start a plain transfer once the
						// voicemail call has ended.
						var state = new TerminateAndTransferState(_fsCall, ocsCall, callToReplace, voicemailDst); 
						callToReplace.BeginTerminate(CallTerminatedAndStartTransfer, state);
					}
					else
					{
						// Common case
						AcceptFsTransferAndTransferOcsCall(ocsCall, callToReplace, voicemailDst);
					}

					return;
				}

				callToReplace = GetEstablishingOcsCallToReplace(referReplacesHeader);
				if (callToReplace != null)
				{
					// Should not happen because we check that the call is established in AcceptOcsCall
					// Seems like a call can be in CallState.Established and in Call.CallEstablishState.PreEstablished.
					// UCMA does not support consultation transfere to a call before it has reach the established phase, 
					// but there are still scenarios that it may happen.
					// Because implementing our own INVITE in SIP is a very big effort in terms of handling proper 
					// retransmissions and ACK, we take the "dirty approach" of terminating the establishing call and then 
					// trying to treat it as a "Blind (unattend) transfer" from FS.
					// https://msdn.microsoft.com/en-us/library/office/hh243687.aspx?f=255&MSPPError=-2147217396
					log.Info("Got transfer with replaces to a call in establishing state. This mode is not supported by UCMA. The call to replace will be terminated and a transfer without replaces will be attempted");
					SipUriParser transferDestUri;
					// The destination is fixed up only when it parses as a SIP URI; a parse
					// failure leaves dstUri null and leads to the decline below.
					string dstUri = SipUriParser.TryParse(_args.TransferDestination, out transferDestUri) ? FreeSwitchEndpoint.FixToUri(ocsCall.Conversation.Endpoint as UserEndpoint, transferDestUri) : null;
					if (string.IsNullOrEmpty(dstUri))
					{
						log.Warn("Error parsing transfer destination URI: '{0}'", _args.TransferDestination);
						SafeTransferDecline();
						return;
					}

					var state = new TerminateAndTransferState(_fsCall, ocsCall, callToReplace, dstUri); 
					callToReplace.BeginTerminate(CallTerminatedAndStartTransfer, state);
					return;
				}

				log.Warn("Failed to find transfer call to replace '{0}", referReplacesHeader.ToString());
				SafeTransferDecline();
				return;
			}
			else
			{
				string transferDestination = _args.TransferDestination;
				SipUriParser destUri;
				if (!SipUriParser.TryParse(transferDestination, out destUri))
				{
					log.Warn("Error parsing URI: '{0}'", transferDestination);
					SafeTransferDecline();
					return;
				}

				// Bug fix on FS 6.0.3: It seems to fail to parse the refer-to of voicemail deposit calls if
				// the destination looks as if it should be handled by the extension handler, 
				// i.e. has only '+' and numbers. Workaround is to set a destination that isn't fully numeric.
				string voicemailDepositPrefix = AppConfig.Instance.OcsEndpointConfig.voicemailDepositPrefix;
				// Example: with a configured prefix of "vm", a user part "vm+1234" becomes "+1234"
				// before resolution, while a user part of just "vm" leaves nothing and the
				// transfer is declined.
				string dstUri = null;
				if (!string.IsNullOrEmpty(destUri.User) && destUri.User.StartsWith(voicemailDepositPrefix))
				{
					log.Debug("Fixing transfer without replaces to voicemail deposit: '{0}'", _args.TransferDestination);
					string num = destUri.User.Substring(voicemailDepositPrefix.Length);
					if (string.IsNullOrEmpty(num))
					{
						log.Warn("No number after voicemail deposit prefix: '{0}'", destUri.ToString());
						SafeTransferDecline();
						return;
					}

					// destUri is changed in place, so the resolver receives the stripped number
					// with the rest of the parsed URI unchanged.
					destUri.User = num;
					dstUri = Utils.VoicemailHelper.ResolveVoicemailDepositUri(ocsCall.Conversation.Endpoint as UserEndpoint, destUri);
					if (string.IsNullOrEmpty(dstUri))
					{
						log.Warn("Error resolving voicemail URI for: '{0}'", _args.TransferDestination);
						SafeTransferDecline();
						return;
					}
				}
				else
				{
					dstUri = FreeSwitchEndpoint.FixToUri(ocsCall.Conversation.Endpoint as UserEndpoint, destUri);
					if (string.IsNullOrEmpty(dstUri))
					{
						log.Warn("Error parsing transfer destination URI: '{0}'", _args.TransferDestination);
						SafeTransferDecline();
						return;
					}
				}

				// A null call to replace makes this a transfer to the resolved URI.
				AcceptFsTransferAndTransferOcsCall(ocsCall, null, dstUri);
			}
		}





		/// <summary>
		/// Exactly one of ocsCallToReplace and dstUri must be set; if both or neither are set, the
		/// REFER is declined. The FS REFER is accepted first, then the OCS call's transfer is
		/// started with TransferOcsCallEnd as its callback.
		/// </summary>
		private void AcceptFsTransferAndTransferOcsCall(AudioVideoCall ocsCall, AudioVideoCall ocsCallToReplace, string dstUri)
		{
			if (ocsCallToReplace != null && dstUri != null || ocsCallToReplace == null && dstUri == null)
			{
				TordalorEventLogger.Instance.Error(EventLogFailureDesc.InvalidNullValue, "One and one of ocsCallToReplace and dstUri can be non-null");
				SafeTransferDecline();
				return;
			}

			AudioVideoCall newFsCall = null;

			try
			{
				// Implicit notifications are turned off before Accept, so the FS side hears only
				// the statuses that RelayOcsTransferNotificstionsToFs forwards from the OCS
				// transfer.
				_args.ImplicitNotificationDisabled = true;
				newFsCall = _args.Accept(null);
				// The relay is attached before BeginTransfer so that no state change of the OCS
				// transfer is missed; it is removed in TransferOcsCallEnd or in the catch below.
				ocsCall.TransferStateChanged += RelayOcsTransferNotificstionsToFs;
				FsTransferState state = new FsTransferState(newFsCall, ocsCall);
				if (dstUri != null)
				{
					// Both branches request an attended transfer; they differ only in whether the
					// target is a URI or an existing call.
					CallTransferOptions options = new CallTransferOptions(CallTransferType.Attended);
					ocsCall.BeginTransfer(dstUri, options, TransferOcsCallEnd, state);
				}
				else
				{
					CallTransferOptions options = new CallTransferOptions(CallTransferType.Attended);
					ocsCall.BeginTransfer(ocsCallToReplace, options, TransferOcsCallEnd, state);
				}

			}
			catch (Exception e)
			{
				log.WarnException("Error accepting transfer or initiating peer transfer", e);
				
				// Cleanup
				ocsCall.TransferStateChanged -= RelayOcsTransferNotificstionsToFs;
				// newFsCall is still null when Accept itself threw, so only a call that was
				// actually returned gets terminated.
				if (newFsCall != null)
				{
					newFsCall.BeginTerminate((ar) => { newFsCall.EndTerminate(ar); }, null);
				}
			}
		}

		/// <summary>
		/// Carries the call returned by accepting the REFER and the OCS call into
		/// TransferOcsCallEnd.
		/// </summary>
		private class FsTransferState
		{
			public AudioVideoCall NewFsCallNotUsed { get; private set; }
			public AudioVideoCall OcsCall { get; private set; }
			public FsTransferState(AudioVideoCall newFsCallNotUsed, AudioVideoCall ocsCall)
			{
				NewFsCallNotUsed = newFsCallNotUsed;
				OcsCall = ocsCall;
			}
		}

		//----------------------------------------------------------------------
		// Terminate and consultant transfer
		private class TerminateAndTransferState
		{
			public AudioVideoCall FsCall { get; private set; }
			public AudioVideoCall OcsCall { get; private set; }
			/// <summary>
			/// The call being terminated before the transfer; on the voicemail path this is the
			/// established voicemail call rather than an establishing one.
			/// </summary>
			public AudioVideoCall EstablishingOcsCallToReplace { get; private set; }
			public string DstUri { get; private set; }
			public TerminateAndTransferState(AudioVideoCall fsCall, AudioVideoCall ocsCall, AudioVideoCall establishingOcsCallToReplace, string dstUri)
			{
				FsCall = fsCall;
				OcsCall = ocsCall;
				EstablishingOcsCallToReplace = establishingOcsCallToReplace;
				DstUri = dstUri;
			}
		}

		/// <summary>
		/// Callback of BeginTerminate on the call to replace. After ending the termination, it
		/// restarts the flow as a transfer to DstUri with no call to replace.
		/// </summary>
		private void CallTerminatedAndStartTransfer(IAsyncResult ar)
		{
			TerminateAndTransferState state = (ar.AsyncState as TerminateAndTransferState);
			state.EstablishingOcsCallToReplace.EndTerminate(ar);
			log.Info("Establishing call to replace is now terminated. Starting transfer without call to replace");
			AcceptFsTransferAndTransferOcsCall(state.OcsCall, null, state.DstUri);
		}

		private void RelayOcsTransferNotificstionsToFs(object sender, TransferStateChangedEventArgs e)
		{
			log.Debug("OCS transfer '{0}'->'{1}' ({2} '{3}' '{4}')", e.PreviousState, e.State, e.StatusCode, e.StatusText, e.RemainingSipFragment);
			// State changes with a zero status code are not sent to FS; only changes that carry a
			// code become notifications.
			if (e.StatusCode != 0)
			{
				CallTransferNotificationOptions options = new CallTransferNotificationOptions();
				try 
				{
					if (!string.IsNullOrEmpty(e.StatusText))
					{
						options.ResponseText = e.StatusText;
					}
					if (!string.IsNullOrEmpty(e.RemainingSipFragment))
					{
						options.RemainingSipFragment = e.RemainingSipFragment;
					}

					// _args is passed as the async state so the completion callback ends the send
					// on the same REFER.
					_args.BeginSendTransferNotification(e.StatusCode, options, SendTransferNotificationCompleted, _args);
				}
				catch (Exception exp)
				{
					log.WarnException("BeginSendTransferNotification error", exp);
				}
			}
		}

		/// <summary>
		/// Ends the notification send and only logs a failure, so one lost status does not disturb
		/// the relay of later ones.
		/// </summary>
		private void SendTransferNotificationCompleted(IAsyncResult ar)
		{
			AudioVideoCallTransferReceivedEventArgs args = ar.AsyncState as AudioVideoCallTransferReceivedEventArgs;
			try
			{
				args.EndSendTransferNotification(ar);
			}
			catch (Exception e)
			{
				log.WarnException("EndSendTransferNotification error", e);
			}
		}

		/// <summary>
		/// Completes the OCS transfer. Whatever the outcome, the finally block unhooks the relay
		/// and terminates, without waiting, the FS call returned by accepting the REFER.
		/// </summary>
		private void TransferOcsCallEnd(IAsyncResult ar)
		{
			var state = ar.AsyncState as FsTransferState;
			var transferred = state.OcsCall;
			try
			{
				transferred.EndTransfer(ar);
			}
			catch (Exception e)
			{
				if (e is Microsoft.Rtc.Signaling.OperationFailureException)
				{
					// HACK mitigate the bug in UCMA where they are missing SentFinalResponse() in InitiateCallLegTransferNotification
					// See https://social.msdn.microsoft.com/Forums/office/en-US/d139a6e3-5c06-4fe6-8697-8e9f95d6fe42/ucma-refer-108-ringing?forum=ucmedia
					log.WarnException("OCS call EndTransfer() error, probably caused by UCMA bug of failing to pass refer notifications", e);
				}
				else
				{
					log.WarnException("OCS call EndTransfer() error", e);
				}
			}
			finally
			{
				transferred.TransferStateChanged -= RelayOcsTransferNotificstionsToFs;

				// newFsCall wasn't actually used because of connection failure.
				// Indicate to the calling party that the referred call was terminated.
				// This way we fire and forget so that the connection won't wait for the far end to respond
				var fsCallToTerminate = state.NewFsCallNotUsed;
				fsCallToTerminate.BeginTerminate((ar2) => { fsCallToTerminate.EndTerminate(ar2); }, null);
			}
		}
	}
}
