/*
 * When the delay expires, asks the endpoint's presence publisher to set call-end presence. The
 * constructor arguments only configure the base timer.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;


namespace Tordalor
{
	internal class DelayTimerHandOver : DelayTimer
	{
		public DelayTimerHandOver(TordalorUserEndpoint tordalorUserEnpoint, int delayLength)
			:base(tordalorUserEnpoint, delayLength)
		{
		}

		public override void  Delay()
		{
			log.Debug("timer Expired, set call end presence");
			_tordalorUserEndpoint.PresencePublisher.SetCallEndPresence();
		}
	}
}
