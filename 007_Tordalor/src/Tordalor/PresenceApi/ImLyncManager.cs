/*
 * Holds per-call context and expiry deadlines for instant-messaging calls. ImCallExpireState sets
 * a deadline a configured number of minutes ahead and pushes it forward on each Update;
 * ImConferenceExpireState uses the conference minutes instead.
 */
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using NLog;

namespace Tordalor.PresenceApi
{
	internal class ImCallAppContext
	{
		public ImCallExpireState ImCallExpireState { get; set; }
		public bool ToastMessageAlreadyReceived { get; set; }

		public ImCallAppContext()
		{
			this.ImCallExpireState = new ImCallExpireState();

			// Starts true, so a new context counts as already having received the toast message.
			this.ToastMessageAlreadyReceived = true;
		}
	}


	public class ImCallExpireState
	{
		private static int _presenceApiImExpireAfterMinutes = AppConfig.Instance.GeneralConfig.presenceApiImExpireAfterMinutes;


		public TimeSpan ExpiryAlivePeriod { get; protected set; }
		public DateTime ExpireDateTime { get; protected set; }

		public ImCallExpireState()
		{
			ExpiryAlivePeriod = TimeSpan.FromMinutes(_presenceApiImExpireAfterMinutes);


			Update();
		}

		public void Update()
		{
			// Example: with a 10-minute period, Update at 09:00 UTC sets the deadline to 09:10,
			// and IsExpire returns true from 09:10 on.
			this.ExpireDateTime = DateTime.UtcNow + this.ExpiryAlivePeriod;
		}

		public bool IsExpire()
		{
			return (DateTime.UtcNow >= this.ExpireDateTime);
		}


		public virtual bool IsConference()
		{
			return false;
		}
	}


	internal class ImConferenceExpireState : ImCallExpireState
	{
		private static int _presenceApiImConferenceExpireAfterMinutes = AppConfig.Instance.GeneralConfig.presenceApiImConferenceExpireAfterMinutes;


		/// <summary>
		/// The base constructor first applies the general period; this overwrites it and calls
		/// Update again so the deadline uses the conference minutes.
		/// </summary>
		public ImConferenceExpireState() : base()
		{
			this.ExpiryAlivePeriod = TimeSpan.FromMinutes(_presenceApiImConferenceExpireAfterMinutes);
			Update();
		}

		public override bool IsConference()
		{
			return true;
		}
	}
}
