/*
 * Keeps the state of one Lync user: its UserEndpoint, the notification servers subscribed to it,
 * and the presence views and notifiers built on that endpoint. Registration runs
 * InitializeEndpointIfNeeded, then UserEndpointEstablished, then
 * UserEndpointLocalPresenceSubscribed when IM is disabled, then FinishUserEndpointInit and finally
 * EnableInstantMessaging. Each step runs inline when the request asks for a synchronous response;
 * otherwise it runs as a callback that reports its result through CommonNoticications. Presence
 * publish, delete, call forwarding and personal note requests go through LocalOwnerPresence and
 * finish in PublishCompleted or DeleteUserPresenceStateCompleted. Incoming IMs and conference
 * invitations go to per-call handlers whose events become notifications sent to the user's
 * notification urls. ExpireData and the NotifServersExipred event drop expired servers and
 * contact-card targets, unsubscribe presentities, and terminate the endpoint once no server
 * remains.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using Tordalor.Notifications;
using Tordalor.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using ThreadSafeDict;
using Tordalor.PresenceApi;
using NLog;
using HttpUtils;
using System.Text;

namespace Tordalor.PresenceApi
{
    /// <summary>
    /// UserEndpoint is assigned only in InitializeEndpointIfNeeded and never cleared in this class,
    /// so after termination it still refers to the terminated endpoint.
    /// </summary>
    internal class UserInfoItem
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Locks only the creation and event wiring of UserEndpoint in InitializeEndpointIfNeeded;
        /// no other member takes this lock.
        /// </summary>
        private object _syncRoot = new object();

        /// <summary>
        /// The owning collection; here it is used only to forward received IMs as wakeup
        /// notifications when WakeupNotifEnable is set.
        /// </summary>
        public UsersData UsersData { get; private set; }
        public string User { get; private set; }
        public UserEndpoint UserEndpoint { get; private set; }
        /// <summary>
        /// Own application endpoint uri, used as a dummy subscription target that keeps a RemotePresenceView alive.
        /// See: https://social.msdn.microsoft.com/Forums/lync/en-US/66617bbe-d1a3-49ef-b918-a3ee03552e43/remotepresenceview-object-required-to-keep-alive-after-subscriptions-are-complete
        /// </summary>
        private string _rpvDummyWorkaroundTarget;
        /// <summary>
        /// Persisted per-user and per-server records; NotifServersExipred deletes either all of the
        /// user's records or the records of single expired servers.
        /// </summary>
        private SipPR_UserDataDB _userDataDb;
        /// <summary>
        /// Permanent presence view created in FinishUserEndpointInit and null before that;
        /// SubscribeContactInfo and ExpireContactInfoTargets add and remove contact-card targets on
        /// it.
        /// </summary>
        public RemotePresenceView Rpv { get; private set; } 
        /// <summary>
        /// True while ImMessageReceived and the conference invitation handler are registered on
        /// UserEndpoint; only EnableInstantMessaging changes it, and SetIMPresence compares each
        /// request against it.
        /// </summary>
        public bool ImEnableUserpoint { get; private set; }
        /// <summary>
        /// One-shot guard so that ConversationTerminated sends the register result only once per
        /// disable; EnableInstantMessaging resets it to false on every call that finds an endpoint.
        /// </summary>
        public bool TerminatedAllImConversations { get; private set; }

        /// <summary>
        /// Applies a change of the IM-enabled flag to an established endpoint. Example: IM
        /// currently disabled and a request with DisableInstantMessages false gives newState true,
        /// which differs, so EndpointOnline plus the device category are published and the
        /// availability timer is started. EnableInstantMessaging(true) then registers the handlers
        /// and sends the register result.
        /// </summary>
        public void SetIMPresence(UserRequest userReq)
        {
            // Only Unavailable, as reported by SipEndpointRegistrationStateChanged, stops the
            // request; Unknown passes. The early return sends no async result and leaves the IM
            // handlers as they were.
            if (UserServicesState == ServiceState.Unavailable)
            {
                log.Warn("'{0}' ignoring publish request because ServiceState is Unavailable", User);
                return;
            }
            bool newState = userReq.DisableInstantMessages == false;

            // Requested state equals the current one: nothing is published or deleted, and
            // EnableInstantMessaging below takes its no-change branch and only sends the register
            // result.
            if (newState == ImEnableUserpoint)
            {
                if (newState == true)
                {
                    // We need setting the availability every time even though 
                    // it is the same, after REG command.
                    ImPresenceTimer.InitAvailabilityStateMachineAndPublish();
                }
            }
            else
            {
                // EndpointOnline is always in the list and the device category is added only when
                // DevicePresence builds one. A null category still lets the publish or delete go
                // ahead with EndpointOnline alone.
                List<PresenceCategory> states = new List<PresenceCategory> { PresenceState.EndpointOnline };
                // A new DevicePresence is built for each change, with the new state passed both to
                // its constructor and to GetDevicePresence.
                DevicePresence = new DevicePresence(User, newState);
                CustomPresenceCategory category = DevicePresence.GetDevicePresence(newState);
                if (category != null)
                {
                    states.Add(category);
                }
                else
                {
                    log.Warn("Error creating device presence");
                }

                try
                {
                    // The state object carries the request and the LocalOwnerPresence so that
                    // PublishCompleted or DeleteUserPresenceStateCompleted can send the result for
                    // this request.
                    UserReqState userState = new UserReqState(userReq, UserEndpoint.LocalOwnerPresence);
                    if (newState == true)
                    {
                        // Enabling publishes the categories and restarts the availability state
                        // machine; ImPresenceTimer is created in FinishUserEndpointInit, so this
                        // path relies on that having run.
                        UserEndpoint.LocalOwnerPresence.BeginPublishPresence(states, PublishCompleted, userState);
                        Interlocked.Increment(ref DbgUserEndpointInfo.DbgUserEndpointCounters.PublishSentOk);
                        ImPresenceTimer.InitAvailabilityStateMachineAndPublish();
                    }
                    else
                    {
                        // Disabling deletes the same categories instead of publishing them and
                        // stops the availability timer; the delete is counted in the same
                        // PublishSentOk counter.
                        UserEndpoint.LocalOwnerPresence.BeginDeletePresence(states, DeleteUserPresenceStateCompleted, userState);
                        Interlocked.Increment(ref DbgUserEndpointInfo.DbgUserEndpointCounters.PublishSentOk);
                        ImPresenceTimer.Disable();
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("LocalOwnerPresence.BeginPublishPresence error", ex);
                    // Rethrowing skips EnableInstantMessaging, so ImEnableUserpoint keeps its old
                    // value when the begin call fails.
                    throw;
                }
            }
            EnableInstantMessaging(newState, userReq);
        }

        /// <summary>
        /// Entry point for a registration request, with three outcomes. If the endpoint is already
        /// established, only SetIMPresence runs. If it exists but is not established,
        /// anotherRegInProgress is set and nothing else happens. If there is no endpoint, settings
        /// are built and a UserEndpoint is created, wired and started.
        /// </summary>
        public void InitializeEndpointIfNeeded(UserRequest userReq, out bool anotherRegInProgress)
        {
            if (UserEndpoint != null)
            {
                if (UserEndpoint.State == LocalEndpointState.Established)
                {
                    // Only set presence and enable IM
                    SetIMPresence(userReq);
                    anotherRegInProgress = false;
                }
                else
                {
                    // User is already being established. Current state is either Endpoint_Establishing or Endpoint_EstablishDispatch
                    anotherRegInProgress = true;
                }
                return;
            }
            anotherRegInProgress = false;

            // An empty lyncServer setting uses the single-argument settings constructor; a set
            // value pins the endpoint to that server instead of the default lookup.
            string lyncServer = AppConfig.Instance.OcsEndpointConfig.lyncServer;
            UserEndpointSettings epSettings;
            if (string.IsNullOrEmpty(lyncServer))
            {
                epSettings = new UserEndpointSettings(User);
                log.Info("Initializing UserEndpoint '{0}'...", User);
            }
            else
            {
                epSettings = new UserEndpointSettings(User, lyncServer);
                log.Info("Initializing OCS UserEndpoint '{0}' on '{1}' (overriding DNS default)", User, lyncServer);
            }
            // Removing 'state' from RemotePresenceSubscriptionCategories keeps remote presence
            // subscriptions made for this endpoint from requesting that category.
            epSettings.Presence.RemotePresenceSubscriptionCategories.Remove("state");

            // The two branches differ only in automatic presence publication and IM support;
            // audio, application sharing and video are unsupported either way.
            if (userReq.DisableInstantMessages == false)
            {
                epSettings.AutomaticPresencePublicationEnabled = true;
                epSettings.Presence.PreferredServiceCapabilities.InstantMessagingSupport = CapabilitySupport.UserOnly;
                epSettings.Presence.PreferredServiceCapabilities.AudioSupport = CapabilitySupport.Unsupported;
                epSettings.Presence.PreferredServiceCapabilities.ApplicationSharingSupport = CapabilitySupport.Unsupported;
                // VideoChat is believed to cause Eclipse (UCI) and any other client, to send video capabilities statements to Lync 
                // Server, resulting in statements retrieved with GetContactCapabilities as "outgoingVideo=true, incomingVideo=true"
                epSettings.Presence.PreferredServiceCapabilities.VideoSupport = CapabilitySupport.Unsupported;
            }
            else
            {
                epSettings.AutomaticPresencePublicationEnabled = false;
                epSettings.Presence.PreferredServiceCapabilities.InstantMessagingSupport = CapabilitySupport.Unsupported;
                epSettings.Presence.PreferredServiceCapabilities.AudioSupport = CapabilitySupport.Unsupported;
                epSettings.Presence.PreferredServiceCapabilities.ApplicationSharingSupport = CapabilitySupport.Unsupported;
                // VideoChat is believed to cause Eclipse (UCI) and any other client, to send video capabilities statements to Lync 
                // Server, resulting in statements retrieved with GetContactCapabilities as "outgoingVideo=true, incomingVideo=true"
                epSettings.Presence.PreferredServiceCapabilities.VideoSupport = CapabilitySupport.Unsupported;
            }

            CollaborationPlatform platform = LyncPlatform.Instance.CollabPlatform;
            try
            {
                // The first null check above runs without the lock. This second check inside it
                // lets only one concurrent caller create the endpoint, and the other caller
                // reports a registration in progress.
                lock (_syncRoot)
                {
                    if (UserEndpoint != null) // we were called twice
                    {
                        anotherRegInProgress = true;
                        return;
                    }

                    // The state-change and registration-state handlers are attached here, before
                    // BeginEstablish is called below.
                    UserEndpoint = new UserEndpoint(platform, epSettings);
                    UserEndpoint.StateChanged += userEndpoint_StateChanged;
                    UserEndpoint.StateChanged += SendUnexpectedTerminationNotif;
                    ((SipEndpoint)UserEndpoint.InnerEndpoint).RegistrationStateChanged += SipEndpointRegistrationStateChanged;
                }
                // The state object carries the UserEndpoint itself; UserEndpointEstablished and
                // UserEndpointLocalPresenceSubscribed read it back from AsyncState.
                UserReqState userState = new UserReqState(userReq, UserEndpoint);
                // Local presence notifications supply routing categories and the out-of-office and
                // personal notes kept by this class.
                UserEndpoint.LocalOwnerPresence.PresenceNotificationReceived += LocalOwnerPresenceNotificationReceived;
                // With SyncRegisterResponce, BeginEstablish gets no callback and
                // UserEndpointEstablished is called on this thread, so EndEstablish waits for
                // completion and its rethrown errors reach the caller. Otherwise the callback runs
                // later and reports through an async result notification.
                if (userReq.SyncRegisterResponce)
                {
                    this.UserEndpointEstablished(UserEndpoint.BeginEstablish(null, userState));
                }
                else
                {
                    UserEndpoint.BeginEstablish(this.UserEndpointEstablished, userState);
                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions rethrown by UserEndpointEstablished on the
                // synchronous path; all of them are written to the event log and rethrown.
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.InitUserEndpointFailure, ex, "Error initializing UserEndpoint '{0}'", User);
                throw;
            }
        }

        /// <summary>
        /// Keeps the last definite service state: Unknown reports are ignored, so an earlier
        /// definite value survives them. SetIMPresence, Publish and PublishReset check this value.
        /// </summary>
        private void SipEndpointRegistrationStateChanged(object sender, RegistrationStateChangedEventArgs e)
        {
            if (e.UserServicesState != ServiceState.Unknown)
            {
                UserServicesState = e.UserServicesState;
            }
        }

        /// <summary>
        /// This method is for notification of graceful termination of the user endpoint when a subscription expires normally,
        /// i.e. there are no other active subscriptions to remove
        /// </summary>
        private void SendUnexpectedTerminationNotif(object sender, LocalEndpointStateChangedEventArgs e)
        {
            // Only the Terminated state matters. The handler detaches itself first, so at most one
            // termination notification is sent per endpoint.
            if (e.State == LocalEndpointState.Terminated)
            {
                UserEndpoint lyncUserEndpoint = sender as UserEndpoint;
                lyncUserEndpoint.StateChanged -= SendUnexpectedTerminationNotif;
                log.Warn("Sending unexpected user termination notification for '{0}'", lyncUserEndpoint.OwnerUri);
                string details = string.Format("user='{0}' terminated", User);
                // A null url list means the current notification servers; when there are none,
                // nothing is sent.
                SendUserExpiredTerminatedNotif(NotifType.UserTerminated, null, details);
            }
        }


        /// <summary>
        /// Only data holders are created here. No endpoint exists until InitializeEndpointIfNeeded
        /// runs, and ImPresenceTimer stays null until FinishUserEndpointInit succeeds.
        /// </summary>
        public UserInfoItem(UsersData usersData, string user, SipPR_UserDataDB userDataDb)
        {
            UsersData = usersData;
            User = user;
            _userDataDb = userDataDb;

            ImEnableUserpoint = false;

            NotifServers = new NotifServersManager();
            // Subscribing here lets NotifServersExipred react whenever the manager reports expired
            // servers.
            NotifServers.NotifServersExipred += NotifServersExipred;

            ContactTargetsNotifServers = new ThreadSafeDictionary<string, NotifServersManager>();
            ImIncomingCallManager = new ImIncomingCallManager(this);
            ImPresenceTimer = null;
            DbgUserEndpointInfo = new DbgUserEndpointInfo();
            DbgUserEndpointInfo.User = user;
            DbgUserEndpointInfo.DbgUserEndpointCounters = new DbgUserEndpointCounters();
            WakeupNotifEnable = false;
            // GetContactList compares request serials against this value, and
            // handler_UpdateSerialNumber replaces it.
            ContactListSerialNum = -1; // No list data yet
            CallForwardingNotifier = new CallForwardingNotifier();
            // Unknown is not treated as unavailable, so publishing is allowed before the first
            // registration state report.
            UserServicesState = ServiceState.Unknown;
        }

        /// <summary>
        /// Handle NotifServersManager.NotifServersExipred event
        /// If all servers expired, terminate user (since there will be no one to send presence to), and erase his entry from config file.
        /// Else if there are still notif servers that did not subscribe to user used for contact card notifications - erase them from config file.
        /// </summary>
        private void NotifServersExipred(object sender, NotifServersExipredEventArgs e)
        {
            // With zero servers left, the endpoint is terminated and all of the user's stored
            // records are deleted; otherwise only the records of each expired server are deleted.
            // Either way, the expiry notification goes to the expired servers carried in the
            // event.
            if (NotifServers.NotifServersCount == 0)
            {
                log.Info("Target '{0}' removed last server. Terminating", User);
                // Termination runs asynchronously, and the stored records are deleted without
                // waiting for it.
                TerminateUserEndpoint(UserEndpoint);
                _userDataDb.DeleteUser(User);
            }
            else
            {
                foreach (string server in e.ExpiredServers)
                {
                    log.Info("Target '{0}' removed expired server '{1}'", User, server);
                    _userDataDb.DeleteUserByServer(User, server);
                }
            }
            SendUserExpiredNotif(e.ExpiredServers);
        }

        /// <summary>
        /// Terminate user endpoint.
        /// </summary>
        public void TerminateUserEndpoint(UserEndpoint userEndpoint)
        {
            if (userEndpoint != null)
            {
                userEndpoint.BeginTerminate((ar) =>
                {
                    userEndpoint.EndTerminate(ar);
                    log.Info("Terminated user endpoint '{0}'", userEndpoint.OwnerUri);
                }, null);
            }
        }

        /// <summary>
        /// Terminate user endpoint and send async notif with results
        /// </summary>
        public void TerminateUserAndSendAsyncResultNotif(UserEndpoint userEndpoint, UserRequest userReq)
        {
            if (userEndpoint != null)
            {
                // With no notification servers, SendUnexpectedTerminationNotif is detached first
                // so that this requested termination is not reported as unexpected. When servers
                // remain, they still get the UserTerminated notification.
                if (NotifServers.NotifServersCount == 0)
                {
                    userEndpoint.StateChanged -= SendUnexpectedTerminationNotif;
                }
                UserReqState userState = new UserReqState(userReq, userEndpoint);
                userEndpoint.BeginTerminate(UserEndpointTerminated, userState);
            }
        }

        /// <summary>
        /// Called when the user endpoint terminaion has completed
        /// </summary>
        private void UserEndpointTerminated(IAsyncResult ar)
        {
            // The state holds the UserEndpoint passed in by TerminateUserAndSendAsyncResultNotif;
            // the OK result is sent only after EndTerminate returns.
            UserReqState userState = ar.AsyncState as UserReqState;
            (userState.State as UserEndpoint).EndTerminate(ar);

            CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.OK);
        }

        /// <summary>
        /// Screen capability, and finish user endpoint initialization.
        /// LocalOwnerPresence.BeginPublishPresence will be called only after we get confirmation that LocalOwnerPresence is subscribed
        /// </summary>
        private void UserEndpointEstablished(IAsyncResult ar)
        {
            // What follows a successful EndEstablish: with IM enabled, FinishUserEndpointInit runs
            // at the end. With IM disabled, LocalOwnerPresence is subscribed first, and
            // FinishUserEndpointInit runs here when synchronous or from
            // UserEndpointLocalPresenceSubscribed when asynchronous. Example: IM disabled and
            // asynchronous starts BeginSubscribe with a callback, the final condition is false,
            // and this method returns.
            UserReqState userState = ar.AsyncState as UserReqState;
            var userEndpoint = userState.State as UserEndpoint;
            try
            {
                userEndpoint.EndEstablish(ar);

                // If IM is disabled, we still need to subscribe to our local presence, otherwise we will get the 2005 error ("operation not permitted").
                if (userState.UserReq.DisableInstantMessages == true)
                {
                    // Finding LocalOwnerPresence already Subscribed right after establishment
                    // throws, and the catch below turns that into endpoint termination and a
                    // failure result.
                    if (userEndpoint.LocalOwnerPresence.CurrentState != CollaborationSubscriptionState.Subscribed)
                    {
                        if (userState.UserReq.SyncRegisterResponce)
                        {
                            // Synchronous path: the subscribed handler runs inline and skips
                            // FinishUserEndpointInit because SyncRegisterResponce is set, leaving
                            // that call to the end of this method.
                            this.UserEndpointLocalPresenceSubscribed(userEndpoint.LocalOwnerPresence.BeginSubscribe(null, userState));
                        }
                        else
                        {
                            userEndpoint.LocalOwnerPresence.BeginSubscribe(this.UserEndpointLocalPresenceSubscribed, userState);
                        }
                    }
                    else
                    {
                        string errMessage = string.Format("Error: '{0}' State Inconsistency - userEndpoint.LocalOwnerPresence should be subscribed, when IM is enabled", User);
                        log.Warn(errMessage);
                        throw new InvalidOperationException(errMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                string errMessage = string.Format("UserEndpoint '{0}' EndEstablish/LocalOwnerPresence.BeginSubscribe error.", userEndpoint.OwnerUri);
                log.WarnException(errMessage, ex);
                // userEndpoint_StateChanged is detached before terminating, so the failed endpoint
                // skips the normal termination handling (IM disable, UserTerminated, timer
                // destroy); SendUnexpectedTerminationNotif stays attached.
                userEndpoint.StateChanged -= userEndpoint_StateChanged;
                TerminateUserEndpoint(userEndpoint);
                // Synchronous callers get the original exception. Asynchronous callers get a
                // Failed result whose text joins the message chain; for example, outer message A
                // with inner message B gives '... error. Exception: A;B'.
                if (userState.UserReq.SyncRegisterResponce)
                {
                    throw;
                }

                StringBuilder strBuilder = new StringBuilder(errMessage);
                strBuilder.Append(" Exception: ");
                strBuilder.Append(ex.Message);
                while (ex.InnerException != null)
                {
                    strBuilder.Append(";");
                    ex = ex.InnerException;
                    strBuilder.Append(ex.Message);
                }
                CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.Failed, strBuilder.ToString());
                return;
            }
            // Reached only when no exception occurred. Example: with IM disabled and a synchronous
            // request, the subscribe and its handler have both completed inline, so initialization
            // finishes here.
            if (userState.UserReq.DisableInstantMessages == false || userState.UserReq.SyncRegisterResponce == true)
            {
                FinishUserEndpointInit(userState);
            }
        }

        /// <summary>
        /// Called when LocalOwnerPresence.BeginSubscribe() has finished.
        /// Finish LocalPresence.BeginSubscribe operation.
        /// </summary>
        private void UserEndpointLocalPresenceSubscribed(IAsyncResult ar)
        {
            // Second half of the IM-disabled registration. Error handling matches
            // UserEndpointEstablished: detach the state handler, terminate, then rethrow if
            // synchronous or send Failed with the joined exception messages.
            UserReqState userState = ar.AsyncState as UserReqState;
            var userEndpoint = userState.State as UserEndpoint;
            try
            {
                userEndpoint.LocalOwnerPresence.EndSubscribe(ar);
            }
            catch (Exception ex)
            {
                string errMessage = string.Format("UserEndpoint '{0}' LocalOwnerPresence.EndSubscribe error.", userEndpoint.OwnerUri);
                log.WarnException(errMessage, ex);
                userEndpoint.StateChanged -= userEndpoint_StateChanged;
                TerminateUserEndpoint(userEndpoint);
                if (userState.UserReq.SyncRegisterResponce)
                {
                    throw;
                }

                StringBuilder strBuilder = new StringBuilder(errMessage);
                strBuilder.Append(" Exception: ");
                strBuilder.Append(ex.Message);
                while (ex.InnerException != null)
                {
                    strBuilder.Append(";");
                    ex = ex.InnerException;
                    strBuilder.Append(ex.Message);
                }
                CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.Failed, strBuilder.ToString());
                return;
            }
            // Asynchronous only: on the synchronous path UserEndpointEstablished calls
            // FinishUserEndpointInit itself after this returns, so calling it here too would run
            // initialization twice.
            if (userState.UserReq.SyncRegisterResponce == false)
            {
                FinishUserEndpointInit(userState);
            }
        }

        /// <summary>
        /// Finish user endpoint initialization.
        /// </summary>
        private void FinishUserEndpointInit(UserReqState reqState)
        {
            // Builds the per-endpoint presence machinery and then enables or disables IM; that
            // last step is where the success result of a registration is sent.
            var userEndpoint = reqState.State as UserEndpoint;

            // The application endpoint's own uri is the dummy target that each RemotePresenceView
            // created in this class subscribes to; GetContactInfo also passes it to its notifier.
            _rpvDummyWorkaroundTarget = LyncPlatform.Instance.AppEndpointSettings.OwnerUri;
            Rpv = new RemotePresenceView(userEndpoint);
            ContactInfoPermanentNotif = new GetContactInfoNotifier(userEndpoint, null, _rpvDummyWorkaroundTarget);

            // Callbacks are registered before the first subscription, so notifications for the
            // dummy target reach ContactInfoPermanentNotif.
            ContactInfoPermanentNotif.RegisterCallbacks(Rpv);

            try
            {
                Rpv.StartSubscribingToPresentities(new RemotePresentitySubscriptionTarget[] { new RemotePresentitySubscriptionTarget(_rpvDummyWorkaroundTarget) });
                Interlocked.Increment(ref DbgUserEndpointInfo.DbgUserEndpointCounters.RpvTargetsSubscribeReq);
            }
            catch (Exception ex)
            {
                // this comes as result of a timeout subscribing to self
                string errMessage = string.Format("Error '{0}' RemotePresenceView subscribing to self: '{1}'", User, ex.Message);
                log.Warn(errMessage);
                // On failure only the result is sent: ImPresenceTimer stays null, the IM handlers
                // are not registered, and the endpoint is not terminated.
                CommonNoticications.SendAsyncResultNotif(reqState.UserReq, ResponseStatus.Failed, errMessage);
                return;
            }

            log.Info("UserEndpoint '{0}' successfully established", userEndpoint.OwnerUri);

            // Built from the UserEndpoint property and the current UserServicesState;
            // SetIMPresence and Publish call into this timer afterwards.
            ImPresenceTimer = new ImPresenceTimer(UserEndpoint, UserServicesState);

            // Checking is IM enabled to initialize state machine
            if (!reqState.UserReq.DisableInstantMessages)
            {
                ImPresenceTimer.InitAvailabilityStateMachine();
            }

            // EnableInstantMessaging sends the OK register result unless the request is
            // synchronous. An enabling request takes its first branch; a disabling request finds
            // ImEnableUserpoint still false and takes its no-change branch.
            EnableInstantMessaging(!reqState.UserReq.DisableInstantMessages, reqState.UserReq);
        }

        /// <summary>
        /// Send success async result notif for register request, unless the response is synchronous.
        /// </summary>
        private void SendRegisterAsyncResultNotif(UserRequest userRequest)
        {
            // Synchronous registrations are skipped here, so only asynchronous requests receive
            // this OK notification.
            if (!userRequest.SyncRegisterResponce)
            {
                CommonNoticications.SendAsyncResultNotif(userRequest, ResponseStatus.OK, null);
            }
        }

        // REMINDER: Whenever a user endpoint is terminated by a BYE request from client the proper event (Registration::StateChanged)
        // does not fire. It actually only fires when there is a "final" response for a user-initiated request (like BYE).
        private void userEndpoint_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            // On Terminated, IM handlers are removed with a null request (no result sent, no
            // conversation teardown), this class's handlers are detached, UserTerminated is
            // raised, and the availability timer is destroyed and cleared.
            UserEndpoint endpoint = sender as UserEndpoint;
            if (e.State == LocalEndpointState.Terminated)
            {
                EnableInstantMessaging(false, null);

                endpoint.StateChanged -= userEndpoint_StateChanged;
                (endpoint.InnerEndpoint as SipEndpoint).RegistrationStateChanged -= SipEndpointRegistrationStateChanged;

                if (ContactListPermanentNotif != null)
                {
                    ContactListPermanentNotif.UpdateSerialNumber -= handler_UpdateSerialNumber;
                }
                log.Info("UserEndpoint '{0}' terminated", endpoint.OwnerUri);
                if (UserTerminated != null)
                {
                    UserTerminated(this, EventArgs.Empty);
                }
                if (ImPresenceTimer != null)
                {
                    ImPresenceTimer.Destroy();
                    ImPresenceTimer = null;
                }
            }
        }

        /// <summary>
        /// Raised once per endpoint from userEndpoint_StateChanged when the endpoint reaches
        /// Terminated, after the IM handlers are removed.
        /// </summary>
        public event EventHandler UserTerminated;
        /// <summary>
        /// Notification urls subscribed to this user. IM-received and unexpected-termination
        /// notifications go to its current list, and its emptying makes NotifServersExipred
        /// terminate the endpoint.
        /// </summary>
        public NotifServersManager NotifServers { get; private set; }
        /// <summary>
        /// Per contact uri, the notification urls that asked for that contact's card, with their
        /// expiry; SubscribeContactInfo fills it, and ExpireContactInfoTargets removes contacts
        /// whose list becomes empty.
        /// </summary>
        public ThreadSafeDictionary<string, NotifServersManager> ContactTargetsNotifServers { get; private set; }
        public ImIncomingCallManager ImIncomingCallManager { get; private set; }

        /// <summary>
        /// Being used by this user.
        /// </summary>
        public ImPresenceTimer ImPresenceTimer { get; private set; }
        /// <summary>
        /// Counters updated with Interlocked from callbacks on other threads: publishes sent and
        /// ended, and presentity subscribe and unsubscribe requests.
        /// </summary>
        public DbgUserEndpointInfo DbgUserEndpointInfo { get; private set; }
        /// <summary>
        /// Holds the first Availability-type state from the last non-reset Publish, or null; a
        /// 'Reset' request deletes exactly this state.
        /// </summary>
        PresenceState LastPublishedUserState { get; set; }

        /// <summary>
        /// Value copied from UsersData.ContactListSerialNumber when the subscription is created or event occurs.
        /// </summary>
        public int ContactListSerialNum { get; private set; }

        /// <summary>
        /// Subscribes to user contact list and incoming contacts replies on list changes.
        /// Stored here for the entire user live duration.
        /// </summary>
        public GetContactListNotifier ContactListPermanentNotif { get; private set; }
        /// <summary>
        /// Subscribes to user contact list for 'Contact Card' notifications.
        /// Stored here for the entire user live duration.
        /// </summary>
        public GetContactInfoNotifier ContactInfoPermanentNotif { get; private set; }

        /// <summary>
        /// Wakeup notification enabled
        /// </summary>
        public bool WakeupNotifEnable { get; set; }

        /// <summary>
        /// Replaced by SetIMPresence on each change of the IM state and null until the first
        /// change.
        /// </summary>
        public DevicePresence DevicePresence { get; private set; }
        /// <summary>
        /// Processes 'routing' categories from local presence notifications and holds the
        /// forwarding settings that SetCallForwarding serializes.
        /// </summary>
        public CallForwardingNotifier CallForwardingNotifier { get; set; }
        /// <summary>
        /// Last out-of-office note seen in a local presence notification; it stays null until one
        /// arrives, and while null GetOutOfOfficeNote throws.
        /// </summary>
        public string OutOfOfficeNoteMessage { get; private set; }
        /// <summary>
        /// Last personal note seen in a local presence notification; it stays null until one
        /// arrives, and while null GetPersonalNote throws.
        /// </summary>
        public string PersonalNoteMessage { get; private set; }
        /// <summary>
        /// Set only by SipEndpointRegistrationStateChanged; Unavailable makes the publish paths
        /// refuse requests.
        /// </summary>
        public ServiceState UserServicesState { get; private set; }

        /// <summary>
        /// Enable/Disable IM for specified user. This also means to enable/disable the endpoint, and enable/disable presence to be visible
        /// </summary>
        /// <param name="enable">Enable/Disable</param>
        public void EnableInstantMessaging(bool enable, UserRequest userReq)
        {
            // Without an endpoint nothing happens and no result is sent. The cases are chosen by
            // the pair (enable, current). (true, false) registers the IM call and conference
            // handlers. Equal values change nothing but send the result. (false, true) unregisters
            // the handlers and, given a request, terminates every conversation.
            if (UserEndpoint != null)              
            {
                TerminatedAllImConversations = false;

                if (enable && ImEnableUserpoint == false)
                {
                    ImEnableUserpoint = true;
                    // enable endpoint
                    UserEndpoint.RegisterForIncomingCall<InstantMessagingCall>(ImMessageReceived);
                    // enable conference
                    UserEndpoint.ConferenceInvitationReceived += UserEndpoint_ConferenceInvitationReceived;

                    if (userReq != null)
                    {
                        // The OK register result goes out right away on enabling, unless the
                        // request is synchronous.
                        SendRegisterAsyncResultNotif(userReq);
                    }
                }
                else if (enable == ImEnableUserpoint)
                {
                    if (userReq != null)
                    {
                        SendRegisterAsyncResultNotif(userReq);
                    }
                }
                else if (enable == false && ImEnableUserpoint == true)
                {
                    ImEnableUserpoint = false;
                    // disable endpoint
                    UserEndpoint.UnregisterForIncomingCall<InstantMessagingCall>(ImMessageReceived);
                    // disable conference
                    UserEndpoint.ConferenceInvitationReceived -= UserEndpoint_ConferenceInvitationReceived;

                    // A null request comes from userEndpoint_StateChanged; then conversations are
                    // left alone and no result is sent.
                    if (userReq != null)
                    {
                        foreach (Conversation conversation in UserEndpoint.GetConversations())
                        {
                            string logPreActionMessage = "";
                            try
                            {
                                // The Pair carries the conversation and the request, so
                                // ConversationTerminated can end the right operation and send the
                                // result once.
                                Pair<Conversation, UserRequest> AsyncState = new Pair<Conversation, UserRequest>(conversation, userReq);
                                if (!userReq.SyncRegisterResponce)
                                {
                                    logPreActionMessage = string.Format("Async BeginTerminate conversation {0} of {1}, when Set IM disabled", User, conversation.Id); ;
                                    conversation.BeginTerminate(ConversationTerminated, AsyncState);
                                    log.Debug(logPreActionMessage);
                                }
                                else
                                {
                                    logPreActionMessage = string.Format("Sync Terminate conversation {0} of {1}, when Set IM disabled", User, conversation.Id); ;
                                    // Synchronous path: ConversationTerminated runs inline on the
                                    // result of a BeginTerminate without callback, so EndTerminate
                                    // waits here.
                                    ConversationTerminated(conversation.BeginTerminate(null, AsyncState));
                                    log.Debug(logPreActionMessage);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one conversation is logged, and the loop goes on
                                // with the rest.
                                log.WarnException("Fail when " + logPreActionMessage, ex);
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the register result once the endpoint has no conversations left. Example: with
        /// three conversations terminating, completions that still see other conversations send
        /// nothing; the one that sees zero sends OK, and TerminatedAllImConversations blocks a
        /// second send.
        /// </summary>
        private void  ConversationTerminated(IAsyncResult result)
        {
            Pair<Conversation, UserRequest> AsyncState = result.AsyncState as Pair<Conversation, UserRequest>;
            Conversation conversation = AsyncState.First;
            UserRequest userReq = AsyncState.Second;

            conversation.EndTerminate(result);
            if (conversation.Endpoint.GetConversations().Count == 0 && TerminatedAllImConversations == false)
            {
                TerminatedAllImConversations = true;
                SendRegisterAsyncResultNotif(userReq);
            }
        }

        private void UserEndpoint_ConferenceInvitationReceived(object sender, ConferenceInvitationReceivedEventArgs e)
        {
            log.Debug("call {0} UserEndpoint_ConferenceInvitationReceived()", User);

            UserEndpoint userEndpoint = sender as UserEndpoint;

            // When auto-accept is needed at once, a new ImConferenceInvitationHandler, passed to
            // ImSetCallbacks as an ImCallHandler, handles the invitation now. Otherwise
            // ImAutoAcceptHelper decides through ImIncomingCallManager.
            if (e.Invitation.IsImmediateAutoAcceptNeeded)
            {
            	log.Debug("'{0}' invite conference immidiate auto accept", User);
                ImConferenceInvitationHandler handler = new ImConferenceInvitationHandler(userEndpoint);
                ImSetCallbacks(handler, true);
                handler.ConferenceInvitationReceived(sender, e);
            }
            else
            {
            	log.Debug("'{0}' invite conference immidiate auto accept not needed", User);
                ImAutoAcceptHelper autoAcceptHelper = new ImAutoAcceptHelper(this.ImIncomingCallManager, e);
                autoAcceptHelper.AutoAcceptIfNeeded();
            }
        }

        private void ImMessageReceived(object sender, CallReceivedEventArgs<InstantMessagingCall> e)
        {
            UserEndpoint userEndpoint = sender as UserEndpoint;

            string text = e.ToastMessage.Message;
            string senderUri = e.Call.RemoteEndpoint.Participant.Uri;
            string senderDisplayName = e.Call.RemoteEndpoint.Participant.DisplayName;           

            // The message carried with the incoming call is reported before the call is accepted.
            // The handler's own TordalorImReceived events go to the same method.
            handler_TordalorImReceived(this, new TordalorImReceivedArgs(userEndpoint.OwnerUri, senderUri, senderDisplayName, text));

            // Same split as for conference invitations: an immediate auto-accept gets its own
            // ImCallHandler with callbacks set; otherwise ImAutoAcceptHelper and
            // ImIncomingCallManager take over.
            if (e.Call.IsImmediateAutoAcceptNeeded)
            {
            	log.Debug("'{0}' immidiate auto accept", User);
                ImCallHandler handler = new ImCallHandler(userEndpoint, e);
                ImSetCallbacks(handler, true);
                handler.HandleIncomingCall();
            }
            else
            {
            	log.Debug("'{0}' immidiate auto accept not needed", User);
                ImAutoAcceptHelper autoAcceptHelper = new ImAutoAcceptHelper(this.ImIncomingCallManager, e);
                autoAcceptHelper.AutoAcceptIfNeeded();
            }
        }

        /// <summary>
        /// When IsWaitngToAutoAccept_doForceAccept returns true, no new call is created. Otherwise
        /// a new ImCallHandler starts an outgoing call with this class's callbacks attached.
        /// </summary>
        public void ImMessageSend(UserEndpoint userEndpoint, TordalorImSendArgs e)
        {
            if (!this.ImIncomingCallManager.IsWaitngToAutoAccept_doForceAccept(e))
            {
                ImCallHandler handler = new ImCallHandler(userEndpoint, e);
                ImSetCallbacks(handler, true);
                handler.HandleOutgoingCall();
            }
        }

        /// <summary>
        /// Attaches or detaches the three handler events. Every handler created in this class is
        /// set; handler_TordalorImTerminated clears it, and so does
        /// handler_TordalorImAsyncResultNotif when ImCall is null. The log line reads
        /// UserEndpoint.OwnerUri, so an endpoint must exist.
        /// </summary>
        public void ImSetCallbacks(ImCallHandler handler, bool set)
        {
            log.Info("ImSetCallbacks() - {0} - '{1}'", set ? "SET" : "CLEAR", UserEndpoint.OwnerUri);

            if (set)
            {
                handler.TordalorImReceived += handler_TordalorImReceived;
                handler.TordalorImTerminated += handler_TordalorImTerminated;
                handler.TordalorImAsyncResultNotif += handler_TordalorImAsyncResultNotif;
            }
            else
            {
                handler.TordalorImReceived -= handler_TordalorImReceived;
                handler.TordalorImAsyncResultNotif -= handler_TordalorImAsyncResultNotif;
                handler.TordalorImTerminated -= handler_TordalorImTerminated;
            }
        }

        private void handler_TordalorImAsyncResultNotif(object sender, TordalorImAsyncResultNotifArgs e)
        {
            ImCallHandler handler = sender as ImCallHandler;
            // OK results are sent only when the handler's SendCallArgs asks for them; any other
            // status is always sent.
            if (e.ResponseStatus == ResponseStatus.OK)
            {
                if (handler.SendCallArgs.NotifyOnSuccess)
                {
                    CommonNoticications.SendAsyncResultNotif(e.UserRequest, e.ResponseStatus, e.Message);
                }
            }
            else
            {
                CommonNoticications.SendAsyncResultNotif(e.UserRequest, e.ResponseStatus, e.Message);
            }
            // With no call object, the handler is detached here; handler_TordalorImTerminated is
            // the other place that detaches it.
            if (handler.ImCall == null)
            {
                ImSetCallbacks(handler, false);
            }
        }

        private void handler_TordalorImTerminated(object sender, EventArgs e)
        {
            ImCallHandler handler = sender as ImCallHandler;
            ImSetCallbacks(handler, false);
        }

        private void handler_TordalorImReceived(object sender, TordalorImReceivedArgs e)
        {
            // Only the text length is logged, while the notification built below carries the full
            // text.
            log.Info("'{0}' received IM from '{1}': of '{2}' symbols length", UserEndpoint.OwnerUri, e.SenderUri, e.Text.Length);
            Send_InstantMessageReceivedNotif(e.SenderUri, e.SenderDisplayName, e.Text);

            // Wakeup notif sent to all subscribers
            if (WakeupNotifEnable)
            {
                // Only when WakeupNotifEnable is set does the event also go to UsersData.
                UsersData.NotifyTordalorImReceived(e);
            }
        }

        /// <summary>
        /// Send a notification for all of user's notification services about the event 'notifType' nad the message details 'details'.
        /// </summary>
        void SendUserExpiredTerminatedNotif(NotifType notifType, string[] notifUrls, string details)
        {
            // Only UserExpired and UserTerminated are accepted; any other type throws
            // ArgumentException.
            if (notifType != NotifType.UserExpired && notifType != NotifType.UserTerminated)
                throw new ArgumentException("Invalid arg");

            string[] urls;
            // A null notifUrls means the current server list, and an empty list sends nothing; an
            // explicit array is used as given.
            if (notifUrls == null)
            {
                urls = NotifServers.GetServers();
                if (urls.Length == 0)
                    return;
            }
            else
            {
                urls = notifUrls;
            }

            // The body carries only the user uri; the reason goes in details.
            NotifBody body = new NotifBody();
            body.UserInfo = new UserInfoRsp();
            body.UserInfo.User = User;

            NotificationSender notifSender = new NotificationSender(urls);
            notifSender.SendNotifDetailed(notifType, body, details);
        }

        /// <summary>
        /// NotifServersExipred calls this with the servers that just expired, so those servers are
        /// told even though they are leaving.
        /// </summary>
        void SendUserExpiredNotif(string[] notifServers)
        {
            string details = string.Format("user='{0}' normal expired", User);
            SendUserExpiredTerminatedNotif(NotifType.UserExpired, notifServers, details);
        }

        void Send_InstantMessageReceivedNotif(string senderUri, string displayName, string text)
        {
            // Nothing is sent when the user has no notification servers.
            string[] urls = NotifServers.GetServers();
            if (urls.Length == 0)
                return;

            NotifBody body = new NotifBody();
            InstantMessageReceivedNotif imNotif = new InstantMessageReceivedNotif();
            body.InstantMessageReceivedNotif = imNotif;

            imNotif.ToUser = User;
            imNotif.MessageOriginator = senderUri;
            imNotif.DisplayName = displayName;
            imNotif.MessageText = text;

            // The details string repeats the full message text alongside the sender and the
            // display name.
            string details = string.Format("toUser='{0}', fromUser='{1}', displayName='{2}', text='{3}'",
                body.InstantMessageReceivedNotif.ToUser, body.InstantMessageReceivedNotif.MessageOriginator, body.InstantMessageReceivedNotif.DisplayName, body.InstantMessageReceivedNotif.MessageText);
            NotificationSender notifSender = new NotificationSender(urls);
            notifSender.SendNotifDetailed(NotifType.InstantMessageReceived, body, details);
        }

        /// <summary>
        /// Gets contact list and add notification url to the list of servers subscribed to this user.
        /// </summary>
        /// <returns>If we do not need ansync callback - return true.</returns>
        public bool GetContactList(UserRequest getContactListRequest)
        {
            // Serial-number handshake in which -1 in the request means the client holds no list.
            // Example: with a stored serial of 5, request 5 returns true with no further work.
            // Request 3 forces a full list by clearing ContactListChangesOnly. Request -1 leaves
            // ChangesOnly as the client sent it.
            if (getContactListRequest.ContactListSerialNum != -1)
            {
                if (getContactListRequest.ContactListSerialNum == ContactListSerialNum)
                {
                    // Just return with SerialNum as the only data
                    return true;
                }
                else
                {
                    getContactListRequest.ContactListChangesOnly = false;
                }
            }

            // The permanent notifier is created once per user and collects every requesting url;
            // it updates ContactListSerialNum through handler_UpdateSerialNumber.
            if (ContactListPermanentNotif == null)
            {
                // create new
                ContactListPermanentNotif = new GetContactListNotifier(this, User, UserEndpoint, null);
                ContactListPermanentNotif.UpdateSerialNumber += handler_UpdateSerialNumber;
            }
            ContactListPermanentNotif.NotificationSender.AddUrl(getContactListRequest.NotifUrl);
            // create second instance used for temporary subscribsion.
            GetContactListNotifier getContactListNotifier = new GetContactListNotifier(/*contact list location*/ null, User, UserEndpoint, new string[] { getContactListRequest.NotifUrl });
            // A separate notifier, given only this request's url, performs the request itself;
            // returning false tells the caller an async answer will follow.
            getContactListNotifier.StartRequest(getContactListRequest);

            return false;
        }


        void handler_UpdateSerialNumber(object sender, UpdateSerialNumberArgs e)
        {
            // Runs when the permanent contact list notifier reports a new serial;
            // userEndpoint_StateChanged detaches it on termination.
            ContactListSerialNum = e.ContactListSerialNum;
        }


        /// <summary>
        /// Verify LocalOwnerPresence is subscribed and publish presence state
        /// </summary>
        public void VerifyAndPublish(UserRequest userReq, ICollection<PresenceCategory> presenceStates)
        {
            // Any state other than Unsubscribed publishes at once. When unsubscribed, the states
            // are stored on the request so that LocalOwnerPresenceSubscribed can publish them
            // after subscribing.
            UserReqState userState = new UserReqState(userReq, UserEndpoint.LocalOwnerPresence);
            // If LocalOwnerPresence is not subscibed - we need to subscribe it in order to be able to publish
            if (UserEndpoint.LocalOwnerPresence.CurrentState != CollaborationSubscriptionState.Unsubscribed)
            {
                Publish(userReq, presenceStates);
            }
            else
            {
                userState.UserReq.PublishStates = presenceStates;
                try
                {
                    UserEndpoint.LocalOwnerPresence.BeginSubscribe(LocalOwnerPresenceSubscribed, userState);
                }
                catch (Exception ex)
                {
                    log.WarnException("LocalOwnerPresence.BeginSubscribe error", ex);
                    throw;
                }
            }
        }

        private void LocalOwnerPresenceSubscribed(IAsyncResult ar)
        {
            // An exception from EndSubscribe or from Publish is reported as a Failed result with
            // the same fixed message.
            UserReqState userState = ar.AsyncState as UserReqState;
            var subscriber = userState.State as LocalOwnerPresence;

            try
            {
                subscriber.EndSubscribe(ar);
                Publish(userState.UserReq, userState.UserReq.PublishStates);
            }
            catch (Exception ex)
            {
                string errMessage = "LocalOwnerPresence.EndSubscribe error";
                log.WarnException(errMessage, ex);
                CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.Failed, errMessage);
            }
        }

        private void Publish(UserRequest userReq, ICollection<PresenceCategory> presenceStates)
        {
            // Unlike SetIMPresence, an Unavailable state here sends a Failed result.
            if (UserServicesState == ServiceState.Unavailable)
            {
                string warnMessage = string.Format("'{0}' ignoring publish request because ServiceState is Unavailable", User);
                log.Warn(warnMessage);
                CommonNoticications.SendAsyncResultNotif(userReq, ResponseStatus.Failed, warnMessage);
                return;
            }
            UserReqState userState =new UserReqState(userReq, UserEndpoint.LocalOwnerPresence);
            // 'Reset', in any letter case, deletes the last published availability state instead
            // of publishing; it acts only when an earlier Publish recorded one.
            if (string.Equals(userReq.AvailableExtendedAction, "Reset", StringComparison.OrdinalIgnoreCase))
            {
                if (LastPublishedUserState != null)
                {
                    userState.UserReq.PublishStates = new PresenceState[] { LastPublishedUserState };
                    PublishReset(userState);
                }
            }
            else
            {
                // Disable Availability Timer because we doing publish now(if timer enabled)
                ImPresenceTimer.Disable();
                // Records the first Availability-type state in the request, or null if there is
                // none, for a later 'Reset'.
                LastPublishedUserState = null;
                foreach (PresenceState curr in presenceStates)
                {
                    if (curr.StateType == PresenceStateType.Availability)
                    {
                        LastPublishedUserState = curr;
                        break;
                    }
                }

                try
                {
                    // The availability timer was disabled above and is restarted only when
                    // AvailableExtendedAction is 'Available'; any other action leaves it off.
                    UserEndpoint.LocalOwnerPresence.BeginPublishPresence(presenceStates, PublishCompleted, userState);
                    Interlocked.Increment(ref DbgUserEndpointInfo.DbgUserEndpointCounters.PublishSentOk);
                }
                catch (Exception ex)
                {
                    log.WarnException("LocalOwnerPresence.BeginPublishPresence error", ex);
                    throw;
                }

                if (string.Equals(userReq.AvailableExtendedAction, "Available", StringComparison.OrdinalIgnoreCase))
                {
                    // Restarting Availability Timer because client send us presence aviailable state
                    ImPresenceTimer.InitAvailabilityStateMachine();
                }
            }
        }

        /// <summary>
        /// Shared completion for every publish in this class, and the state object must hold the
        /// LocalOwnerPresence. It sends OK, or Failed with a fixed message, and updates the end
        /// counters.
        /// </summary>
        private void PublishCompleted(IAsyncResult ar)
        {
            UserReqState userState = ar.AsyncState as UserReqState;
            var localOwnerPresence = userState.State as LocalOwnerPresence;
            try
            {
                localOwnerPresence.EndPublishPresence(ar);
                Interlocked.Increment(ref DbgUserEndpointInfo.DbgUserEndpointCounters.PublishEndOk);

                CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.OK);
                log.Debug("Successfully published presence for '{0}'", User);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref DbgUserEndpointInfo.DbgUserEndpointCounters.PublishEndErr);
                string errMessage = "LocalOwnerPresence.EndPublishPresence error";
                log.WarnException(errMessage, ex);
                CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.Failed, errMessage);
            }
        }

        /// <summary>
        /// Reset to default by deleting the categories that are currently being published for user
        /// </summary>
        public void PublishReset(UserReqState reqState)
        {
            // Deletes the categories in reqState.UserReq.PublishStates, which Publish sets to the
            // last availability state before calling. A failure to begin sends Failed rather than
            // throwing.
            if (UserServicesState == ServiceState.Unavailable)
            {
                string warnMessage = string.Format("'{0}' ignoring publish request because ServiceState is Unavailable", User);
                log.Warn(warnMessage);
                CommonNoticications.SendAsyncResultNotif(reqState.UserReq, ResponseStatus.Failed, warnMessage);
                return;
            }
            var states = reqState.UserReq.PublishStates;
            try
            {
                UserEndpoint.LocalOwnerPresence.BeginDeletePresence(states, DeleteUserPresenceStateCompleted, reqState);
            }
            catch (Exception ex)
            {
                string errMessage = string.Format("Error: when '{0}' LocalOwnerPresence.BeginDeletePresence()", UserEndpoint.OwnerUri);
                log.WarnException(errMessage, ex);
                CommonNoticications.SendAsyncResultNotif(reqState.UserReq, ResponseStatus.Failed, errMessage);
            }
        }

        private void DeleteUserPresenceStateCompleted(IAsyncResult ar)
        {
            UserReqState userState = ar.AsyncState as UserReqState;
            try
            {
                // Reads UserEndpoint rather than the state object, so it ends the delete on the
                // current endpoint's LocalOwnerPresence.
                UserEndpoint.LocalOwnerPresence.EndDeletePresence(ar);
                log.Info(string.Format("'{0}' publish presence Reset/Delete", UserEndpoint.OwnerUri));
                CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.OK);
            }
            catch (Exception ex)
            {
                string errMessage = string.Format("Error: when '{0}' LocalOwnerPresence.EndDeletePresence()", UserEndpoint.OwnerUri);
                log.WarnException(errMessage, ex);
                CommonNoticications.SendAsyncResultNotif(userState.UserReq, ResponseStatus.Failed, errMessage);
            }
        }

        /// <summary>
        /// Check if notifUrl is found this user's notification servers list.
        /// </summary>
        public bool NotifUrlFound(string notifUrl)
        {
            // Linear, case-insensitive scan over the list from GetServers; a null notifUrl matches
            // only a null entry.
            foreach (string url in NotifServers.GetServers())
            {
                if (string.Equals(notifUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Perform request to get 'Contact Card' information (that is also used in Eclipse 'Presence Grid').
        /// Supports getContactCapabilitiesRequest only.
        /// </summary>
        public void GetContactInfo(UserRequest contactInfoRequest)
        {
            // A one-off notifier per request, answering only this request's url;
            // _rpvDummyWorkaroundTarget stays null until FinishUserEndpointInit has run.
            GetContactInfoNotifier notifier = new GetContactInfoNotifier(UserEndpoint, new string []{ contactInfoRequest.NotifUrl }, _rpvDummyWorkaroundTarget);
            notifier.GetContactInfo(contactInfoRequest);
        }

        public void SubscribeContactInfo(UserRequest contactInfoRequest)
        {
            string contextTag = contactInfoRequest.ContextTag; // not used here

            // Adds or removes one notification url for several contacts' cards: Expires above zero
            // subscribes, zero or less unsubscribes. Example with Expires 300, contact A already
            // on Rpv and contact B not: both get the url in ContactTargetsNotifServers. B goes to
            // newContactList for the permanent Rpv. A goes to a one-time view with targets [dummy,
            // A], whose notifier reports to this url.
            List<RemotePresentitySubscriptionTarget> newContactList = new List<RemotePresentitySubscriptionTarget>(contactInfoRequest.ContactUris.Length);
            List<RemotePresentitySubscriptionTarget> oneTimeContactList = null;
            RemotePresenceView oneTimeRpv = null;
            Dictionary<string, string> oneTimeContactResult = null;  // results dictionary
            // Snapshot of the permanent view's presentities, taken once before the loop; the
            // unsubscribe branch re-reads the view for each contact.
            Collection<string> allContacts = Rpv.GetPresentities();
            bool subscribe = contactInfoRequest.Expires > 0;

            List<string> subscribedContacts = null;

            foreach (string contact in contactInfoRequest.ContactUris)
            {
                // 1. update entry in permanent ContactTargetsNotifServers data structure
                NotifServersManager notifServersManager;				// local
                if (ContactTargetsNotifServers.TryGetValue(contact, out notifServersManager))
                {
                    if (subscribe)
                    {
                        notifServersManager.AddOrUpdateServer(contactInfoRequest.NotifUrl, contactInfoRequest.Expires);
                    }
                    else
                    {
                        notifServersManager.RemoveServer(contactInfoRequest.NotifUrl);
                        // A contact with no urls left is unsubscribed from the permanent view only
                        // if the view holds it; its empty entry stays in the dictionary until
                        // ExpireContactInfoTargets removes it.
                        if (notifServersManager.NotifServersCount == 0)
                        {
                            // Note: we need to add found to subscribedContacts also considering the case of unsubscribing, since the RemovedFromList
                            // event prevent us from sending a notif when a self endpoint subscription gets terminated 
                            if (Rpv.GetPresentities().Contains(contact, StringComparer.OrdinalIgnoreCase))
                            {
                                if (subscribedContacts == null)
                                {
                                    subscribedContacts = new List<string>();
                                }
                                subscribedContacts.Add(contact);
                            }
                        }
                    }
                }
                else
                {
                    if (subscribe)
                    {
                        notifServersManager = new NotifServersManager();
                        notifServersManager.AddOrUpdateServer(contactInfoRequest.NotifUrl, contactInfoRequest.Expires);
                        ContactTargetsNotifServers[contact] = notifServersManager;
                    }
                    else
                    {
                        // Unsubscribing an unknown contact throws. Contacts earlier in the array
                        // have already had the url removed, and nothing is unsubscribed from the
                        // view.
                        throw new ArgumentException(string.Format("Got UnSubscribeContactInfo user: '{0}', target: '{1}', notif: '{2}' but target not subscribed to notif url",
                            User, contact, contactInfoRequest.NotifUrl));
                    }
                }

                if (subscribe)
                {
                    // 2. If contact is already subscribed on permanent RPV - add also to temporary subscription,
                    //    Otherwise (user is not subscribed yet), add him to the list of users to subscribe
                    if (allContacts.Contains(contact, StringComparer.OrdinalIgnoreCase))
                    {
                        // Created lazily on the first already-subscribed contact, so a request
                        // with only new contacts builds no one-time view.
                        if (oneTimeContactList == null)
                        {
                            // Need to initialize temporay contacts subscriber for this request.
                            // Lync SDK specifics - every instance of RemotePresenceView should subscribe to at least one uri 
                            oneTimeRpv = new RemotePresenceView(UserEndpoint);
                            GetContactInfoNotifier getContactsInfoOneTime = new GetContactInfoNotifier(UserEndpoint, new string[] { contactInfoRequest.NotifUrl }, _rpvDummyWorkaroundTarget);

                            getContactsInfoOneTime.RegisterCallbacks(oneTimeRpv);
                            // results dictionary:
                            oneTimeContactResult = new Dictionary<string, string>(contactInfoRequest.ContactUris.Length + 1, StringComparer.OrdinalIgnoreCase);
                            // application context holder:
                            OneTimeRpvContext oneTimeContext = new OneTimeRpvContext(contactInfoRequest, oneTimeContactResult);
                            oneTimeContactList  = new List<RemotePresentitySubscriptionTarget>(contactInfoRequest.ContactUris.Length + 1);
                            oneTimeRpv.ApplicationContext = oneTimeContext;
                            oneTimeContactList.Add(new RemotePresentitySubscriptionTarget(_rpvDummyWorkaroundTarget));  // since at least one target must be concerned
                            // The dummy target also goes into the results dictionary, which is
                            // sized for every contact plus that dummy entry.
                            oneTimeContactResult.Add(_rpvDummyWorkaroundTarget, null);
                        }

                        oneTimeContactList.Add(new RemotePresentitySubscriptionTarget(contact));
                        // Indexer assignment rather than Add, so a contact repeated in the request
                        // does not throw, though it still gets a second subscription target.
                        oneTimeContactResult[contact] = null;
                    }
                    else  // if not subscribed yet, add to request to subscribe.
                    {
                        newContactList.Add(new RemotePresentitySubscriptionTarget(contact));
                    }
                }
            }

            // now perform subscription requests (concerning contacts to subscribe only)
            try
            {
                if (subscribe)
                {
                    // Each Start call is skipped when its list is empty; the counters grow by the
                    // number of targets requested, dummy included.
                    if (newContactList.Count > 0)
                    {
                        Rpv.StartSubscribingToPresentities(newContactList);
                        Interlocked.Add(ref DbgUserEndpointInfo.DbgUserEndpointCounters.RpvTargetsSubscribeReq, newContactList.Count);
                    }

                    if (oneTimeRpv != null)
                    {
                        oneTimeRpv.StartSubscribingToPresentities(oneTimeContactList);
                        Interlocked.Add(ref DbgUserEndpointInfo.DbgUserEndpointCounters.RpvTargetsSubscribeReq, oneTimeContactList.Count);
                    }
                }
                else if (subscribedContacts != null)
                {
                    Rpv.StartUnsubscribingToPresentities(subscribedContacts);
                    Interlocked.Add(ref DbgUserEndpointInfo.DbgUserEndpointCounters.RpvTargetsUnsubscribeReq, subscribedContacts.Count);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown; the ContactTargetsNotifServers changes made in
                // the loop remain.
                log.WarnException("Start(Un)SubscribingToPresentities error", ex);
                throw;
            }
        }

        /// <summary>
        /// Expire notification servers and contact card targets.
        /// </summary>
        public void ExpireData()
        {
            // User-level notification servers are expired before contact-card targets.
            NotifServers.ExpireServers();
            ExpireContactInfoTargets();
        }

        private void ExpireContactInfoTargets()
        {
            // work on a copy since we're changing the collection
            string[] targets = ContactTargetsNotifServers.Keys.ToArray();
            List<string> unsubscribeList = new List<string>();
            foreach (string target in targets)
            {
                NotifServersManager notifServersManager;
                // TryGetValue copes with a target removed by another thread after the key
                // snapshot.
                if (ContactTargetsNotifServers.TryGetValue(target, out notifServersManager))
                {
                    notifServersManager.ExpireServers();
                    // Example: target C with urls u1 (expired) and u2 (live) keeps u2 and stays.
                    // With only u1, C is removed from the dictionary and queued for unsubscribing.
                    if (notifServersManager.NotifServersCount == 0)
                    {
                        ContactTargetsNotifServers.Remove(target);
                        log.Debug("Removed last contact card target '{0}' for user '{1}'", target, User);
                        unsubscribeList.Add(target);
                    }
                }
            }

            // initiate unsubscribe for targets we may not need to listen on no more
            if (unsubscribeList.Count > 0)
            {
                try
                {
                    // Unlike SubscribeContactInfo, an error here is logged and not rethrown, so
                    // ExpireData returns normally.
                    Rpv.StartUnsubscribingToPresentities(unsubscribeList);
                    Interlocked.Add(ref DbgUserEndpointInfo.DbgUserEndpointCounters.RpvTargetsUnsubscribeReq, unsubscribeList.Count);
                }
                catch (Exception ex)
                {
                    log.WarnException("Error StartUnsubscribingToPresentities", ex);
                }
            }
        }

        private void LocalOwnerPresenceNotificationReceived(object sender, LocalPresentityNotificationEventArgs e)
        {
            // The sender is the LocalOwnerPresence, and its subscriber endpoint's uri is passed
            // along.
            string user = (sender as LocalOwnerPresence).SubscriberEndpoint.OwnerUri;
            HandlePresenceCategoryNotifications(user, e.SelfUsageCategories);
            // Notes are overwritten only when the notification carries them, so the last received
            // values persist.
            if (e.OutOfOfficeNote != null)
            {
                OutOfOfficeNoteMessage = e.OutOfOfficeNote.Message;
            }
            if (e.PersonalNote != null)
            {
                PersonalNoteMessage = e.PersonalNote.Message;
            }
        }

        private void HandlePresenceCategoryNotifications(string user, Collection<PresenceCategoryWithMetaData> categoryList)
        {
            foreach (PresenceCategoryWithMetaData category in categoryList)
            {
                // Exact, case-sensitive name match; other categories are ignored.
                if (category.Name == "routing")
                {
                    CallForwardingNotifier.ProcessRoutingCategoryNotification(category);
                }
            }
        }

        public void SetCallForwarding(UserRequest userReq, string modeFromXmpp, string targetFromXmpp, int waitBeforeForwardFromXmpp, bool workHoursOnly)
        {
            // The mode is stored in CallForwardingInfo first, then serialized and published as a
            // custom 'routing' category; PublishCompleted reports the result.
            CallForwardingNotifier.CallForwardingInfo.SetMode(modeFromXmpp, targetFromXmpp, waitBeforeForwardFromXmpp, workHoursOnly, UserEndpoint);

            string serializedCallForwardingInfo = CallForwardingNotifier.CallForwardingInfo.Serialize(UserEndpoint);

            CustomPresenceCategory routingStatePresenceCategory = new CustomPresenceCategory("routing", serializedCallForwardingInfo);

            UserReqState userState = new UserReqState(userReq, UserEndpoint.LocalOwnerPresence);

            List<PresenceCategory> states = new List<PresenceCategory>();
            states.Add(routingStatePresenceCategory);

            try
            {
                UserEndpoint.LocalOwnerPresence.BeginPublishPresence(states, PublishCompleted, userState);
            }
            catch (Exception ex)
            {
                // A failure to begin the publish is logged and not rethrown, unlike in
                // SetPersonalNote.
                log.WarnException("Fail on routing BeginPublishPresence()", ex);
            }
        }

        public void SetPersonalNote(UserRequest userReq, string noteBody)
        {
            List<PresenceCategory> states = new List<PresenceCategory>();
            try
            {
                PersonalNotePresence personalnote = new PersonalNotePresence(User);
                CustomPresenceCategory category = personalnote.GetPersonalNotePresence(noteBody);
                if (category != null)
                {
                    states.Add(category);
                }
                else
                {
                    // Thrown inside the try, so the catch below logs it and then rethrows it to
                    // the caller.
                    throw new OperationFailureException("Error creating personal note presence");
                }

                UserReqState userState = new UserReqState(userReq, UserEndpoint.LocalOwnerPresence);
                UserEndpoint.LocalOwnerPresence.BeginPublishPresence(states, PublishCompleted, userState);
            }
            catch (Exception ex)
            {
                log.WarnException("LocalOwnerPresence.BeginPublishPresence error at SetPersonalNote()", ex);
                throw;
            }
        }

        public string GetPersonalNote(UserRequest userReq)
        {
            // Returns the note from the last local presence notification that carried one.
            if (PersonalNoteMessage != null)
            {
                return PersonalNoteMessage;
            }
            else
            {
                throw new OperationFailureException("Error getting personal note");
            }
        }

        public string GetOutOfOfficeNote(UserRequest userReq)
        {
            // Returns the out-of-office note from the last local presence notification that
            // carried one.
            if (OutOfOfficeNoteMessage != null)
            {
                return OutOfOfficeNoteMessage;
            }
            else
            {
                throw new OperationFailureException("Error getting out of office note");
            }
        }
    }
}
