/*
 * Ties one user to its recovering Lync user endpoint and reacts to that endpoint's lifecycle. The
 * constructor seeds the phone dictionary, registers the instance in TordalorUserEndpointDict and
 * hooks the recovering endpoint's events. Pre-establish binds the concrete UserEndpoint and stores
 * this object in its ApplicationContext; init or recovery rebuilds the presence publisher and the
 * per-session call state. Presence subscriptions that arrive early wait in a bounded queue, and a
 * presence value from SIP PUBLISH also waits, until the state becomes Established. Contact list
 * and contact info requests are served by notifiers bound to the current UserEndpoint.
 */
using System;
using System.Collections.Generic;
using System.Web;
using NLog;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using Tordalor.Blf;
using Microsoft.Rtc.Collaboration.ComponentModel;
using ThreadSafeDict;
using System.Collections.Specialized;
using System.Text;
using Tordalor.Notifications;
using Tordalor.Recovery;
using Tordalor.Utils;
using Tordalor.Ice;
using Tordalor.ExchMwi;
using Tordalor.DirectMedia;


namespace Tordalor {
    /// <summary>
    /// Per-user state tied to one RecoveringUserEndpoint: phones keyed by contact, queued presence
    /// subscriptions, ringing and handover call maps. It registers itself in
    /// TordalorUserEndpointDict when built and removes itself when the endpoint terminates.
    /// </summary>
    public class TordalorUserEndpoint {
        private PresencePublisher _presencePublisher;
        private RecoveringUserEndpoint _recoveringUserEndpoint;
        private UserEndpoint _userEndpoint;
        private string _fsSipUri;
        private OcsEndpointsMgr _ocsEndpointMgr;
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private ThreadSafeDictionary<string, DbUserData> _phonesDict;
        /// <summary>
        /// Guarded by _qSync; entries wait here until the UserEndpoint is established and are then
        /// drained by ProcessSubscribeQueue.
        /// </summary>
        private Queue<SubscribeData> _queuedSubscriptions;
        private object _qSync;
        /// <summary>
        /// The limit is static, but it applies to each instance's own queue: at most 100 pending
        /// subscriptions, and later ones are dropped with a warning.
        /// </summary>
        private static int _maxQEntries = 100;
        public Dictionary<string, bool> _ringingCallsDic;
        public Dictionary<string, bool> _handOverCallsDic;  //to prevent handover loop
        /// <summary>
        /// Reset to zero on every init or recovery.
        /// </summary>
        private int _deviceIndex;
        private string _lastExceptionStr;
        private bool _isFsBypassMedia;

        public PresencePublisher PresencePublisher {
            get { return _presencePublisher; }
        }

        public RecoveringUserEndpoint RecoveringUserEndpoint {
            get { return _recoveringUserEndpoint; }
        }

        public UserEndpoint UserEndpoint {
            get { return _userEndpoint; }
        }

        public string FsSipUri {
            get {
                return _fsSipUri;
            }
        }

        public ThreadSafeDictionary<string, DbUserData> PhonesDict {
            get { return _phonesDict; }
        }

        /// <summary>
        /// Holds a presence value until the endpoint reaches Established, when it is published and
        /// reset; None means nothing is pending.
        /// </summary>
        public PresenceAvailability PresenceFromSipPublish { get; set; }

        /// <summary>
        /// Starts at -1 and changes only through the permanent contact list notifier's
        /// UpdateSerialNumber event; GetContactList compares request serials against it.
        /// </summary>
        public int ContactListSerialNum { get; private set; }

        public GetContactListNotifier ContactListPermanentNotif { get; private set; }

        public int DeviceIndex {
            get { return _deviceIndex; }
            set { _deviceIndex = value; }
        }

        public MediationBypassConfig MediationBypassConfig { get; set; }

        public Tordalor.Intercept.TeamCallGroup TeamCall { get; private set; }

        /// <summary>
        /// The recovering endpoint's exception text takes precedence; the locally set value is
        /// returned only when that text is null.
        /// </summary>
        public string LastExceptionStr {
            get {
                if (RecoveringUserEndpoint.LastExceptionStr != null)
                    return RecoveringUserEndpoint.LastExceptionStr;

                return _lastExceptionStr;
            }

            set { _lastExceptionStr = value; }
        }

        public bool IsLocked { get; set; }

        public bool IsFsBypassMedia {
            get { return _isFsBypassMedia; }
        }
        public EmergencySettings EmergencySettings { get; set; }
        public EdgeServerServices EdgeServerServices { get; set; }
        public MwiHandler ExchMwiHandler { get; set; }

        /// <summary>
        /// The first phone is keyed by its Contact, and the dictionary registration uses this first
        /// record's FS and OCS URIs.
        /// </summary>
        public TordalorUserEndpoint(RecoveringUserEndpoint recoveringUserEndpoint, DbUserData dbUserData, OcsEndpointsMgr ocsEndpointMgr) {
            _recoveringUserEndpoint = recoveringUserEndpoint;
            _userEndpoint = null;   // will call UserEndpointState changed and assign whenb established
            _ocsEndpointMgr = ocsEndpointMgr;
            _phonesDict = new ThreadSafeDictionary<string, DbUserData>();
            _phonesDict[dbUserData.Contact] = dbUserData;
            _fsSipUri = dbUserData.FsSipUri;
            _queuedSubscriptions = new Queue<SubscribeData>();
            _qSync = new object();
            _ringingCallsDic = new Dictionary<string, bool>();
            _handOverCallsDic = new Dictionary<string, bool>();
            this.PresenceFromSipPublish = PresenceAvailability.None;
            this.ContactListSerialNum = -1;
            this.IsLocked = dbUserData.IsLocked;
            _isFsBypassMedia = dbUserData.IsBypassMedia;

            // Add us to list of TORDALOR endpoints
            TordalorUserEndpointDict.Instance.AddEndpointWithMapping(dbUserData.FsSipUri, dbUserData.OcsSipUri, this);

            HookTordalorUserEndpointEvents(true);
        }

        /// <summary>
        /// Reverse lookup through the ApplicationContext set at pre-establish. The as cast yields
        /// null when the context is unset, which includes every endpoint that has reached
        /// Terminated.
        /// </summary>
        public static TordalorUserEndpoint GetFromEndpoint(LocalEndpoint endpoint) {
            return endpoint.InnerEndpoint.ApplicationContext as TordalorUserEndpoint;
        }

        /// <summary>
        /// Detaching with freshly created delegates works because delegate equality compares target
        /// and method, so the same three handlers are removed.
        /// </summary>
        private void HookTordalorUserEndpointEvents(bool enable) {
            if (enable) {
                _recoveringUserEndpoint.EndpointPreEstablish += new EventHandler<EndpointPreEstablishEventArgs>(RecoveringUserEndpointPreEstablish);
                _recoveringUserEndpoint.EndpointInitOrRecovered += new EventHandler<EndpointInitOrRecoveredArgs>(RecoveringUserEndpointInitOrRecovered);
                _recoveringUserEndpoint.Terminated += new EventHandler(RecoveringUserEndpointTerminated);
            } else {
                _recoveringUserEndpoint.EndpointPreEstablish -= new EventHandler<EndpointPreEstablishEventArgs>(RecoveringUserEndpointPreEstablish);
                _recoveringUserEndpoint.EndpointInitOrRecovered -= new EventHandler<EndpointInitOrRecoveredArgs>(RecoveringUserEndpointInitOrRecovered);
                _recoveringUserEndpoint.Terminated -= new EventHandler(RecoveringUserEndpointTerminated);
            }
        }

        /// <summary>
        /// Runs on every establish or re-establish: it rebinds the UserEndpoint, builds a new
        /// TeamCallGroup and attaches the state and message handlers to that endpoint. An
        /// ApplicationContext that is already set is logged as an error but still overwritten.
        /// </summary>
        private void RecoveringUserEndpointPreEstablish(object sender, EndpointPreEstablishEventArgs e) {
            _userEndpoint = e.UserEndpoint;
            TeamCall = new Tordalor.Intercept.TeamCallGroup(e.UserEndpoint);  // used for intercept feature, should be recreate after reconnect
            e.UserEndpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(UserEndpointStateChanged);
            e.UserEndpoint.InnerEndpoint.MessageReceived += new EventHandler<MessageReceivedEventArgs>(InnerEndpoint_MessageReceived);

            if (e.UserEndpoint.InnerEndpoint.ApplicationContext != null) {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.RecoverEndpointExpectNullAppContext,
                    "'{0}' recovering endpoint expected null ApplicationContext",
                    e.UserEndpoint.OwnerUri);
            }

            e.UserEndpoint.InnerEndpoint.ApplicationContext = this;
        }

        /// <summary>
        /// Each init or recovery starts a new presence publisher and clears the ringing call map
        /// and device index; the handover map is kept.
        /// </summary>
        private void RecoveringUserEndpointInitOrRecovered(object sender, EndpointInitOrRecoveredArgs e) {
            _presencePublisher = new PresencePublisher(this);
            _ringingCallsDic = null;
            _ringingCallsDic = new Dictionary<string, bool>();
            _deviceIndex = 0;


            // Ensure correct binding in case of recover
            if (e.Recovered) {
                this._userEndpoint = e.UserEndpoint;
            }
        }
        
        /// <summary>
        /// Automatic responses are disabled, so each branch sends its own reply. Handover and
        /// intercept queries go to ResponseMessage, and an unknown Query value or content type gets
        /// 406. The content type must match exactly, including case.
        /// </summary>
        private void InnerEndpoint_MessageReceived(object sender, MessageReceivedEventArgs e) {
            e.DisableAutomaticResponse = true;  // we will handle response
            NameValueCollection qscoll = null;

            if (e.ContentType.MediaType.Equals("X-TORDALOR/Query")) {
                try {
                    // The body is read as UTF-8 text in URL query string form, such as
                    // Query=InterceptCall&Uri=..., where Uri names the owner for an intercept.
                    qscoll = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(e.GetBody()));
                    if (qscoll["Query"].Equals("HandOverCall")) {
                        //Handover request
                        log.Debug("Start HandOver Response");
                        Tordalor.Intercept.ResponseMessage rMassage = new Tordalor.Intercept.ResponseMessage(e, this);
                        rMassage.HandOverRespond();
                    } else if (qscoll["Query"].Equals("InterceptCall")) {
                        //Intercept request
                        string ownerUri = qscoll["Uri"];
                        log.Debug("Start Intercept Response for '{0}'", ownerUri);
                        Tordalor.Intercept.ResponseMessage rMassage = new Tordalor.Intercept.ResponseMessage(e, this);
                        rMassage.InterceptRespond(ownerUri);
                    } else {
                        log.Warn(string.Format("Sending error code '{0}' due to unknown '{1}' Query", 406, qscoll["Query"]));
                        e.SendResponse(406);
                    }
                } catch (Exception exc) {
                    // Any exception while parsing or handling the query is only logged.
                    log.WarnException("Exception in InnerEndpoint_MessageReceived", exc);
                }
            } else {
                try {
                    log.Warn(string.Format("Sending error code '{0}' due to unknown '{1}' ContentType", 406, e.ContentType.MediaType));
                    e.SendResponse(406);
                } catch (Exception exc) {
                    log.WarnException("Exception in InnerEndpoint_MessageReceived, e.SendResponse", exc);
                }
            }
        }

        /// <summary>
        /// Unhooks the recovering endpoint's events and removes this object from the global
        /// dictionary under its owner URI; a missing entry is logged to the event log as an error.
        /// </summary>
        private void RecoveringUserEndpointTerminated(object sender, EventArgs e) {
            HookTordalorUserEndpointEvents(false);

            if (!TordalorUserEndpointDict.Instance.Remove(this.RecoveringUserEndpoint.OwnerUri)) {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.RemoveTordalorUserEndpointFromDictFailure,
                    "Failed to remove TORDALOR user endpoint '{0}' from dict", this.RecoveringUserEndpoint.OwnerUri);
            }
        }

        /// <summary>
        /// On Terminated, this removes the handlers attached at pre-establish and the contact list
        /// notifier subscription; clearing ApplicationContext makes GetFromEndpoint return null for
        /// this endpoint. Established is the only other state that does work: pending SIP PUBLISH
        /// presence is published first, then queued subscriptions are processed.
        /// </summary>
        private void UserEndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e) {
            if (e.State == LocalEndpointState.Terminated) {
                (sender as UserEndpoint).StateChanged -= UserEndpointStateChanged;
                UserEndpoint userEndpoint = sender as UserEndpoint;
                userEndpoint.InnerEndpoint.MessageReceived -= InnerEndpoint_MessageReceived;
                if (ContactListPermanentNotif != null) {
                    ContactListPermanentNotif.UpdateSerialNumber -= this.handler_UpdateSerialNumber;
                }
                ContactListPermanentNotif = null;
                userEndpoint.InnerEndpoint.ApplicationContext = null;
                return;
            }

            if (e.State != LocalEndpointState.Established)
                return;

            if (this.PresenceFromSipPublish != PresenceAvailability.None) {
                this._presencePublisher.PublishManualUserState(PresenceFromSipPublish);
                this.PresenceFromSipPublish = PresenceAvailability.None;
            }

            ProcessSubscribeQueue();
        }

        /// <summary>
        /// Does nothing until the endpoint is established. Entries are dequeued one at a time under
        /// the lock but processed outside it, so other threads can keep enqueuing meanwhile.
        /// Dequeue on an empty Queue throws InvalidOperationException, which ends the loop.
        /// </summary>
        private void ProcessSubscribeQueue() {
            if (_userEndpoint == null || _userEndpoint.State != LocalEndpointState.Established) {
                return;
            }

            while (true) {
                SubscribeData subscribeData = null;

                lock (_qSync) {
                    try {
                        subscribeData = _queuedSubscriptions.Dequeue();
                    } catch (InvalidOperationException) {
                        break;
                    } catch (Exception) {
                        break;
                    }
                }

                ProcessSubscribeQueueEntry(subscribeData);
            }
        }

        private void ProcessSubscribeQueueEntry(SubscribeData subscribeData) {
            // Entries loaded from the database keep their stored ResolvedUri, while all others are
            // resolved here. An unresolved target leaves ResolvedUri null, and processing still
            // continues.
            if (subscribeData.Source != SubscribeData.EntrySource.FromDb) {
                string resolvedUri = TordalorRemotePresenceManager.ResolveNotifTarget(_userEndpoint, subscribeData.RawTarget);

                if (string.IsNullOrEmpty(resolvedUri)) {
                    subscribeData.ResolvedUri = null;
                    log.Info("Failed to find target notification for '{0}'", subscribeData.RawTarget);
                    // Even if we couldnt resolve target we can register an offline template presence notification
                } else {
                    subscribeData.ResolvedUri = resolvedUri;

                    log.Info("Resolved target notification '{0}' -> '{1}'", subscribeData.RawTarget, resolvedUri);
                }
            }

            // Save entry in memory for later refresh use
            GlobalSubscribeData.Instance.SaveSubscription(subscribeData);

            // Save entry in the database for next starts
            if (subscribeData.Source != SubscribeData.EntrySource.FromDb) {
                // Skipped for database entries, so they are not written back.
                _ocsEndpointMgr.RemotePresenceManager.SaveSubscriptionToDb(subscribeData);
            }

            // Subscribe to remote presence
            _ocsEndpointMgr.RemotePresenceManager.SubscribeOrSendCachedPresence(subscribeData, null);
        }

        /// <summary>
        /// Enqueues under the lock, or drops the entry when 100 are already pending, then tries to
        /// drain at once. If the endpoint is not yet established, the entry waits for the change to
        /// Established.
        /// </summary>
        public void AddRemotePresenceSubscription(SubscribeData subscription) {
            lock (_qSync) // To avoid multiple thread access
            {
                if (_queuedSubscriptions.Count < _maxQEntries) {
                    _queuedSubscriptions.Enqueue(subscription);
                } else {
                    log.Warn("subscription queue limit {0} reached", _maxQEntries);
                }
            }

            ProcessSubscribeQueue();
        }

        /// <summary>
        /// Returns true when nothing needs sending, meaning the request's serial equals the current
        /// one; otherwise it starts a one-off notifier and returns false. A serial of -1 skips the
        /// comparison. For example, with a current serial of 7, a request with 7 returns true,
        /// while one with 5 clears ContactListChangesOnly and triggers a full send. UserEndpoint
        /// must already be bound, since both notifiers use it.
        /// </summary>
        public bool GetContactList(UserRequest getContactListRequest) {
            // serialNum = -1 means "always send notification", useful for testing too
            if (getContactListRequest.ContactListSerialNum != -1) {
                // If there were no changes just return
                if (getContactListRequest.ContactListSerialNum == this.ContactListSerialNum) {
                    return true;
                }

                // change per request, TE team requires we always send whole contact list and not just a diff one
                // If their was a change the serial changed. so send full info to Fs side
                getContactListRequest.ContactListChangesOnly = false;
            }

            // The permanent notifier is created once per UserEndpoint session, is cleared on
            // Terminated, and collects every notification URL it is given.
            if (this.ContactListPermanentNotif == null) {
                this.ContactListPermanentNotif = new GetContactListNotifier(
                     this, this.UserEndpoint.OwnerUri, this.UserEndpoint, null);
                this.ContactListPermanentNotif.UpdateSerialNumber += this.handler_UpdateSerialNumber;
            }

            ContactListPermanentNotif.NotificationSender.AddUrl(getContactListRequest.NotifUrl);

            GetContactListNotifier notif = new GetContactListNotifier(null, this.UserEndpoint.OwnerUri, this.UserEndpoint, new string[] { getContactListRequest.NotifUrl });
            notif.StartRequest(getContactListRequest);
            return false;
        }

        private void handler_UpdateSerialNumber(object sender, UpdateSerialNumberArgs e) {
            this.ContactListSerialNum = e.ContactListSerialNum;
        }

        /// <summary>
        /// Creates a new notifier for every request, bound to the current UserEndpoint and to the
        /// application endpoint's owner URI.
        /// </summary>
        public void GetContactInfo(UserRequest contactInfoRequest) {
            // contactInfo query should not be reused, so we start a new request everytime for other content type so we allow repeated queries
            GetContactInfoNotifier notif = new GetContactInfoNotifier(this.UserEndpoint,
                                                                            new string[] { contactInfoRequest.NotifUrl }, LyncPlatform.Instance.AppEndpointSettings.OwnerUri);
            notif.GetContactInfo(contactInfoRequest);
        }

        /// <summary>
        /// Returns false as soon as any phone has no user agent, or one that DirectMediaB2bua does
        /// not allow; returns true when all pass, including when the dictionary is empty.
        /// </summary>
        public bool IsReceiverUaDirectMediaAllowed() {
            foreach (DbUserData userData in PhonesDict.Values)
            {
                if (userData.UserAgent == null) {
                    return false;
                }

                if (!DirectMediaB2bua.IsUaAllowed(userData.UserAgent)) {
                    return false;
                }
            }
            return true;
        }

    }
}
