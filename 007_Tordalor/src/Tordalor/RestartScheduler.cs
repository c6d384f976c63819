using System;
using System.Collections.Generic;
using System.Threading;
using NLog;
using System.Security.Authentication;

namespace Tordalor
{
    /// <summary>
    /// Holds servers reported as not responding. A repeating timer raises RestartEventHandler for
    /// each one, rotating the starting item between rounds. An item stays until RemoveItem, or
    /// until 60 minutes after it was first added.
    /// </summary>
    class RestartScheduler
    {
        private static Logger log = LogManager.GetCurrentClassLogger();        
        private int _intervalMs;
        private Dictionary<string, long> _restartItems;
        private Timer _restartTimer;
        private object _syncRoot;
        // added _serverUp event to prevent all restart threads from restarting at the same time
        private ManualResetEvent _serverUp;  
        // we pick first item to restart based on the index this int points to
        private int _itemIndexStart;
        private bool _timerArmed;
        // Only one TimerExpired caller is allowed to run at a time. Any others just quit
        // We put this flag in the timer object because it's shared between all the items in the list
        AutoResetEvent _timerCanRun;
        // We don't retry an item more than this. We should really reset the entire list instead, since
        // we have some real weird bugs emitting huge retry lists
        private static long _maxRetryTimeTicks = TimeSpan.FromMinutes(60).Ticks;

        public event EventHandler<RestartEventArgs> RestartEventHandler;

        /// <summary>
        /// Returns to idle: timer stopped, rotation reset, and both events set, so the next round
        /// and the next first-item wait do not block.
        /// </summary>
        private void Init()
        {
            _itemIndexStart = 0;
            _serverUp.Set();
            _timerArmed = false;
            _restartTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _timerCanRun.Set();
        }

        public RestartScheduler(int intervalSeconds)
        {
            // Used as both due time and period, e.g. 30 seconds gives a tick every 30000 ms.
            _intervalMs = intervalSeconds * 1000;
            _restartItems = new Dictionary<string, long>();
            // Created disarmed. The first AddItem arms it.
            _restartTimer = new Timer(TimerExpired, null, Timeout.Infinite, Timeout.Infinite);
            _syncRoot = new object();
            _serverUp = new ManualResetEvent(true);
            _timerCanRun = new AutoResetEvent(true);
            Init();
        }

        public void Stop()
        {
            _restartTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void TimerExpired(object timer)
        {
            if (_timerCanRun.WaitOne(0))
            {
                try
                {
                    TimerExpiredWork(timer);
                }
                catch (Exception ex)
                {
                    log.ErrorException("Restart round failed", ex);
                }
                finally
                {
                    _timerCanRun.Set();
                }
            }
            else
            {
                log.Debug("Timer already running. Exiting");
                return;
            }
        }

        private void TimerExpiredWork(object timer)
        {
            List<string> keys;
            lock (_syncRoot)
            {
                // A snapshot lets handlers, AddItem and RemoveItem change the dictionary during
                // the round.
                keys = new List<string>(_restartItems.Keys);
            }

            

            if (keys.Count != 0)
            {
                // restart timer only handles restarting FE servers now. it restarts b2b and mediationbypass handles
                // restarting FS.
                for (int i = 0; i < keys.Count; i++)
                {
                    // Example: with 3 keys and _itemIndexStart 2, items are visited in the order
                    // 2, 0, 1.
                    int idx = i + _itemIndexStart;
                    if (idx >= keys.Count)
                    {
                        idx = idx % keys.Count;
                    }

                    string val = keys[idx];
                    
                    // Check if we reached max retry time for the item. If so, remove for it and continue to the next item
                    lock (_syncRoot)
                    {
                        long itemTime;
                        long nowTicks = DateTime.UtcNow.Ticks;
                        // The item may have been removed since the snapshot was taken.
                        if (_restartItems.TryGetValue(val, out itemTime))
                        {
                            // Age counts from the first AddItem, because repeat reports keep the
                            // original time. Example: an item added at 10:00 is dropped on the
                            // first round after 11:00.
                            if ((nowTicks - itemTime) > _maxRetryTimeTicks)
                            {
                                log.Info("Removing '{0}' from retry list after max retry time expired", val);
                                _restartItems.Remove(val);
                                continue;
                            }
                        }
                        else
                        {
                            log.Warn("Cannot find '{0}' in restart list ??", val);
                            continue;
                        }
                    }

                    // The handler runs synchronously on the timer thread. The 100 ms sleep spaces
                    // out consecutive restarts.
                    if (RestartEventHandler != null)
                    {                        
                        log.Info("Calling restart event handler for '{0}'", val);
                        RestartEventHandler(this, new RestartEventArgs(val));
                        Thread.Sleep(100);
                    }

                    // we wait max 30 seconds minutes for first item to be restarted. If it didn't, probably something is wrong 
                    // with networking/switch/server, so we abort
                    if (i == 0)
                    {
                        // Every AddItem resets _serverUp and every RemoveItem sets it, so this
                        // waits for any item to come back, not necessarily the first. If the first
                        // item was just dropped for age, no wait happens.
                        log.Info("Waiting up to 30 seconds for first restart");
                        if (!_serverUp.WaitOne(30000)) // 30 seconds for the miracle to occur...
                        {
                            log.Info("Server still down. Aborting other restarts for now");
                            break;
                        }
                    }

                }

                // The start index moves by one each round and wraps at the snapshot count, so one
                // server that keeps timing out cannot hold back the rest.
                lock (_syncRoot)
                {
                    // advance index by 1 this we don't start from the same index next time
                    if (++_itemIndexStart >= keys.Count)
                    {
                        _itemIndexStart = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Keep track of ocs servers that don't respond.
        /// This function is called when we sense that an FE just went down or created a certificate validation problem.
        /// </summary>
        /// <param name="item"></param>
        public void AddItem(string item)
        {
            // Stays 0 only when the item is new, which selects the log message below.
            long val = 0;
            lock (_syncRoot)
            {
                // A report marks servers as down, so the next first-item wait blocks until some
                // RemoveItem.
                _serverUp.Reset();

                if (!_restartItems.TryGetValue(item, out val))
                {
                    // A repeat report keeps the first timestamp.
                    _restartItems[item] = DateTime.UtcNow.Ticks;
                }
                                

                // start timer if timer is not armed (i.e. not running and triggering events)
                if (!_timerArmed)
                {
                    // Armed once per busy period, so later AddItem calls do not push the next tick
                    // back.
                    _timerArmed = true;
                    _restartTimer.Change(_intervalMs, _intervalMs);
                }
            }

            if (val == 0)
            {
                log.Info("Added '{0}' to restart list", item);
            }
            else
            {
                var time = new DateTime(val, DateTimeKind.Utc);
                log.Info("Not added '{0}' to restart list, already there since {1}", item, time.ToLocalTime());
            }
        }

        /// <summary>
        /// The item has been restarted, remove it from list. 
        /// </summary>
        /// <param name="item"></param>
        public void RemoveItem(string item)
        {
            lock (_syncRoot)
            {
                // Set even when the item was not listed. Removing the last item returns the
                // scheduler to idle.
                _serverUp.Set();
                _restartItems.Remove(item);
                if (_restartItems.Count == 0)
                {
                    Init(); // re-init all the flags. We don't lose anything this way (i.e. we won't immediately restart anything)
                    log.Info("Stopped restart timer");
                }
            }
        }
    }

    public class RestartEventArgs : EventArgs
    {
        private string _restartItem;
        internal RestartEventArgs( string restartItem )
        {
            _restartItem = restartItem;
        }

        public string RestartItem => _restartItem;
    }

}
