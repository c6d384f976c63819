/*
 * Bridges presence between FreeSWITCH subscribers and Lync presentities. When the application
 * endpoint becomes ready or restarts, a RemotePresenceView is built, subscriptions stored in
 * SipSubscribeDB are replayed into the shared GlobalSubscribeData cache, and FreeSWITCH subscribe,
 * publish and MWI events are hooked once. Remote notifications and subscription-state changes
 * update the CachedPresence entry for a resolved URI, then fan out to every raw FreeSWITCH target
 * mapped to that URI. A one-minute timer expires entries in memory, may restart the endpoint for
 * stuck entries, drops presentities nobody watches, writes pending expiry changes and prunes the
 * database. Init must run before the endpoint-ready event fires, because the handler uses the
 * database it creates.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using FreeSwitchSocket;
using System.Text.RegularExpressions;

namespace Tordalor.Blf
{
    public class TordalorRemotePresenceManager
    {
        static NLog.Logger log = LogManager.GetCurrentClassLogger();

        private ApplicationEndpoint _appEndpoint;
        
        private SipSubscribeDB _subscribeDb;

        /// <summary>
        /// Period of the expiration timer; timerItem_Expired re-arms the timer each time, so the
        /// checks repeat at this interval.
        /// </summary>
        private static TimeSpan _expirationCheckTime = TimeSpan.FromMinutes(1);

        private TimerItem _expirationTimer;

        private FreeSwitchSocketManager _fsSocketManager;

        private FsPresence _fsPresence;

        /// <summary>
        /// Process-wide singleton shared with other code. It maps resolved target URIs to cached
        /// presence and to the raw FreeSWITCH targets subscribed to them.
        /// </summary>
        private GlobalSubscribeData _allSubscribeData;

        /// <summary>
        /// Read once when the type is initialised. When true, PresenceUpToDate always returns
        /// false, so every remote notification is forwarded to FreeSWITCH.
        /// </summary>
        private static bool _disableUnnecessaryPresenceNotify = AppConfig.Instance.GeneralConfig.disableUnnecessaryPresenceNotify;

        private static bool _disableAppEndpointRestart = AppConfig.Instance.GeneralConfig.recoveryAppEndpointDisableRestart;

        private object _syncRoot = new object();

        private DateTime _initStart;
        private TimeSpan _maxInitStartTime = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Static but rebuilt by each constructor call, so the most recent manager's configuration
        /// replaces the shared map. Keys compare case-insensitively.
        /// </summary>
        private static Dictionary<string, PresenceAvailability> _rpidNoteToMsPresence;

        private RemotePresenceView _remotePresenseView;
        /// <summary>
        /// The endpoint's own owner URI, subscribed only to keep the view active. Notification,
        /// state-change and stale-presentity handling skip it by a case-insensitive comparison.
        /// </summary>
        private string _myDummyWorkaroundUri;

        /// <summary>
        /// The rpid map is built here, so a malformed rpidToMsAvailability setting makes
        /// construction throw before Init can run.
        /// </summary>
        public TordalorRemotePresenceManager(FreeSwitchSocketManager fsSocketManager)
        {
            _fsSocketManager = fsSocketManager;
            InitRpidToMsPresenceDict();
            _allSubscribeData = GlobalSubscribeData.Instance;
            _initStart = DateTime.Now;
        }

        /// <summary>
        /// The database is opened before the endpoint event is hooked, because
        /// AppEndpointReadyOrRestarted calls InitSubscriptionsFromDb, which reads _subscribeDb.
        /// </summary>
        public void Init()
        {
            // load all subscriptions from database
            _subscribeDb = new SipSubscribeDB();

            InitRemotePresenceSubscriber();
        }

        /// <summary>
        /// initialize subscription to our remote presence
        /// </summary>
        private void InitRemotePresenceSubscriber()
        {
            LyncPlatform.Instance.AppEndpointReadyOrRestarted += AppEndpointReadyOrRestarted;
        }

        /// <summary>
        /// On a restart, handlers are detached from the old view and the global cache is cleared,
        /// so the DB replay at the end rebuilds the cache and subscriptions against the new
        /// endpoint. FreeSWITCH listeners are created only on the first call, so a restart does not
        /// register duplicate handlers. Both view setup failures are logged as fatal and rethrown
        /// to the event raiser.
        /// </summary>
        private void AppEndpointReadyOrRestarted(object sender, AppEndpointReadyOrRestartedArgs e)
        {
            if (e.IsRestart)
            {
                _remotePresenseView.PresenceNotificationReceived -= RemoteNotificationReceived;
                _remotePresenseView.SubscriptionStateChanged -= RemotePresenseViewSubscriptionStateChanged;
                _allSubscribeData.ClearAll();
            }

            _appEndpoint = e.ApplicationEndpoint;

            RemotePresenceViewSettings remotePresenceViewSettings = new RemotePresenceViewSettings();
            remotePresenceViewSettings.SubscriptionMode = RemotePresenceViewSubscriptionMode.Default;
            try
            {
                _remotePresenseView = new RemotePresenceView(_appEndpoint, remotePresenceViewSettings);
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.RemotePresenceViewInitFailure, ex, "Error initializing RemotePresenceView");
                throw;
            }
            _remotePresenseView.PresenceNotificationReceived += RemoteNotificationReceived;
            _remotePresenseView.SubscriptionStateChanged += RemotePresenseViewSubscriptionStateChanged;

            try
            {
                // add dummy entry as a workaround to make RemotePresenceView.StartSubscribingToPresentities return active subscriptions count > 0
                // otherwise it causes the entire RemotePresenceView subscription to go into 'Failed' state, and also no MPDS subscribe will take place
                _myDummyWorkaroundUri = _appEndpoint.OwnerUri;
                RemotePresentitySubscriptionTarget myPresence = new RemotePresentitySubscriptionTarget(_myDummyWorkaroundUri);
                _remotePresenseView.StartSubscribingToPresentities(new RemotePresentitySubscriptionTarget[] { myPresence });
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SubscribingRemotePresenceFailure, ex, "Error start subscribing to my remote presence");
                throw;
            }
            if (! e.IsRestart)
            {
                _fsPresence = new FsPresence(_fsSocketManager);
                _fsPresence.FsPresenceSubscribeReceived += FsPresenceSubscribeReceived;
                _fsPresence.FsPublishReceived += FsPublishReceived;
                _fsPresence.FsMwiSubscribeReceived += FsMwiSubscribeReceived;
                _fsPresence.ListenToSubscribeEvents();

            }
            // Runs on every ready or restart event, so after a restart every stored subscription
            // is requested again from the new view.
            InitSubscriptionsFromDb();
        }

        private void InitRpidToMsPresenceDict()
        {
            // Standard enum names are entered first, so a configured entry with the same key
            // overwrites the default mapping.
            _rpidNoteToMsPresence = new Dictionary<string, PresenceAvailability>(StringComparer.OrdinalIgnoreCase);

            // add all standard names --> empty availability enums with same names
            foreach(string name in Enum.GetNames(typeof(PresenceAvailability)))
            {
                _rpidNoteToMsPresence[name] = (PresenceAvailability) Enum.Parse(typeof(PresenceAvailability), name);
            }

            // now parse the config to add custom values to our mapping instance
            string dictString = AppConfig.Instance.FsEndpointConfig.rpidToMsAvailability;

            // empty string should be valid and will not throw
            if(string.IsNullOrEmpty(dictString)) return;

            // Parses comma-separated key:value pairs. For example, " onthephone:Busy, away : Away
            // " yields onthephone → Busy and away → Away after trimming. The value is parsed
            // case-insensitively, so "busy" is also accepted.
            foreach (string kvString in dictString.Trim().Split(','))
            {
                string[] kv = kvString.Trim().Split(':');
                try
                {
                    // A pair such as "foo" or "a:b:c" splits into 1 or 3 parts. It is rejected
                    // through the same ArgumentException path as an unknown enum name, which is
                    // logged as fatal and rethrown, failing the whole map.
                    if(kv.Length != 2)
                    {
                        throw new ArgumentException();
                    }

                    _rpidNoteToMsPresence[kv[0]] = (PresenceAvailability) Enum.Parse(typeof(PresenceAvailability), kv[1], true);
                }
                catch(ArgumentException aex)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.RpidNoteToMsPresenceFailure, aex, "Invalid rpidToMsAvailability: '{0}'", dictString);
                    throw;
                }
            }
        }

        /// <summary>
        /// for dev work only
        /// </summary>
        /// <param name="numUsers"></param>
        /// <param name="subscribesPerUser"></param>
        private void LoadTestPopulateSubscribeDb(int numUsers, int subscribesPerUser)
        {
            // Owners run from test1 to test(numUsers−1), and each owner watches subscribesPerUser
            // consecutive targets starting at itself. For example, numUsers 3 and
            // subscribesPerUser 2 give test1→test1, test1→test2, test2→test2 and test2→test3. Each
            // row expires ten minutes after creation, so the timer's DB expiry removes the rows
            // after that.
            for(int u = 1; u < numUsers; u++)
            {
                string ownerUri = string.Format("sip:test{0}@testdomain.example", u);
                for(int t = 0; t < subscribesPerUser; t++)
                {
                    string targetUri = string.Format("sip:test{0}@testdomain.example", u+t);
                

                    SubscribeData subscribeData = new SubscribeData(
                        SubscribeData.EntrySource.FromFs, 
                        ownerUri, 
                        targetUri, 
                        (DateTime.UtcNow + TimeSpan.FromMinutes(10)).Ticks);

                    subscribeData.OwnerUri = ownerUri;
                    subscribeData.ResolvedUri = targetUri;

                    SaveSubscriptionToDb(subscribeData);


                    log.Warn("Adding load test subscription user '{0}' --> '{1}'  to subscribe DB", ownerUri, targetUri);
                }
            }
        }

        /// <summary>
        /// Expired rows are deleted before the read, so no already-expired subscription is
        /// replayed.
        /// </summary>
        private void InitSubscriptionsFromDb()
        {
            _subscribeDb.ExpireSubscriptions();
            List<SubscribeData> subscribeDataList = _subscribeDb.GetSubscriptions();

            LoadAllSubscriptionsFromDb(subscribeDataList);

            TimerItem ti = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _expirationCheckTime);
            // Only the first call installs the timer. On a restart this method runs again, and the
            // new TimerItem loses the CompareExchange and is never started, which keeps a single
            // expiration loop.
            if(Interlocked.CompareExchange<TimerItem>(ref _expirationTimer, ti, null) == null)
            {
                ti.Expired += timerItem_Expired;
                ti.Start();
            }
        }

        /// <summary>
        /// Loads only this owner's stored rows and feeds them through the same path as startup,
        /// including the configured inter-subscribe delay.
        /// </summary>
        public void ReloadUserSubscriptions(string ownerUri)
        {
            List<SubscribeData> subscribeDataList = _subscribeDb.GetOwnerSubscriptions(ownerUri);
            LoadAllSubscriptionsFromDb(subscribeDataList);
        }

        /// <summary>
        /// The steps run in order. In-memory expiry runs first, then terminated entries are removed
        /// and stuck ones are counted, then stale presentities are unsubscribed. Refreshed expiry
        /// times are written to the DB before the DB expiry pass, so a subscription renewed in
        /// memory is not deleted using its old stored expiry.
        /// </summary>
        private void timerItem_Expired(object sender, EventArgs e)
        {
            TimerItem thisTimer = sender as TimerItem;

            _allSubscribeData.ExpireSubscriptions();

            // handle stuck remote presence entries
            List<string> removedTerminatedEntries = _allSubscribeData.RemoveTerminatedAndGetStuckEntries();

            // A non-zero count of stuck entries triggers a full application-endpoint restart,
            // unless the restart is disabled in configuration. The restart path ends in
            // AppEndpointReadyOrRestarted with IsRestart set.
            if(removedTerminatedEntries.Count > 0)
            {
                if(_disableAppEndpointRestart)
                {
                    log.Warn("{0} stuck remote presence entries found, but automatic application endpoint restart is disabled. Ignoring", 
                        removedTerminatedEntries.Count);
                }
                else
                {
                    log.Warn("Restarting application endpoint due to {0} stuck remote presence entries", removedTerminatedEntries.Count);
                    LyncPlatform.Instance.RestartAppEndpoint();
                }
            }

            UnsubscribeStalePresentities();

            // Entries flagged by FsPresenceSubscribeReceived, which set UpdateDbExpiryNeeded, are
            // persisted here in one batch instead of on every refresh.
            List<SubscribeData> uncommittedExpiredEntries = _allSubscribeData.GetUncommittedExpirySubscriptions();
            if(uncommittedExpiredEntries.Count > 0)
            {
                _subscribeDb.UpdateMultiExpiryOnly(uncommittedExpiredEntries);
            }

            // delete expired DB records
            _subscribeDb.ExpireSubscriptions();

            // Re-arms the timer for the next period. It is reached only if the steps above
            // complete without throwing.
            thisTimer.Start();
        }

        /// <summary>
        /// A presentity in the view is stale when no raw FreeSWITCH target maps to it any more.
        /// Failures are logged and not rethrown, so the timer handler continues to the DB steps.
        /// </summary>
        private void UnsubscribeStalePresentities()
        {
            Collection<string> presentities = _remotePresenseView.GetPresentities();
            Collection<string> presentitiesToRemove = new Collection<string>();

            foreach (string notif in presentities)
            {
                if (!notif.Equals(_myDummyWorkaroundUri, StringComparison.OrdinalIgnoreCase)
                    // check if there is at least 1 recipient for this notification
                    && _allSubscribeData.GetRawTargetsFromResolvedUri(notif).Length == 0)
                {
                    log.Info("Found stale remote presence view presentity '{0}'", notif);
                    presentitiesToRemove.Add(notif);
                }
            }

            if (presentitiesToRemove.Count > 0)
            {
                log.Info("Start unsubscribing {0} remote presentities", presentitiesToRemove.Count);
                try
                {
                    _remotePresenseView.StartUnsubscribingToPresentities(presentitiesToRemove);
                }
                catch (Exception ex)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.StartUnsubscribingToPresentitiesFailure, ex, "Error StartUnsubscribingToPresentities");
                }
            }
        }

        /// <summary>
        /// Each entry goes through HandleNewSubscriptionRequest. A non-zero
        /// startupInterSubscribeDelayMs blocks the calling thread after every entry, so the total
        /// delay is the entry count times the delay. For example, 500 rows at 20 ms block for about
        /// 10 seconds inside the endpoint-ready handler.
        /// </summary>
        private void LoadAllSubscriptionsFromDb(List<SubscribeData> subscribeDataList)
        {
            int waitInterval = AppConfig.Instance.GeneralConfig.startupInterSubscribeDelayMs;
            TimeSpan waitIntervalTs = TimeSpan.FromMilliseconds(waitInterval);
            foreach (SubscribeData sd in subscribeDataList)
            {
                _allSubscribeData.HandleNewSubscriptionRequest(sd);

                // delay can be configured to smoothen the subscribe storm during the startup
                if(waitInterval != 0)
                {
                    Thread.Sleep(waitIntervalTs);
                }
            }
        }

        /// <summary>
        /// Public entry point for persisting a single subscription row.
        /// </summary>
        public void SaveSubscriptionToDb(SubscribeData subscribeData)
        {
            _subscribeDb.AddSubscription(subscribeData);
        }

        /// <summary>
        /// An expiry of 0 ticks is treated as an unsubscribe and ignored. A subscribe matching an
        /// existing owner/target pair only refreshes that entry. Any other subscribe creates a
        /// FromFs entry and hands it to the global cache.
        /// </summary>
        private void FsPresenceSubscribeReceived(object sender, FsPresenceSubscribeReceivedEventArgs e)
        {
            string from = e.From;
            string to = e.To;
            long expireUtcTicks = e.ExpireUtcTicks;

            if (expireUtcTicks == 0)
            {
                // this is an unsubscribe request. do nothing for now, since we still send a BLF subscribe
                log.Debug("Ignoring unsubscribe request from: '{0}' to: '{1}'", from, to);
            }
            else
            {

                SubscribeData subscribeData;

                // For a refresh, the flag set below makes the timer's
                // GetUncommittedExpirySubscriptions pick up the new expiry and write it to the DB
                // in a batch. The cached presence is then resent with this subscribe's call id.
                if(_allSubscribeData.TryGetSubscription(from, to, out subscribeData))
                {
                    // don't add new subscribedata, update committed entry so that update to DB will be triggered
                    subscribeData.ExpiryUtcTicks = expireUtcTicks;
                    subscribeData.UpdateDbExpiryNeeded = true;

                    // resend cached
                    SubscribeOrSendCachedPresence(subscribeData, e.FsSubscribeCallId);

                    // don't send committed entries to DB here, timer will do it
                }
                else
                {
                    subscribeData = new SubscribeData(
                        SubscribeData.EntrySource.FromFs,
                        from,
                        to,
                        expireUtcTicks);

                    _allSubscribeData.HandleNewSubscriptionRequest(subscribeData);

                    // don't send uncommitted entries to DB here, periodic validation timer when it runs will also delete/expire those
                }
            }
        }

        /// <summary>
        /// Turns a FreeSWITCH publish into a manual Lync presence for the publishing user. The rpid
        /// literal "unknown" is dropped before any lookup.
        /// </summary>
        private void FsPublishReceived(object sender, FsPublishReceivedEventArgs e)
        {
            string from = e.From;

            // ignore "unknown" rpid
            if(e.Rpid == "unknown") return;

            log.Debug("Publish received from '{0}', rpid: '{1}'", e.From, e.Rpid);

            // look up internal configured translation
            // else try exact enum name match
            PresenceAvailability availability;
            // Mapping order: first the configured or standard-name map, where a result of None
            // means the publish is ignored. Next, "reset" maps to None, which the publisher
            // receives as a request for automatic mode. Anything else is dropped. Because the map
            // is checked first, a configured "reset" key overrides the reset behaviour. The
            // standard name "None" itself is ignored.
            if(_rpidNoteToMsPresence.TryGetValue(e.Rpid, out availability))
            {
                // ignore "none" values
                if(availability == PresenceAvailability.None)
                {
                    log.Info("Ignoring presence publish None value");
                    return;
                }
            }
            else if(e.Rpid.Equals("reset", StringComparison.OrdinalIgnoreCase))
            {
                // switch to default automatic mode
                availability = PresenceAvailability.None;
            }
            else
            {
                // no match found
                log.Debug("Don't know how to map '{0}' to PresenceAvailability. Try configuring", e.Rpid);
                return;
            }

            // Normalises the publisher address, so "1001@host" becomes "sip:1001@host" before
            // FixSipDomain. An empty result from FixSipDomain is treated as an illegal address.
            if(! from.StartsWith("sip:"))
            {
                from = "sip:" + from;
            }
            from = FreeSwitchEndpoint.FixSipDomain(from);

            if(string.IsNullOrEmpty(from))
            {
                log.Warn("Illegal address from '{0}' ", e.From);
                return;
            }

            TordalorUserEndpoint sipEndpoint;
            // Only users with a registered TordalorUserEndpoint can have presence published.
            // Others are logged and skipped.
            if(! TordalorUserEndpointDict.Instance.TryGetValue(from, out sipEndpoint))
            {
                log.Warn("Didn't find user endpoint '{0}' from notif publish", e.From);
                return;
            }

            bool isEndpointEstablished = (sipEndpoint.UserEndpoint.State == LocalEndpointState.Established);

            if(isEndpointEstablished)
            {
                sipEndpoint.PresencePublisher.PublishManualUserState(availability);
            }
            else
            {
                // While the endpoint is not established, the value is stored on the endpoint, and
                // the state is checked again so that an endpoint established meanwhile still gets
                // the publish.
                sipEndpoint.PresenceFromSipPublish = availability;

                // just in case user endpoint became established after we checked it
                // it is ok to publish twice because we know that the provider won't overwrite it
                // there is a possibility of a race condition though
                if(sipEndpoint.UserEndpoint.State == LocalEndpointState.Established)
                {
                    sipEndpoint.PresencePublisher.PublishManualUserState(availability);
                }
            }
        }

        /// <summary>
        /// A subscribe with an expiry of 0 ticks is ignored. Otherwise the subscriber address is
        /// normalised the same way as in FsPublishReceived, and the user's MWI handler resends its
        /// cached state. Nothing is sent when the user has no endpoint or no MWI handler.
        /// </summary>
        private void FsMwiSubscribeReceived(object sender, FsMwiSubscribeReceivedEventArgs e)
        {
            string @from = e.From;
            long expireUtcTicks = e.ExpireUtcTicks;

            if(expireUtcTicks == 0)
            {
                // MWI subscribe should not be expiring, discard
                return;
            }

            log.Debug("MWI subscribe from '{0}'", e.From);

            if(! @from.StartsWith("sip:"))
            {
                @from = "sip:" + @from;
            }

            @from = FreeSwitchEndpoint.FixSipDomain(@from);

            if(string.IsNullOrEmpty(@from))
            {
                log.Warn("MWI subscribe address '{0}' is illegal", e.From);
                return;
            }

            TordalorUserEndpoint sipEndpoint;
            if(! TordalorUserEndpointDict.Instance.TryGetValue(@from, out sipEndpoint))
            {
                log.Warn("Didn't find user endpoint '{0}' from MWI subscribe", e.From);
                return;
            }

            // user has subscribed to MWI, so resend all pre-sent MWI messages
            // or re-request it from mailbox, if it is available
            if(sipEndpoint.ExchMwiHandler != null)
            {
                sipEndpoint.ExchMwiHandler.SendCachedMwiToFs();
            }

        }

        /// <summary>
        /// Handlers are detached before the endpoint is terminated, so no notifications reach this
        /// manager during shutdown. Termination is asynchronous, and the method returns before
        /// EndTerminate runs in the callback.
        /// </summary>
        public void Terminate()
        {
            if(_remotePresenseView != null)
            {
                _remotePresenseView.PresenceNotificationReceived -= RemoteNotificationReceived;
                _remotePresenseView.SubscriptionStateChanged -= RemotePresenseViewSubscriptionStateChanged;
            }

            if(_appEndpoint != null)
            {
                log.Info("Start terminating application endpoint");
                _appEndpoint.BeginTerminate((ar) =>
                    {
                        _appEndpoint.EndTerminate(ar);
                        log.Info("Application endpoint terminated");
                    }, null);
            }
        }

        /// <summary>
        /// Each changed presentity's cached entry gets the new subscription state. A change for a
        /// URI with no cached entry is logged as an error and skipped.
        /// </summary>
        private void RemotePresenseViewSubscriptionStateChanged(object sender, RemoteSubscriptionStateChangedEventArgs e)
        {
            RemotePresenceView presenseView = sender as RemotePresenceView;

            foreach (KeyValuePair<RealTimeAddress, RemotePresentityStateChange> stateChangekv in e.SubscriptionStateChanges)
            {
                string statePresentityUri = stateChangekv.Key.Uri;

                // ignore the dummy workaround URI
                if (statePresentityUri == null || statePresentityUri.Equals(_myDummyWorkaroundUri, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                RemotePresentitySubscriptionState newState = stateChangekv.Value.State;

                // update our cached entry
                CachedPresence cp;
                if (GlobalSubscribeData.Instance.TryGetCachedPresence(statePresentityUri, out cp))
                {
                    cp.UpdateState(newState);
                }
                else
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.NotFoundCachedPresenceEntry, "Remote presence state change received '{0}' but cached presence entry not found", statePresentityUri); 
                    continue;
                }

                // Subscribed is only logged. For Terminated, an entry that has had a notification
                // is removed outright. One that never had a notification is given a terminated
                // expiration time, and its FreeSWITCH subscribers receive a Terminated dialog
                // state with availability None.
                if (newState == RemotePresentitySubscriptionState.Subscribed)
                {
                    log.Info("Remote presence target '{0}' is subscribed, total: {1}", statePresentityUri, presenseView.GetPresentities().Count);
                }
                else if (newState == RemotePresentitySubscriptionState.Terminated)
                {
                    log.Info("Remote presence target '{0}' is terminated, total remaining: {1}", statePresentityUri, presenseView.GetPresentities().Count);

                    if (cp.NotificationEverReceived)
                    {
                        GlobalSubscribeData.Instance.RemoveCachedPresence(statePresentityUri);
                    }
                    else // delete pending, or update expiry time
                    {
                        cp.SetTerminatedExpirationTime();
                        
                        Rfc4235DialogState dialogState = Rfc4235DialogState.Terminated;
                        FsPresenceCmdHelper fsPresenceCmdHelper = new FsPresenceCmdHelper(
                            PresenceAvailability.None,
                            "unknown target",
                            dialogState,
                            null);

                        SendPresenceToAllFsSubscribers(statePresentityUri, fsPresenceCmdHelper);
                    }
                }
            }
        }

        /// <summary>
        /// A notification is forwarded to every FreeSWITCH subscriber of the presentity only when
        /// it differs from the cached presence. Notifications for the dummy URI or with a null
        /// aggregated state are skipped.
        /// </summary>
        private void RemoteNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            foreach (RemotePresentityNotification notif in e.Notifications)
            {
                string notifUri = notif.PresentityUri;

                // ignore the dummy workaround URI notification
                if (notifUri.Equals(_myDummyWorkaroundUri, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // sanity check that AggregatedPresenceState is not null
                if (notif.AggregatedPresenceState == null)
                {
                    log.Warn("Received presence notification with null state from '{0}'", notif.PresentityUri);
                    continue;
                }

                log.Info("Remote presence notification '{0}' --> '{1}'", notifUri, notif.AggregatedPresenceState.Availability.ToString());

                // convert to FS compatible format before updating local cache
                PresenceAvailability newMsAvailabilityValue = notif.AggregatedPresenceState.Availability;

                string newActivityToken;
                // check if it's activity notification and extract
                if (notif.AggregatedPresenceState.Activity != null)
                {
                    PresenceActivity presenceActivity = notif.AggregatedPresenceState.Activity;
                    Collection<LocalizedString> customTokens = presenceActivity.CustomTokens;
                    // When the activity carries custom tokens and the last two decimal digits of
                    // the raw availability value equal
                    // PresencePublisher.ringingAvailabilitySuffix, the first custom token's text
                    // is used. Otherwise the standard activity token is used, and it is null when
                    // there is no activity.
                    if(customTokens != null && customTokens.Count > 0 && notif.AggregatedPresenceState.AvailabilityValue % 100 == PresencePublisher.ringingAvailabilitySuffix)
                    {
                        newActivityToken = customTokens[0].Value;
                    }
                    else
                    {
                        newActivityToken = presenceActivity.ActivityToken;
                    }
                }
                else
                {
                    newActivityToken = null;
                }

                bool presenceLooksUptodate = false;

                CachedPresence cp;
                Rfc4235DialogState dialogState;
                if (GlobalSubscribeData.Instance.TryGetCachedPresence(notif.PresentityUri, out cp))
                {
                    // The comparison runs before cp.Update, because Update overwrites the cached
                    // availability and token this check compares against. Update also produces the
                    // dialog state sent below.
                    if (PresenceUpToDate(notif, cp))
                    {
                        presenceLooksUptodate = true;
                    }
                    cp.Update(newMsAvailabilityValue, newActivityToken, out dialogState);
                }
                else
                {
                    // A notification without a cached entry is logged and skipped, because
                    // SubscribeOrSendCachedPresence creates the entry before subscribing.
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.NotFoundCachedPresenceEntry, "Remote presence notification received '{0}' but cached presence entry not found", notif.PresentityUri); 
                    continue;
                }

                FsPresenceCmdHelper fsPresenceCmdHelper = new FsPresenceCmdHelper(
                    newMsAvailabilityValue,
                    newActivityToken,
                    dialogState,
                    null
                    );

                if(! presenceLooksUptodate)
                {
                    SendPresenceToAllFsSubscribers(notif.PresentityUri, fsPresenceCmdHelper);
                }
                else
                {
                    log.Debug("Not sending presence to user '{0}' because its already updated", notif.PresentityUri);
                }
            }
        }

        /// <summary>
        /// Returns true only when suppression is enabled, availability matches, and either both
        /// sides have no activity or the activity tokens match ignoring case. For example, a cached
        /// Away with a null token and a notification of Away with no activity gives true, so
        /// nothing is sent. Away with token "in-a-meeting" against a cached null token gives false.
        /// </summary>
        private bool PresenceUpToDate(RemotePresentityNotification notifData, CachedPresence cachedPresence)
        {
            if (!_disableUnnecessaryPresenceNotify && cachedPresence != null
                && notifData.AggregatedPresenceState != null
                && notifData.AggregatedPresenceState.Availability == cachedPresence.Availability)
            {
                if ((notifData.AggregatedPresenceState.Activity == null && cachedPresence.ActivityToken == null) ||
                    (notifData.AggregatedPresenceState.Activity != null
                        && String.Compare(notifData.AggregatedPresenceState.Activity.ActivityToken, cachedPresence.ActivityToken, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One resolved URI can be watched through several raw targets, such as an extension and a
        /// SIP URI, so one FreeSWITCH presence command is sent per raw target. When no raw targets
        /// are mapped, nothing is sent.
        /// </summary>
        private void SendPresenceToAllFsSubscribers(string resolvedTargetUri, FsPresenceCmdHelper fsPresenceCmdHelper)
        {
            string[] rawTargets = GlobalSubscribeData.Instance.GetRawTargetsFromResolvedUri(resolvedTargetUri);

            if (rawTargets.Length > 0)
            {
                log.Debug("Resolved targets '{0}' --> '{1}", resolvedTargetUri, String.Join(",", rawTargets));

                foreach (string rawTarget in rawTargets)
                {
                    _fsPresence.SendPresenceToFs(resolvedTargetUri, rawTarget, fsPresenceCmdHelper);
                }
            }
        }

        /// <summary>
        /// Unsubscribes every unique target of the user from the view, and errors there are only
        /// logged. The cache entries are then removed. With deleteFromDb false the stored rows
        /// remain, so ReloadUserSubscriptions can load them back later.
        /// </summary>
        public void DeleteAllUserSubscriptions(string userUri, bool deleteFromDb)
        {
            string[] subscriptionTargets = _allSubscribeData.GetOwnerUniqueTargets(userUri);

            if(subscriptionTargets.Length > 0)
            {
                log.Info("Starting to unsubscribe to {0} targets of user '{1}'", subscriptionTargets.Length, userUri);
                try
                {
                    if (_remotePresenseView != null)
                    {
                        _remotePresenseView.StartUnsubscribingToPresentities(subscriptionTargets);
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Error unsubscribing to targets", ex);
                }
            }

            // remove from global cache
            _allSubscribeData.DeleteAllUserSubscriptions(userUri);

            // remove from DB
            if (deleteFromDb)
            {
                _subscribeDb.DeleteOwnerTargets(userUri);
            }
        }

        /// <summary>
        /// Converts dialed number to notification target according to Lync user's normalization rules
        /// </summary>
        /// <param name="userEndpoint">Lync user endpoint</param>
        /// <param name="dialed">Dialed number from subscribe message</param>
        /// <returns>Normalized number</returns>
        public static string NormalizeDialedNumber(UserEndpoint userEndpoint, string dialed)
        {
            // Returns null when provisioning data or its normalization rules are missing. Callers
            // such as ResolveNotifTarget treat null as unresolvable.
            ProvisioningData provisioningData = userEndpoint.GetProvisioningData();
            if (provisioningData == null
                || provisioningData.LocationProfileConfiguration == null
                || provisioningData.LocationProfileConfiguration.NormalizationRules == null)
            {
                log.Warn("null provisioning data/normalization rules for '{0}'", userEndpoint.OwnerUri);
                return null;
            }

            // Rules are tried in order and the first matching pattern wins. Regex.Replace applies
            // its translation to every match in the input. For example, pattern ^(\d{4})$ with
            // translation +100$1 turns "1001" into "+1001001". When no rule matches, the number is
            // returned unchanged.
            foreach (NormalizationRule rule in provisioningData.LocationProfileConfiguration.NormalizationRules)
            {
                if (Regex.IsMatch(dialed, rule.Pattern))
                {
                    return Regex.Replace(dialed, rule.Pattern, rule.Translation);
                }
            }

            return dialed;
        }

        /// <summary>
        /// Converts tel or directory number (aka extension) to sip address that UCMA will accept
        /// </summary>
        /// <param name="userEndpoint"></param>
        /// <param name="rawTarget">uri/number received from FreeSwitch in subscribe,publish,etc.</param>
        /// <returns>converted number suitable for LRX address resolution</returns>
        public static string ResolveNotifTarget(UserEndpoint userEndpoint, string rawTarget)
        {
            // fix up raw number target as necessary
            string fixedRawTarget;
            // The "sip:" prefix is added only so SipUriParser can parse bare values. For example,
            // "1001@pbx" becomes "sip:1001@pbx" with user part "1001". A value without a user part
            // returns null.
            if (!rawTarget.StartsWith("sip:"))
            {
                fixedRawTarget = "sip:" + rawTarget;
            }
            else
            {
                fixedRawTarget = rawTarget;
            }

            // try to figure out the format of this address
            SipUriParser parsedUri;
            if (!SipUriParser.TryParse(fixedRawTarget, out parsedUri) || String.IsNullOrEmpty(parsedUri.User))
            {
                log.Warn("Error parsing notif target '{0}'", rawTarget);
                return null;
            }

            // A user part matching FreeSwitchEndpoint.RePhoneKeys goes through normalization, is
            // prefixed with "tel:" and is looked up as a line URI through AdResolve. An empty
            // lookup result or an exception returns null. Any other user part only has its URI
            // fixed by FixToUri.
            if (FreeSwitchEndpoint.RePhoneKeys.IsMatch(parsedUri.User))
            {
                // most likely the tel number or extension number
                // everything below may return null, if so, this target URI will not be resolveable on our subscription

                string dialedOrExt = parsedUri.User;

                // normalize/translate number
                string normalizedTarget = NormalizeDialedNumber(userEndpoint, dialedOrExt);
                if (String.IsNullOrEmpty(normalizedTarget))
                {
                    log.Warn("Error normalizing notif target '{0}'", dialedOrExt);
                    return null;
                }

                string tel = "tel:" + normalizedTarget;

                // try to resolve sip address
                try
                {
                    AdResolve adResolve = new AdResolve();
                    string resolvedSipUri = adResolve.GetSipUriFromLineUri(tel);
                    if (String.IsNullOrEmpty(resolvedSipUri))
                    {
                        log.Info("Failed to resolve notif target '{0}'", tel);
                        return null;
                    }
                    else
                    {
                        log.Info("Resolved notif target '{0}' --> '{1}'", tel, resolvedSipUri);
                        return resolvedSipUri; // primary method of conversion
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException(String.Format("Error resolving notif target '{0}'", tel), ex);
                    return null;
                }
            }
            else // not a number, most likely a sip URI
            {
                // at a minimum fix the domain part if necessary
                fixedRawTarget = FreeSwitchEndpoint.FixToUri(userEndpoint, parsedUri);
                return fixedRawTarget; // fallback, send fixed raw target as returned by FS
            }
        }

        /// <summary>
        /// This is the first place a new or refreshed FreeSWITCH subscription gets a response.
        /// There are three outcomes: an immediate Terminated for an unresolved target, the cached
        /// state if the target is already watched, or a new remote subscription.
        /// </summary>
        public void SubscribeOrSendCachedPresence(SubscribeData subscribeData, string fsSubscribeCallId)
        {
            string resolvedTargetUri = subscribeData.ResolvedUri;

            // An empty resolved URI means ResolveNotifTarget failed. The subscriber gets a
            // Terminated dialog state with availability None right away, addressed only to this
            // raw target and carrying the subscribe's call id.
            if (string.IsNullOrEmpty(resolvedTargetUri))
            {
                // send immediately not found

                Rfc4235DialogState dialogState = Rfc4235DialogState.Terminated;
                FsPresenceCmdHelper fsPresenceCmdHelper = new FsPresenceCmdHelper(
                    PresenceAvailability.None,
                    "target not found",
                    dialogState,
                    fsSubscribeCallId);

                _fsPresence.SendPresenceToFs(resolvedTargetUri, subscribeData.RawTarget, fsPresenceCmdHelper);
            }
            else
            {

                CachedPresence cachedPresence;
                if (GlobalSubscribeData.Instance.TryGetCachedPresence(resolvedTargetUri, out cachedPresence))
                {
                    // already subscribed to this target, send cached state right away
                    log.Debug("Target '{0}' is already subscribed. Sending cached value: '{1}'",
                        resolvedTargetUri,
                        cachedPresence.Availability.ToString());

                    // The cached state goes to every raw target mapped to the URI, not only to the
                    // new subscriber. The call id is passed along with it.
                    FsPresenceCmdHelper fsPresenceCmdHelper = new FsPresenceCmdHelper(
                        cachedPresence.Availability,
                        cachedPresence.ActivityToken,
                        cachedPresence.DialogState,
                        fsSubscribeCallId);

                    // update all subscribers on this IM conversation
                    SendPresenceToAllFsSubscribers(resolvedTargetUri, fsPresenceCmdHelper);
                }
                else
                {
                    // The empty cache entry is stored before the subscription starts. State
                    // changes and notifications for the URI need an existing entry, and otherwise
                    // they are logged as errors and dropped. If the subscription fails, the error
                    // is only logged and the entry stays.
                    cachedPresence = new CachedPresence();
                    GlobalSubscribeData.Instance.SetCachedPresence(resolvedTargetUri, cachedPresence);

                    try
                    {
                        RemotePresentitySubscriptionTarget target = new RemotePresentitySubscriptionTarget(resolvedTargetUri);
                        target.SubscriptionContext = null;
                        if (_remotePresenseView != null)
                        {
                            _remotePresenseView.StartSubscribingToPresentities(new RemotePresentitySubscriptionTarget[] { target });
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(String.Format("Error adding subscription target '{0}'", resolvedTargetUri), ex);
                    }
                }
            }
        }
    }
}
