/*
 * Holds the in-memory state for one presence target: the notification servers subscribed to it,
 * each with its own expiry, plus the target's last presence and subscription state.
 * AddOrUpdateServer adds or refreshes servers and RemoveServer removes them. ExpireServers drops
 * servers once their expiry passes and also deletes the matching row from the shared subscription
 * database. Server names are compared case-insensitively.
 */
using Microsoft.Rtc.Collaboration.Presence;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreadSafeDict;
using Tordalor.Notifications;
using NLog;

namespace Tordalor.PresenceApi
{
    internal class TargetInfoItem
    {
        static NLog.Logger log = LogManager.GetCurrentClassLogger();
        private ThreadSafeDictionary<string, ServerInfo> _notifServers;
        private SipPR_TargetDataDB _targetDataDb;

        public TargetPresence TargetPresence { get; private set; }
        public string Target { get; private set; }

        public RemotePresentitySubscriptionState SubscriptionState { get; private set; }
        public ThreadSafeDictionary<string, ServerInfo> NotifServers
        {
            get
            {
                return _notifServers;
            }
        }
        public DateTime StateChangeTime { get; private set; }

        public TargetInfoItem(string target, SipPR_TargetDataDB targetDataDb)
        {
            Target = target;
            _notifServers = new ThreadSafeDictionary<string, ServerInfo>(StringComparer.OrdinalIgnoreCase);
            // Starts at availability None, which TargetsData treats as presence not yet known.
            TargetPresence = new TargetPresence(PresenceAvailability.None, null);
            _targetDataDb = targetDataDb;
        }

        /// <summary>
        /// An existing server keeps its entry and has its expiry refreshed; an unknown server gets
        /// a new ServerInfo built from the same minute count.
        /// </summary>
        public void AddOrUpdateServer(string notifServer, int expireMinutes)
        {
            ServerInfo info;
            if (_notifServers.TryGetValue(notifServer, out info))
            {
                info.Refresh(expireMinutes);
            }
            else
            {
                info = new ServerInfo(expireMinutes);
                _notifServers.Add(notifServer, info);
            }
        }

        public bool RemoveServer(string notiServer)
        {
            return _notifServers.Remove(notiServer);
        }

        public void ExpireServers()
        {
            // NotifServers.Keys is not "safe enumeratable" as there is no snapshot in
            // its indexer, so I do "copy-safe enumaeration" here
            DateTime utcNow = DateTime.UtcNow;
            foreach (var notifSvr in _notifServers.Keys.ToArray())
            {
                ServerInfo si;
                // The entry is looked up again because it may have been removed after the key
                // snapshot was taken. Every server is measured against the single utcNow read
                // above.
                if (_notifServers.TryGetValue(notifSvr, out si) && si.ExpireTimeUtc < utcNow)
                {
                    // The database row is deleted before the in-memory entry is removed.
                    _targetDataDb.DeleteTargetByServer(Target, notifSvr);
                    _notifServers.Remove(notifSvr);
                    int serverCount = _notifServers.Count;
                    if (serverCount > 0)
                    {
                        log.Info("Target '{0}' removed expired server '{1}', {2} remaining",
                            Target, notifSvr, serverCount);
                    }
                    else
                    {
                        log.Info("Target '{0}' removed last server '{1}'",
                            Target, notifSvr);
                    }
                }
            }
        }

        public int NotifServersCount
        {
            get { return _notifServers.Count; }
        }

        public string[] GetNotifServers()
        {
            return _notifServers.Keys.ToArray();
        }

        public void UpdatePresenceState(RemotePresentitySubscriptionState state)
        {
            SubscriptionState = state;
            // Records local time, unlike the UTC times used for server expiry.
            StateChangeTime = DateTime.Now;
        }
    }
}
