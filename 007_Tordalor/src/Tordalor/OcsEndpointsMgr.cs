/*
 * Bridges Lync/OCS user endpoints and FreeSWITCH (FS): it turns FS registrations into OCS user
 * endpoints and carries incoming OCS audio/video calls over to FS. FS event-socket register,
 * unregister and expire events, together with expiry events from the SIP registration DB, add,
 * refresh or remove phone contacts, and each OCS SIP URI maps to one recovering user endpoint that
 * holds those contacts. An endpoint registers for calls only after its local presence subscription
 * completes, and it is terminated once its last contact is removed. Each incoming OCS call passes
 * decline checks and internal handlers, and is then bridged back-to-back to the user's FS URI
 * through the application endpoint set by SetOutEndpoint. Construction must be followed by
 * Initialize before any of this works, and an optional HTTP dialer and FS hold/unhold events are
 * handed to FsOriginate and the MOH manager.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using FreeSwitchSocket;
using System.Collections.Specialized;
using HttpUtils;
using System.Net;
using Tordalor.Utils;
using Tordalor.Conference;
using System.Threading;
using Tordalor.Recovery;
using System.Web;
using Tordalor.ExchMwi;
using System.Text.RegularExpressions;
using Tordalor.MediaRelaying;
using Tordalor.LicenseMgr;
using System.Configuration;
using Tordalor.Transfer;
using Tordalor.RingingPresence;
using Tordalor.Intercept;
using System.Linq;
using Tordalor.Blf;

namespace Tordalor
{
    /// <summary>
    /// Handlers in this class are entered from platform endpoint and call events, FS event-socket
    /// callbacks, DB expiry events and HTTP requests, so shared counters use Interlocked and the
    /// endpoint dictionary is the singleton shared by those paths.
    /// </summary>
    public class OcsEndpointsMgr
    {
        // Delegate for internal call handling
        private delegate bool InternalCallHandler(UserEndpoint userEndpoint, CallReceivedEventArgs<AudioVideoCall> args, Dictionary<string, SignalingHeader> tordalorHeaders);

        private static Logger log = LogManager.GetCurrentClassLogger();

        private CollaborationPlatform _collabPlatform;
        private AutoResetEvent _platformReady = new AutoResetEvent(false);
        private TordalorUserEndpointDict _tordalorUserEndpointDict;
        private SipRegisterDB _sipRegisterDb;
        private ApplicationEndpoint _outEndpoint;
        /// <summary>
        /// Raised only by SetOutEndpoint; while false, AVCallReceived declines every incoming OCS
        /// call with 503 before any other processing.
        /// </summary>
        private bool _outEndpointReady;
        private FreeSwitchSocketManager _fsSocketManager;
        private RecoveryManager _recoveryManager;
        private DisplayNameTable _displayNameTable;
        private TordalorRemotePresenceManager _remotePresenceManager;
        /// <summary>
        /// When true, AVCallReceived declines every new incoming OCS call with 503; calls already
        /// bridged are not affected by it.
        /// </summary>
        private bool _blockIncomingCalls;
        private HttpHandler _dialerHttpHandler;
        private FsHttpHandler _fsHttpHandler;
        /// <summary>
        /// The limit is checked in HandleFsRegister(DbUserData) when a new contact arrives for a
        /// user who is already known: with eight contacts present, a ninth is logged and ignored,
        /// and it is not written to the DB.
        /// </summary>
        private const int _maxPhonesPerUser = 8; // 8 lines is maximum on phones. It is OcsPhone's responsibility to enforce this, TORDALOR just applies this limit also

        private Ocs2Fs _ocs2Fs;
        private BackToBack.BackToBackUserAgentSettings _b2bSettingsDefault;
        /// <summary>
        /// When false, ImpersonateFsConversation presents the caller to FS by phone number, putting
        /// it into the URI, rather than by the caller's SIP URI.
        /// </summary>
        private Boolean _fromAsSipUri;
        /// <summary>
        /// Selects the branch taken in ShouldUseMediaRelay: disabled, always, edge-only, or auto.
        /// </summary>
        private MediaRelayConfig _mediaRelayConfig;
        /// <summary>
        /// Added to the INVITE sent to FS whenever the media relay path is chosen for an incoming
        /// OCS call.
        /// </summary>
        private static SignalingHeader _mediaRelayHeader = new SignalingHeader("X-TORDALOR-MEDIA-RELAY", "1");
        /// <summary>
        /// Added to the INVITE sent to FS when the incoming call's TORDALOR headers mark it as a
        /// direct-media call.
        /// </summary>
        private static readonly SignalingHeader _directMediaHeader = new SignalingHeader("X-TORDALOR-DIRECT-MEDIA", "true");
        /// <summary>
        /// Both user-agent regexes are consulted only in MediaRelayAuto mode; an invalid configured
        /// pattern is replaced by one that matches nothing, so relay is then never chosen by user
        /// agent.
        /// </summary>
        private Regex _mediaRelayIncomingOutgoingUaRegex;
        private Regex _mediaRelayIncomingUaRegex;
        /// <summary>
        /// Copied onto MediaRelay.VerifyEarlyMedia for every relayed call.
        /// </summary>
        private bool _mediaRelayEarlyMediaVerify;
        /// <summary>
        /// Changed only through Interlocked in CountRegisterations; other reads, such as log lines
        /// and the license message, take a plain read of the current value.
        /// </summary>
        private int _establishedUsersCount;
        /// <summary>
        /// Captures the shortest text between two dollar signs, so "$a$-$b$" gives the two names
        /// "a" and "b" rather than one match spanning both.
        /// </summary>
        private static Regex _rePlaceholders = new Regex(@"\$(.+?)\$", RegexOptions.Compiled);
        private InterceptCallManager _interceptCallManager;

        /// <summary>
        /// Filled once by RegisterInternalCallHandlers; AVCallReceived runs the handlers in list
        /// order and stops at the first one that returns true.
        /// </summary>
        private List<InternalCallHandler> _internalCallHandlers;
        /// <summary>
        /// Set in InitCachedConfigValues; a user agent that matches it is declined with
        /// _incomingOcsDeclineUaCode before any FS leg is created.
        /// </summary>
        private Regex _incomingOcsDeclineUaRegex;
        private int _incomingOcsDeclineUaCode;
        /// <summary>
        /// The match regex and its replacement are configured as a pair: InitCachedConfigValues
        /// fails start-up if only one of them is set. The regex stays null when both are empty, and
        /// ImpersonateFsConversation then skips the rewrite.
        /// </summary>
        private Regex _incomingOcsPhoneMatchRegex;
        private string _incomingOcsPhoneReplace;

        /// <summary>
        /// All OCS-to-FS legs are created on this application endpoint. The endpoint is stored
        /// before the ready flag is raised, so a call that sees the flag also finds the endpoint;
        /// until then, incoming calls are declined with 503.
        /// </summary>
        public void SetOutEndpoint(ApplicationEndpoint outEndpoint)
        {
            _outEndpoint = outEndpoint;
            _outEndpointReady = true;
        }

        public FreeSwitchSocketManager FsSocketManager
        {
            get { return _fsSocketManager; }
        }

        public TordalorRemotePresenceManager RemotePresenceManager
        {
            get { return _remotePresenceManager; }
        }

        public bool BlockIncomingCalls
        {
            get { return _blockIncomingCalls; }
            set { _blockIncomingCalls = value; }
        }

        /// <summary>
        /// Number of user endpoints now in Established state, as kept by CountRegisterations.
        /// </summary>
        public int EstablishedUsersCount
        {
            get { return _establishedUsersCount; }
        }

        /// <summary>
        /// Only captures shared singletons; no platform, socket or DB work happens here, so
        /// Initialize must be called before the instance handles anything.
        /// </summary>
        public OcsEndpointsMgr(Ocs2Fs ocs2Fs)
        {
            _ocs2Fs = ocs2Fs;
            _tordalorUserEndpointDict = TordalorUserEndpointDict.Instance;
            _recoveryManager = ocs2Fs.RecoveryManager;
        }

        /// <summary>
        /// Order matters. The FS socket manager exists before DB users are restored, because their
        /// MWI handlers and the remote presence manager use it. The intercept manager is created
        /// before RegisterInternalCallHandlers reads it. A configuration error thrown by
        /// InitCachedConfigValues propagates out of Initialize.
        /// </summary>
        public void Initialize()
        {
            InitializePlatform();
            InitPhoneDisplayNameMap();
            InitFsEventSocket();
            InitUsersFromRegisterDB();
            InitRemotePresence();
            InitFsHttpHandler();
            InitDialer();
            InitDefaultB2bSettings();
            InitCachedConfigValues();
            InitInterceptCallHandler();
            RegisterInternalCallHandlers();
        }

        /// <summary>
        /// The HTTP entry points are stopped first, then FS events are unregistered before
        /// endpoints are torn down, and the event socket itself is stopped only afterwards.
        /// Endpoints are ended with deleteFromDb false, so DB records and remote presence
        /// subscriptions are kept for the next start. The shared platform is shut down last.
        /// </summary>
        public void Terminate()
        {
            TerminateDialer();
            TerminateFsHttpHandler();
            if (_fsSocketManager != null)
            {
                _fsSocketManager.UnregisterAllFsEvents();
            }
            if (_remotePresenceManager != null)
            {
                _remotePresenceManager.Terminate();
            }
            TerminateAllEndpoints();
            if (_fsSocketManager != null)
            {
                _fsSocketManager.Stop();
            }
            PlatformShutdown();
        }

        /// <summary>
        /// The collaboration platform is the one owned by the LyncPlatform singleton; this class
        /// does not create it, but PlatformShutdown shuts that shared instance down.
        /// </summary>
        private void InitializePlatform()
        {
            _collabPlatform = LyncPlatform.Instance.CollabPlatform;
        }

        private void PlatformShutdown()
        {
            LyncPlatform.Instance.PlatformShutdown();
        }

        /// <summary>
        /// Restores users one at a time on the calling thread, sleeping the configured delay after
        /// each one, the last included. For example, 100 users with a 50 ms delay add about 5
        /// seconds to Initialize; a delay of 0 skips the sleeps.
        /// </summary>
        private void InitUserEndpointFromList(List<DbUserData> userList)
        {
            int msDelay = AppConfig.Instance.GeneralConfig.startupInterRegisterDelayMs;
            TimeSpan delayTimespan = TimeSpan.FromMilliseconds(msDelay);
            foreach (var dbUserData in userList)
            {
                InitUserEndpoint(dbUserData);
                if (msDelay != 0)
                {
                    Thread.Sleep(delayTimespan);
                }
            }
        }

        /// <summary>
        /// A known URI only gains or refreshes a contact and, if the contact is not yet in the DB,
        /// writes it there. An unknown URI must pass the license check; then a recovering endpoint
        /// is created and hooked before its TordalorUserEndpoint wrapper is built, and
        /// initialization starts last. For a new user the DB write is deferred to
        /// LocalPresenceSubscribeCompleted, which stores every contact whose InDb is false.
        /// </summary>
        private void InitUserEndpoint(DbUserData dbUserData)
        {
            TordalorUserEndpoint tordalorUserEndpoint;
            if (_tordalorUserEndpointDict.TryGetValue(dbUserData.OcsSipUri, out tordalorUserEndpoint)) // exists
            {
                // The indexer adds or overwrites the entry for this contact; this path applies no
                // per-user phone limit.
                tordalorUserEndpoint.PhonesDict[dbUserData.Contact] = dbUserData;
                if (!dbUserData.InDb)
                {
                    if (_sipRegisterDb.AddUser(dbUserData) > 0)
                    {
                        log.Debug("Added user '{0}' to registration DB", dbUserData.OcsSipUri);
                    }
                    else
                    {
                        log.Warn("Failed to add user '{0}' to registration DB", dbUserData.OcsSipUri);
                    }
                }
            }
            else // new user
            {
                // A refused user gets no endpoint and no DB record; the count in the message is
                // the current established count, not the dictionary size.
                if (!TordalorLicenseMgr.Instance.OkToAddUser(dbUserData.OcsSipUri))
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.LicenseException, 
                        "License violation. Current users: {0}, licensed maxUsers: {1}. '{2}' not registered", 
                        _establishedUsersCount, TordalorLicenseMgr.Instance.MaxUsers, dbUserData.OcsSipUri);
                    return;
                }
                var recoveringUserEndpoint = new RecoveringUserEndpoint(_recoveryManager, _collabPlatform, dbUserData.OcsSipUri, AppConfig.Instance.OcsEndpointConfig.lyncServer);
                // Hooked before StartInit so that the pre-establish and init/recovered events of
                // the very first start-up already reach this class.
                HookRecoveringEndpointEvents(recoveringUserEndpoint, true);
                try
                {
                    tordalorUserEndpoint = new TordalorUserEndpoint(recoveringUserEndpoint, dbUserData, this);
                }
                catch (Exception ex)
                {
                    log.WarnException(
                        string.Format("Failed to created TORDALOR endpoint '{0}'", dbUserData.OcsSipUri), ex);
                    // On a constructor failure the events are unhooked first and the endpoint is
                    // terminated asynchronously, so it raises nothing into this class during
                    // teardown.
                    HookRecoveringEndpointEvents(recoveringUserEndpoint, false);
                    recoveringUserEndpoint.BeginTerminate(RecoveringEndpointTerminateCompleted, recoveringUserEndpoint);
                    return;
                }
                try
                {
                    // A failure to start is only logged; the wrapper built above is not removed
                    // here.
                    recoveringUserEndpoint.StartInit();
                }
                catch (Exception ex)
                {
                    log.WarnException("Error initializing RecoveringUserEndpoint", ex);
                }
            }
        }

        /// <summary>
        /// Completion of the BeginTerminate issued after a failed wrapper construction; the
        /// endpoint travels as the async state.
        /// </summary>
        private void RecoveringEndpointTerminateCompleted(IAsyncResult ar)
        {
            RecoveringUserEndpoint recoveringEndpoint = ar.AsyncState as RecoveringUserEndpoint;
            recoveringEndpoint.EndTerminate(ar);
        }

        /// <summary>
        /// Hooking events is performed outside the class since they will not reload in lifecycle events
        /// </summary>
        private void HookRecoveringEndpointEvents(RecoveringUserEndpoint recoveringEndpoint, bool enable)
        {
            if (enable)
            {
                recoveringEndpoint.SetUserEndpointSetting += SetRecoveringUserEndpointSetting;
                recoveringEndpoint.EndpointPreEstablish += RecoveringEndpointPreEstablish;
                recoveringEndpoint.EndpointInitOrRecovered += RecoveringEndpointInitOrRecovered;
                recoveringEndpoint.Terminated += RecoveringEndpointTerminated;
            }
            else
            {
                recoveringEndpoint.SetUserEndpointSetting -= SetRecoveringUserEndpointSetting;
                recoveringEndpoint.EndpointPreEstablish -= RecoveringEndpointPreEstablish;
                recoveringEndpoint.EndpointInitOrRecovered -= RecoveringEndpointInitOrRecovered;
                recoveringEndpoint.Terminated -= RecoveringEndpointTerminated;
            }
        }

        //This function is used to set proper User Endpoint Settings for each user 
        private void SetRecoveringUserEndpointSetting(object sender, SetUserEndpointSettingsArgs e)
        {
        }

        /// <summary>
        /// Runs for each inner UserEndpoint before it establishes. The two StateChanged handlers
        /// are attached here and each detaches itself at Terminated. A negative session-timer
        /// setting means "not configured": the timer is then turned off only when the platform
        /// reports the Lync bug as not fixed. A value of 0 turns it off. A value at or above the
        /// endpoint's minimum is applied as the desired interval. Anything between 0 and that
        /// minimum, for example 60 when the minimum is 90, is logged and the endpoint default is
        /// kept.
        /// </summary>
        private void RecoveringEndpointPreEstablish(object sender, EndpointPreEstablishEventArgs e)
        {
            var userEndpoint = e.UserEndpoint;
            //count Endpoints established
            userEndpoint.StateChanged += CountRegisterations;
            //Unregister for calls when endpoint disconnects
            userEndpoint.StateChanged += UnregisterForCallsOnTermination;

            if (AppConfig.Instance.GeneralConfig.desiredLyncSessionTimerInterval < 0)
            {
                // Configuration file does not define desiredLyncSessionTimerInterval
                if(!LyncPlatform.Instance.IsSessionTimerBugFixed)
                {
                    // The Microsoft OCS/Lync 2013 CU15+ client has a session timer issue where multiple
                    // INVITEs are sent towards the same phone line even if the line is in a call.
                    // Microsoft fix this issue in Lync 2013 CU43.
                    userEndpoint.InnerEndpoint.IsSessionTimerSupported = false;
                }
                // else: Leave session timer setting on Lync Endpoint as is
            }
            else
            {
                // Configuration file defines desiredLyncSessionTimerInterval setting
                if (AppConfig.Instance.GeneralConfig.desiredLyncSessionTimerInterval == 0)
                {
                    // Configuration file disables session timer enabled by Lync endpoint
                    userEndpoint.InnerEndpoint.IsSessionTimerSupported = false;
                }
                else if (AppConfig.Instance.GeneralConfig.desiredLyncSessionTimerInterval >= userEndpoint.InnerEndpoint.MinimumSessionTimerInterval)
                {
                    // Configuration file sets session timer value
                    userEndpoint.InnerEndpoint.IsSessionTimerSupported = true;
                    userEndpoint.InnerEndpoint.DesiredSessionTimerInterval = AppConfig.Instance.GeneralConfig.desiredLyncSessionTimerInterval;
                }
                else
                {
                    // Configuration file desiredLyncSessionTimerInterval is out of bounds, revert to default
                    log.Warn("Ignoring configuration value desiredLyncSessionTimerInterval={0}. Minimum is {1}",
                        AppConfig.Instance.GeneralConfig.desiredLyncSessionTimerInterval, userEndpoint.InnerEndpoint.MinimumSessionTimerInterval);
                }

            }
        }

        /// <summary>
        /// Counts each transition into Established as +1 and each transition out of it as -1. For
        /// example, Establishing→Established adds one, and a later Established→Draining removes it.
        /// The handler detaches at Terminated, so a finished endpoint no longer affects the count.
        /// </summary>
        private void CountRegisterations(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (e.State == LocalEndpointState.Established)
            {
                Interlocked.Increment(ref _establishedUsersCount);
            }
            else if (e.PreviousState == LocalEndpointState.Established)
            {
                Interlocked.Decrement(ref _establishedUsersCount);
            }
            if (e.State == LocalEndpointState.Terminated)
            {
                (sender as UserEndpoint).StateChanged -= CountRegisterations;
            }
        }

        /// <summary>
        /// Runs after an endpoint is first initialized or recovered. A recovered endpoint has its
        /// remote presence subscriptions reloaded. An MWI handler is attached unless MWI is
        /// disabled, and the stored last exception is cleared. The local presence subscription is
        /// started only when it is not already Established; its completion,
        /// LocalPresenceSubscribeCompleted, is where the endpoint becomes able to take calls.
        /// </summary>
        private void RecoveringEndpointInitOrRecovered(object sender, EndpointInitOrRecoveredArgs e)
        {
            var userEndpoint = e.UserEndpoint;
            if (e.Recovered)
            {
                _remotePresenceManager.ReloadUserSubscriptions(userEndpoint.OwnerUri);
            }
            //create MWI handler
            try
            {
                if (!AppConfig.Instance.GeneralConfig.exchUmMwiDisable)
                {
                    TordalorUserEndpoint tordalorUserEndpoint;
                    if (!_tordalorUserEndpointDict.TryGetValue(userEndpoint.OwnerUri, out tordalorUserEndpoint))
                    {
                        TordalorEventLogger.Instance.Error(EventLogFailureDesc.NotFoundInitiUserEndpointInDict, 
                            "Can't find initialized UserEndpoint '{0}' in dictionary", userEndpoint.OwnerUri);
                    }
                    else
                    {
                        // A new MwiHandler replaces any previous one on the wrapper and registers
                        // with Exchange using the shared FS socket manager.
                        tordalorUserEndpoint.ExchMwiHandler = new MwiHandler(userEndpoint, _fsSocketManager);
                        tordalorUserEndpoint.ExchMwiHandler.RegisterForExchMwi();
                    }
                }
                //Start endpoint presence. For recovered, the presence callback WILL be triggered from Pres->Established, rather than from here
                LogTordalorUserEndpointException(userEndpoint.OwnerUri, null);
                if (userEndpoint.LocalOwnerPresence.CurrentState != Microsoft.Rtc.Collaboration.Presence.CollaborationSubscriptionState.Established)
                {
                    userEndpoint.LocalOwnerPresence.BeginSubscribe(LocalPresenceSubscribeCompleted, userEndpoint);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("BeginSubscribe error", ex);
                LogTordalorUserEndpointException(userEndpoint.OwnerUri, ex);
            }
        }

        /// <summary>
        /// Event handler for the recovering endpoint's Terminated event; it differs from the
        /// AsyncCallback overload of the same name only in its signature.
        /// </summary>
        private void RecoveringEndpointTerminated(object sender, EventArgs e)
        {
            RecoveringUserEndpoint recoveringEndpoint = sender as RecoveringUserEndpoint;
            HookRecoveringEndpointEvents(recoveringEndpoint, false);
        }

        /// <summary>
        /// deleteFromDb is true when the last phone unregisters or expires, and only then are the
        /// user's remote presence subscriptions deleted. Terminate passes false so they survive a
        /// restart. The user's entry is not removed from the dictionary by this method.
        /// </summary>
        private void EndTordalorUserEndpoint(string sipUri, bool deleteFromDb)
        {
            if (deleteFromDb && _remotePresenceManager != null)
            {
                _remotePresenceManager.DeleteAllUserSubscriptions(sipUri, deleteFromDb);
            }
            TordalorUserEndpoint tordalorEndpoint;
            if (!_tordalorUserEndpointDict.TryGetValue(sipUri, out tordalorEndpoint))
            {
                log.Warn("Asked to delete user '{0}' but not found in dictionary", sipUri);
                return;
            }
            // The method group here binds to the IAsyncResult overload of
            // RecoveringEndpointTerminated, because BeginTerminate takes an AsyncCallback.
            tordalorEndpoint.RecoveringUserEndpoint.BeginTerminate(RecoveringEndpointTerminated, tordalorEndpoint.RecoveringUserEndpoint);
        }

        /// <summary>
        /// Completes the termination started by EndTordalorUserEndpoint and logs the dictionary
        /// size against the established count.
        /// </summary>
        private void RecoveringEndpointTerminated(IAsyncResult ar)
        {
            RecoveringUserEndpoint recoveringEndpoint = ar.AsyncState as RecoveringUserEndpoint;
            recoveringEndpoint.EndTerminate(ar);
            log.Info("'{0}' Terminated. Total registered/established: {1}/{2}", 
                recoveringEndpoint.OwnerUri, _tordalorUserEndpointDict.Count, _establishedUsersCount);
        }

        /// <summary>
        /// On a subscribe failure, the error is stored on the wrapper and the inner UserEndpoint is
        /// terminated. On success, the contacts not yet in the DB are written. Mediation bypass,
        /// emergency and ICE settings are then taken from the provisioning data. Only after that
        /// does the endpoint register for audio/video calls and conference invitations, and finally
        /// it initializes presence publishing.
        /// </summary>
        private void LocalPresenceSubscribeCompleted(IAsyncResult ar)
        {
            var userEndpoint = ar.AsyncState as UserEndpoint;
            try
            {
                userEndpoint.LocalOwnerPresence.EndSubscribe(ar);
                LogTordalorUserEndpointException(userEndpoint.OwnerUri, null);
            }
            catch (Exception ex)
            {
                log.WarnException("LocalOwnerPresence.EndSubscribe error", ex);
                LogTordalorUserEndpointException(userEndpoint.OwnerUri, ex);
                userEndpoint.BeginTerminate(ar2 => { userEndpoint.EndTerminate(ar2); }, null);
                return;
            }
            TordalorUserEndpoint tordalorEndpoint;
            if (!_tordalorUserEndpointDict.TryGetValue(userEndpoint.OwnerUri, out tordalorEndpoint)) // maybe it's a recovering (old) endpoint?
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.NotFoundInitiUserEndpointInDict, 
                    "Can't find initialized UserEndpoint '{0}' in dictionary", userEndpoint.OwnerUri);
                return;
            }
            log.Info("'{0}' registered. Total registered/established: {1}/{2}", 
                userEndpoint.OwnerUri, _tordalorUserEndpointDict.Count, _establishedUsersCount);

            // The keys are copied to an array so the loop does not enumerate the live contact
            // dictionary; TryGetValue then skips any contact removed in the meantime.
            foreach (var key in tordalorEndpoint.PhonesDict.Keys.ToArray())
            {
                DbUserData dbUserData;
                if (tordalorEndpoint.PhonesDict.TryGetValue(key, out dbUserData) && !dbUserData.InDb)
                {
                    if (_sipRegisterDb.AddUser(dbUserData) > 0)
                    {
                        log.Debug("Added user '{0}' to registration DB", userEndpoint.OwnerUri);
                    }
                    else
                    {
                        log.Warn("Failed to add user '{0}' to registration DB", userEndpoint.OwnerUri);
                    }
                }
            }

            var mediationBypassConfig = new Utils.MediationBypassConfig();
            var properties = userEndpoint.GetProvisioningData();
            // A default MediationBypassConfig is still assigned when bypass is disabled or the
            // provisioning data lacks media properties, so the wrapper always gets an instance.
            if (!AppConfig.Instance.GeneralConfig.mediationServerMediaBypassDisable && properties != null &&
                    properties.MediaConfiguration != null && properties.MediaConfiguration.Properties != null)
            {
                mediationBypassConfig.LoadProvisioningXml(properties.MediaConfiguration.Properties["propertyEntryList"]);
            }
            tordalorEndpoint.MediationBypassConfig = mediationBypassConfig;
            tordalorEndpoint.EmergencySettings = new EmergencySettings(properties);
            // Edge services are created only when ICE is enabled and provisioning supplies an MRAS
            // URI; otherwise EdgeServerServices keeps its previous value.
            if (!AppConfig.Instance.GeneralConfig.disableIce && properties != null)
            {
                string mrasUri = properties.ServerConfiguration.Properties["mrasUri"];
                if (mrasUri != null)
                {
                    tordalorEndpoint.EdgeServerServices = new Ice.EdgeServerServices(userEndpoint, mrasUri);
                }
            }
            //Register for incoming calls
            userEndpoint.RegisterForIncomingCall<AudioVideoCall>(AVCallReceived);
            userEndpoint.ConferenceInvitationReceived += ConferenceInvitationReceived;
            
            log.Debug("'{0}' registered for incoming calls", userEndpoint.OwnerUri);

            tordalorEndpoint.PresencePublisher.InitializePresence();
        }

        /// <summary>
        /// Mirrors the registration made in LocalPresenceSubscribeCompleted and runs only once, at
        /// Terminated, because it detaches itself first.
        /// </summary>
        private void UnregisterForCallsOnTermination(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (e.State == LocalEndpointState.Terminated)
            {
                //Stop looking for state changes now. This UserEndpoint object is going away and it's safer to minimize reference count to it
                (sender as UserEndpoint).StateChanged -= UnregisterForCallsOnTermination;
                (sender as UserEndpoint).UnregisterForIncomingCall<AudioVideoCall>(AVCallReceived);
                (sender as UserEndpoint).ConferenceInvitationReceived -= ConferenceInvitationReceived;
            }
        }

// this should not be used since it releases too early, while the endpoint is still QuietDraining    
        private void PresenceUnsubscribeEnd(IAsyncResult ar)
        {
            UserEndpoint userEndpoint = ar.AsyncState as UserEndpoint;
            try
            {
                userEndpoint.LocalOwnerPresence.EndUnsubscribe(ar);
                log.Debug("Unsubscribed '{0}' presence", userEndpoint.OwnerUri);
            }
            catch (Exception ex)
            {
                log.WarnException("EndUnsubscribe error", ex);
            }
        }

        /// <summary>
        /// Entry point for every incoming OCS audio/video call. The call is checked in this order:
        /// out endpoint ready (503), shutdown block (503), user agent (configured code), known
        /// endpoint (500), then internal handlers. The INVITE headers for FS are collected next,
        /// and a conversation impersonating the caller is opened on the application endpoint.
        /// Finally, either a media relay or a back-to-back user agent is chosen and
        /// BeginParticipate is started towards the user's FS URI. Every decline through SafeDecline
        /// is also counted as a failed call.
        /// </summary>
        private void AVCallReceived(object sender, CallReceivedEventArgs<AudioVideoCall> e)
        {
            UserEndpoint userEndpoint = sender as UserEndpoint;
            AudioVideoCall inAvCall = e.Call;
            IAsyncResult targetAsyncResult = null;
            // The TORDALOR headers of the incoming request, looked up by name; internal handlers,
            // correlation id, direct media, auto-answer, FS replaces and the media relay decision
            // all read this dictionary.
            var tordalorHeaders = TordalorHeaders.GetTordalorHeaders(e.RequestData.SignalingHeaders);

            log.Info("New OCS call '{0}' --> '{1}'", e.RemoteParticipant.Uri, userEndpoint.OwnerUri);
            if (!_outEndpointReady)
            {
                log.Warn("OcsEndpoint out endpoint not set yet");
                SafeDecline(inAvCall, 503);
                return;
            }
            if (_blockIncomingCalls)
            {
                log.Warn("System is shutting down. Call declined");
                SafeDecline(inAvCall, 503);
                return;
            }
            var userAgent = e.RequestData.UserAgent;
            // A missing or empty user agent skips this check; a match is declined with whatever
            // response code is configured.
            if (!string.IsNullOrEmpty(userAgent) && _incomingOcsDeclineUaRegex.IsMatch(userAgent))
            {
                log.Warn("Declining incoming OCS call from user agent '{0}' with code {1} due to configuration", userAgent, _incomingOcsDeclineUaCode);
                SafeDecline(inAvCall, _incomingOcsDeclineUaCode);
                return;
            }
            // Hooked before the later decline points, so a call declined below still reaches
            // IncomingCallStateChanged at Terminated and is unhooked there.
            HookIncomingCallEvents(inAvCall);

            var inviteHeaders = new List<SignalingHeader>();    // headers for the invite sent towards the FS
            TordalorUserEndpoint tordalorInUserEndpoint;
            if (!_tordalorUserEndpointDict.TryGetValue(userEndpoint.OwnerUri, out tordalorInUserEndpoint)) // inbound endpoint can't be found in dictionary?! - big problem
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.NotFoundTordalorUserEndpointFromEndpoint, 
                    "Faild to find TordalorUserEndpoint in OCS call");
                SafeDecline(inAvCall, 500);
                return;
            }

            // Internal handlers see the call before any FS header or conversation has been built;
            // a handler that returns true owns the call from here on.
            foreach (var internalHandler in _internalCallHandlers)
            {
                if (internalHandler(userEndpoint, e, tordalorHeaders))
                {
                    log.Info("Incoming OCS call was handled internally");
                    return;
                }
            }

            // The user's FS SIP URI, which is both the target of BeginParticipate and the inUri
            // recorded in the call info.
            string inUri = tordalorInUserEndpoint.FsSipUri; // call will depart from this endpoint towards FS
            log.Info("Trying to call '{0}' using '{1}'", userEndpoint.OwnerUri, inUri);
            // A call that replaces an existing OCS call must carry a REPLACES header naming the
            // FS-side dialog of that call; if it cannot be built the call is declined with 500.
            if (e.CallToBeReplaced != null)
            {
                var replacesHeader = AddReplacesHeader(e.CallToBeReplaced);
                if (replacesHeader == null)
                {
                    log.Warn("Error creating REPLACES header");
                    SafeDecline(inAvCall, 500);
                    return;
                }
                inviteHeaders.Add(replacesHeader);
                log.Info("Received and added REPLACES header");
            }
            
            // A transferred call forwards the transferor as REFERRED-BY. If the MOH manager has
            // already taken over this call, processing stops without a decline. If instead an MOH
            // call to this destination should be replaced, a REPLACES header is built from it. For
            // example, CallId "c1" with local tag "l1" and remote tag "r1" gives
            // "c1;from-tag=l1;to-tag=r1".
            if (!string.IsNullOrEmpty(e.TransferredBy))
            {
                inviteHeaders.Add(new SignalingHeader("REFERRED-BY", e.TransferredBy));

                //check if existing MOH transfer matches this call and we need to swap it in-place
                string toUri = e.RequestData.ToHeader.Uri;
                if (_ocs2Fs.MohManager.IsOcsMohTransferHandled(toUri, inAvCall))
                {
                    return;
                }
                //or an in-place transfer
                AudioVideoCall mohCallToReplace = _ocs2Fs.MohManager.GetMohCallToReplace(toUri);
                if (mohCallToReplace != null)
                {
                    string replacesValue = mohCallToReplace.CallId + ";from-tag=" + mohCallToReplace.LocalTag + ";to-tag=" + mohCallToReplace.RemoteTag;
                    inviteHeaders.Add(new SignalingHeader("REPLACES", replacesValue));
                }
            }

            // Start a conversation with FS
            Conversation conversation;
            try
            {
                // The FS leg departs from the application endpoint, not from the user endpoint
                // that received the call; failing to create it declines with 500.
                conversation = new Conversation(_outEndpoint);
            }
            catch (Exception ex)
            {
                log.WarnException("Error creating new conversation", ex);
                SafeDecline(inAvCall, 500);
                return;
            }
            // The caller's identity is impersonated first. For a conference dial-out, it is then
            // overwritten by the identity decoded from the To URI when that yields a URI, and the
            // dial-out call is watched so its conversation ends with it. A decode or impersonation
            // error declines with 500.
            ImpersonateFsConversation(conversation, e.RemoteParticipant.Uri, e.RemoteParticipant.PhoneUri, e.RemoteParticipant.DisplayName);
            if (e.IsConferenceDialOut)
            {
                inAvCall.StateChanged += ConfDialoutCallStateChanged;
                try
                {
                    global::Tordalor.Conference.ImpersonationInfo info = DialoutImpersonationHelper.Decode(e.RequestData.ToHeader.Uri);
                    if (info.Uri != null)
                    {
                        ImpersonateFsConversation(conversation, info.Uri, info.PhoneUri, info.DisplayName);
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Error parsing/impersonating dialout call", ex);
                    SafeDecline(inAvCall, 500);
                    return;
                }
            }
            // Each diverted destination becomes a diversion header on the FS INVITE. When its URI
            // parses with a user part, that user is prepended in quotes. For example, user 1001
            // and value <uri>;reason=busy give "1001"<uri>;reason=busy, with the quotes. Otherwise
            // the header is copied as is. An error is only logged; headers added so far stay and
            // the call proceeds.
            if (e.DiversionContext != null)
            {
                try
                {
                    foreach (var divertedDestination in e.DiversionContext.GetAllDivertedDestinations())
                    {
                        SipUriParser parser;
                        if (SipUriParser.TryParse(divertedDestination.Uri, out parser) && !string.IsNullOrEmpty(parser.User))
                        {
                            var diversionHeaderValue = "\"" + parser.User + "\"" + divertedDestination.DiversionHeader.GetValue();
                            var diversionHeader= new SignalingHeader(divertedDestination.DiversionHeader.Name, diversionHeaderValue);
                            inviteHeaders.Add(diversionHeader);
                            log.Info("Added diverted destination header with diaply name to outgoing call: '{0} : {1}'", diversionHeader.Name, diversionHeader.GetValue());
                        }
                        else
                        {
                            inviteHeaders.Add(divertedDestination.DiversionHeader);
                            log.Info("Added diverted destination header to outgoing call: '{0} : {1}'",
                                divertedDestination.DiversionHeader.Name, divertedDestination.DiversionHeader.GetValue());
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Error adding diverted destination header", ex);
                }
            }
            // Start out call B2B side
            AudioVideoCall outAvCall = new AudioVideoCall(conversation);
            HookOutgoingCallEvents(outAvCall, tordalorInUserEndpoint);

            // The correlation id defaults to the incoming call id. A valid X-TORDALOR-CORRID
            // header replaces it and is forwarded to FS. If reading its value fails, the call id
            // stays as the id and the header is not forwarded.
            string corrId = inAvCall.CallId;
            SignalingHeader corrIdHeader;
            if (tordalorHeaders.TryGetValue("X-TORDALOR-CORRID", out corrIdHeader))
            {
                try
                {
                    corrId = corrIdHeader.GetValue();
                    inviteHeaders.Add(corrIdHeader);
                }
                catch (Exception ex)
                {
                    log.WarnException("Error getting corrId header", ex);
                }
            }
            if (TordalorHeaders.IsDirectMediaCall(tordalorHeaders))
            {
                inviteHeaders.Add(_directMediaHeader);
            }
            SignalingHeader autoAnswerHeader;
            // Only the presence of the auto-answer header matters; its value is ignored and an
            // FS-specific auto-answer header is built instead.
            if (tordalorHeaders.TryGetValue("X-TORDALOR-AUTO-ANSWER", out autoAnswerHeader))
            {
                var fsAutoAnswerHeader = TordalorHeaders.BuildFsAutoAnswerHeader();
                inviteHeaders.Add(fsAutoAnswerHeader);
            }
            SignalingHeader replacesHeader2;
            // The value of X-TORDALOR-FS-REPLACES is carried over unchanged as a standard REPLACES
            // header.
            if (tordalorHeaders.TryGetValue("X-TORDALOR-FS-REPLACES", out replacesHeader2))
            {
                inviteHeaders.Add(new SignalingHeader("REPLACES", replacesHeader2.GetValue()));
            }

            //prepare B2B call
            BackToBack.IBackToBackCall b2b;
            // On the relay path, the outgoing side asks for SRTP with fallback to clear unless the
            // FS contact bypasses media, and FS is told about the relay by a header. On the B2BUA
            // path, user-agent direct media is offered only when the request carried custom MIME
            // parts and the endpoint allows it, and local ring-back on the incoming call is
            // disabled.
            if (ShouldUseMediaRelay(tordalorHeaders, userAgent))
            {
                log.Info("Using media relay on incoming OCS call");
                var mediaRelay = new MediaRelay(inAvCall, outAvCall, _b2bSettingsDefault);
                if (!tordalorInUserEndpoint.IsFsBypassMedia)
                {
                    mediaRelay.OutMediaEncryptionPolicy = MediaEncryption.SrtpWithFailoverToClear;
                }
                if (_mediaRelayEarlyMediaVerify)
                {
                    mediaRelay.VerifyEarlyMedia = true;
                }
                b2b = mediaRelay;
                inviteHeaders.Add(_mediaRelayHeader);
            }
            else
            {
                bool allowUaDirect = e.CustomMimeParts != null ? tordalorInUserEndpoint.IsReceiverUaDirectMediaAllowed() : false;
                OcsToFsMediaProvider mediaProvider = new OcsToFsMediaProvider(e.CustomMimeParts,
                    tordalorInUserEndpoint.MediationBypassConfig, tordalorInUserEndpoint.IsFsBypassMedia,
                    allowUaDirect, TordalorHeaders.DirectMediaHeadersToPass);
                e.RingBackDisabled = true;
                b2b = new BackToBack.BackToBackUserAgent(inAvCall, outAvCall, mediaProvider, _b2bSettingsDefault);
            }
            // Both legs point at the same b2b object. The state handlers clear this reference on
            // each leg at Terminated.
            outAvCall.ApplicationContext = inAvCall.ApplicationContext = b2b;

            TordalorCallInfo tordalorCallInfo = new TordalorCallInfo(b2b, e.RequestData.FromHeader.Uri, e.RequestData.ToHeader.Uri, corrId, e.RemoteParticipant.Uri, inUri, TordalorCallDirection.FromOcs);
            // The setting disables the workaround. "no" always applies the session refresher,
            // "auto" applies it only while the platform reports the session-timer bug as not
            // fixed, and "yes" never applies it.
            var overSessionTimer = AppConfig.Instance.GeneralConfig.disableSessionTimerWorkaround;
            if (overSessionTimer == AutoYesNo.no || (overSessionTimer == AutoYesNo.auto && LyncPlatform.Instance.IsSessionTimerBugFixed == false))
            {
                new Utils.SessionRefresherWorkaround(inAvCall, e.RequestData.SignalingHeaders);
            }
            TordalorCallTracker.Instance.StartCall(tordalorCallInfo);   // its just an initial local order that the call setup can continue, not the actual (which is defined in B2BUA)

            // B2B!!!
            try
            {
                // BeginParticipate sends the INVITE with the collected headers to the FS URI;
                // completion is handled in B2bParticipateCompleted. If it throws, no async result
                // exists, so the finally block ends the tracked call and declines the OCS call
                // with 500.
                targetAsyncResult = tordalorCallInfo.TordalorCall.BeginParticipate(inUri, inviteHeaders, null, B2bParticipateCompleted, tordalorCallInfo);
            }
            catch (ArgumentException ex)
            {
                log.WarnException("OcsEndpoint BeginParticipate error", ex);
            }
            catch (InvalidOperationException ex)
            {
                log.WarnException("OcsEndpoint BeginParticipate error", ex);
            }
            catch (Exception ex)
            {
                log.WarnException("OcsEndpoint BeginParticipate error", ex);
            }
            finally
            {
                if (targetAsyncResult == null)
                {
                    TordalorCallTracker.Instance.EndCall(tordalorCallInfo);
                    SafeDecline(inAvCall, 500);
                }
            }
        }

        /// <summary>
        /// Each conference escalation request on an incoming OCS conversation starts its own
        /// EscalateToConf run.
        /// </summary>
        private void Conversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            EscalateToConf escalation = new EscalateToConf(sender as Conversation);
            escalation.Start();
        }

        /// <summary>
        /// Works out the identity the FS leg shows. The caller's phone may first be rewritten by
        /// the configured regex. Regex.Replace returns the input instance when nothing matched, so
        /// ReferenceEquals tells whether a rewrite happened. An empty display name may be filled
        /// from the phone-number table. When URIs are not kept as SIP URIs, the phone is moved into
        /// the URI. For example, "tel:+15550100" with "sip:a@domain" gives "sip:+15550100@domain"
        /// and no phone URI. Errors are only logged and the call continues.
        /// </summary>
        private void ImpersonateFsConversation(Conversation fsConv, string inUri, string inPhone, string inName)
        {
            try
            {
                string impUri = inUri;
                string impPhoneUri = inPhone;
                string displayName = inName;

                if (!string.IsNullOrEmpty(inPhone) && _incomingOcsPhoneMatchRegex != null)
                {
                    var afterPhone = _incomingOcsPhoneMatchRegex.Replace(inPhone, _incomingOcsPhoneReplace);
                    if (!ReferenceEquals(afterPhone, inPhone))
                    {
                        log.Info("Replaced OCS incoming phone '{0}' --> '{1}' according to configuration", inPhone, afterPhone);
                        inPhone = impPhoneUri = afterPhone;
                    }
                }
                // The lookup runs only for phone URIs with a user part; TryGetDisplayName's out
                // value becomes the display name whether or not it finds one.
                if (_displayNameTable != null && string.IsNullOrEmpty(inName))
                {
                    // generate display name from number string
                    var parsedUri = new SipUriParser(inUri);
                    if (parsedUri.IsPhoneUri() && !string.IsNullOrEmpty(parsedUri.User))
                    {
                        var phoneStr = parsedUri.User;
                        _displayNameTable.TryGetDisplayName(phoneStr, out displayName);
                    }
                }

                if (!_fromAsSipUri && !string.IsNullOrEmpty(inPhone))
                {
                    if (inPhone.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                    {
                        var parser = new SipUriParser(inUri);
                        if (parser.User != null)
                        {
                            parser.User = inPhone.Substring(4);
                        }
                        impUri = parser.ToString();
                        impPhoneUri = null;
                    }
                    else
                    {
                        impUri = inPhone;
                        impPhoneUri = null;
                    }
                }
                fsConv.Impersonate(impUri, impPhoneUri, displayName);
                log.Info("Establishing outgoing OCS->FS call as uri: '{0}' phone: '{1}', name: '{2}'", impUri, impPhoneUri, displayName);
            }
            catch (Exception ex)
            {
                log.WarnException(string.Format("Impersonation error for incoming '{0}', '{1}', '{2}'", inUri, inPhone, inName), ex);
            }
        }

        /// <summary>
        /// UnHookIncomingCallEvents also removes ConfDialoutCallStateChanged, which AVCallReceived
        /// attaches separately; removing a handler that was never attached has no effect.
        /// </summary>
        private void HookIncomingCallEvents(AudioVideoCall inAvCall)
        {
            inAvCall.StateChanged += IncomingCallStateChanged;
            inAvCall.TransferReceived += inAvCall_TransferReceived;
            inAvCall.Conversation.EscalateToConferenceRequested += Conversation_EscalateToConferenceRequested;
        }

        private void UnHookIncomingCallEvents(AudioVideoCall inAvCall)
        {
            inAvCall.StateChanged -= IncomingCallStateChanged;
            inAvCall.TransferReceived -= inAvCall_TransferReceived;
            inAvCall.StateChanged -= ConfDialoutCallStateChanged;
            inAvCall.Conversation.EscalateToConferenceRequested -= Conversation_EscalateToConferenceRequested;
        }

        /// <summary>
        /// A ringing-presence object is created only when the user is not already on the phone or
        /// in a conference and BLF ringing is enabled; the instance is not kept by this method.
        /// </summary>
        private void HookOutgoingCallEvents(AudioVideoCall outAvCall, TordalorUserEndpoint tordalorUserEndPoint)
        {
            outAvCall.StateChanged += outAvCall_StateChanged;
            outAvCall.TransferReceived += outAvCall_TransferReceived;
            outAvCall.Forwarded += outAvCall_Forwarded;
            if (!tordalorUserEndPoint.PresencePublisher.CurrentPresenceActivity.Equals("on-the-phone") 
                && !tordalorUserEndPoint.PresencePublisher.CurrentPresenceActivity.Equals("in-a-conference")
                && !AppConfig.Instance.GeneralConfig.blfRingingDisable)
            {
                TordalorRingingPresence tordalorRingingPresence = new TordalorRingingPresence(outAvCall,tordalorUserEndPoint);
            }
        }

        private void UnHookOutgoingCallEvents(AudioVideoCall outAvCall)
        {
            outAvCall.StateChanged -= outAvCall_StateChanged;
            outAvCall.TransferReceived -= outAvCall_TransferReceived;
            outAvCall.Forwarded -= outAvCall_Forwarded;
        }

        /// <summary>
        /// Handles a redirect that FS sends on the outgoing leg. The destination is rewritten
        /// relative to the OCS-side user endpoint of the partner call, that call is forwarded
        /// there, and the redirect is accepted. An empty rewrite, or a missing partner call,
        /// declines the redirect instead.
        /// </summary>
        private void outAvCall_Forwarded(object sender, CallForwardReceivedEventArgs e)
        {
            var outAvCall = sender as AudioVideoCall;
            log.Info("OCS to FS call to '{0}' received redirect to '{1}'", outAvCall.OriginalDestinationUri, e.ForwardDestination);

            AudioVideoCall otherCall = OtherCallHelper.GetOtherAudioVideoCall(outAvCall);
            if (otherCall != null)
            {
                try
                {
                    SipUriParser forwardUri;
                    string fixedTo = SipUriParser.TryParse(e.ForwardDestination, out forwardUri) ? FreeSwitchEndpoint.FixToUri(otherCall.Conversation.Endpoint as UserEndpoint, forwardUri) : null;
                    if (string.IsNullOrEmpty(fixedTo))
                    {
                        log.Warn("Error fixing redirect destination '{0}'", e.ForwardDestination);
                        e.Decline();
                        return;
                    }
                    else
                    {
                        log.Info("Fixed redirect destination '{0}'-->'{1}'", e.ForwardDestination, fixedTo);
                        otherCall.Forward(fixedTo);
                        e.Accept();
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Error forwarding", ex);
                }
            }
            else
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.NoMatchingInAvCallForOutAvCall, 
                    "Didn't find matching inAvCall for outAvCall");
                e.Decline();
                return;
            }
        }

        /// <summary>
        /// The failure counters are raised before Decline is attempted, so a decline that throws is
        /// still counted; the exception itself is only logged.
        /// </summary>
        private void SafeDecline(AudioVideoCall avCall, int respCode)
        {
            Interlocked.Increment(ref TordalorCallTracker.Instance.CallCntFromOcs.FailedCalls);
            TordalorCallTracker.Instance.CallCntFromOcs.SafeIncErrCodeCnt(respCode);
            try
            {
                avCall.Decline(new CallDeclineOptions(respCode));
            }
            catch (Exception ex)
            {
                log.WarnException("Decline error", ex);
            }
        }

        /// <summary>
        /// At Terminated the outgoing leg drops its event handlers and its ApplicationContext
        /// reference to the b2b object.
        /// </summary>
        private void outAvCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall outAvCall = sender as AudioVideoCall;
            LocalEndpoint localEndpoint = outAvCall.Conversation.Endpoint;
            log.Debug("Outgoing FS call '{0}' ({1}) state changed '{2}' --> '{3}', reason: {4}",
                localEndpoint.OwnerUri, outAvCall.CallId, e.PreviousState, e.State, e.TransitionReason);
            if (e.State == CallState.Terminated)
            {
                UnHookOutgoingCallEvents(outAvCall);
                outAvCall.ApplicationContext = null;    // release b2b BackToBackCall object
            }
        }

        /// <summary>
        /// Transfers requested by FS on the outgoing leg go to FsTransferHandler; those from the
        /// OCS side are handled by OcsTransferHandler in inAvCall_TransferReceived.
        /// </summary>
        private void outAvCall_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            FsTransferHandler transferHandler = new FsTransferHandler(sender as AudioVideoCall, e);
            transferHandler.Start();
        }

        // Updates are received by event handler registering in MediaEstablished
        private void B2bParticipateCompleted(IAsyncResult ar)
        {
            TordalorCallInfo tordalorCallInfo = ar.AsyncState as TordalorCallInfo;
            try
            {
                tordalorCallInfo.TordalorCall.EndParticipate(ar);
                tordalorCallInfo.FailureResponse = 0;
                log.Debug("OcsEndpoint Successfull B2B participate");
            }
            catch (FailureResponseException frex)
            {
                if (frex.ResponseData != null)
                {
                    tordalorCallInfo.FailureResponse = frex.ResponseData.ResponseCode;
                }
                FailureResponseExceptionLogger.FreLog("OCS endpoint B2B participate ", frex);
            }
            catch (Exception ex)
            {
                log.WarnException("OcsEndpoint b2b.EndParticipate error", ex);
            }
            if (tordalorCallInfo.FailureResponse != 0)
            {
                TordalorCallTracker.Instance.EndCall(tordalorCallInfo);
            }
        }

        /// <summary>
        /// At Established, the user's presence publisher is stopped and cleaned up. Device index 0
        /// publishes call-start presence at once, marked as conference when the conversation is
        /// conferenced; other devices publish through a DelayTimerStartCall. At Terminating,
        /// call-end presence is published for this call id unless the call was still Establishing
        /// or Incoming. At Terminated, handlers are unhooked and the b2b reference is released.
        /// </summary>
        private void IncomingCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall AVCall = sender as AudioVideoCall;
            UserEndpoint userEndpoint = AVCall.Conversation.Endpoint as UserEndpoint;
            log.Debug("Incoming OCS call '{0}' ({1}) state changed '{2}' --> '{3}', reason: {4}",
                userEndpoint.OwnerUri, AVCall.CallId, e.PreviousState, e.State, e.TransitionReason);
            TordalorUserEndpoint tordalorUserEndpoint = null;
            if (e.State == CallState.Established)
            {
                _tordalorUserEndpointDict.TryGetValue(userEndpoint.OwnerUri, out tordalorUserEndpoint);
                if (tordalorUserEndpoint != null)
                {
                    tordalorUserEndpoint.PresencePublisher.StopAndCleanup();
                    if (tordalorUserEndpoint.DeviceIndex.Equals(0))
                    {
                        if (AVCall.Conversation.State == ConversationState.Conferenced)
                        {
                            tordalorUserEndpoint.PresencePublisher.SetCallStartPresence(true);
                        }
                        else
                        {
                            tordalorUserEndpoint.PresencePublisher.SetCallStartPresence(false);
                        }
                    }
                    else
                    {
                        new DelayTimerStartCall(tordalorUserEndpoint, tordalorUserEndpoint.DeviceIndex, AVCall);
                    }
                    // The return applies only when the user was found; otherwise the remaining
                    // branches are else-ifs and nothing more happens.
                    return;
                }
            }
            else if (e.State == CallState.Terminating
                && e.PreviousState != CallState.Establishing // Ignore local call termination to avoid spurious on-the-phone state
                && e.PreviousState != CallState.Incoming) // race condition, "on-the-phone" can be published when the transfer failssps considering xfer,call is still inviting..
            {
                try
                {
                    _tordalorUserEndpointDict.TryGetValue(userEndpoint.OwnerUri, out tordalorUserEndpoint);
                    if (tordalorUserEndpoint != null)
                    {
                        if (AVCall != null && !string.IsNullOrEmpty(AVCall.CallId))
                        {
                            tordalorUserEndpoint.PresencePublisher.CallEndPresence(AVCall.CallId);
                        }
                        else
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.CouldNotFindTORDALORCall, 
                                "OcsEndpointsMgr, IncomingCallStateChanged, Can't find call id");
                        }
                    }
                }

                catch (Exception ex)
                {
                    log.WarnException("Exception in IncomingCallStateChanged. more details:", ex);
                }
            }
            else if (e.State == CallState.Terminated)
            {
                UnHookIncomingCallEvents(AVCall);
                AVCall.ApplicationContext = null;    // release b2b BackToBackCall object
            }
        }

        private void inAvCall_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            OcsTransferHandler transferHandler = new OcsTransferHandler(sender as AudioVideoCall, e);
            transferHandler.Start();
        }

        /// <summary>
        /// Attached only to conference dial-out calls: when such a call terminates, its whole
        /// conversation is terminated as well.
        /// </summary>
        private void ConfDialoutCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall call = sender as AudioVideoCall;
            if (e.State == CallState.Terminated)
            {
                try
                {
                    call.Conversation.BeginTerminate(ConversationTerminateEnd, call.Conversation);
                }
                catch (Exception ex)
                {
                    log.WarnException("(Conference) conversation BeginTerminate error", ex);
                }
            }
        }

        /// <summary>
        /// Completes the conversation termination started by ConfDialoutCallStateChanged; errors
        /// are logged and skip the success message.
        /// </summary>
        private void ConversationTerminateEnd(IAsyncResult ar)
        {
            Conversation conv = ar.AsyncState as Conversation;
            try
            {
                conv.EndTerminate(ar);
            }
            catch (Exception ex)
            {
                log.WarnException("(Conference) conversation EndTerminate error", ex);
                return;
            }
            log.Debug("Conference conversation successfully terminated");
        }

        // Insert header value with the same dialog
        private SignalingHeader AddReplacesHeader(AudioVideoCall callToReplace)
        {
            // The replaced OCS call's partner leg towards FS is the dialog to name. Its remote tag
            // goes in from-tag and its local tag in to-tag. For example, CallId "x1", RemoteTag
            // "r7", LocalTag "l3" give "x1;from-tag=r7;to-tag=l3". Null is returned when there is
            // no partner or any part is empty.
            AudioVideoCall other = OtherCallHelper.GetOtherAudioVideoCall(callToReplace);
            if (other == null)
            {
                log.Warn("Got REPLACES but can't find other call");
                return null;
            }
            if (string.IsNullOrEmpty(other.CallId) || string.IsNullOrEmpty(other.RemoteTag) || string.IsNullOrEmpty(other.LocalTag))
            {
                log.Warn("Can't build REPLACES header from empty/null parts");
                return null;
            }
            // we want the INVITE created for FS to replace the call established by other (towards FS)
            var newValue = other.CallId + ";from-tag=" + other.RemoteTag + ";to-tag=" + other.LocalTag;
            return new SignalingHeader("REPLACES", newValue);
        }

        private void TerminateAllEndpoints()
        {
            // The keys are copied into a list so the loop does not enumerate the live dictionary
            // while terminations run.
            List<string> endpointsList = new List<string>(_tordalorUserEndpointDict.Keys);
            foreach (var sipUri in endpointsList)
            {
                log.Info("Terminating user endpoint '{0}'", sipUri);
                EndTordalorUserEndpoint(sipUri, false);
            }
        }

        /// <summary>
        /// The expiry handler is attached before the initial purge, so the purge can already reach
        /// it. Expired records are cleared before the remaining users are restored one by one, and
        /// the periodic expiry timer starts only after the restore.
        /// </summary>
        private void InitUsersFromRegisterDB()
        {
            _sipRegisterDb = new SipRegisterDB();
            _sipRegisterDb.DbUserDataExpiredHandler += DbUserDataExpired;
            _sipRegisterDb.ExpireDbUserData(); // clear the DB of users that are already expired
            var userList = _sipRegisterDb.GetUsers();
            InitUserEndpointFromList(userList);
            _sipRegisterDb.StartExpireTimer(); // start a timer to expire users from the DB
        }

        /// <summary>
        /// Writes load-test records straight to the DB without creating endpoints. Indices run from
        /// 1 to numUsers - 1, so numUsers 3 adds test1 and test2, each expiring 10 minutes after
        /// the call.
        /// </summary>
        private void LoadTestPopulateDb(int numUsers)
        {
            for (int i = 1; i < numUsers; i++)
            {
                var key = string.Format("sip:test{0}@lynctest.example", i);
                DbUserData dbUserData = new DbUserData(false, key, key, string.Format("\"user\" <sip:test{0}@203.0.113.4:5060>", i), 
                    DateTime.UtcNow + TimeSpan.FromMinutes(10), "203.0.113.4", 5060, "AUDC-IPPhone/1.6.0.44.43.3_dev (320HD; 00908F1ED27E)",
                    false, false, "X-TORDALOR-IP=10.3.2.96&X-TORDALOR-UA=AUDC-IPPhone");
                log.Warn("Adding load test user '{0}' to register DB", key);
                _sipRegisterDb.AddUser(dbUserData);
            }
        }

        /// <summary>
        /// A DB expiry takes the same path as an FS unregister: the contact is removed, and the
        /// endpoint is terminated if it was the last one.
        /// </summary>
        private void DbUserDataExpired(object sender, DbUserDataExpiredEventArgs e)
        {
            DeleteDbUserPhoneAndTerminateIfLast(e.DbUserData);
        }

        /// <summary>
        /// All handlers and listen events are set up before Start; the actual event subscription
        /// happens in ListenToEvents each time the socket reports ready.
        /// </summary>
        private void InitFsEventSocket()
        {
            _fsSocketManager = new FreeSwitchSocketManager(
                AppConfig.Instance.FsEndpointConfig.eventSocketHost,
                AppConfig.Instance.FsEndpointConfig.eventSocketPort,
                AppConfig.Instance.FsEndpointConfig.eventSocketPassword);

            _fsSocketManager.RegisterForCustomFsEvent("sofia::register", HandleFsRegister);
            _fsSocketManager.RegisterForCustomFsEvent("sofia::unregister", HandleFsUnregister);
            _fsSocketManager.RegisterForCustomFsEvent("sofia::expire", HandleFsExpire);
            _fsSocketManager.RegisterForCustomFsEvent("TORDALOR-HOLD", HandleFsHold);
            _fsSocketManager.RegisterForCustomFsEvent("TORDALOR-UNHOLD", HandleFsUnHold);
            _fsSocketManager.FreeSwitchSocketReadyHandler += _fsSocketManager_FreeSwitchSocketReadyHandler;
            _fsSocketManager.AddListenEvent("sofia::register", true);
            _fsSocketManager.AddListenEvent("sofia::unregister", true);
            _fsSocketManager.AddListenEvent("sofia::expire", true);
            _fsSocketManager.AddListenEvent("TORDALOR-HOLD", true);
            _fsSocketManager.AddListenEvent("TORDALOR-UNHOLD", true);
            _fsSocketManager.Start();
        }

        private void _fsSocketManager_FreeSwitchSocketReadyHandler(object sender, EventArgs e)
        {
            //after socket is ready we need to register for events
            _fsSocketManager.ListenToEvents();
        }

        // Supports both UUIUIDs and numeric values from FS
        private string BuildOcsSipUri(string user, string host)
        {
            // OCS requires host name, not IP. If host is not host name build Uri with domain name from config
            if (Uri.CheckHostName(host) != UriHostNameType.Dns)
            {
                host = LyncPlatform.Instance.DefaultDomain;
            }
            try
            {
                return new SipUriParser("sip", user, host).ToString();
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on BuildOcsSipUri. more details:", ex);
                return null;
            }
        }

        /// <summary>
        /// Unlike BuildOcsSipUri, the host is kept exactly as FS reported it; a parser failure
        /// yields null.
        /// </summary>
        private string BuildFsSipUri(string user, string host)
        {
            try
            {
                return new SipUriParser("sip", user, host).ToString();
            }
            catch(Exception ex)
            {
                log.WarnException("Exception on BuildFsSipUri. more details: '{0}' ", ex);
                return null;
            }
        }

        //used for external dialer sends register, from tordalor config
        private void HandleFsRegister(Dictionary<string, string> eventParams)
        {
            try
            {
                string from_user = HttpUtility.UrlDecode(eventParams["from-user"]);
                string contact = HttpUtility.UrlDecode(eventParams["contact"]);
                string from_host = HttpUtility.UrlDecode(eventParams["from-host"]);

                string fsSipUri = BuildFsSipUri(from_user, from_host);
                string host = from_host;
                if (Uri.CheckHostName(host) != UriHostNameType.Dns)
                {
                    host = LyncPlatform.Instance.DefaultDomain;
                }
                string ocsSipUri = TordalorUserEndpointDict.Instance.MapFsNumericUri2OcsUri(fsSipUri); // in case it's the same phone, we want to preserve same OcsSipUri
                if (ocsSipUri == null)
                {
                    ocsSipUri = BuildOcsSipUri(from_user, host);
                }
                if (string.IsNullOrEmpty(ocsSipUri) || string.IsNullOrEmpty(fsSipUri))
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.ConstructingSIPUriFailure, 
                        "Error constructing SIP URI from '{0}', '{1}'", from_user, host);
                    return;
                }

                DateTime expiryUtc = FreeSwitchSocketParser.GetExpireTimeUtc(eventParams["expires"]);

                string network_ip = String.Empty;
                if (eventParams.TryGetValue("network-ip", out network_ip))
                {
                    network_ip = HttpUtility.UrlDecode(network_ip);
                }

                string network_port = String.Empty;
                int port = 0;
                if(eventParams.TryGetValue("network-port", out network_port))
                {
                    network_port = HttpUtility.UrlDecode(network_port);
                    int.TryParse(network_port, out port);
                }
                string userAgent = String.Empty;
                if (eventParams.TryGetValue("user-agent", out userAgent))
                {
                    userAgent = HttpUtility.UrlDecode(userAgent);
                }
                string tordalor_lock_str = null;
                bool is_locked = false;
                if (eventParams.TryGetValue("tordalor-lock", out tordalor_lock_str))
                {
                    Boolean.TryParse(tordalor_lock_str, out is_locked);
                }
                string fsBypassMediaStr = null;
                bool fsBypassMedia = false;
                if (eventParams.TryGetValue("bypass_media", out fsBypassMediaStr))
                {
                    Boolean.TryParse(fsBypassMediaStr, out fsBypassMedia);
                }
                string customHeaders = null;

                string headersFlag = null;
                // Custom headers are collected only when X-TORDALOR-HEADERS is "true" in any
                // letter case. Every other parameter whose key starts with the TORDALOR prefix is
                // appended as key=value, joined by "&", and values are kept as received, without
                // URL decoding. Two keys A and B give "A=va&B=vb".
                if (eventParams.TryGetValue("X-TORDALOR-HEADERS", out headersFlag) && !string.IsNullOrEmpty(headersFlag) && string.Compare(headersFlag, "true", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    log.Debug("Fs sent custom headers for user agent: '{0}'", userAgent);

                    // iterate the params and add custom headers
                    
                    StringBuilder sb = new StringBuilder(200);
                    foreach (var param in eventParams)
                    {
                        if (String.Compare(param.Key, "X-TORDALOR-HEADERS", StringComparison.OrdinalIgnoreCase) != 0 && param.Key.StartsWith(TordalorHeaders.TordalorHeaderPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append(param.Key);
                            sb.Append("=");
                            sb.Append(param.Value);
                            sb.Append("&");
                        }
                    }

                    if (sb.Length > 0)
                    {
                        // remove trailing &
                        sb.Remove(sb.Length - 1, 1);
                    }

                    customHeaders = sb.ToString();
                }

                DbUserData dbUserData = new DbUserData(false, ocsSipUri, fsSipUri, contact, expiryUtc, network_ip, port, userAgent, is_locked, fsBypassMedia, customHeaders);
                HandleFsRegister(dbUserData);
            }
            catch (KeyNotFoundException ex)
            {
                log.WarnException("Expected key not found in FS event", ex);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on HandleFsRegister. more details: '{0}' ", ex);
            }
        }

        //used for external dialer sends unregister, for tordalor config
        private void HandleFsUnregister(Dictionary<string, string> eventParams)
        {
            try
            {
                string contact = HttpUtility.UrlDecode(eventParams["contact"]);
                string from_user = HttpUtility.UrlDecode(eventParams["from-user"]);
                string from_host = HttpUtility.UrlDecode(eventParams["from-host"]);
                string fsSipUri = BuildFsSipUri(from_user, from_host);
                string ocsSipUri = TordalorUserEndpointDict.Instance.MapFsNumericUri2OcsUri(fsSipUri); // in case it's the same phone, we want to use the same OcsSipUri
                if (ocsSipUri == null)
                {
                    ocsSipUri = BuildOcsSipUri(from_user, from_host);
                }
                if (string.IsNullOrEmpty(ocsSipUri) || string.IsNullOrEmpty(fsSipUri))
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.ConstructingSIPUriFailure,
                        "Error constructing SIP URI from '{0}', '{1}'", from_user, from_host);
                    return;
                }
                log.Debug("Got FreeSWITCH unregister from '{0}'", ocsSipUri);
                DbUserData dbUserData = new DbUserData(false, ocsSipUri, fsSipUri, contact, DateTime.MinValue, String.Empty, 0, String.Empty, false, false, null);
                DeleteDbUserPhoneAndTerminateIfLast(dbUserData);
            }
            catch (KeyNotFoundException ex)
            {
                log.WarnException("Expected key not found in FS event", ex);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on HandleFsUnregister. more details:", ex);
            }
        }

        /// <summary>
        /// Public route for other components to remove one device; it behaves like an FS unregister
        /// for that contact.
        /// </summary>
        public void TerminateTordalorDevice(DbUserData dbUserData)
        {
            DeleteDbUserPhoneAndTerminateIfLast(dbUserData);
        }

        //This function is called if the Event_name is sofia::expire,NG send periodic REGISTER every 60 secs
        private void HandleFsExpire(Dictionary<string, string> eventParams)
        {
            try
            {
                string user = HttpUtility.UrlDecode(eventParams["user"]);
                string host = HttpUtility.UrlDecode(eventParams["host"]);
                string contact = HttpUtility.UrlDecode(eventParams["contact"]);
                string fsSipUri = BuildFsSipUri(user, host);
                if (Uri.CheckHostName(host) != UriHostNameType.Dns)
                {
                    host = LyncPlatform.Instance.DefaultDomain;
                }
                var ocsSipUri = TordalorUserEndpointDict.Instance.MapFsNumericUri2OcsUri(fsSipUri);
                if (ocsSipUri == null)
                {
                    ocsSipUri = BuildOcsSipUri(user, host);
                }
                if (string.IsNullOrEmpty(ocsSipUri) || string.IsNullOrEmpty(fsSipUri))
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.ConstructingSIPUriFailure, 
                        "Error constructing SIP URI from '{0}', '{1}'", user, host);
                    return;
                }
                log.Debug("Got FreeSWITCH expire from '{0}'", ocsSipUri);
                DbUserData dbUserData = new DbUserData(false, ocsSipUri, fsSipUri, contact, DateTime.MinValue, String.Empty, 0, String.Empty, false, false, null);
                DeleteDbUserPhoneAndTerminateIfLast(dbUserData);
            }
            catch (KeyNotFoundException ex)
            {
                log.WarnException("Expected key not found in FS event", ex);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on HandleFsExpire. more details: '{0}' ", ex);
            }
        }

        //used for external dialer sends hold event to external mrcp server
        private void HandleFsHold(Dictionary<string, string> eventParams)
        {
            string call_id;
            String other_call_id;
            // extract call-ids from params
            try
            {
                call_id = eventParams["channel-call-id"];
                other_call_id = eventParams["other-channel-call-id"];
            }
            catch (KeyNotFoundException ex)
            {
                log.WarnException("Required FS hold params missing", ex);
                return;
            }
            log.Debug("Got FS HOLD event call-id '{0}', other call-id: '{1}'", call_id, other_call_id);
            _ocs2Fs.MohManager.StartHold(call_id, other_call_id);
        }

        //used for external dialer sends unhold event to external mrcp server
        private void HandleFsUnHold(Dictionary<string, string> eventParams)
        {
            string call_id;
            String other_call_id;
            try
            {
                call_id = eventParams["channel-call-id"];
                other_call_id = eventParams["other-channel-call-id"];
            }
            catch (KeyNotFoundException ex)
            {
                log.WarnException("Required FS unhold params missing", ex);
                return;
            }
            log.Debug("Got FS UNHOLD event call-id '{0}', other call-id: '{1}'", call_id, other_call_id);
            _ocs2Fs.MohManager.StartUnHold(call_id, other_call_id);
        }

        /// <summary>
        /// Changes only the lock flag in the DB; the in-memory contact entry is not touched.
        /// </summary>
        public void UpdateUserIsLockedOnly(DbUserData dbUserData)
        {
            _sipRegisterDb.UpdateUserIsLockedOnly(dbUserData);
        }

        // 1. Register: First time -> Check TORDALORUserEndpointDict if exists
        // 1.a. If not exists, Construct and add TORDALORUserEndpoint instance to TORDALORUserEndpointDict
        // 2. If FS SIP URI not in TORDALOR dictionary, move to step 1.a
        // 3. Check TORDALOR reg DB for FS SIP URI
        // 3.1 If exists, Update TORDALOR reg DB record for the FS SIP URI. Exit.
        // 3.2 If not exists, Add record to TORDALOR reg DB for the FS SIP URI. Exit.
        private void HandleFsRegister(DbUserData dbUserData)
        {
            TordalorUserEndpoint tordalorUserEndpoint = null;
            if (_tordalorUserEndpointDict.TryGetValue(dbUserData.OcsSipUri, out tordalorUserEndpoint)) // step 2
            {
                log.Info("User '{0}' contact '{1}' refresh register till {2}", 
                    dbUserData.OcsSipUri, dbUserData.Contact, dbUserData.ExpiryUtc.ToLocalTime());
                DbUserData existingPhone;
                if (tordalorUserEndpoint.PhonesDict.TryGetValue(dbUserData.Contact, out existingPhone))
                {
                    int rowsAffected;
                    if (dbUserData.UpdateExiryOnlyRequired(existingPhone))
                    {
                        rowsAffected = _sipRegisterDb.UpdateUserExpiryOnly(dbUserData);
                    }
                    else
                    {
                        rowsAffected = _sipRegisterDb.UpdateUser(dbUserData);
                        log.Info("User '{0}' contact '{1}' changed some other values in register update", 
                            dbUserData.OcsSipUri, dbUserData.Contact);
                    }
                    if (rowsAffected != 1)
                    {
                        log.Warn("DB update user '{0}' failed. Rows: {1}", dbUserData.OcsSipUri, rowsAffected);
                    }
                    else
                    {
                        tordalorUserEndpoint.PhonesDict[dbUserData.Contact] = dbUserData;
                    }
                    return;
                }
                else
                {
                    if (tordalorUserEndpoint.PhonesDict.Count >= _maxPhonesPerUser)
                    {
                        log.Warn("User '{0}' maximum phone devices ({1}) reached. Ignoring.", dbUserData.OcsSipUri, _maxPhonesPerUser);
                        return;
                    }
                    if (_sipRegisterDb.AddUser(dbUserData) > 0)
                    {
                        tordalorUserEndpoint.PhonesDict[dbUserData.Contact] = dbUserData;
                        log.Info("Added another phone '{0}' to user '{1}'. Total phones: {2}",
                            dbUserData.Contact, dbUserData.OcsSipUri, tordalorUserEndpoint.PhonesDict.Count);
                        if (tordalorUserEndpoint.ExchMwiHandler != null)
                        {
                            tordalorUserEndpoint.ExchMwiHandler.SendCachedMwiToFs();
                        }
                        if (tordalorUserEndpoint.FsSipUri != dbUserData.FsSipUri) // possible Cisco line/button association
                        {
                            log.Warn("User '{0}' already registered with another domain '{1}'. '{0}' will not function", 
                                dbUserData.FsSipUri, tordalorUserEndpoint.FsSipUri);
                        }
                    }
                    else
                    {
                        log.Warn("DB add user '{0}' failed", dbUserData.OcsSipUri);
                    }
                }
            }
            else
            {
                InitUserEndpoint(dbUserData);
            }
        }

        /// <summary>
        /// The DB record for the contact is deleted first, even when the user is unknown in memory.
        /// The contact is then removed from the user's phones. For example, with two phones the
        /// user keeps one and stays registered, while removing the only phone terminates the
        /// endpoint and deletes its remote presence subscriptions.
        /// </summary>
        private void DeleteDbUserPhoneAndTerminateIfLast(DbUserData dbUserData)
        {
            _sipRegisterDb.DeleteUserContact(dbUserData.Contact);
            TordalorUserEndpoint tordalorUserEndpoint;
            if (!_tordalorUserEndpointDict.TryGetValue(dbUserData.OcsSipUri, out tordalorUserEndpoint))
            {
                log.Warn("Asked to delete user '{0}' but not found in dictionary", dbUserData.OcsSipUri);
                return;
            }
            if (tordalorUserEndpoint.PhonesDict.Keys.Contains(dbUserData.Contact))
            {
                tordalorUserEndpoint.PhonesDict.RemoveSafe(dbUserData.Contact);
                if (tordalorUserEndpoint.PhonesDict.Keys.Count > 0)
                {
                    log.Info("Unregistered phone '{0}' of '{1}' but another {2} remain", 
                        dbUserData.Contact, dbUserData.OcsSipUri, tordalorUserEndpoint.PhonesDict.Keys.Count);
                }
                else
                {
                    log.Info("Unregistered last phone of user '{0}'. Terminating endpoint", dbUserData.OcsSipUri);
                    EndTordalorUserEndpoint(dbUserData.OcsSipUri, true);
                }
            }
            else
            {
                log.Warn("Got unregister for phone '{0}' of existing user '{1}' but phone not found. Ignoring", 
                    dbUserData.Contact, dbUserData.OcsSipUri);
            }
        }

        /// <summary>
        /// Both the file and the pattern must be configured. A load failure is logged and leaves
        /// the table null, and ImpersonateFsConversation then skips display name lookup.
        /// </summary>
        private  void InitPhoneDisplayNameMap()
        {
            var displayNameFile = AppConfig.Instance.OcsEndpointConfig.displayNameFile;
            var displayNameFilePattern = AppConfig.Instance.OcsEndpointConfig.displayNameFilePattern;
            if (!string.IsNullOrEmpty(displayNameFile) && !string.IsNullOrEmpty(displayNameFilePattern))
            {
                try
                {
                    log.Info("Initializing display name map from file '{0}' using pattern '{1}'", displayNameFile, displayNameFilePattern);
                    _displayNameTable = new DisplayNameTable(displayNameFile, displayNameFilePattern);
                }
                catch (Exception ex)
                {
                    log.InfoException("Error Initializing display name map", ex);
                }
            }
        }

        /// <summary>
        /// Each conference invitation on a user endpoint is handled by its own
        /// ConfInvitationHandler run.
        /// </summary>
        private void ConferenceInvitationReceived(object sender, ConferenceInvitationReceivedEventArgs e)
        {
            ConfInvitationHandler confInviteHandler = new ConfInvitationHandler(e);
            confInviteHandler.Run();
        }

        /// <summary>
        /// In Auto mode relay is chosen, in this order, for an edge-proxy trust header, an incoming
        /// UA regex match, or an incoming/outgoing UA regex match. An IVR caller UA header also
        /// counts, and its value is matched against the incoming regex only. A failure reading that
        /// value gives false, as does any unlisted mode.
        /// </summary>
        private bool ShouldUseMediaRelay(Dictionary<string, SignalingHeader> tordalorHeaders, string userAgent)
        {
            var configMode = _mediaRelayConfig;
            switch (configMode)
            {
                case MediaRelayConfig.MediaRelayDisabled:
                    return false;
                case MediaRelayConfig.MediaRelayAlwaysFromOcs:
                    return true;
                case MediaRelayConfig.MediaRelayFromEdge:
                    if (tordalorHeaders != null && tordalorHeaders.ContainsKey("ms-edge-proxy-message-trust"))
                    {
                        return true;
                    }
                    return false;
                case MediaRelayConfig.MediaRelayAuto:
                    if (tordalorHeaders != null && tordalorHeaders.ContainsKey("ms-edge-proxy-message-trust"))
                    {
                        return true;
                    }
                    if (userAgent != null && _mediaRelayIncomingUaRegex.IsMatch(userAgent))
                    {
                        return true;
                    }
                    if (userAgent != null && _mediaRelayIncomingOutgoingUaRegex.IsMatch(userAgent))
                    {
                        return true;
                    }
                    SignalingHeader ivrCallerUaHeader;
                    if (tordalorHeaders != null && tordalorHeaders.TryGetValue("X-TORDALOR-IVR-CALLER-UA", out ivrCallerUaHeader))
                    {
                        try
                        {
                            var uaStr = ivrCallerUaHeader.GetValue();
                            return _mediaRelayIncomingUaRegex.IsMatch(uaStr);
                        }
                        catch (Exception ex)
                        {
                            log.WarnException(string.Format("Error parsing '{0}'", "X-TORDALOR-IVR-CALLER-UA"), ex);
                        }
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// The manager is created only when BLF is enabled; otherwise it stays null, and Terminate
        /// and EndTordalorUserEndpoint check for that.
        /// </summary>
        private void InitRemotePresence()
        {
            if (AppConfig.Instance.OcsEndpointConfig.blf)
            {
                _remotePresenceManager = new TordalorRemotePresenceManager(_fsSocketManager);
                _remotePresenceManager.Init();
            }
            else
            {
                log.Info("BLF support disabled in configuration");
            }
        }

        /// <summary>
        /// The dialer listener is started only when a custom command URL is configured; requests
        /// under that prefix go to DialRequestHandler.
        /// </summary>
        private void InitDialer()
        {
            var dialURL = AppConfig.Instance.OcsEndpointConfig.mocCustomCmdUrl;
            if (!string.IsNullOrEmpty(dialURL))
            {
                _dialerHttpHandler = new HttpHandler();
                _dialerHttpHandler.AddPrefixHandler(dialURL, DialRequestHandler);
                _dialerHttpHandler.Start();
            }
        }
        
        /// <summary>
        /// Early media from IP phones is configured as none, unreliable or reliable, checked in
        /// that order, so disabling wins over allowing unreliable. An invalid ignore-UA pattern is
        /// replaced by an empty pattern, which matches any string.
        /// </summary>
        private void InitDefaultB2bSettings()
        {
            var disableEarlyMediaFromIpp = AppConfig.Instance.GeneralConfig.earlyMediaFromIppDisable;
            var allowUnreliableEarlyMediaFromIpp = AppConfig.Instance.GeneralConfig.earlyMediaUnreliableFromIpp;
            var ignoreUaRegexStr = AppConfig.Instance.GeneralConfig.earlyMediaFromIppIgnoreUa;

            Regex ignoreUaRegex = null;
            try
            {
                ignoreUaRegex = new Regex(ignoreUaRegexStr, RegexOptions.Compiled);
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.InitRegexFailure, ex, 
                    "Error initializing Regex earlyMediaFromIppIgnoreUa '{0}'. Value ignored", ignoreUaRegexStr);
                ignoreUaRegex = new Regex(string.Empty);
            }

            if (disableEarlyMediaFromIpp)
            {
                _b2bSettingsDefault = new BackToBack.BackToBackUserAgentSettings(BackToBack.EarlyMediaSupported.None, null, true);
            }
            else if (allowUnreliableEarlyMediaFromIpp)
            {
                _b2bSettingsDefault = new BackToBack.BackToBackUserAgentSettings(BackToBack.EarlyMediaSupported.Unreliable, ignoreUaRegex, true);
            }
            else
            {
                _b2bSettingsDefault = new BackToBack.BackToBackUserAgentSettings(BackToBack.EarlyMediaSupported.Reliabe, ignoreUaRegex, true);                
            }
        }

        /// <summary>
        /// Each regex with an invalid pattern is replaced by one that matches nothing, and start-up
        /// continues. The phone match and replacement pair is the exception: setting only one of
        /// them, for example a regex with an empty replacement, is logged as fatal and rethrown, so
        /// Initialize fails. An invalid phone match pattern also throws from here.
        /// </summary>
        private void InitCachedConfigValues()
        {
            _fromAsSipUri = AppConfig.Instance.OcsEndpointConfig.fromAsSipUri;
            _mediaRelayConfig = AppConfig.Instance.GeneralConfig.mediaRelayMode;
            try
            {
                _mediaRelayIncomingOutgoingUaRegex = new Regex(AppConfig.Instance.GeneralConfig.mediaRelayUaRegex, RegexOptions.Compiled);
            }
            catch (Exception ex)
            {
                log.ErrorException(string.Format("Regex config value error: '{0}'", AppConfig.Instance.GeneralConfig.mediaRelayUaRegex), ex);
                _mediaRelayIncomingOutgoingUaRegex = new Regex(@"z^", RegexOptions.Compiled);   // never matches anything
            }
            try
            {
                _mediaRelayIncomingUaRegex = new Regex(AppConfig.Instance.GeneralConfig.mediaRelayIncomingUaRegex, RegexOptions.Compiled);
            }
            catch (Exception ex)
            {
                log.ErrorException(string.Format("Regex config value error: '{0}'", AppConfig.Instance.GeneralConfig.mediaRelayIncomingUaRegex), ex);
                _mediaRelayIncomingUaRegex = new Regex(@"z^", RegexOptions.Compiled);   // never matches anything
            }
            _mediaRelayEarlyMediaVerify = AppConfig.Instance.GeneralConfig.mediaRelayEarlyMediaVerify;
            var ocsPhoneMatchRegex = AppConfig.Instance.GeneralConfig.incomingOcsPhoneMatchRegex;
            _incomingOcsPhoneReplace = AppConfig.Instance.GeneralConfig.incomingOcsPhoneReplace;
            if (string.IsNullOrEmpty(ocsPhoneMatchRegex) ^ string.IsNullOrEmpty(_incomingOcsPhoneReplace))
            {
                var errmsg = "Both 'incomingOcsPhoneMatchRegex' and 'incomingOcsPhoneReplace' must be set or clear";
                try
                {
                    throw new ConfigurationErrorsException(errmsg);
                }
                catch (Exception ex)
                {
                    log.FatalException("Configuration error", ex);
                    throw;
                }
            }
            if (!string.IsNullOrEmpty(ocsPhoneMatchRegex))
            {
                _incomingOcsPhoneMatchRegex = new Regex(ocsPhoneMatchRegex, RegexOptions.Compiled);
            }
            try
            {
                _incomingOcsDeclineUaRegex = new Regex(AppConfig.Instance.GeneralConfig.incomingOcsDeclineUaRegex, RegexOptions.Compiled);
            }
            catch (Exception ex)
            {
                log.ErrorException(string.Format("Regex config value error: '{0}'", AppConfig.Instance.GeneralConfig.incomingOcsDeclineUaRegex), ex);
                _incomingOcsDeclineUaRegex = new Regex(@"z^", RegexOptions.Compiled);   // never matches anything
            }
            _incomingOcsDeclineUaCode = AppConfig.Instance.GeneralConfig.incomingOcsDeclineUaCode;
        }

        private void InitInterceptCallHandler()
        {
            _interceptCallManager = new InterceptCallManager();
        }

        /// <summary>
        /// The intercept manager is the only internal handler; it must already exist, which
        /// Initialize ensures by calling InitInterceptCallHandler first.
        /// </summary>
        private void RegisterInternalCallHandlers()
        {
            _internalCallHandlers = new List<InternalCallHandler>();
            _internalCallHandlers.Add(_interceptCallManager.InterceptCallHandler);
        }

        private void TerminateDialer()
        {
            if (_dialerHttpHandler != null)
            {
                _dialerHttpHandler.Stop();
            }
        }

        /// <summary>
        /// Requires exactly one non-empty userid and one non-empty contactid, and answers 400
        /// otherwise. The caller must be a registered user. When the dictionary finds the callee
        /// but the owner URI is spelled differently, that spelling is used. autoAnswer defaults to
        /// the configured value and can be overridden by one boolean. 200 is sent as soon as
        /// FsOriginate starts, so the outcome of the call is not reported to the requester.
        /// </summary>
        private void DialRequestHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            // get the required url parameters
            string[] values;
            string caller;
            string callee;
            // get caller param
            values = queryParams.GetValues("userid");
            if (values == null || values.Length != 1 || String.IsNullOrEmpty(values[0]))
            {
                _dialerHttpHandler.SendResponseWithoutBody(context, 400, "Param 'userid' does not have a single value");
                return;
            }
            caller = values[0];
            // get callee param
            values = queryParams.GetValues("contactid");
            if (values == null || values.Length != 1 || String.IsNullOrEmpty(values[0]))
            {
                _dialerHttpHandler.SendResponseWithoutBody(context, 400, "Param 'contactid' does not have a single value");
                return;
            }
            callee = values[0];
            log.Info("Got Dial request '{0}' --> '{1}'", caller, callee);

            // preprocess calling party
            TordalorUserEndpoint inEndpoint;
            if (!_tordalorUserEndpointDict.TryGetValue(caller, out inEndpoint))
            {
                _dialerHttpHandler.SendResponseWithoutBody(context, 400, 
                    string.Format("Cannot find registered TORDALOR phone for '{0}'", caller));
                return;
            }
            SipUriParser inUri = new SipUriParser(inEndpoint.UserEndpoint.OwnerUri);
            // preprocess called party
            TordalorUserEndpoint outEndpoint;
            if (_tordalorUserEndpointDict.TryGetValue(callee, out outEndpoint)
                && callee != outEndpoint.UserEndpoint.OwnerUri)   // handle case-sensitive incoming URIs.
            {
                log.Info("FS dialer case sensitivity workaround. Changed '{0}' to '{1}'", callee, outEndpoint.UserEndpoint.OwnerUri);
                callee = outEndpoint.UserEndpoint.OwnerUri;
            }

            SipUriParser outUri;
            if (!SipUriParser.TryParse(callee, out outUri))
            {
                _dialerHttpHandler.SendResponseWithoutBody(context, 400, 
                    string.Format("Error parsing SIP URI '{0}'", callee));
                return;
            }

            bool autoAnswer = AppConfig.Instance.GeneralConfig.dialerAutoAnswerEnable;
            values = queryParams.GetValues("autoAnswer");
            if (values != null)
            {
                if (values.Length == 1)
                {
                    if (!Boolean.TryParse(values[0], out autoAnswer))
                    {
                        _dialerHttpHandler.SendResponseWithoutBody(context, 400, "Error parsing 'autoAnswer': " + values[0]);
                        return;
                    }
                }
                else
                {
                    _dialerHttpHandler.SendResponseWithoutBody(context, 400, "Multiple 'autoAnswer' values");
                    return;
                }
            }

            FsOriginate fsOriginate = new FsOriginate(caller, callee, autoAnswer);
            fsOriginate.Start();
            _dialerHttpHandler.SendResponseWithoutBody(context, 200, null);
        }

        /// <summary>
        /// Replaces each $name$ with the dictionary value for name; "call $x$" with x mapped to
        /// "42" gives "call 42".
        /// </summary>
        private static string DictReplace(string input, StringDictionary replacements)
        {
            return _rePlaceholders.Replace(input, match => replacements[match.Groups[1].Value]);
        }

        private void InitFsHttpHandler()
        {
            _fsHttpHandler = new FsHttpHandler();
            _fsHttpHandler.Init();
        }
        
        private void TerminateFsHttpHandler()
        {
            if (_fsHttpHandler != null)
            {
                _fsHttpHandler.Terminate();
            }
        }

        /// <summary>
        /// Clears the stored last exception when ex is null and stores a formatted one otherwise;
        /// URIs not in the dictionary are ignored.
        /// </summary>
        private void LogTordalorUserEndpointException(string uri, Exception ex)
        {
            TordalorUserEndpoint tordalorUserEndpoint;
            if (!_tordalorUserEndpointDict.TryGetValue(uri, out tordalorUserEndpoint))
            {
                return;
            }
            if (ex == null)
            {
                tordalorUserEndpoint.LastExceptionStr = null;
                return;
            }
            tordalorUserEndpoint.LastExceptionStr = ExceptionForamtter.FormatUserEndpointException(ex);
        }

        /// <summary>
        /// Returns the first established audio/video call found across the endpoint's
        /// conversations, or null when there is none.
        /// </summary>
        public static AudioVideoCall FindActiveCall(UserEndpoint userEndpoint)
        {
            foreach (Conversation conv in userEndpoint.GetConversations())
            {
                foreach (var call2 in conv.Calls)
                {
                    if (call2 is AudioVideoCall && call2.State == CallState.Established)
                    {
                        log.Debug("Found active AudioVideoCall to replace, User: '{0}'", userEndpoint.OwnerUri);
                        return call2 as AudioVideoCall;
                    }
                }
            }
            log.Debug("No calls to replace at this TORDALOR for User '{0}'", userEndpoint.OwnerUri);
            return null;
        }
    }
}
