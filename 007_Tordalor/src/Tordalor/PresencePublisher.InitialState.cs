using Microsoft.Rtc.Collaboration.Presence;

namespace Tordalor
{
    public partial class PresencePublisher
    {
        /// <summary>
        /// The machine state a user starts from, and the timer state it leads to, by the
        /// inactive/away minutes: while the inactive timer runs (above 0, or below 0 for never)
        /// the user starts Online; with 0 the user starts inactive (IdleOnline), or Away when the away
        /// minutes are 0 as well.
        /// </summary>
        public static void GetInitialState(out PresenceAvailability availability, out PresenceTimerStates timerState)
        {
            if (_inactiveAfterMinutes != 0)
            {
                availability = PresenceAvailability.Online;
                timerState = PresenceTimerStates.Available;
            }
            else if (_awayAfterInactiveMinutes != 0)
            {
                availability = PresenceAvailability.IdleOnline;
                timerState = PresenceTimerStates.Inactive;
            }
            else
            {
                availability = PresenceAvailability.Away;
                timerState = PresenceTimerStates.Away;
            }
        }
    }
}
