/*
 * Keeps a target's last known availability and activity token, together with the local time they
 * were set.
 */
using Microsoft.Rtc.Collaboration.Presence;
using System;

namespace Tordalor.PresenceApi
{
    internal class TargetPresence
    {
        object _syncRoot = new object();
        public PresenceAvailability PresenceAvailability { get; private set; }
        public string ActivityToken { get; private set; }
        public DateTime UpdateTime { get; private set; }

        public TargetPresence(PresenceAvailability presenceAvailability, string ActivityToken)
        {
            Update(presenceAvailability, ActivityToken);
        }

        public void Update(PresenceAvailability presenceAvailability, string ActivityToken)
        {
            // The three values are written together under the lock; the getters read them without
            // taking it.
            lock (_syncRoot)
            {
                PresenceAvailability = presenceAvailability;
                this.ActivityToken = ActivityToken;
                UpdateTime = DateTime.Now;
            }
        }
    }
}
