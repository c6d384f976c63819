/*
 * One-shot delayed actions on a user endpoint: constructing an instance arms a timer on the shared
 * timer wheel, and when it expires the subclass's Delay runs once.
 */
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;


namespace Tordalor
{
	internal abstract class DelayTimer
	{
		protected static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		protected TordalorUserEndpoint _tordalorUserEndpoint;
		protected int _delayLength;		
		protected TimerItem _timerDelay;

		public DelayTimer(TordalorUserEndpoint tordalorUserEnpoint, int delayLength)
		{
			_tordalorUserEndpoint = tordalorUserEnpoint;
			_delayLength = delayLength;
			// The length is in seconds: 5 gives TimeSpan 00:00:05.
			_timerDelay = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, new TimeSpan(0,0, _delayLength));
			_timerDelay.Expired += new EventHandler(timer_Expired);
			_timerDelay.Start();
		}

		public abstract void Delay();

		private void timer_Expired(object sender, EventArgs e)
		{
			Delay();
			CleanTimer();
		}

		private void CleanTimer()
		{
			if (_timerDelay != null)
			{
				// Unhooking and dropping the timer after Delay means each instance acts at most
				// once.
				_timerDelay.Expired -= timer_Expired;
				_timerDelay = null;
			}
		}
	} // class DelayTimer
}
