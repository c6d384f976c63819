/*
 * Keeps the process-wide store of FreeSWITCH subscriptions and a per-URI presence cache, guarded
 * by one static lock. Subscriptions are keyed by user plus raw target and expired by tick
 * comparison. Queries derive raw targets per resolved URI, targets unique to an owner, and entries
 * whose expiry needs writing to the database. CachedPresence records the last availability and
 * activity per target, the RFC 4235 dialog state derived through FsPresence, and a validity
 * deadline. RemoveTerminatedAndGetStuckEntries uses that deadline to drop terminated entries and
 * report targets that never got a notification.
 */
using System;
using System.Linq;
using System.Web;
using System.Collections.Generic;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

using FreeSwitchSocket;

using NLog;

namespace Tordalor.Blf
{
    /// <summary>
    /// MaxPresenceValidTimeUtc acts as a cleanup deadline. DateTime.MaxValue keeps an entry
    /// indefinitely; a finite time makes it eligible for RemoveTerminatedAndGetStuckEntries once
    /// passed.
    /// </summary>
    public class CachedPresence
    {
        /// <summary>
        /// Both timespans are read from configuration once, at type initialisation.
        /// </summary>
        private static TimeSpan _maxNonSubscribedTimespan = TimeSpan.FromSeconds(AppConfig.Instance.GeneralConfig.recoveryMaxNonSubscribedTargetSecs);

        private static TimeSpan _maxTerminatedKeepTimespan = TimeSpan.FromSeconds(AppConfig.Instance.GeneralConfig.subscribeTerminatedKeepSecs);
        private PresenceAvailability _availability;
        private string _activityToken;
        private RemotePresentitySubscriptionState _subscriptionState;
        private DateTime _maxPresenceValidTimeUtc;
        private Rfc4235DialogState _dialogState;
        private bool _notificationEverReceived;

        public PresenceAvailability Availability
        {
            get { return _availability; }
        }

        public string ActivityToken
        {
            get { return _activityToken; }
        }

        public RemotePresentitySubscriptionState SubscriptionState
        {
            get { return _subscriptionState; }
        }

        /// <summary>
        /// UTC Time, to void for SubscriptionState = Active, so that Idle fetch can renew notifications after tordalor has been restarted
        /// </summary>
        public DateTime MaxPresenceValidTimeUtc
        {
            get { return _maxPresenceValidTimeUtc; }
        }

        public Rfc4235DialogState DialogState
        {
            get { return _dialogState; }
        }

        public bool NotificationEverReceived
        {
            get { return _notificationEverReceived; }
        }

        // sync round has to be part of object as well, so that remove and set are atomical
        private object _syncRoot = new object();

        /// <summary>
        /// A new entry has no notification yet and gets a finite deadline. If no update or Active
        /// state arrives before it, the entry is reported as stuck.
        /// </summary>
        public CachedPresence()
        {
            _availability = PresenceAvailability.None;
            _subscriptionState = default(RemotePresentitySubscriptionState);

            _maxPresenceValidTimeUtc = DateTime.UtcNow + _maxNonSubscribedTimespan;

            _dialogState = Rfc4235DialogState.None;
            _notificationEverReceived = false;
        }

        /// <summary>
        /// Stores the new presence and returns, through newDialogState, the dialog state only when
        /// it changed. For example, Busy/on-the-phone after Online gives Confirmed, and a repeat of
        /// the same state gives None.
        /// </summary>
        public void Update(
            PresenceAvailability availability,
            string activityToken,
            out Rfc4235DialogState newDialogState)
        {
            // Computed before taking the lock because it depends only on the arguments.
            Rfc4235DialogState newDialogState2 = FsPresence.GetRfc4235DialogPresenceState(availability, activityToken);

            lock (_syncRoot)
            {
                _notificationEverReceived = true;

                this._availability = availability;
                this._activityToken = activityToken;

                // Any received notification makes the entry permanent for cleanup purposes,
                // whatever its subscription state.
                _maxPresenceValidTimeUtc = DateTime.MaxValue;

                if (newDialogState2 == _dialogState)
                {
                    newDialogState = Rfc4235DialogState.None;
                }
                else
                {
                    _dialogState = newDialogState2;
                    newDialogState = newDialogState2;
                }
            }
        }

        /// <summary>
        /// Active clears the deadline. Every other state restarts the non-subscribed window from
        /// now.
        /// </summary>
        public void UpdateState(RemotePresentitySubscriptionState state)
        {
            this._subscriptionState = state;

            if (state == RemotePresentitySubscriptionState.Active)
            {
                _maxPresenceValidTimeUtc = DateTime.MaxValue;
                return;
            }
            _maxPresenceValidTimeUtc = DateTime.UtcNow + _maxNonSubscribedTimespan;
        }

        /// <summary>
        /// Gives a terminated entry a shorter or longer keep window, depending on configuration,
        /// before cleanup removes it.
        /// </summary>
        public void SetTerminatedExpirationTime()
        {
            _maxPresenceValidTimeUtc = DateTime.UtcNow + _maxTerminatedKeepTimespan;
        }
    }

    /// <summary>
    /// Singleton for subscribe target data shared by subscribe worker thread and
    /// SIP callback threads. Also contains presence cache.
    /// </summary>
    public sealed class GlobalSubscribeData
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Volatile so the double-checked read in Instance sees a fully constructed object.
        /// </summary>
        private static volatile GlobalSubscribeData _instance = null;
        /// <summary>
        /// One static lock guards instance creation and every access to both dictionaries, so all
        /// operations on the store are serialised.
        /// </summary>
        private static object _syncRoot = new Object();

        /// <summary>
        /// Keyed by MakeKey(fsUser, rawTarget) with the default, case-sensitive string comparison.
        /// </summary>
        private Dictionary<string, SubscribeData> _allSubscribeDict;

        // key is resolvedUri, should not be diferencet from sip uri
        private Dictionary<string, CachedPresence> _presenceCache;

        private GlobalSubscribeData() 
        {
            _allSubscribeDict = new Dictionary<string, SubscribeData>();

            // Unlike the subscription dictionary, cache lookups ignore case.
            _presenceCache = new Dictionary<string, CachedPresence>(
                StringComparer.OrdinalIgnoreCase);
        }

        public static GlobalSubscribeData Instance
        {
            get 
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new GlobalSubscribeData();
                        }
                    }
                }
                return _instance;
            }
        }

        public void ClearAll()
        {
            lock (_syncRoot)
            {
                _allSubscribeDict.Clear();
                _presenceCache.Clear();
            }
        }

        //////////////////////////////////////////////////////////////////////
        private static string MakeKey(string fsUser, string rawTarget)
        {
            // For example, fsUser "sip:a@x" and rawTarget "b@y" give "sip:a@x:b@y". The key is
            // built by simple concatenation, with no escaping.
            return fsUser + ":" + rawTarget;
        }

        /// <summary>
        /// Replaces any existing entry with the same user and raw target; the new object fully
        /// replaces the old one.
        /// </summary>
        public void SaveSubscription(SubscribeData subscription)
        {
            // called when:
            // - subscribe message newly received from FS
            // - restoring subscription list from db

            string key = MakeKey(subscription.FsUser, subscription.RawTarget);

            lock (_syncRoot)
            {
                _allSubscribeDict[key] = subscription;
            }
        }

        public bool TryGetSubscription(string fsUser, string rawTarget, out SubscribeData subscribeData)
        {
            string key = MakeKey(fsUser, rawTarget);

            lock (_syncRoot)
            {
                if (_allSubscribeDict.TryGetValue(key, out subscribeData))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Fills in a missing owner and hands the subscription to that owner's user endpoint. The
        /// subscription is not stored in the dictionary here.
        /// </summary>
        public void HandleNewSubscriptionRequest(SubscribeData subscription)
        {
            string owner_uri = subscription.OwnerUri;
            if (string.IsNullOrEmpty(subscription.OwnerUri))
            {
                // presence query must be sent to correct domain to trigger
                // TordalorSipEndpoint.HandlePresenceCallback
                string sipUser;
                // Adds the sip: scheme so FixSipDomain receives a full SIP URI whether or not
                // FsUser already has one.
                if (!subscription.FsUser.StartsWith("sip:"))
                {
                    sipUser = "sip:" + subscription.FsUser;
                }
                else
                {
                    sipUser = subscription.FsUser;
                }
                subscription.OwnerUri = FreeSwitchEndpoint.FixSipDomain(sipUser);
                // An empty result from FixSipDomain means the domain is not handled here, so the
                // subscription is dropped after logging.
                if (string.IsNullOrEmpty(subscription.OwnerUri))
                {
                    // external target to be ignored:
                    log.Warn("Illegal subscription OwenUri '{0}' ", owner_uri);
                    return;
                }
            }

            TordalorUserEndpoint ep;

            // Without a registered endpoint for the owner, the request is dropped after a warning.
            if (!TordalorUserEndpointDict.Instance.TryGetValue(subscription.OwnerUri, out ep))
            {
                log.Warn("Didn't find user endpoint '{0}' from notif subscription", subscription.OwnerUri);
                return;
            }
            ep.AddRemotePresenceSubscription(subscription);
        }

        /// <summary>
        /// Removes every subscription whose expiry is before now, including entries stored with 0
        /// ticks by an expire-now probe.
        /// </summary>
        public void ExpireSubscriptions() 
        {
            // expire
            long expireUtcTicks = DateTime.UtcNow.Ticks;

            lock (_syncRoot)
            {
                // Keys are copied with ToArray first because removing from a Dictionary while
                // enumerating it throws.
                foreach (string key in _allSubscribeDict.Where(
                    x => x.Value.ExpiryUtcTicks < expireUtcTicks)
                    .Select(x => x.Key)
                    .ToArray())
                {
                    _allSubscribeDict.Remove(key);
                }
            }
        }


        //////////////////////////////////////////////////////////////////////
        public string[] GetRawTargetsFromResolvedUri(string resolvedUri)
        {
            List<string> results = new List<string>();

            lock (_syncRoot)
            {
                // Grouping by RawTarget removes duplicates. Several users subscribing to the same
                // raw target yield it once, and URI comparison ignores case.
                foreach (var uriGroup in _allSubscribeDict.Values
                    .Where(entry => resolvedUri.Equals(entry.ResolvedUri,
                        StringComparison.CurrentCultureIgnoreCase))
                    .GroupBy(entry => entry.RawTarget))
                {
                    results.Add(uriGroup.Key);
                }
            }

            return results.ToArray();
        }


        /// <summary>
        /// Returns the resolved URIs this owner subscribes to that no other owner also subscribes
        /// to. For example, A on X and Y plus B on Y returns only X for A.
        /// </summary>
        public string[] GetOwnerUniqueTargets(string ownerUri)
        {
            lock (_syncRoot)
            {
                Dictionary<string, int> knownFsTargets = new Dictionary<string, int>();
                foreach (var x in _allSubscribeDict.Values)
                {
                    // Owner comparison is exact and case-sensitive; entries without a resolved URI
                    // are skipped in both passes.
                    if (x.OwnerUri == ownerUri &&
                        !string.IsNullOrEmpty(x.ResolvedUri))
                    {
                        // potential 'self' subscribe => single-sip-subscribe
                        knownFsTargets[x.ResolvedUri] = 0;
                    }
                }
                // remove targets too
                foreach(var x in _allSubscribeDict.Values)
                {
                    // Any other owner's subscription to the same resolved URI drops it from the
                    // result.
                    if(!string.IsNullOrEmpty(x.ResolvedUri) &&
                        knownFsTargets.ContainsKey(x.ResolvedUri) &&
                        x.OwnerUri != ownerUri)
                    {
                        knownFsTargets.Remove(x.ResolvedUri);
                    }
                }

                return knownFsTargets.Keys.ToArray();
            }
        }

        // called from TordalorLync sipRemovePresenceSubscriber()
        public void DeleteAllUserSubscriptions(string ownerUri)
        {
            // Removes every entry owned by this URI; the presence cache is left untouched.
            lock (_syncRoot)
            {
                foreach (string key in _allSubscribeDict.Where(
                    x => x.Value.OwnerUri == ownerUri)
                    .Select(x => x.Key)
                    .ToArray())
                {
                    _allSubscribeDict.Remove(key);
                }
            }
        }

        //////////////////////////////////////////////////////////////////////

        public List<SubscribeData> GetUncommittedExpirySubscriptions()
        {
            // Returns the same SubscribeData instances, not copies. The UpdateDbExpiryNeeded flag
            // is not cleared here.
            List<SubscribeData> updatedTargets = new List<SubscribeData>();

            lock (_syncRoot)
            {
                foreach (SubscribeData sd in _allSubscribeDict.Values)
                {
                    if (sd.UpdateDbExpiryNeeded)
                    {
                        updatedTargets.Add(sd);
                    }
                }
            }
            return updatedTargets;
        }


        //////////////////////////////////////////////////////////////////////
        // RFC 4235
        public List<string> RemoveTerminatedAndGetStuckEntries()
        {
            // Only entries past their validity deadline are examined; entries whose deadline is
            // DateTime.MaxValue are never touched.
            List<string> stuckEntries = new List<string>();

            lock (_syncRoot)
            {
                // go through presence cache, remove uri's that are in terminated state

                // remove terminated entries from cache
                string[] cachedKeys = _presenceCache.Keys.ToArray();
                DateTime utcNow = DateTime.UtcNow;
                foreach (string uri in cachedKeys)
                {
                    CachedPresence presence;
                    if (!_presenceCache.TryGetValue(uri, out presence))
                        continue;

                    if (utcNow <= presence.MaxPresenceValidTimeUtc)
                        continue;

                    // Terminated entries are removed outright.
                    if (presence.SubscriptionState == RemotePresentitySubscriptionState.Terminated)
                    {
                        if (_presenceCache.Remove(uri))
                        {
                            log.Info("Removed expired terminated cached presence for '{0}'", uri);
                        }
                        else
                        {
                            log.Warn("Failed to remove expired terminated cached presence for '{0}'", uri);
                        }
                        continue;
                    }

                    // strange target remaining in Pending state or in Active state
                    // for long periods of time
                    if (!presence.NotificationEverReceived)
                    {
                        // send subscribe for stuck targets only
                        stuckEntries.Add(uri);
                        // Stuck entries stay in the cache; only their URIs are returned so the
                        // caller can subscribe again.
                        log.Warn("Found stuck remote presence target '{0}'. No presence notification ever received, subscription state '{1}'",
                            uri, presence.SubscriptionState);
                    }
                }
            }

            return stuckEntries;
        }


        //////////////////////////////////////////////////////////////////////
        /// presence cache

        public bool TryGetCachedPresence(string uri, out CachedPresence cachedPresence)
        {
            // Returns the shared instance, not a copy; CachedPresence guards its Update with its
            // own lock.
            lock (_syncRoot)
            {
                return _presenceCache.TryGetValue(uri, out cachedPresence);
            }
        }

        /// <summary>
        /// Adds or replaces the entry for the URI.
        /// </summary>
        public void SetCachedPresence(string uri, CachedPresence cachedPresence)
        {
            lock (_syncRoot)
            {
                _presenceCache[uri] = cachedPresence;
            }
        }

        public bool RemoveCachedPresence(string uri)
        {
            lock (_syncRoot)
            {
                return _presenceCache.Remove(uri);
            }
        }

        /// <summary>
        /// Returns a snapshot of the keys, taken under the lock, so callers can enumerate it while
        /// the cache changes.
        /// </summary>
        public string[] GetCachedPresenceUris()
        {
            lock (_syncRoot)
            {
                return _presenceCache.Keys.ToArray();
            }
        }
    }
}
