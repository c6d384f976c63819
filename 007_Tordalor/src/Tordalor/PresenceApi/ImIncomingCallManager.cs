/*
 * Holds one user's pending auto-accept helpers in a thread-safe dictionary keyed by call id or
 * conversation id. Helpers add and remove themselves, and an outgoing send can force-accept every
 * pending call or invitation whose remote party matches its destination.
 */
using System.Collections.Generic;
using System.Linq;
using ThreadSafeDict;
using Microsoft.Rtc.Collaboration;
using HttpUtils;

namespace Tordalor.PresenceApi
{
	internal class ImIncomingCallManager
	{
		public ThreadSafeDictionary<string, ImAutoAcceptHelper> WaitingImAutoAcceptHelpers { get; private set; }

		public UserInfoItem UserInfoItem { get;  private set; }


		public ImIncomingCallManager(UserInfoItem userInfoItem)
		{
			WaitingImAutoAcceptHelpers = new ThreadSafeDictionary<string, ImAutoAcceptHelper>();
			this.UserInfoItem = userInfoItem;
		}


		/// <summary>
		/// A replaced helper has its event handlers detached first, so the old one cannot fire
		/// later.
		/// </summary>
		public void AddOrUpdate(string key, ImAutoAcceptHelper helper)
		{
			if (!WaitingImAutoAcceptHelpers.ContainsKey(key))
				WaitingImAutoAcceptHelpers[key] = helper;
			else
			{
				WaitingImAutoAcceptHelpers[key].SetCallbacks(false);
				WaitingImAutoAcceptHelpers[key] = helper;
			}
		}


		public bool Remove(string key)
		{
			return WaitingImAutoAcceptHelpers.Remove(key);
		}


		public bool IsWaitngToAutoAccept_doForceAccept(TordalorImSendArgs e)
		{
			int count = 0;
			// Keys are copied because forcing acceptance removes helpers during the loop;
			// TryGetValue skips any already gone.
			var keys = this.WaitingImAutoAcceptHelpers.Keys.ToArray();

			foreach (var key in keys)
			{
				ImAutoAcceptHelper helper;
				if (WaitingImAutoAcceptHelpers.TryGetValue(key, out helper))
				{
					if (helper.IsImCallAddressee(e.DestUri))
					{
						helper.Force_AcceptNeeded(e);
						++count;
					}
					if (helper.IsConferenceAddressee(e.DestUri))
					{
						helper.Force_ConferenceAcceptNeeded(e);
						++count;
					}
				}
			}
			return (count > 0);
		}

	}
}
