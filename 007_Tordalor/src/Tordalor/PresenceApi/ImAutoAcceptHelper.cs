/*
 * Tracks one incoming instant-messaging call or conference invitation until it must be
 * auto-accepted, then hands it to a call or conference handler. AutoAcceptIfNeeded hooks the
 * platform events and registers the helper with its ImIncomingCallManager under Key. When
 * AutoAcceptNeeded fires, or a send forces it through a Force_ method, the helper unhooks, removes
 * itself from the manager and passes any waiting send arguments to a new handler. A terminated
 * call or invalid invitation only unhooks and removes it.
 */
using System;
using System.Collections.Generic;
using NLog;
using Microsoft.Rtc.Collaboration;
using HttpUtils;
using Tordalor.Notifications;



namespace Tordalor.PresenceApi
{
	internal class ImAutoAcceptHelper
	{
		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		public CallReceivedEventArgs<InstantMessagingCall> ImCallArgs { get; private set; }
		public ImIncomingCallManager ImIncomingCallManager { get; private set; }
		public TordalorImSendArgs WaitingImSendArgs { get; private set; }
		public ConferenceInvitationReceivedEventArgs InviteConfArgs { get; private set; }
		public string Key { get; private set; }



		/// <summary>
		/// Call form: Key is the call id and InviteConfArgs stays null, so only call events get
		/// wired.
		/// </summary>
		public ImAutoAcceptHelper(ImIncomingCallManager imManager, CallReceivedEventArgs<InstantMessagingCall> imCallArgs)
		{
			this.ImCallArgs = imCallArgs;
			this.ImIncomingCallManager = imManager;
			WaitingImSendArgs = null;
			Key = ImCallArgs.Call.CallId;
		}


		/// <summary>
		/// Invitation form: Key is the conversation id and ImCallArgs is null, so only invitation
		/// events get wired.
		/// </summary>
		public ImAutoAcceptHelper(ImIncomingCallManager imManager, ConferenceInvitationReceivedEventArgs inviteConfArgs)
		{
			ImCallArgs = null;
			this.ImIncomingCallManager = imManager;
			WaitingImSendArgs = null;
			InviteConfArgs = inviteConfArgs;
			Key = InviteConfArgs.Invitation.Conversation.Id;
		}


		/// <summary>
		/// If the manager already holds a helper under this Key, AddOrUpdate unhooks that older
		/// one, leaving only this helper reacting.
		/// </summary>
		public void AutoAcceptIfNeeded()
		{
			SetCallbacks(true);
			this.ImIncomingCallManager.AddOrUpdate(Key, this);
		}


		/// <summary>
		/// Every exit path below calls this with false before removing the helper from the manager,
		/// so it stops receiving events.
		/// </summary>
		public void SetCallbacks(bool set)
		{
			if (set)
			{
				if ((ImCallArgs != null) && (ImCallArgs.Call != null))
				{
					ImCallArgs.Call.AutoAcceptNeeded += ImCall_AutoAcceptNeeded;
					ImCallArgs.Call.StateChanged += ImCall_StateChanged;
				}

				if ((InviteConfArgs != null) && (InviteConfArgs.Invitation != null))
				{
					InviteConfArgs.Invitation.AutoAcceptNeeded += Invitation_AutoAcceptNeeded;
					InviteConfArgs.Invitation.StateChanged += Invitation_StateChanged;
				}
			}
			else
			{
				if ((ImCallArgs != null) && (ImCallArgs.Call != null))
				{
					ImCallArgs.Call.AutoAcceptNeeded -= ImCall_AutoAcceptNeeded;
					ImCallArgs.Call.StateChanged -= ImCall_StateChanged;
				}

				if ((InviteConfArgs != null) && (InviteConfArgs.Invitation != null))
				{
					InviteConfArgs.Invitation.AutoAcceptNeeded -= Invitation_AutoAcceptNeeded;
					InviteConfArgs.Invitation.StateChanged -= Invitation_StateChanged;
				}
			}
		}


		/// <summary>
		/// Also called from Force_ConferenceAcceptNeeded with e set to null, so e must not be read
		/// here.
		/// </summary>
		private void Invitation_AutoAcceptNeeded(object sender, AutoAcceptNeededEventArgs e)
		{
			SetCallbacks(false);

			// ok we reached the state 'accept' for this invitation
			this.ImIncomingCallManager.Remove(this.Key);

			UserInfoItem userInfoItem = this.ImIncomingCallManager.UserInfoItem;
			log.Debug("'{0}' invite conference auto accept needed", userInfoItem.User);

			var conferenceHandler = new ImConferenceInvitationHandler(userInfoItem.UserEndpoint);
			userInfoItem.ImSetCallbacks(conferenceHandler, true);

			// A waiting send request is attached as SendCallArgs before
			// ConferenceInvitationReceived runs.
			if (WaitingImSendArgs == null)
			{
				conferenceHandler.ConferenceInvitationReceived(this, InviteConfArgs);
			}
			else
			{
				conferenceHandler.SendCallArgs = WaitingImSendArgs;
				conferenceHandler.ConferenceInvitationReceived(this, InviteConfArgs);
			}
		}


		private void Invitation_StateChanged(object sender, ConferenceInvitationStateChangedEventArgs e)
		{
			if (e.State == ConferenceInvitationState.Invalid)
			{
				SetCallbacks(false);
				this.ImIncomingCallManager.Remove(this.Key);
			}
		}


		/// <summary>
		/// Matches only the invitation's remote participant, ignoring case; a call-form helper
		/// returns false.
		/// </summary>
		public bool IsConferenceAddressee(string remoteEndpointUri)
		{
			if (InviteConfArgs != null)
			{
				var invitedCnv = InviteConfArgs.Invitation.Conversation;
				if (InviteConfArgs.RemoteParticipant.Uri.Equals(remoteEndpointUri, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}


		/// <summary>
		/// True if any remote participant of the call's conversation has this URI, ignoring case;
		/// an invitation-form helper returns false.
		/// </summary>
		public bool IsImCallAddressee(string remoteEndpointUri)
		{
			if (ImCallArgs != null)
			{
				foreach (var p in ImCallArgs.Call.Conversation.RemoteParticipants)
				{
					if (p.Uri.Equals(remoteEndpointUri, StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Stores the send request and runs the accept path at once instead of waiting for the
		/// platform event.
		/// </summary>
		public void Force_ConferenceAcceptNeeded(TordalorImSendArgs e)
		{
			this.WaitingImSendArgs = e;

			Invitation_AutoAcceptNeeded(this, null);
		}

		public void Force_AcceptNeeded(TordalorImSendArgs e)
		{
			this.WaitingImSendArgs = e;

			ImCall_AutoAcceptNeeded(this, null);
		}


		private void ImCall_AutoAcceptNeeded(object sender, AutoAcceptNeededEventArgs e)
		{
			SetCallbacks(false);

			// ok we reached the state 'accept' for this call
			this.ImIncomingCallManager.Remove(Key);

			UserInfoItem userInfoItem = ImIncomingCallManager.UserInfoItem;
			log.Debug("'{0}' auto accept needed", userInfoItem.User);

			var imCallHandler = new ImCallHandler(userInfoItem.UserEndpoint, this.ImCallArgs);
			userInfoItem.ImSetCallbacks(imCallHandler, true);

			if (WaitingImSendArgs == null)
			{
				imCallHandler.HandleIncomingCall();
			}
			else
			{
				imCallHandler.HandleIncomingCall(WaitingImSendArgs);
			}
		}


		/// <summary>
		/// Only Terminated ends the wait; other state changes leave the helper registered.
		/// </summary>
		private void ImCall_StateChanged(object sender, CallStateChangedEventArgs e)
		{
			if (e.State == CallState.Terminated)
			{
				SetCallbacks(false);
				this.ImIncomingCallManager.Remove(Key);
			}
		}
	}
}
