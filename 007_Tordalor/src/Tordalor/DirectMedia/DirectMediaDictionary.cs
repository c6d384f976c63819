/*
 * Holds DirectMediaB2bua instances that wait for their matching second FS call, keyed by a string,
 * with all dictionary access under one lock. Callers add an entry when the first call arrives and
 * take it out atomically when the second call arrives. A 60-second timer sweeps out entries whose
 * CreateTime is more than 30 seconds old, removes them and starts terminating them. The timer is
 * restarted at the end of every sweep.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Signaling;
using NLog;

namespace Tordalor.DirectMedia
{
    class DirectMediaDictionary
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private TimerItem _cleanupTimer;
        private Dictionary<String, DirectMediaB2bua> _pendingDict;
        private Object _syncRoot = new object();
        private static TimeSpan _maxEntryTime = TimeSpan.FromSeconds(30);
        private static TimeSpan _cleanupCycle = TimeSpan.FromSeconds(60);

        public DirectMediaDictionary()
        {
            _pendingDict = new Dictionary<string, DirectMediaB2bua>();
            _cleanupTimer = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _cleanupCycle);
            _cleanupTimer.Expired += CleanupTimerExpired;
            _cleanupTimer.Start();
        }
        //
        // Returns true if item was added successfully, false if the key already exists
        //
        public Boolean AddEntry(String key, DirectMediaB2bua val)
        {
            lock (_syncRoot)
            {
                if (_pendingDict.ContainsKey(key) == true)
                {
                    return false;
                }
                else
                {
                    _pendingDict[key] = val;
                    return true;
                }
            }
        }

        /// <summary>
        /// Lookup and removal happen under one lock, so each entry is handed to at most one caller,
        /// whether a second incoming call or the cleanup sweep.
        /// </summary>
        public Boolean TryGetAndRemoveEntry(String key, out DirectMediaB2bua entry)
        {
            lock (_syncRoot)
            {
                if (_pendingDict.TryGetValue(key, out entry))
                {
                    _pendingDict.Remove(key);
                    return true;
                }
            }
            return false;
        }

        //
        // Clean up entries that exceeded _maxEntryTime
        //
        private void CleanupTimerExpired(object sender, EventArgs e)
        {
            if (_pendingDict.Count > 0)
            {
                List<String> entriesToDelete = null;
                var now = DateTime.Now;
                lock (_syncRoot)
                {
                    foreach (var item in _pendingDict)
                    {
                        // Example: an entry created 45 s before a sweep exceeds 30 s and is
                        // removed; one created 25 s before is kept and, at the next sweep 60 s
                        // later, is 85 s old and removed.
                        if (now - item.Value.CreateTime > _maxEntryTime)
                        {
                            if (entriesToDelete == null)
                            {
                                entriesToDelete = new List<string>();
                            }
                            entriesToDelete.Add(item.Key);
                        }
                    }
                }
                // Expired keys are only collected under the lock. Each one is then taken through
                // TryGetAndRemoveEntry, so an entry claimed by a second call in the meantime is
                // skipped, and terminations start outside the lock.
                if (entriesToDelete != null)
                {
                    log.Warn("Found {0} expired direct media entries. Deleting them", entriesToDelete.Count);
                    foreach (string key in entriesToDelete)
                    {
                        DirectMediaB2bua tmp;
                        if (this.TryGetAndRemoveEntry(key, out tmp))
                        {
                            try
                            {
                                log.Info("Starting termination of expired direct media entry '{0}'", key);
                                // The bridge itself is the AsyncState, so DirectMediaTerminated
                                // can call EndTerminate on it.
                                tmp.BeginTerminate(DirectMediaTerminated, tmp);
                            }
                            catch (Exception exc)
                            {
                                log.WarnException(String.Format("Error terminating expired direct media entry {0}", key), exc);
                            }
                        }

                    }
                }
            }

            (sender as TimerItem).Start();
        }

        /// <summary>
        /// Exceptions from EndTerminate are logged here instead of escaping the timer callback.
        /// </summary>
        private void DirectMediaTerminated(IAsyncResult ar)
        {
            var castAr = ar.AsyncState as DirectMediaB2bua;
            try
            {
                castAr.EndTerminate(ar);
                log.Info("Terminated expired direct media entry");
            }
            catch (Exception exc)
            {
                log.WarnException("Error terminating expired direct media entry", exc);
            }
        }
    }
}
