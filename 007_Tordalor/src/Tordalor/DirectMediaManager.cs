/*
 * Holds pending DirectMediaEntry objects keyed by call UUID, with every dictionary access guarded
 * by one lock. AddEntry stores an entry and starts its expiry timer. TryGetAndRemoveEntry takes it
 * out again and stops that timer; entries also call it on expiry and cleanup. The two Set methods
 * route a later non-direct call to the entry with the same key and log when no entry matches.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;

namespace Tordalor {
    using NLog;

    public class DirectMediaManager {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Dictionary<string, DirectMediaEntry> _pendingCalls;
        private object _syncRoot = new object();
        public TimerWheel TimerWheel { get; private set; }

        public DirectMediaManager() {
            _pendingCalls = new Dictionary<string, DirectMediaEntry>();
            // Every manager uses the one timer wheel exposed by GlobalTimerWheel.
            TimerWheel = GlobalTimerWheel.Instance.TmrWheel;
        }

        public bool TryGetAndRemoveEntry(string key, out DirectMediaEntry entry) {
            lock (_syncRoot) {
                if (_pendingCalls.TryGetValue(key, out entry)) {
                    _pendingCalls.Remove(key);
                    // The timer is stopped inside the lock, so a removed entry cannot expire
                    // afterwards.
                    entry.StopTimer();
                    return true;
                }

                entry = null;
                return false;
            }
        }

        public void AddEntry(DirectMediaEntry entry) {
            lock (_syncRoot) {
                try {
                    // Dictionary.Add throws ArgumentException on a duplicate key, and
                    // ArgumentNullException, a subclass, on a null key. Both are caught and the
                    // stored entry is kept.
                    _pendingCalls.Add(entry.CallUuid, entry);
                } catch (ArgumentException e) {
                    log.WarnException(string.Format("Direct media duplicate key '{0}' error", entry.CallUuid), e);
                }
                
                // This runs whether or not the entry was stored.
                entry.StartTimer();
            }
        }

        public void SetFsInNonDirectMediaCall(string key, AudioVideoCall nonDirectCall) {
            lock (_syncRoot) {
                DirectMediaEntry entry;
                if (_pendingCalls.TryGetValue(key, out entry)) {
                    entry.SetFsInNonDirectMediaCall(nonDirectCall);
                } else {
                    // No entry means it expired or was already removed.
                    log.Debug("Failed to find matching direct media entry '{0}'. FS should cancel call", key);
                }
            }
        }

        public void SetOcsInNonDirectMediaCall(string key, AudioVideoCall nonDirectCall) {
            lock (_syncRoot) {
                DirectMediaEntry entry;
                if (_pendingCalls.TryGetValue(key, out entry)) {
                    entry.SetOcsIncomingNonDirectMediaCall(nonDirectCall);
                } else {
                    log.Error("Failed to find matching direct media entry '{0}'", key);
                }
            }
        }
    }
}
