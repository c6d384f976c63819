/*
 * When the delay expires, republishes the endpoint's ringing state from the last published
 * availability with the final argument true, and logs how many ringing calls the endpoint still
 * tracks. Unlike DelayTimerPublishRinging, it checks no particular call.
 */
using System;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;


namespace Tordalor
{
	internal class DelayTimerDeleteRinging : DelayTimer
	{
		public DelayTimerDeleteRinging(TordalorUserEndpoint tordalorUserEnpoint, int delayLength)
			:base(tordalorUserEnpoint, delayLength)
		{
		}
		
		public override void  Delay()
		{			
			log.Debug("Delete Ringing presence to TordalorUserEndpoint '{0}', because current ringing events are equal to {1}, scheduled by timer after '{2}' sec.", _tordalorUserEndpoint.UserEndpoint.OwnerUri, _tordalorUserEndpoint._ringingCallsDic.Count, _tordalorUserEndpoint.DeviceIndex);
			_tordalorUserEndpoint.PresencePublisher.PublishStateRinging(_tordalorUserEndpoint.PresencePublisher.LastPresenceAvailabilityValue, true);
		}
	}
}
