/*
 * Delays publishing ringing presence for one call. On expiry it publishes only if that call is
 * still listed among the endpoint's ringing calls.
 */
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Tordalor
{
	internal class DelayTimerPublishRinging : DelayTimer
	{
		private AudioVideoCall _avCall;
		public DelayTimerPublishRinging(TordalorUserEndpoint tordalorUserEndpoint, int delayLength, AudioVideoCall avCall)
			:base(tordalorUserEndpoint, delayLength)
		{
			_avCall = avCall;
		}
		
		public override void  Delay()
		{
			Boolean do_notify;
			// Only whether the key is present matters and the looked-up flag is ignored, so a call
			// removed before expiry publishes nothing.
			if (_tordalorUserEndpoint._ringingCallsDic.TryGetValue(_avCall.CallId, out do_notify))
			{
				log.Debug("Start publish ringing in delay '{0}' seconds", _delayLength);
				_tordalorUserEndpoint.PresencePublisher.PublishStateRinging(_tordalorUserEndpoint.PresencePublisher.LastPresenceAvailabilityValue, false);	
			}
			else
			{
				log.Debug("Didn't publish ringing cause ringing had stopped already");
			}	
		}
	}
}
