using System;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;

using System.Threading;

namespace Tordalor.Transfer
{
	/// <summary>
	/// Handles a REFER received on an OCS call. The transfer is accepted, and the paired FS call is
	/// referred back to this endpoint with a lookup key, so the resulting call can be matched to
	/// the call created by Accept.
	/// </summary>
	class OcsTransferHandler
	{
		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		private const string OtherCallHeaderName = "X-TORDALOR-OTHER-CALL";
		public const string ReferFromOcsParamName = "X-TORDALOR-REFER-FROM-OCS";

		private AudioVideoCall _ocsCall;
		private AudioVideoCallTransferReceivedEventArgs _args;

		private AudioVideoCall _newCallToEstablish;
		private AudioVideoCall _fsCallToTransfer;
		int _startedTransfer;

		public OcsTransferHandler(AudioVideoCall ocsCall, AudioVideoCallTransferReceivedEventArgs args)
		{
			_ocsCall = ocsCall;
			_args = args;
		}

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

		private void TransferFsCall()
		{
			CallState fsCallState = _fsCallToTransfer.State;
			if (fsCallState == CallState.Established)
			{
				// Multiple causes
				// - OCS Established may be delayed (for reason?).
				//   SendReInviteAsync fails with OperationFailedException "Session removed or deactivated"
				//   If we only rely on the event, TransferFsCall() will not be called again and the transfer is lost
				// - A previous transfer in progress
				if (Interlocked.Exchange(ref _startedTransfer, 1) != 0)
				{
					// Avoid retries after transfer is already in progress
					log.Warn("Already started transfer elsewhere");
					return;
				}

				// The FS call that initiated this transfer
				TordalorCallInfo ocsCallInfo = TordalorCallTracker.Instance.GetTordalorCallInfoByCallId(_ocsCall.CallId);
				if (ocsCallInfo != null)
				{
					// There seems to be a bug (in FS or UCMA) with sending refer very quickly after established
					// 200OK is received. For some reason, it is even seen as a new Transfer
					// Staying idle for 100 ms is (experimentally) enough.
					TimeSpan timeSinceConnect = DateTime.UtcNow - ocsCallInfo.ConnectTimeUtc;
					if (timeSinceConnect < _minEstablishTimeToTransfer)
					{
						log.Info("Transfer received {0} ms after start. That's too quick for some. Sleeping a bit", timeSinceConnect.TotalMilliseconds);
						// Sleeps only the remainder. For example, a 100 ms setting and a call
						// connected 30 ms ago gives a 70 ms sleep. Without tracker info no wait
						// happens.
						Thread.Sleep(_minEstablishTimeToTransfer - timeSinceConnect);
					}
				}

				TransferCallInfo transferCallInfo = new TransferCallInfo(_newCallToEstablish, null);
				// The call from Accept is registered before the REFER goes out. Its key travels as
				// a parameter of the Referred-By URI, so GetTransferOtherCallKey can find it when
				// the transferred call arrives.
				int ocsKey = TransferLookup.Instance.AddCall(transferCallInfo);
				CallTransferOptions options = new CallTransferOptions(CallTransferType.Attended);
				SipUriParser transferrer = new SipUriParser(_args.TransferredBy);
				transferrer.AddParameter(new SipUriParameter(OtherCallHeaderName, ocsKey.ToString()));
				transferrer.AddParameter(new SipUriParameter(ReferFromOcsParamName));
				options.Transferor = transferrer.ToString();
				_fsCallToTransfer.TransferStateChanged += RelayFsTransferNotificationsToOcs;
				try
				{
					// The target is this endpoint's own owner URI, so the referred FS call arrives
					// back here, where the key links it.
					_fsCallToTransfer.BeginTransfer(_ocsCall.Conversation.Endpoint.OwnerUri, options, FsTransferEnd, _fsCallToTransfer);
				}
				catch (Exception e)
				{
					log.WarnException("FS call BeginTransfer error", e);
				}
			}
			else if (fsCallState == CallState.Terminated || fsCallState == CallState.Terminating)
			{
				log.Warn("FS call to transfer is '{0}'", fsCallState.ToString());
			}
			else
			{
				log.Info("FS call to transfer not established yet. Will retry again when established");
			}
		}

		public void Start()
		{
			log.Info("TransferReceived from OCS for '{0}' to '{1}' by '{2}'", _ocsCall.Conversation.LocalParticipant.Uri, _args.TransferDestination, _args.TransferredBy);

			Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall fsCall = OtherCallHelper.GetOtherAudioVideoCall(_ocsCall);
			if (fsCall == null)
			{
				TordalorEventLogger.Instance.Error(EventLogFailureDesc.NoMatchingFSAndOCSCall, "Didn't find matching FS call for OCS call to transfer");
				SafeTransferDecline();
				return;
			}

			try
			{
				// Turned off before Accept so OCS receives only the statuses relayed from the FS
				// transfer.
				_args.ImplicitNotificationDisabled = true;
				_newCallToEstablish = _args.Accept(null);
			}
			catch (Exception e)
			{
				log.WarnException("Error accepting transfer", e);
				return;
			}

			_fsCallToTransfer = fsCall;
			// Subscribed before the first attempt, so an Established state reached after the check
			// still triggers a retry.
			_fsCallToTransfer.StateChanged += _fsCallToTransfer_StateChanged;

			TransferFsCall();
		}

		void _fsCallToTransfer_StateChanged(object sender, CallStateChangedEventArgs e)
		{
			// Only the Establishing to Established transition retries. Other changes are ignored
			// until Terminated detaches the handler.
			if (e.State == CallState.Established && e.PreviousState == CallState.Establishing)
			{
				TransferFsCall();
			}
			else if (e.State == CallState.Terminated) 
			{
				(sender as AudioVideoCall).StateChanged -= _fsCallToTransfer_StateChanged;
			}
		}

		private void RelayFsTransferNotificationsToOcs(object sender, TransferStateChangedEventArgs e)
		{
			log.Debug("FS transfer '{0}'->'{1}' ({2} '{3}' '{4}')", e.PreviousState, e.State, e.StatusCode, e.StatusText, e.RemainingSipFragment);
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

					_args.BeginSendTransferNotification(e.StatusCode, options, SendTransferNotificationCompleted, _args);
				}
				catch (Exception exp)
				{
					log.WarnException("BeginSendTransferNotification error", exp);
				}
			}
		}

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

		private void FsTransferEnd(IAsyncResult ar)
		{
			var transferred = ar.AsyncState as AudioVideoCall;
			try
			{
				transferred.EndTransfer(ar);
			}
			catch (Exception e)
			{
				log.WarnException("FS call EndTransfer() error", e);
			}
			finally
			{
				// Detached whether EndTransfer succeeded or threw.
				transferred.TransferStateChanged -= RelayFsTransferNotificationsToOcs;
			}
		}

		private void FsCallTerminated(IAsyncResult ar)
		{
			var fsCall = ar.AsyncState as AudioVideoCall;
			fsCall.EndTerminate(ar);
		}

		/// <summary>
		/// If a speech service calls is transferred to a live operator using OCS,
		/// we need to connect it to the original FS caller. This is done by storing the OCS call in
		/// sMap and storing the ID in the refer-to and refer-by header.
		/// When the called number is resolved for the transferred call, we can detect and connect the calls.
		/// This is the original object.
		/// We did this by using the call-info header, but lync keeps overwriting it with its generic palceholder value,
		/// so we cannot rely on it.
		/// </summary>
		/// <param name="callReceivedArgs">Information about the received call.</param>
		/// <returns>Counter used to find matching caller.</returns>
		public static string GetTransferOtherCallKey(CallReceivedEventArgs<AudioVideoCall> callReceivedArgs)
		{
			// First attempt to get transfer key from the sip URI of the 'Refer-By' header.
			// This is originally set I the REFER request from FS.
			if (!string.IsNullOrEmpty(callReceivedArgs.TransferredBy))
			{
				try
				{
					var refererUri = new SipUriParser(callReceivedArgs.TransferredBy);
					SipUriParameter param = refererUri.FindParameter(OtherCallHeaderName);
					if (param != null)
					{
						return param.Value;
					}
				}
				catch (ArgumentException e)
				{
					log.WarnException(string.Format("Error parsing URI: '{0}'", callReceivedArgs.TransferredBy), e);
				}
			}

			// Secondly try to get transfer key from the custom header of the Referred-By header.
			// This is the header set in FS https://jira.freeswitch.org/browse/FS-8571 to workaround
			// the above Lync bug
            foreach (SignalingHeader header in callReceivedArgs.RequestData.SignalingHeaders)
            {
                // The header name is compared case-sensitively, and only the first REFERRED-BY
                // header is read.
                if (header.Name == "REFERRED-BY")
				{
					try
					{
						StringDictionary parameters = new SignalingHeaderParser(header).GetParameters();
						// StringDictionary keys are case-insensitive, and a missing parameter
						// yields null, meaning no key.
						return parameters[OtherCallHeaderName];
					}
					catch (Exception e)
					{
						log.WarnException("Error parsing or getting transfer other call param", e);
						return null;
					}
                }
            }

			return null;
		}

		// Tuning parameters
		private static TimeSpan _minEstablishTimeToTransfer = TimeSpan.FromMilliseconds((double)AppConfig.Instance.GeneralConfig.transferSleepDurationMS);
	}
}
