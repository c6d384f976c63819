/*
 * Delays call-start presence for one audio/video call. On expiry it acts only if the call is still
 * Established, so a call that ended during the delay is skipped.
 */
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;


namespace Tordalor
{
	internal class DelayTimerStartCall : DelayTimer
	{
		private AudioVideoCall _avCall;

		public DelayTimerStartCall(TordalorUserEndpoint tordalorUserEnpoint, int delayLength, AudioVideoCall avCall)			
			:base(tordalorUserEnpoint, delayLength)
		{
			_avCall = avCall;
			
		}

		public override void Delay()
		{
			if (_avCall != null && _avCall.State == CallState.Established)
			{
				log.Debug("Timer expired after '{0}' seconds, begin SetCallStartPresence", _delayLength);
				// The argument to SetCallStartPresence is true only when the conversation, as well
				// as the call, is Established.
				if (_avCall.Conversation.State == ConversationState.Established)
				{
					_tordalorUserEndpoint.PresencePublisher.SetCallStartPresence(true);
				}
				else
				{
					_tordalorUserEndpoint.PresencePublisher.SetCallStartPresence(false);	
				}
			}
			else
			{
				log.Info("Call state is not Established, delayed SetCallStartPresence not called");		
			}
		}
	}

}
