/*
 * Keeps one shared registry of user endpoints keyed by SIP URI, plus a second map from a bare user
 * part to the SIP URI key of an endpoint, so a lookup by a different, numeric URI can still reach
 * that endpoint. AddEndpointWithMapping writes the primary entry and, when the user parts of the
 * two URIs differ, also a mapping entry. TryGetValue and Remove fall back to the mapping when the
 * key is not a primary key. A timer on the global timer wheel sweeps the mapping every five
 * minutes, drops entries older than an hour whose target endpoint is absent, and then restarts
 * itself.
 */
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using ThreadSafeDict;

namespace Tordalor {
    /// <summary>
    /// One mapping from a user part to a SIP URI key, stamped in UTC when it is created; re-adding
    /// a key replaces the whole entry, so that is how its age is reset.
    /// </summary>
    internal class UserMapEntry {
        private string _userKey;
        private string _userValue;
        private DateTime _lastUpdate;

        public UserMapEntry(string userKey, string userValue) {
            _userKey = userKey;
            _userValue = userValue;
            _lastUpdate = DateTime.UtcNow;
        }

        public string UserKey {
            get { return _userKey; }
        }
        public string UserValue {
            get { return _userValue; }
        }
        public DateTime LastUpdate {
            get { return _lastUpdate; }
        }
    }
    
    public sealed class TordalorUserEndpointDict {

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// volatile, together with the second null check under _syncRoot in Instance, keeps racing
        /// threads from each building their own instance.
        /// </summary>
        private static volatile TordalorUserEndpointDict _instance = null;
        private static object _syncRoot = new Object();
        private TimerWheel _timeWheel;
        private TimerItem _timerItem;
        /// <summary>
        /// Primary map; keys compare ordinal ignoring case, so "SIP:User@Domain" and
        /// "sip:user@domain" are the same entry.
        /// </summary>
        private ThreadSafeDictionary<string, TordalorUserEndpoint> _tordalorUserEndpointsBySipUriDict =
                    new ThreadSafeDictionary<string, TordalorUserEndpoint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mapping from a user part such as "1344" to the SIP URI that is the primary key of its
        /// endpoint.
        /// </summary>
        private ThreadSafeDictionary<string, UserMapEntry> _tordalorOcsUriByNumericIdDict =
            new ThreadSafeDictionary<string, UserMapEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly TimeSpan _maxCacheAge = new TimeSpan(1, 0, 0); // cache max age 1 hr
        private readonly TimeSpan _cacheCheckPeriod = new TimeSpan(0, 5, 0); // check cache every 5 min

        /// <summary>
        /// The sweep timer starts as soon as the singleton is built and runs for its whole life.
        /// </summary>
        private TordalorUserEndpointDict() {
            _timeWheel = GlobalTimerWheel.Instance.TmrWheel;

            _timerItem = new TimerItem(_timeWheel, _cacheCheckPeriod);
            _timerItem.Expired += _timerItem_Expired;
            _timerItem.Start();
        }

        /// <summary>
        /// The first null check skips the lock once the instance exists; the second one, inside the
        /// lock, stops a thread that lost the race from creating another.
        /// </summary>
        public static TordalorUserEndpointDict Instance {
            get {
                if (_instance == null) {
                    lock (_syncRoot) {
                        if (_instance == null)
                            _instance = new TordalorUserEndpointDict();
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// Counts primary endpoints only, not mapping entries.
        /// </summary>
        public int Count {
            get { return _tordalorUserEndpointsBySipUriDict.Count; }
        }
        public ICollection<string> Keys {
            get { return _tordalorUserEndpointsBySipUriDict.Keys; }
        }

        /// <summary>
        /// try get tordalorUserEndpoint by fsSipUri(normal key) or numeric fsUri(extended mapping key)
        /// </summary>
        /// <param name="key">key must be full sip(OcsSipUri in normal case or user for extended mapping)</param>
        /// <param name="retValue">out TordalorUserEndpoint</param>
        /// <returns></returns>
        public bool TryGetValue(string key, out TordalorUserEndpoint retValue) {
            // A direct primary-key hit wins; on a miss retValue is left as the failed lookup set
            // it.
            if (_tordalorUserEndpointsBySipUriDict.TryGetValue(key, out retValue)) {
                return true;
            }

            string numericFsUser;

            // check extended mapping for a numeric fsSipUri
            SipUriParser uriParser;
            // Fallback: "sip:1344@fs_domain" parses to user "1344", which is looked up in the
            // mapping, and the mapped URI is then used as the primary key.
            if (SipUriParser.TryParse(key, out uriParser)) {
                numericFsUser = uriParser.User;
                if (string.IsNullOrEmpty(numericFsUser))
                    return false;
            } else {
                return false;
            }

            UserMapEntry userMapEntry;
            if (this._tordalorOcsUriByNumericIdDict.TryGetValue(numericFsUser, out userMapEntry)) {
                // A null or empty mapped value is logged as corrupt instead of being followed.
                if (userMapEntry != null && !string.IsNullOrEmpty(userMapEntry.UserValue)) {
                    return this._tordalorUserEndpointsBySipUriDict.TryGetValue(userMapEntry.UserValue, out retValue);
                } else {
                    log.Warn("Can not map fsSipUri '{0}' into ocsSipUri. Mapping is corrupted", key);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Add SpsuUserEndpoint with considering extended mapping from fsUser -> ocsUser
        /// </summary>
        /// <param name="fsSipUri"></param>
        /// <param name="ocsSipUri"></param>
        /// <param name="value"></param>
        public void AddEndpointWithMapping(string fsSipUri, string ocsSipUri, TordalorUserEndpoint value) {
            // If either URI is null, nothing is stored, not even the primary entry.
            if (fsSipUri != null && ocsSipUri != null) {
                // This comparison is ordinal and case-sensitive, unlike the dictionary keys.
                if (!fsSipUri.Equals(ocsSipUri)) {
                    // if in c2c fsUri not match ocsUri
                    string fsUser = ParseUserFromUri(fsSipUri);
                    string ocUser = ParseUserFromUri(ocsSipUri);
                    // E.g. fs "sip:1344@fs_domain" and ocs "sip:user1@ocs_domain" have the user
                    // parts "1344" and "user1", so the mapping "1344" -> "sip:user1@ocs_domain" is
                    // added.
                    if (fsUser != null && ocUser != null && !fsUser.Equals(ocUser)) {
                        AddMapping(fsUser, ocsSipUri);
                    }
                }
                // add the primary key
                this._tordalorUserEndpointsBySipUriDict[ocsSipUri] = value;
            }
        }

        /// <summary>
        /// Translate numeric FsUri in OcsBasedUri
        /// only c2c lync accessories introduced case where this mapping is needed.
        /// much more expected110 traffic and busylamp will go by OcsUri not fs numeric uri
        /// </summary>
        /// <param name="fsUri"></param>
        /// <returns></returns>
        public string MapFsNumericUri2OcsUri(string fsUri) {
            SipUriParser uriParser;
            UserMapEntry userMapEntry;
            // Returns the mapped URI without checking that an endpoint is registered under it; it
            // returns null when the URI does not parse, has no user part, or has no mapping.
            if (SipUriParser.TryParse(fsUri, out uriParser) && !string.IsNullOrEmpty(uriParser.User) &&
                this._tordalorOcsUriByNumericIdDict.TryGetValue(uriParser.User, out userMapEntry)) {
                log.Info("user '{0}' map into ocsSipUri '{1}'", uriParser.User, userMapEntry.UserValue);
                return userMapEntry.UserValue;
            }
            return null;
        }

        private string ParseUserFromUri(string uri) {
            SipUriParser uriParser;
            if (SipUriParser.TryParse(uri, out uriParser)) {
                return uriParser.User;
            }
            return null;
        }

        public void AddMapping(string numericUserName, string mappedUserName) {
            // Null arguments, or a name mapped to itself, are ignored without a log entry.
            if (numericUserName != null && mappedUserName != null && !numericUserName.Equals(mappedUserName)) {
                // Only bare user parts are accepted as keys, because lookups use the parsed User
                // of a URI.
                if (numericUserName.StartsWith("sip:") || numericUserName.IndexOf('@') != -1) {
                    log.Warn("AddMapping() expects user only '{0}' is illegal format", numericUserName);
                    return;
                }
                UserMapEntry userMapEntry = new UserMapEntry(numericUserName, mappedUserName);
                this._tordalorOcsUriByNumericIdDict[numericUserName] = userMapEntry;
            }
        }

        /// <summary>
        /// The key is checked as given against both maps, so the bare "1344" matches a mapping
        /// while "sip:1344@fs_domain" matches only a primary key.
        /// </summary>
        public bool ContainsKey(string key) {
            return _tordalorUserEndpointsBySipUriDict.ContainsKey(key) ||
                _tordalorOcsUriByNumericIdDict.ContainsKey(key);
        }
        public bool Remove(string key) {
            TordalorUserEndpoint tordalorUserEndpoint;
            SipUriParser uriParser;
            // The primary key is resolved through the mapping first, so a numeric URI removes the
            // endpoint stored under its mapped URI.
            string primaryKey = key;
            if (!this._tordalorUserEndpointsBySipUriDict.ContainsKey(key)) {
                string mappedKey = MapFsNumericUri2OcsUri(key);
                if (mappedKey != null)
                    primaryKey = mappedKey;
            }
            // The mapping entry is found through the endpoint's FsSipUri before the primary entry
            // is removed, since TryGetValue needs that entry still present.
            if (this.TryGetValue(key, out tordalorUserEndpoint) &&
                SipUriParser.TryParse(tordalorUserEndpoint.FsSipUri, out uriParser)) {
                if (!string.IsNullOrEmpty(uriParser.User)) {
                    this._tordalorOcsUriByNumericIdDict.Remove(uriParser.User);
                }
            }
            return this._tordalorUserEndpointsBySipUriDict.Remove(primaryKey);
        }

        /// <summary>
        /// A mapping is removed only when its mapped endpoint is not registered and the entry is older than
        /// the maximum cache age.
        /// </summary>
        private void _timerItem_Expired(object sender, EventArgs e) {
            TimerItem timerItem = sender as TimerItem;
            // Each key is read again inside the loop because entries can be replaced or removed
            // while the sweep runs.
            ICollection<string> numericUsers = this._tordalorOcsUriByNumericIdDict.Keys;
            DateTime dateTimeNow = DateTime.UtcNow;
            foreach (var key in numericUsers) {
                // try to get user endpoint with primary key as ocsSipUri - "sip:1344@fs_domain"
                TordalorUserEndpoint retVal;
                UserMapEntry userMapEntry;
                // An entry is a candidate when it has vanished or its target endpoint is not
                // registered; a registered target keeps it whatever its age.
                if (!this._tordalorOcsUriByNumericIdDict.TryGetValue(key, out userMapEntry) ||
                    !this._tordalorUserEndpointsBySipUriDict.TryGetValue(userMapEntry.UserValue, out retVal)) {
                    // With a five-minute period and a one-hour limit, an orphaned entry lives
                    // between about 60 and 65 minutes.
                    if (this._tordalorOcsUriByNumericIdDict.TryGetValue(key, out userMapEntry) && (dateTimeNow - userMapEntry.LastUpdate) > this._maxCacheAge) {
                        this._tordalorOcsUriByNumericIdDict.Remove(key);
                        log.Debug("Expired from mapping user entry '{0} - {1}'", key, userMapEntry.UserValue);
                    }
                }
            }
            // The timer is restarted only after the sweep, so the next one comes a full period
            // after this one ends.
            timerItem.Start(); // re-start the timer (move to back of the timing wheel if desired)
        }

    }
}
