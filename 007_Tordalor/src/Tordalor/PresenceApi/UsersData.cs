/*
 * Keeps an in-memory, case-insensitive map from user name to UserInfoItem, backed by a persistent
 * SipPR_UserDataDB store, and routes each per-user request (register, unregister, terminate,
 * publish, instant message, contact info, notes, call forwarding) to the matching item. Register
 * creates the entry and records the notification server in both the store and the item.
 * Unregister, Terminate and a periodic expiry sweep remove servers and terminate the endpoint once
 * none remain. StartExpiryTimer must run first at startup: it starts the sweep and re-registers
 * users saved in the store. Only dictionary reads and writes run under _userDictLock; calls into
 * the fetched item run after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using NLog;
using Tordalor.Notifications;
using OpException = Microsoft.Rtc.Signaling.OperationFailureException;

namespace Tordalor.PresenceApi
{
    internal class UsersData
    {
        #region Fields

        /// <summary>
        /// One NLog logger shared by all instances of this class.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Period of the expiry sweep; the Expired handler restarts the timer after each sweep
        /// finishes.
        /// </summary>
        private static readonly TimeSpan _expiryCheckTime = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Keyed with OrdinalIgnoreCase, so "Alice" and "alice" resolve to the same entry; every
        /// access in this class goes through _userDictLock.
        /// </summary>
        private Dictionary<string, UserInfoItem> _usersDict;
        /// <summary>
        /// Guards only the dictionary itself; UserInfoItem methods, database calls and endpoint
        /// termination are all made outside this lock.
        /// </summary>
        private object _userDictLock = new object();
        /// <summary>
        /// Null until StartExpiryTimer runs and again after StopExpiryTimer.
        /// </summary>
        private TimerItem _expiryTimer;
        /// <summary>
        /// Stores one row per user and server with its expiry minutes and IM flag; StartExpiryTimer
        /// reads these rows back to rebuild registrations.
        /// </summary>
        private SipPR_UserDataDB _userDataDb;

        /// <summary>
        /// Returns the dictionary instance itself, not a copy, so reads through this property are
        /// not covered by _userDictLock.
        /// </summary>
        public Dictionary<string, UserInfoItem> UsersDict
        {
            get { return _usersDict; }
        }
        public PresenceApi PresenceApi { get; private set; }

        #endregion Fields

        /// <summary>
        /// Raised through NotifyTordalorImReceived with this UsersData as sender.
        /// </summary>
        public event EventHandler<TordalorImReceivedArgs> TordalorImReceived;

        public UsersData(PresenceApi presenceApi)
        {
            PresenceApi = presenceApi;
            // Created empty; entries appear only through Register.
            _usersDict = new Dictionary<string, UserInfoItem>(StringComparer.OrdinalIgnoreCase);
            _userDataDb = new SipPR_UserDataDB();
        }

        public void NotifyTordalorImReceived(TordalorImReceivedArgs e)
        {
            // Does nothing when no handler is subscribed.
            if (TordalorImReceived != null) TordalorImReceived(this, e);
        }

        /// <summary>
        /// Returns true only when the user has an entry and that entry already holds an endpoint;
        /// an entry whose endpoint is still null yields false with userEndpoint set to null.
        /// </summary>
        private bool TryGetUserEndpoint(string user, out UserEndpoint userEndpoint)
        {
            lock (_userDictLock)
            {
                UserInfoItem userInfoItem;
                if (_usersDict.TryGetValue(user, out userInfoItem) && userInfoItem.UserEndpoint != null)
                {
                    userEndpoint = userInfoItem.UserEndpoint;
                    return true;
                }
                userEndpoint = null;
                return false;
            }
        }

        #region Expired Users Functions

        /// <summary>
        /// Starts expiration timer (used when apputil starts for the first time)
        /// </summary>
        public void StartExpiryTimer()
        {
            // The timer is started before stored users are reloaded, so a sweep can run while the
            // reload loop below is still registering users.
            _expiryTimer = new TimerItem(PresenceApi.TimerWheel, _expiryCheckTime);
            _expiryTimer.Expired += new EventHandler(_expiryTimer_Expired);
            _expiryTimer.Start();

            // Delete all outdated users first and clear the users table 
            long currentTicks = DateTime.UtcNow.Ticks;
            // Uses the current UTC time in ticks as the cut-off passed to the store, so stale rows
            // are dropped before the reload reads them.
            _userDataDb.DeleteExpiredItems(currentTicks);

            // Each remaining row goes through the normal Register path, one row at a time.
            List<DbPR_UserData> users = _userDataDb.GetUsers();
            // Pause in milliseconds after each stored row, whether its registration succeeded or
            // failed; 0 disables it. For example, 200 rows at 50 ms add about 10 seconds, and the
            // calling thread is blocked for that time.
            int startupInterRegisterDelayMilliseconds = AppConfig.Instance.GeneralConfig.startupInterRegisterDelayMs;
            TimeSpan interRegisterDelay = TimeSpan.FromMilliseconds(startupInterRegisterDelayMilliseconds);
            foreach (DbPR_UserData userData in users)
            {
                try
                {
                    // Expiry is the row's remaining minutes rather than the original value, and
                    // the last two constructor arguments are passed as empty strings.
                    UserRequest userReq = new UserRequest(userData.User, userData.Server,
                        userData.RemainExpiryMunutes(), "", "");
                    // Restores the per-user IM setting stored in the row.
                    userReq.DisableInstantMessages = !userData.IsProvideIM;
                    Register(userReq);
                }
                catch (Exception e)
                {
                    // A failure for one row is logged at Info level and the loop moves on, so a
                    // single bad user does not stop the rest of the reload.
                    log.Info(String.Format("'{0} presence initiated from DB with few notification servers. Details: {1} '", userData.User, e.Message));
                }
                if (startupInterRegisterDelayMilliseconds != 0) Thread.Sleep(interRegisterDelay);
            }
        }

        public void _expiryTimer_Expired(object sender, EventArgs e)
        {
            // The handler takes the timer from sender rather than from _expiryTimer.
            TimerItem timer = sender as TimerItem;
            try
            {
                ExpireUsers();
            }
            finally
            {
                // Restarting in finally keeps the periodic sweep alive even when ExpireUsers
                // throws.
                timer.Start();
            }
        }

        /// <summary>
        /// Stops expiration timer
        /// </summary>
        public void StopExpiryTimer()
        {
            // A second call, or a call before StartExpiryTimer, does nothing.
            if (_expiryTimer != null)
            {
                _expiryTimer.Stop();
                _expiryTimer = null;
            }
        }

        /// <summary>
        /// Finds users with registration time over the maximum time. If the user
        /// is not registered by another server then clears the user
        /// </summary>
        private void ExpireUsers()
        {
            string[] keys;
            // Keys are copied under the lock so the loop can run unlocked while other threads add
            // or remove users; each key is then looked up again.
            lock (_userDictLock) keys = _usersDict.Keys.ToArray();
            foreach (string user in keys)
            {
                UserInfoItem userInfoItem;
                lock (_userDictLock)
                {
                    // Skips users removed by another thread since the snapshot was taken.
                    if (!_usersDict.TryGetValue(user, out userInfoItem)) continue;
                }
                // The endpoint is read once and reused below, including for termination.
                UserEndpoint userEndpoint = userInfoItem.UserEndpoint;
                if (userEndpoint != null)
                {
                    ImCallHandler imCallsHandler = new ImCallHandler(userInfoItem.UserEndpoint);
                    // Expired IM calls are closed on every sweep, whether or not the user itself
                    // expires.
                    imCallsHandler.CloseExpiredCalls();
                }
                userInfoItem.ExpireData();

                // After ExpireData, a count of zero means no registration is left. For example, a
                // user registered from servers A and B stays while only A has expired, and is
                // removed once B expires too.
                if (userInfoItem.NotifServers.NotifServersCount == 0)
                {
                    log.Info("Expired last registration of user '{0}'. Terminating user endpoint", user);

                    // The entry is removed before the database row and endpoint go away, so new
                    // requests stop finding this item; a later Register for the same name creates
                    // a fresh item.
                    lock (_userDictLock) _usersDict.Remove(user);
                    _userDataDb.DeleteUser(user);

                    // RemoveTerminatedUserFromDict later compares items by identity, so a fresh
                    // entry added after the removal above is left in place.
                    if (userEndpoint != null) userInfoItem.TerminateUserEndpoint(userEndpoint);
                }
            }
        }


        #endregion Expired Users Functions

        public bool IsUserEndpointInitialized(string user)
        {
            UserEndpoint ue;
            // True only when the user has an entry with a non-null endpoint.
            return TryGetUserEndpoint(user, out ue);
        }

        /// <summary>
        /// Looks up or creates the item under the lock, initializes its endpoint outside the lock,
        /// and only after that succeeds writes the store row and the notification server.
        /// </summary>
        public void Register(UserRequest registerRequest)
        {
            string user = registerRequest.User;
            string notifUrl = registerRequest.NotifUrl;
            int minutes = registerRequest.Expires;
            // DisableInstantMessages is inverted here, so provideIM is what gets saved in the
            // store.
            bool provideIM = !registerRequest.DisableInstantMessages;

            log.Debug("Register request for '{0}', server: '{1}', expire minutes: {2}, provide IM: {3}, sync: {4}",
                user, notifUrl, minutes, provideIM ? "true" : "false", registerRequest.SyncRegisterResponce ? "true" : "false");

            UserInfoItem userInfo;
            bool existingUser;
            // Create new item and add it to dictionary if no user found
            lock (_userDictLock)
            {
                if (!_usersDict.TryGetValue(user, out userInfo))
                {
                    existingUser = false;
                    // A new item is subscribed to UserTerminated so that its termination removes
                    // it from the dictionary.
                    userInfo = new UserInfoItem(this, user, _userDataDb);
                    userInfo.UserTerminated += RemoveTerminatedUserFromDict;
                    // The item is added before endpoint initialization, so concurrent requests for
                    // the same user already find it.
                    _usersDict[user] = userInfo;
                }
                else
                {
                    existingUser = true;
                }
            }

            if (existingUser)
            {
                log.Info("User '{0}' found. Adding/updating server: '{1}', expire minutes: {2}",
                    user, notifUrl, minutes);
            }
            else
            {
                log.Debug("User '{0}' not found. Adding/updating server: '{1}', expire minutes: {2}",
                    user, notifUrl, minutes);
            }

            bool isAnotherRegInProgress;
            try
            {
                // The item reports through isAnotherRegInProgress whether a concurrent
                // registration is already running for it.
                userInfo.InitializeEndpointIfNeeded(registerRequest, out isAnotherRegInProgress);
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("Error registering '{0}'", user), e);

                // Removes the entry by name whether it was just created or already existed, then
                // rethrows to the caller.
                lock (_userDictLock) _usersDict.Remove(user);

                throw;
            }

            // With another registration in progress, neither the store row nor the notification
            // server is written for this request.
            if (isAnotherRegInProgress)
            {
                throw new OpException("Another register request in progress");
            }

            // Add/update user info in DB and user servers dictionary
            _userDataDb.AddItem(new DbPR_UserData(user, notifUrl, minutes, provideIM));
            // The server is added or refreshed with the request's minutes, which the expiry sweep
            // then counts down through ExpireData.
            userInfo.NotifServers.AddOrUpdateServer(notifUrl, minutes);
        }

        /// <summary>
        /// The store row for this server is deleted first, even for an unknown user. completed
        /// stays true unless the last server was removed. For example, with servers A and B,
        /// unregistering A leaves one server and true; unregistering B then gives zero and false,
        /// and termination is started.
        /// </summary>
        public void Unregister(UserRequest userReq, out bool completed)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;
            // Stays -1 only when the user has no entry; that value is never logged.
            int serversCount = -1;
            completed = true;

            log.Debug("UnRegister request for '{0}', server: '{1}'", user, notifUrl);

            _userDataDb.DeleteUserByServer(user, notifUrl);

            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                if (_usersDict.TryGetValue(user, out userInfo))
                {
                    // Remove user notification server from dictionary
                    userInfo.NotifServers.RemoveServer(notifUrl);
                    serversCount = userInfo.NotifServers.NotifServersCount;
                    // Completed is set to false if last registration has been removed from user
                    if (serversCount == 0) completed = false;

                    // The URL is also dropped from the permanent contact-list notification sender,
                    // when the item has one.
                    if (userInfo.ContactListPermanentNotif != null) userInfo.ContactListPermanentNotif.NotificationSender.RemoveUrl(notifUrl);
                }
            }
            if (userInfo != null)
            {
                if (!completed)
                {
                    log.Info("Unregistered last registration of user '{0}'. Terminating user endpoint", user);
                    // Termination runs only when an endpoint exists; the request is handed on so
                    // TerminateUserAndSendAsyncResultNotif can send the asynchronous result.
                    if (userInfo.UserEndpoint != null)
                        userInfo.TerminateUserAndSendAsyncResultNotif(userInfo.UserEndpoint, userReq);
                }
                else
                {
                    log.Info("Unregistered server '{0}' of user '{1}'. Remaining servers: {2}",
                        notifUrl, user, serversCount);
                }
            }
            else
            {
                log.Info("Got unregister request for non-registered user '{0}'", user);
            }
        }

        /// <summary>
        /// Needs an entry with an endpoint and a notification URL known to that item; otherwise it
        /// throws ArgumentException. It returns whatever the item's GetContactList reports.
        /// </summary>
        public bool GetContactList(UserRequest registerRequest)
        {
            string user = registerRequest.User;
            string notifUrl = registerRequest.NotifUrl;
            bool multiGetContactListSupport = false;

            log.Debug("GetContactList request for '{0}', server: '{1}'", user, notifUrl);

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null && (userInfo.UserEndpoint != null))
            {
                // Verify notification URL is found and allow publishing
                if (!userInfo.NotifUrlFound(notifUrl))
                    throw new ArgumentException(String.Format("Got GetContactList request with a notifUrl '{0}' not found for registered user '{1}'", notifUrl, user));
                multiGetContactListSupport = userInfo.GetContactList(registerRequest);
            }
            else
                throw new ArgumentException(String.Format("Got GetContactList request for non-registered user '{0}'", user));
            return multiGetContactListSupport;
        }

        /// <summary>
        /// Handles UserTerminated: it unsubscribes itself and removes the entry by user name when
        /// that entry is still the terminated item.
        /// </summary>
        private void RemoveTerminatedUserFromDict(object sender, EventArgs e)
        {
            UserInfoItem userInfo = sender as UserInfoItem;
            userInfo.UserTerminated -= RemoveTerminatedUserFromDict;
            lock (_userDictLock)
            {
                UserInfoItem current;
                // After an entry has been replaced under the same name, the comparison keeps the
                // newer item from being removed.
                if (_usersDict.TryGetValue(userInfo.User, out current) && current == userInfo)
                    _usersDict.Remove(userInfo.User);
            }
        }

        /// <summary>
        /// Checks, in order, an entry with an endpoint and a known notification URL, throwing
        /// ArgumentException on either failure, then lets the item verify and publish the states
        /// outside the lock.
        /// </summary>
        public void Publish(UserRequest userReq, ICollection<PresenceCategory> presenceStates)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;

            log.Debug("Publish request for '{0}', server: '{1}'", user, notifUrl);

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if ((userInfo != null) && (userInfo.UserEndpoint != null))
            {
                // Verify notification URL is found and allow publishing
                if (!userInfo.NotifUrlFound(notifUrl))
                    throw new ArgumentException(String.Format("Got Publish request with a notifUrl '{0}' not found for registered user '{1}'", notifUrl, user));
                userInfo.VerifyAndPublish(userReq, presenceStates);
            }
            else
                throw new ArgumentException(String.Format("Got Publish request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// Adds a third check after registration and notification URL: the item must have IM
        /// enabled. Each failed check throws ArgumentException.
        /// </summary>
        public void SendInstantMessage(UserRequest userReq)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;
            string destUri = userReq.InstantMessageDestinationUri;
            string messageText = userReq.InstantMessageText;
            bool notifyOnSuccess = userReq.NotifyOnSuccess;

            log.Debug("SendInstantMessage request for '{0}' (server: '{1}') destination Uri '{2}'", user, notifUrl, destUri);

            // Find registered user 
            UserInfoItem fromUserInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out fromUserInfo);
            }
            if ((fromUserInfo != null) && (fromUserInfo.UserEndpoint != null))
            {
                if (!fromUserInfo.NotifUrlFound(notifUrl))
                    throw new ArgumentException(String.Format("Got SendInstantMessage request with a notifUrl '{0}' not found for registered user '{1}'", notifUrl, user));
                if (!fromUserInfo.ImEnableUserpoint)
                    throw new ArgumentException(String.Format("Got SendInstantMessage request for user '{0}' registered with field 'disableIM=true'", user));
                // The destination, text and notify-on-success flag go to the item wrapped in
                // TordalorImSendArgs.
                fromUserInfo.ImMessageSend(fromUserInfo.UserEndpoint, new TordalorImSendArgs(userReq, destUri, messageText, notifyOnSuccess));
                // Set ImPresenceTimer to offline after specified time after last IM sent from this user
                fromUserInfo.ImPresenceTimer.OnSendInstantMessage();
                // The return skips the non-registered exception that follows.
                return;
            }
            throw new ArgumentException(String.Format("Got SendInstantMessage request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// contactUris must not be null, because its Length is read before the lookup; an empty
        /// array is logged as 0 targets.
        /// </summary>
        public void GetContactInfo(UserRequest contactInfoRequest)
        {
            string user = contactInfoRequest.User;
            string notifUrl = contactInfoRequest.NotifUrl;
            string[] contactUris = contactInfoRequest.ContactUris;

            if (contactUris.Length == 1)
            {
                log.Debug("'{0}' GetContactInfo request for SINGLE target: '{1}', server: '{2}'", user, contactUris[0], notifUrl);
            }
            else
            {
                log.Debug("'{0}' GetContactInfo request for {1} targets, server: '{2}'", user, contactUris.Length, notifUrl);
            }

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            // Same checks as Publish: an entry with an endpoint and a known notification URL, else
            // ArgumentException.
            if (userInfo != null && (userInfo.UserEndpoint != null))
            {
                // Verify notification URL is found
                if (!userInfo.NotifUrlFound(notifUrl))
                    throw new ArgumentException(String.Format("Got GetContactInfo request with a notifUrl '{0}' not found for registered user '{1}'", notifUrl, user));
                userInfo.GetContactInfo(contactInfoRequest);
            }
            else
                throw new ArgumentException(String.Format("Got GetContactInfo request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// Uses the same checks as GetContactInfo and hands the whole request to the item's
        /// SubscribeContactInfo.
        /// </summary>
        public void SubscribeContactInfo(UserRequest contactInfoRequest)
        {
            string user = contactInfoRequest.User;
            string notifUrl = contactInfoRequest.NotifUrl;
            string[] contactUris = contactInfoRequest.ContactUris;

            if (contactUris.Length == 1)
            {
                log.Debug("'{0}' (Un)SubscribeContactInfo request for SINGLE target: '{1}', server: '{2}'", user, contactUris[0], notifUrl);
            }
            else
            {
                log.Debug("'{0}' (Un)SubscribeContactInfo request for {1} targets, server: '{2}'", user, contactUris.Length, notifUrl);
            }

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null && (userInfo.UserEndpoint != null))
            {
                // Verify notification URL is found
                if (!userInfo.NotifUrlFound(notifUrl))
                    throw new ArgumentException(String.Format("Got (Un)SubscribeContactInfo request with a notifUrl '{0}' not found for registered user '{1}'", notifUrl, user));
                userInfo.SubscribeContactInfo(contactInfoRequest);
            }
            else
                throw new ArgumentException(String.Format("Got (Un)SubscribeContactInfo request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// Copies the items under the lock, then reads each endpoint's state outside it.
        /// RpvTargetsCurrent sums presentities over all remote presence views; for example, views
        /// holding 3 and 5 targets give 8.
        /// </summary>
        public DbgUserEndpointInfo[] DbgGetAllUserEndpointsInfo()
        {
            UserInfoItem[] users;
            List<DbgUserEndpointInfo> rspLst;
            lock (_userDictLock)
            {
                rspLst = new List<DbgUserEndpointInfo>(_usersDict.Count);
                users = _usersDict.Values.ToArray();
            }

            foreach (UserInfoItem v in users)
            {
                DbgUserEndpointInfo o = v.DbgUserEndpointInfo;
                o.State = v.UserEndpoint.State.ToString();
                o.LocalOwnerPresenceState = v.UserEndpoint.LocalOwnerPresence.CurrentState.ToString();

                int count = 0;
                // Counts are taken from the views as they are at this moment, with no lock held.
                foreach (RemotePresenceView rpv in v.UserEndpoint.PresenceServices.GetRemotePresenceViews())
                {
                    count += rpv.GetPresentities().Count;
                }
                o.RpvTargetsCurrent = count;

                rspLst.Add(o);
            }
            return rspLst.ToArray();
        }

        /// <summary>
        /// Deletes every stored row for the user before the lookup, so even an unknown user's rows
        /// are gone by the time the exception is thrown. Only the given server is removed from the
        /// item, and the endpoint is terminated whenever it exists.
        /// </summary>
        public void Terminate(UserRequest userReq)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;

            log.Debug("Terminate request for '{0}', server: '{1}'", user, notifUrl);

            _userDataDb.DeleteUser(user);

            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null)
            {
                userInfo.NotifServers.RemoveServer(notifUrl);
                if (userInfo.UserEndpoint != null)
                    userInfo.TerminateUserAndSendAsyncResultNotif(userInfo.UserEndpoint, userReq);
            }
            else
                throw new InvalidOperationException(String.Format("Got terminate request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// Requires only an entry; neither an endpoint nor a known notification URL is checked
        /// before the flag is set.
        /// </summary>
        public void SetWakeupNotifEnable(UserRequest userReq)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;

            log.Debug("SetWakeup request for '{0}', server: '{1}'", user, notifUrl);

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null)
            {
                userInfo.WakeupNotifEnable = userReq.WakeupNotifEnable;
            }
            else
                throw new InvalidOperationException(String.Format("Got SetWakeup request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// Reads nothing from the users dictionary; the app endpoint state comes from
        /// RemotePresenceViewMgr and the target list from TargetsData.
        /// </summary>
        public DbgAppEndpointInfo DbgGetAppEndpointInfo()
        {
            DbgAppEndpointInfo o = new DbgAppEndpointInfo();

            o.State = PresenceApi.RemotePresenceViewMgr.GetAppEndpointState();
            o.DbgTargetPresenceItemArray = PresenceApi.TargetsData.DbgGetAllTargetPresenceInfo();

            return o;
        }

        /// <summary>
        /// The mode, target, wait time and work-hours flag are passed on to the item unchanged; the
        /// notification URL is only logged.
        /// </summary>
        public void SetCallForwarding(UserRequest userReq, string modeFromXmpp, string targetFromXmpp, int waitBeforeForwardFromXmpp, bool workHoursOnly)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;

            log.Debug("SetCallForwarding request for '{0}', server: '{1}', mode: '{2}:{3}'", user, notifUrl,
                modeFromXmpp, targetFromXmpp);

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null)
            {
                userInfo.SetCallForwarding(userReq, modeFromXmpp, targetFromXmpp, waitBeforeForwardFromXmpp, workHoursOnly);
            }
            else
                throw new InvalidOperationException(String.Format("Got SetCallForwarding request for non-registered user '{0}'", user));
        }

        public GetCallForwardingInfoRsp GetCallForwardingInfo(UserRequest userReq)
        {
            UserInfoItem userInfo = null;
            // The lookup happens before logging, and the notifier's response is returned as is.
            lock (_userDictLock) _usersDict.TryGetValue(userReq.User, out userInfo);

            log.Debug("SetPersonalNote request for '{0}'", userReq.User);

            if (userInfo != null)
            {
                return (userInfo.CallForwardingNotifier.GetCallForwarding(userReq));
            }

            throw new InvalidOperationException(String.Format("Got GetCallForwardingInfo request for non-registered user '{0}'", userReq.User));
        }

        /// <summary>
        /// noteBody must not be null, since its Length is read for the log before any lookup.
        /// </summary>
        public void SetPersonalNote(UserRequest userReq, string noteBody)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;

            log.Debug("SetPersonalNote request for '{0}', server: '{1}', note of {2} symbols", user, notifUrl, noteBody.Length);

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null)
            {
                userInfo.SetPersonalNote(userReq, noteBody);
            }
            else
                throw new InvalidOperationException(String.Format("Got SetPersonalNote request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// Requires only an entry, as the other note and forwarding methods do, and returns the
        /// item's note string.
        /// </summary>
        public string GetPersonalNote(UserRequest userReq)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;

            log.Debug("GetPersonalNote request for '{0}', server: '{1}'", user, notifUrl);

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null)
            {
                return userInfo.GetPersonalNote(userReq);
            }
            else
                throw new InvalidOperationException(String.Format("Got GetPersonalNote request for non-registered user '{0}'", user));
        }

        /// <summary>
        /// Follows the GetPersonalNote path, returning the item's out-of-office note or throwing
        /// InvalidOperationException for an unknown user.
        /// </summary>
        public string GetOutOfOfficeNote(UserRequest userReq)
        {
            string user = userReq.User;
            string notifUrl = userReq.NotifUrl;

            log.Debug("GetOutOfOfficeNote request for '{0}', server: '{1}'",
                user, notifUrl);

            // Get user from dictionary
            UserInfoItem userInfo = null;
            lock (_userDictLock)
            {
                _usersDict.TryGetValue(user, out userInfo);
            }
            if (userInfo != null)
            {
                return userInfo.GetOutOfOfficeNote(userReq);
            }
            else
                throw new InvalidOperationException(String.Format("Got GetOutOfOfficeNote request for non-registered user '{0}'", user));
        }
    }
}
