/*
 * Puts a 30-second lifetime on one entry of a shared intercept dictionary. If the entry with that
 * key still exists when the timer expires, its calls are hung up through Cleanup and the entry is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Microsoft.Rtc.Signaling;
using NLog;
using ThreadSafeDict;

namespace Tordalor.Intercept
{
    class InterceptTimer
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        string _key;
        ThreadSafeDictionary<string, InterceptState> _dict;
        /// <summary>
        /// The value is in seconds and is turned into the TimeSpan below. Both are static, so every
        /// intercept gets the same 30-second timeout.
        /// </summary>
        static int _exipreTimeSecs = 30;
        static TimeSpan _expireTimeSpan = TimeSpan.FromSeconds(_exipreTimeSecs);
        TimerItem _timer;

        public InterceptTimer(ThreadSafeDictionary<string, InterceptState> dict, string key)
        {
            _key = key;
            _dict = dict;

            _timer = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _expireTimeSpan);
            _timer.Expired += TimerExpired;
            _timer.Start();
        }

        private void TimerExpired(object sender, EventArgs e)
        {
            (sender as TimerItem).Expired -= TimerExpired;

            InterceptState interceptState;
            // If the intercept has already finished and removed its own entry, the lookup fails
            // and nothing is done. The Remove result only controls whether the warning is logged.
            if (_dict.TryGetValue(_key, out interceptState))
            {
                interceptState.Cleanup();
                if (_dict.Remove(_key))
                {
                    log.Warn("Timer removed intercept entry key '{0}'", _key);
                }
            }
        }
    }
}
