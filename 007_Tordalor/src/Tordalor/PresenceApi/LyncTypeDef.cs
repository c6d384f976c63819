/*
 * Argument and message types for sending instant messages and reporting the asynchronous outcome.
 * TordalorImSendArgs carries one send request, NotifMsg holds fixed status texts, and
 * TordalorImAsyncResultNotifArgs pairs a request with its response status and text.
 */
using Tordalor.Notifications;
using System;
using HttpUtils;

namespace Tordalor.PresenceApi
{
	internal class TordalorImSendArgs : EventArgs
	{
		public UserRequest UserRequest { get; private set; }

		/// <summary>
		/// ImIncomingCallManager compares this against remote participant URIs to find a pending
		/// call or invitation to force-accept.
		/// </summary>
		public string DestUri { get; private set; }
		public string Text { get; private set; }
		public bool NotifyOnSuccess { get; private set; }


		public TordalorImSendArgs(UserRequest userRequest, string destUri, string text, bool notifyOnSuccess)
		{
			this.UserRequest = userRequest;
			this.DestUri = destUri;
			this.Text = text;
			this.NotifyOnSuccess = notifyOnSuccess;
		}


		/// <summary>
		/// Copies the four values from other, which must not be null.
		/// </summary>
		public TordalorImSendArgs(TordalorImSendArgs other)
		{
			this.UserRequest = other.UserRequest;
			this.DestUri = other.DestUri;
			this.Text = other.Text;
			this.NotifyOnSuccess = other.NotifyOnSuccess;
		}
	}

	/// <summary>
	/// Status texts; each field name repeats the code number found at the start of its text.
	/// </summary>
	internal struct NotifMsg
	{
		public static string OkMsg_711_MessageDelivered = "The message delivered successfully";
		public static string FailMsg_721_CanNotEstablishOutgoungCall = "Error 721: can not establish outgoung call";
		public static string FailMsg_722_EstablishSuccessedButCanNotSend = "Error 722: call is just established, but can not send message";
		public static string FailMsg_723_CallExistButCanNotSendMessage = "Error 723: call is established, but fail when begin send";
		public static string FailMsg_724_MessageWasNotDelivered = "Warning 724: fail during the message delivering";

		public static string FailMsg_725_CanNotEndEstablishOutgoungCall = "Error 725: can not establish outgoung call";

		public static string FailMsg_726_CallExistButFlowIsNotReady = "Error 726: call is established, but is not ready to send message";
	}


	/// <summary>
	/// Outcome of an asynchronous send: the originating UserRequest, its ResponseStatus and a
	/// message text.
	/// </summary>
	internal class TordalorImAsyncResultNotifArgs : EventArgs
	{
		public UserRequest UserRequest { get; private set; }

		public ResponseStatus ResponseStatus { get; private set; }

		public string Message { get; private set; }


		public TordalorImAsyncResultNotifArgs(UserRequest req, ResponseStatus status, string msg)
		{
			this.UserRequest = req;
			this.ResponseStatus = status;
			this.Message = msg;
		}
	}
}
