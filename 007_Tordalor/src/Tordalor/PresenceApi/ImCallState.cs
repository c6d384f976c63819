/*
 * Pairs an instant-messaging call with a text, both set only at construction.
 */
using Microsoft.Rtc.Collaboration;

namespace Tordalor.PresenceApi
{
	internal class ImCallState
	{
		public string Text { get; private set; }

		public InstantMessagingCall ImCall { get;  private set; }

		public ImCallState(InstantMessagingCall imCall, string text)
		{
			this.ImCall = imCall;
			this.Text = text;
		}
	}
}
