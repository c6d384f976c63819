/*
 * Event data for an incoming instant message: the address it went to, the sender's URI and display
 * name, and the text.
 */
using Microsoft.Rtc.Collaboration;
using System;

namespace Tordalor.PresenceApi
{
	public class TordalorImReceivedArgs : EventArgs
	{
		public string DestUri { get; private set; }

		public string SenderUri { get; private set; }

		public string SenderDisplayName { get; private set; }

		public string Text { get; private set; }

		public TordalorImReceivedArgs(string destUri, string senderUri, string senderDisplayName, string text)
		{
			this.DestUri = destUri;
			this.SenderUri = senderUri;
			this.SenderDisplayName = senderDisplayName;
			this.Text = text;
		}
	}
}
