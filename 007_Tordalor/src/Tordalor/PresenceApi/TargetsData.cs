/*
 * Keeps an in-memory, case-insensitive map from each presence target to its subscribing
 * notification servers, mirrors those subscriptions in a database, and tells the remote presence
 * view manager which targets to add or drop. Subscribe and unsubscribe requests update the map and
 * the database first; targets with no usable presence yet go to the view manager in one batch. A
 * 60-second timer on the shared timer wheel expires stale servers, removes targets left with none,
 * and writes refreshed expiry times back to the database. StartExpiryTimer also reloads saved
 * subscriptions from the database, so it is the call that restores state after a start.
 */
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ThreadSafeDict;
using Tordalor.Notifications;

namespace Tordalor.PresenceApi
{
    internal class TargetsData
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Interval between expiry passes. Each pass restarts the timer after it finishes, so
        /// passes do not overlap.
        /// </summary>
        static TimeSpan _expiryCheckTime = TimeSpan.FromSeconds(60.0);
        /// <summary>
        /// Keyed with OrdinalIgnoreCase, so targets that differ only in letter case share one entry
        /// and one set of servers.
        /// </summary>
        private ThreadSafeDictionary<string, TargetInfoItem> _targetInfoDict;
        private SipPR_TargetDataDB _targetDataDb;
        private TimerItem _expiryTimer;
        /// <summary>
        /// Serialises only the creation of new dictionary entries in Subscribe; updates to an
        /// existing entry do not take this lock.
        /// </summary>
        private readonly object _subscribeLock = new object();

        public PresenceApi PresenceApi { get; private set; }

        public TargetsData(PresenceApi presenceApi)
        {
            this.PresenceApi = presenceApi;
            // The database object is also handed to every TargetInfoItem created in Subscribe.
            _targetInfoDict = new ThreadSafeDictionary<string, TargetInfoItem>(StringComparer.OrdinalIgnoreCase);
            _targetDataDb = new SipPR_TargetDataDB();
        }

        public bool TryGetTargetInfoItem(string target, out TargetInfoItem targetInfoItem)
        {
            return _targetInfoDict.TryGetValue(target, out targetInfoItem);
        }

        public void StartExpiryTimer()
        {
            // The timer is started before the database reload below, so expiry passes can run
            // while the saved subscriptions are still being resubscribed.
            _expiryTimer = new TimerItem(PresenceApi.TimerWheel, _expiryCheckTime);
            _expiryTimer.Expired += new EventHandler(_expiryTimer_Expired);
            _expiryTimer.Start();
            // Expired rows are removed first, so only subscriptions still within their lifetime
            // are reloaded.
            _targetDataDb.DeleteExpiredItems(DateTime.UtcNow.Ticks);
            var mutiT = new List<TargetSubscribeInfo>();
            foreach (var dbT in _targetDataDb.GetSubscriptions())
            {
                // One minute is added to the remaining time, so a row reporting 0 minutes left is
                // resubscribed for 1 minute rather than 0, and 4 minutes left becomes 5.
                int timeOut = dbT.RemainExpiryMunutes() + 1;
                var tSI = new TargetSubscribeInfo(dbT.Target, dbT.Server, timeOut);
                mutiT.Add(tSI);
            }

            // The reload goes through MultiSubscribe, which also writes each subscription to the
            // database again and queues targets without known presence to the view manager.
            MultiSubscribe(mutiT);
        }

        public void StopExpiryTimer()
        {
            // Stopping twice, or without a prior start, does nothing.
            if (_expiryTimer != null)
            {
                _expiryTimer.Stop();
                _expiryTimer = null;
            }
        }

        private void RefreshUncommitedSubscriptionsInDb()
        {
            var dbTargets = new List<DbPR_TargetData>();
            // Keys are copied to an array so the loop does not enumerate a live collection. The
            // TryGetValue re-check skips targets removed after the copy.
            foreach (string target in _targetInfoDict.Keys.ToArray())
            {
                TargetInfoItem tInfo;
                if( _targetInfoDict.TryGetValue(target, out tInfo) )
                {
                    foreach (string notifServer in tInfo.NotifServers.Keys.ToArray())
                    {
                        ServerInfo sInfo;
                        long expiryTicks;
                        // Only servers whose GetRefreshExpiryTime returns true contribute a row,
                        // carrying the expiry ticks it reports.
                        if (tInfo.NotifServers.TryGetValue(notifServer, out sInfo) && sInfo.GetRefreshExpiryTime(out expiryTicks))
                        {
                            dbTargets.Add(new DbPR_TargetData(target, notifServer, expiryTicks));
                        }
                    }
                }
            }

            if (dbTargets.Count > 0)
            {
                // Expiry times are written in one batch that updates only the expiry column. No
                // call is made when no server reported a refresh.
                _targetDataDb.UpdateMultiExpiryOnly(dbTargets);
            }

            // Runs on every pass, even when nothing was collected above.
            _targetDataDb.ExpireSubscriptions();
        }

        //  Release on-demand subscriptions after TTL (expire time) for heartbeat not received
        private void _expiryTimer_Expired(object sender, EventArgs e)
        {
            var expiryTimer = sender as TimerItem;
            try
            {
                // Stale servers are expired before refreshed times are written, so the database
                // update only sees servers that survived this pass.
                ExpireTargets();
                RefreshUncommitedSubscriptionsInDb();
            }
            finally
            {
                // The restart sits in finally, so an exception in either step does not stop later
                // expiry passes.
                expiryTimer.Start();
            }
        }

        public void Delete(string target)
        {
            // Only the in-memory entry is removed. The database rows and the view manager's
            // targets are not touched here.
            if (_targetInfoDict.Remove(target))
            {
                log.Info("Deleted target '{0}'", target);
            }
            else
            {
                log.Info("Delete request for non-existent target '{0}'", target);
            }
        }

        /// <summary>
        /// Reads presence without creating subscriptions or database rows. Only targets whose
        /// presence is already known appear in the returned array.
        /// </summary>
        public TargetPresenceElement[] GetPresenceQuery(IEnumerable<TargetSubscribeInfo> getPresenceRequests, UserRequest userReq)
        {
            List<string> newTargets = new List<string>();
            List<TargetPresenceElement> presenceList = new List<TargetPresenceElement>();

            foreach (var subscribeRequest in getPresenceRequests)
            {
                var tgtPresence = GetPresenceState(subscribeRequest.Target);
                if (tgtPresence != null)
                {
                    var pElm = new TargetPresenceElement();
                    presenceList.Add(pElm);
                    pElm.Target = subscribeRequest.Target;
                    pElm.Availability = tgtPresence.PresenceAvailability.ToString();
                    pElm.ActivityToken = tgtPresence.ActivityToken;
                }
                else
                {
                    // Targets with no entry, or whose availability is still None, are gathered for
                    // a single on-demand lookup.
                    newTargets.Add(subscribeRequest.Target);
                }
            }

            // dynamically add on-demand targets
            if (newTargets.Count > 0)
            {
                try
                {
                    // Any exception from the lookup is logged and swallowed, so the caller still
                    // gets the presence that was already known.
                    PresenceApi.RemotePresenceViewMgr.GetPresence(newTargets, userReq);
                }
                catch (Exception ex)
                {
                    log.WarnException("GetPresenceQuery failed. ", ex);
                }
            }

            return presenceList.ToArray();
        }

        ///<summary>
        /// Add target subscription requests
        /// RemotePresenceView targets are expired via the Expiry Timer. After expiry of the added targets the targets are
        /// resubscribed to obtain presence.
        ///</summary>
        public TargetPresenceElement[] MultiSubscribe(IEnumerable<TargetSubscribeInfo> subscribeRequests)
        {
            List<string> newTargets = new List<string>();
            List<TargetPresenceElement> presenceList = new List<TargetPresenceElement>();

            foreach (var subscribeRequest in subscribeRequests)
            {
                // Each request is saved to the database before the in-memory update, including
                // targets that are already subscribed.
                DbPR_TargetData dbTarget = new DbPR_TargetData(subscribeRequest);
                _targetDataDb.AddSubscription(dbTarget);
                var tgtPresence = Subscribe(subscribeRequest);
                if (tgtPresence != null)
                {
                    var pElm = new TargetPresenceElement();
                    presenceList.Add(pElm);
                    pElm.Target = subscribeRequest.Target;
                    pElm.Availability = tgtPresence.PresenceAvailability.ToString();
                    pElm.ActivityToken = tgtPresence.ActivityToken;
                }
                else
                {
                    // This includes existing targets whose availability is still None, so they are
                    // passed to AddTargets again.
                    newTargets.Add(subscribeRequest.Target);
                }
            }

            // dynamically add on-demand targets
            if (newTargets.Count > 0)
            {
                // Unlike GetPresenceQuery, an exception from AddTargets is not caught here.
                PresenceApi.RemotePresenceViewMgr.AddTargets(newTargets);
            }

            return presenceList.ToArray();
        }

        /// <param name="unsubscribeRequest">Target Notification URL mapping
        /// For the same Target there could exist multiple IMPS server bond together in a farm.</param>
        public void MultiUsubscribe(IEnumerable<TargetSubscribeInfo> unsubscribeRequest)
        {
            List<string> targetsToRemove = new List<string>();
            foreach (var request in unsubscribeRequest)
            {
                // Unsubscribe returns true only when this request removed the target's last
                // server.
                if (Unsubscribe(request))
                {
                    targetsToRemove.Add(request.Target);
                }
                // The row for this target and server is deleted whether or not the in-memory
                // removal succeeded.
                _targetDataDb.DeleteTargetByServer(request.Target, request.NotifUrl);
            }

            // dynamically delete on-demand priority targets
            if (targetsToRemove.Count > 0)
            {
                // Targets with no servers left are dropped from the presence view and then have
                // all their remaining database rows deleted.
                PresenceApi.RemotePresenceViewMgr.RemoveTargets(targetsToRemove);
                _targetDataDb.DeleteListOfTargets(targetsToRemove);
            }
        }

        private bool Unsubscribe(TargetSubscribeInfo unsubscribeRequest)
        {
            string target = unsubscribeRequest.Target;
            string notifServer = unsubscribeRequest.NotifUrl;
            log.Debug("Unsubscribe request for '{0}', server: '{1}'", target, notifServer);
            bool unsubscribeTarget = false;
            TargetInfoItem targetInfoItem = null;
            if (_targetInfoDict.TryGetValue(target, out targetInfoItem))
            {
                // RemoveServer returning false means this server was not subscribed to the target,
                // and nothing changes.
                if (targetInfoItem.RemoveServer(notifServer))
                {
                    int serversCount = targetInfoItem.NotifServersCount;
                    if (serversCount == 0)
                    {
                        log.Info("Deleted target '{0}' from last server: '{1}'. Unsubscribing target",
                            target, notifServer);
                        // The target stays in the dictionary with zero servers. The caller removes
                        // it from the view and the database.
                        unsubscribeTarget = true;
                    }
                    else
                    {
                        log.Info("Deleted target '{0}' from server: '{1}'. Target still subscribed from {2} servers",
                            target, notifServer, serversCount);
                    }
                }
                else
                {
                    log.Info("Got unsubscribe request for target '{0}' from server '{1}', but subscription not found",
                        target, notifServer);
                }
            }
            else
            {
                log.Info("Ignoring unsubscribe request for non subscribed target '{0}'",
                    target);
            }

            return unsubscribeTarget;
        }

        /// <summary>
        /// Returns null for both an unknown target and a known target whose availability is still
        /// None, so callers treat both as presence not yet available.
        /// </summary>
        private TargetPresence GetPresenceState(string target)
        {
            TargetInfoItem targetInfoItem = null;
            _targetInfoDict.TryGetValue(target, out targetInfoItem);
            if (targetInfoItem != null)
            {
                if (targetInfoItem.TargetPresence.PresenceAvailability != PresenceAvailability.None)
                {
                    return targetInfoItem.TargetPresence;
                }
                return null;
            }
            return null;
        }

        private TargetPresence Subscribe(TargetSubscribeInfo subscribeRequest)
        {
            string target = subscribeRequest.Target;
            string notifServer = subscribeRequest.NotifUrl;
            int expireMinutes = subscribeRequest.Expires;

            log.Debug("Subscribe request for '{0}', server: '{1}', expire minutes: {2}",
                target, notifServer, expireMinutes);
            TargetInfoItem targetInfoItem = null;
            // First lookup without the lock, so repeat subscriptions to a known target avoid
            // contention.
            _targetInfoDict.TryGetValue(target, out targetInfoItem);
            if (targetInfoItem != null)
            {
                targetInfoItem.AddOrUpdateServer(notifServer, expireMinutes);
                log.Debug("Target '{0}' found. Adding/updating server: '{1}', expire minutes: {2}",
                    target, notifServer, expireMinutes);

                if (targetInfoItem.TargetPresence.PresenceAvailability != PresenceAvailability.None)
                {
                    return targetInfoItem.TargetPresence;
                }
                return null;
            }

            // Double-checked creation: a second thread that also missed the first lookup finds the
            // entry here and only adds its server, so only one TargetInfoItem is created per
            // target.
            lock (_subscribeLock)
            {
                if (!_targetInfoDict.TryGetValue(target, out targetInfoItem))
                {
                    targetInfoItem = new TargetInfoItem(target, _targetDataDb);
                    targetInfoItem.AddOrUpdateServer(notifServer, expireMinutes);
                    _targetInfoDict[target] = targetInfoItem;
                }
                else
                {
                    targetInfoItem.AddOrUpdateServer(notifServer, expireMinutes);
                }
            }
            // This message is logged even when another thread created the entry in the meantime.
            log.Info("Target '{0}' not found. Adding/updating server: '{1}', expire minutes: {2}",
                target, notifServer, expireMinutes);

            // A new or just-created target has no presence yet, so MultiSubscribe queues it for
            // the view manager.
            return null;
        }

        public void ExpireTargets()
        {
            List<string> expireTargets = new List<string>();
            foreach (string target in _targetInfoDict.Keys.ToArray())
            {
                TargetInfoItem targetInfoItem;
                if (_targetInfoDict.TryGetValue(target, out targetInfoItem))
                {
                    // ExpireServers drops that target's stale servers. A target left with none is
                    // deleted from the database and collected for removal from the view.
                    targetInfoItem.ExpireServers();
                    if (targetInfoItem.NotifServersCount == 0)
                    {
                        expireTargets.Add(target);
                        log.Info("Expired last subscription of '{0}'. Deleting target", target);
                        // delete it from db
                        _targetDataDb.DeleteTarget(target);
                    }
                }
            }
            // The dictionary entry itself is not removed here.
            if (expireTargets.Count > 0)
            {
                try
                {
                    // A failure in the view manager is only logged, so the timer handler still
                    // goes on to refresh the database.
                    PresenceApi.RemotePresenceViewMgr.RemoveTargets(expireTargets);
                }
                catch (Exception ex)
                {
                    log.WarnException("Error unsubscribing targets", ex);
                }
            }
        }

        /// <summary>
        /// Builds a diagnostic snapshot of every known target's presence and subscription state
        /// from a copy of the keys. Targets removed after the copy are skipped.
        /// </summary>
        public DbgTargetPresenceItem[] DbgGetAllTargetPresenceInfo()
        {
            string[] targets = _targetInfoDict.Keys.ToArray();
            List<DbgTargetPresenceItem> debugItems = new List<DbgTargetPresenceItem>(targets.Length);
            foreach (var target in targets)
            {
                TargetInfoItem targetInfoItem;
                if (TryGetTargetInfoItem(target, out targetInfoItem))
                {
                    DbgTargetPresenceItem dbgItem = new DbgTargetPresenceItem();
                    dbgItem.Target = target;
                    dbgItem.PresenceState = targetInfoItem.TargetPresence.PresenceAvailability.ToString();
                    dbgItem.ActivityToken = targetInfoItem.TargetPresence.ActivityToken;
                    // Times are formatted as 24-hour HH:mm:ss with no date, so entries from
                    // different days look the same.
                    dbgItem.UpdateTime = targetInfoItem.TargetPresence.UpdateTime.ToString("HH:mm:ss");
                    dbgItem.SubscriptionState = targetInfoItem.SubscriptionState.ToString();
                    dbgItem.SubscriptionStateTime = targetInfoItem.StateChangeTime.ToString("HH:mm:ss");
                    debugItems.Add(dbgItem);
                }
            }

            return debugItems.ToArray();
        }
    }
}
