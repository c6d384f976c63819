/*
 * Publishes this user endpoint's presence through UCMA: device capabilities, a machine (endpoint)
 * state, a manual user state, in-call phone state and a temporary ringing state. It also caches
 * the aggregated presence the server sends back. Publishing is asynchronous, and each Begin call
 * carries a StatePublishInfo whose timer state the completion callback hands to UpdateState.
 * UpdateState drives an idle cycle on a shared timer wheel: Available arms an inactivity timer,
 * whose expiry publishes IdleOnline; that arms an away timer, whose expiry publishes Away and ends
 * the cycle. InitializePresence stores the initial availability that is republished when the
 * self-subscription moves from Pending to Established, and endpoint termination unhooks the events
 * and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using NLog;

namespace Tordalor
{
    public partial class PresencePublisher
    {
        /// <summary>
        /// Format template for the device category: {0} is the SIP endpoint Uuid, {1} the GRUU and
        /// {2} the owner URI, filled in by PublishDeviceCapabilities. It advertises voice capture
        /// and render and no text. Any literal braces added to it would break string.Format unless
        /// they are doubled.
        /// </summary>
        private static string _deviceCapabilitiesXml = @"<device xmlns=""http://schemas.microsoft.com/2006/09/sip/device"" endpointId=""{0}"" gruu=""{1}"">
                                <capabilities preferred=""false"" uri=""{2}"">
                                <text capture=""false"" render=""false"" publish=""false""/>
                                <voice capture=""true"" render=""true"" publish=""false""/>
                                </capabilities>
                                <machineName>TORDALOR phone</machineName>
                                </device>";
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read once at type initialization, so every publisher in the process shares these values
        /// and later changes to the configuration object are not seen here.
        /// </summary>
        private static int localeId = AppConfig.Instance.GeneralConfig.ringingPresenceLocale;
        private static string ringingTextValue = AppConfig.Instance.GeneralConfig.ringingPresenceText;

        /// <summary>
        /// Added to the last non-ringing availability to form the ringing availability, so 3500
        /// becomes 3517. The notification handler recognizes a ringing value by availability % 100
        /// equal to this suffix, so the suffix must stay below 100 for that test to match. The
        /// field is public and mutable, and changing it affects both sides at once.
        /// </summary>
        public static int ringingAvailabilitySuffix = 17;

        private TordalorUserEndpoint _tordalorUserEndpoint;
        private UserEndpoint _userEndpoint;
        private string _ownerUri;
        /// <summary>
        /// Minutes before Available turns Inactive. A value from 1 to 1000 arms the timer, a
        /// negative value ends the idle cycle, and zero arms nothing; in that case
        /// SetCallEndPresence sends Init instead of Available.
        /// </summary>
        private static int _inactiveAfterMinutes = AppConfig.Instance.OcsEndpointConfig.showInactiveAfterMinutes;
        /// <summary>
        /// Minutes from Inactive to Away. The ranges are the same as above, and zero makes
        /// SetUserInactive publish Away directly.
        /// </summary>
        private static int _awayAfterInactiveMinutes = AppConfig.Instance.OcsEndpointConfig.showAwayAfterInactiveMinutes;
        private TimerItem _timerItem;
        /// <summary>
        /// Built once from the minute settings, so 15 minutes gives 00:15:00. Both Reset and new
        /// TimerItem instances use these spans.
        /// </summary>
        private static TimeSpan _inactiveTimeSpan = new TimeSpan(0, _inactiveAfterMinutes, 0);
        private static TimeSpan _awayTimeSpan = new TimeSpan(0, _awayAfterInactiveMinutes, 0);
        /// <summary>
        /// Static, so this one lock serializes UpdateState across all publisher instances, not just
        /// this one.
        /// </summary>
        private static object _syncRoot = new object();
        /// <summary>
        /// Current step of the idle cycle. It is written only inside UpdateState under _syncRoot.
        /// </summary>
        private PresenceTimerStates _state;
        TimerWheel _timerWheel;

        /// <summary>
        /// Last ringing category published, kept so that exact category can be deleted when ringing
        /// ends. It is null while no ringing is shown.
        /// </summary>
        private PresenceState _ringingState;
        /// <summary>
        /// Initial machine availability stored by InitializePresence. Zero means nothing is stored
        /// yet, so an established subscription republishes nothing.
        /// </summary>
        private PresenceAvailability _initAvailability;

        public TimerItem TmrItem {
            get { return _timerItem; }
        }
        public long LastPresenceAvailabilityValue { get => _lastPresenceAvailabilityValue; }
        public long CurrentPresenceAvailabilityValue { get => _currentPresenceAvailabilityValue; }
        public string CurrentPresenceActivity { get => _currentPresenceActivity; }

        /// <summary>
        /// -1 means no non-ringing availability has been seen yet; PublishStateRinging falls back
        /// to 3500 on that value.
        /// </summary>
        private long _lastPresenceAvailabilityValue = -1;
        private long _currentPresenceAvailabilityValue = -1;
        private string _currentPresenceActivity = "";

        /// <summary>
        /// Hooks the endpoint's state, self-presence notification, subscription and republish
        /// events; these are unhooked only when the endpoint reports Terminated. The TimerItem is
        /// created lazily by UpdateState on the first Available or Inactive step.
        /// </summary>
        public PresencePublisher(TordalorUserEndpoint tordalorUserEndpoint)
        {
            _tordalorUserEndpoint = tordalorUserEndpoint;
            _userEndpoint = tordalorUserEndpoint.UserEndpoint;
            _ownerUri = tordalorUserEndpoint.UserEndpoint.OwnerUri;
            _initAvailability = 0;

            _userEndpoint.StateChanged += new System.EventHandler<LocalEndpointStateChangedEventArgs>(UserEndpointStateChanged);
            _userEndpoint.LocalOwnerPresence.PresenceNotificationReceived += new System.EventHandler<LocalPresentityNotificationEventArgs>(LocalOwnerPresence_PresenceNotificationReceived);
            _userEndpoint.LocalOwnerPresence.SubscriptionStateChange += new System.EventHandler<PresenceSubscriptionStateChangedEventArgs>(LocalOwnerPresence_SubscriptionStateChange);
            _userEndpoint.RepublishingRequired += _userEndpoint_RepublishingRequired;
            
            _timerWheel = GlobalTimerWheel.Instance.TmrWheel;
            _timerItem = null;
        }

        /// <summary>
        /// Only logs which kind of republish the platform asked for; nothing is republished here.
        /// </summary>
        private void _userEndpoint_RepublishingRequired(object sender, RePublishingRequiredEventArgs e)
        {
            if (e.PartialRepublish)
            {
                log.Info("Only partial republish is required");
            }
            else
            {
                log.Info("Full republish is required");
            }
        }

        void LocalOwnerPresence_SubscriptionStateChange(object sender, PresenceSubscriptionStateChangedEventArgs e)
        {
            log.Info("LocalOwnerPresence_SubscriptionStateChange, user endpoint - '{0}' ,Previous state '{1}' --> current state '{2}'", _userEndpoint.OwnerUri, e.PreviousState, e.State);

            // Only the Pending to Established transition republishes the stored initial machine
            // state. Other transitions, or a zero stored value, publish nothing.
            if (e.PreviousState == CollaborationSubscriptionState.Pending && e.State == CollaborationSubscriptionState.Established && _initAvailability != 0)
            {
                PublishMachineState(_initAvailability);
            }
        }

        void LocalOwnerPresence_PresenceNotificationReceived(object sender, LocalPresentityNotificationEventArgs e)
        {
            // When the aggregated state is null, all cached values, including the activity, keep
            // their previous contents.
            if (e.AggregatedPresenceState != null)
            {
                _currentPresenceAvailabilityValue = e.AggregatedPresenceState.AvailabilityValue;
                if (e.AggregatedPresenceState.Activity != null && !string.IsNullOrEmpty(e.AggregatedPresenceState.Activity.ActivityToken))
                {
                    _currentPresenceActivity = e.AggregatedPresenceState.Activity.ActivityToken;
                }
                else
                {
                    _currentPresenceActivity = "";
                }

                // Ringing values end in the suffix (3517 % 100 == 17), so they are skipped and the
                // availability from before ringing stays cached for the next PublishStateRinging.
                if (e.AggregatedPresenceState.AvailabilityValue % 100 != ringingAvailabilitySuffix)
                {
                    _lastPresenceAvailabilityValue = e.AggregatedPresenceState.AvailabilityValue;
                }
            }

            //find our gruu placement
            int i = 0;
            int _myIndex = -1;
            // The instance id is generated from this endpoint's GRUU with 32 bits and compared
            // with each device category. With device categories A, B and then ours, i goes 0, 1,
            // 2, and DeviceIndex becomes 2.
            long _instanceId = Microsoft.Rtc.Collaboration.Presence.PresenceCategory.GenerateInstanceId((sender as LocalOwnerPresence).SubscriberEndpoint.InnerEndpoint.Gruu, 32);
            // If no device category matches, DeviceIndex on the Tordalor endpoint keeps whatever
            // value it had before.
            foreach (Microsoft.Rtc.Collaboration.Presence.PresenceCategoryWithMetaData presenceCategory in e.SelfUsageCategories)
            {
                if (presenceCategory.Name.Equals("device", StringComparison.OrdinalIgnoreCase))
                {
                    if (presenceCategory.InstanceId == _instanceId)
                    {
                        _myIndex = i;
                        _tordalorUserEndpoint.DeviceIndex = _myIndex;
                    }
                    i++;

                    // Stops at the first match. The check sits inside the device branch, so
                    // non-device categories never advance i or end the loop.
                    if (_myIndex >= 0)
                    {
                        break;
                    }
                }
            }
        }
        
        void UserEndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            // On Terminated, every handler added in the constructor is removed and the timer is
            // stopped. After that the endpoint's events no longer reference this publisher, and no
            // idle expiry fires.
            if (e.State == LocalEndpointState.Terminated) //terminated
            {
                (sender as UserEndpoint).StateChanged -= UserEndpointStateChanged;
                (sender as UserEndpoint).LocalOwnerPresence.PresenceNotificationReceived -= LocalOwnerPresence_PresenceNotificationReceived;
                _userEndpoint.LocalOwnerPresence.SubscriptionStateChange -= LocalOwnerPresence_SubscriptionStateChange;
                _userEndpoint.RepublishingRequired -= _userEndpoint_RepublishingRequired;

                StopAndCleanup();
            }
        }

        /// <summary>
        /// Stops the timer and detaches both possible expiry handlers, since either may be
        /// attached. A new delegate compares equal to the attached one when target and method
        /// match. _timerItem is not cleared, so UpdateState can reattach a handler and Reset the
        /// same item.
        /// </summary>
        public void StopAndCleanup()
        {
            // The field is copied to a local so the null check and the calls act on the same item
            // even if _timerItem is reassigned meanwhile.
            TimerItem x = _timerItem;

            if (x != null)
            {
                x.Stop();
                x.Expired -= new EventHandler(SetUserInactive);
                x.Expired -= new EventHandler(SetUserAway);
            }
        }

        // ringing presence state
        public void PublishStateRinging(long lastPresenceAvailabilityValue, bool callNotAnswerd)
        {            
            // With no known availability, 3500 is used and also stored as the last value, so the
            // published ringing availability becomes 3517.
            if (lastPresenceAvailabilityValue == -1)
            {
                log.Warn("Last presence availability is unknown, publish ringing with availability value 3500");
                _lastPresenceAvailabilityValue = 3500;
                lastPresenceAvailabilityValue = _lastPresenceAvailabilityValue;
            }

            try
            {
                // callNotAnswerd false shows ringing; true removes the ringing state published
                // earlier.
                if (!callNotAnswerd)
                {
                    PresenceState ringingState;
                    LocalizedString localizedString;
                    // When Lync ringing is disabled by configuration, the activity text is given a
                    // fixed locale id instead of the configured one. The text itself stays the
                    // same.
                    if (!AppConfig.Instance.GeneralConfig.blfRingingLyncDisable)
                    {
                        localizedString = new LocalizedString(localeId, ringingTextValue);
                    }
                    else
                    {
                        localizedString = new LocalizedString(10333, ringingTextValue);
                    }
                    PresenceActivity ringingActivity = new PresenceActivity(localizedString);
                    // The availability is the last value plus the suffix, for example 6500 + 17 =
                    // 6517. It is published with a ringing phone call type bound to this endpoint
                    // URI.
                    ringingState = new PresenceState(((int)lastPresenceAvailabilityValue + ringingAvailabilitySuffix), ringingActivity, PhoneCallType.Ringing, _userEndpoint.EndpointUri);
                    log.Debug("BeginPublishPresence for user endpoint '{0}'", this._tordalorUserEndpoint.UserEndpoint.OwnerUri);
                    // No state object is passed, so PublishEnd sees null info and logs a ringing
                    // publish without touching the idle cycle.
                    _userEndpoint.LocalOwnerPresence.BeginPublishPresence(new PresenceCategory[] { ringingState }, new AsyncCallback(PublishEnd), null);                    
                    // Stored only after the Begin call returns. If that call throws, the catch
                    // below leaves the previous ringing state in place.
                    _ringingState = ringingState;
                }
                else
                {
                    // delete ringing state
                    if (_ringingState != null)
                    {
                        log.Debug("Deleting ringing presence");
                        // The LocalOwnerPresence is passed as async state because
                        // DeleteRingingState reads it back to call EndDeletePresence.
                        _userEndpoint.LocalOwnerPresence.BeginDeletePresence(new PresenceCategory[] { _ringingState }, new AsyncCallback(DeleteRingingState), _userEndpoint.LocalOwnerPresence);
                    }
                    else
                    {
                        // Nothing was published by this class, so there is nothing to delete.
                        return;
                    }
                    // Cleared as soon as the delete starts, before it completes. A failed delete
                    // is only logged in DeleteRingingState.
                    _ringingState = null;
                }
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on PublishStateRinging ", ex);
            }
        }

        /// <summary>
        /// Publishes or deletes the machine state and records which idle step it represents. The
        /// completion callback passes that step to UpdateState, so publishing Online re-arms the
        /// inactivity timer, IdleOnline arms the away timer, and Away ends the cycle.
        /// </summary>
        public void PublishMachineState(PresenceAvailability availability)
        {
            if (!IsOkForPublish())
            {
                return;
            }

            string desc;
            // Returns null for None, which turns this call into a delete of the user presence
            // state below.
            PresenceState presState = PublishMachineStateUcma3(availability, out desc);

            try
            {
                PresenceTimerStates presState2;
                switch (availability)
                {

                    case PresenceAvailability.Online:
                        presState2 = PresenceTimerStates.Available;
                        break;
                    case PresenceAvailability.IdleOnline:
                        presState2 = PresenceTimerStates.Inactive;
                        break;
                    case PresenceAvailability.Away:
                        presState2 = PresenceTimerStates.Away;
                        break;
                    // Other availabilities map to None, so their callbacks leave the idle cycle
                    // unchanged.
                    default:
                        presState2 = PresenceTimerStates.None;
                        break;
                }

                StatePublishInfo state = new StatePublishInfo(_userEndpoint, desc, presState2);

                if (presState != null)
                {
                    // EndUpdatePresenceState completes this call and feeds presState2 to
                    // UpdateState.
                    _userEndpoint.PresenceServices.BeginUpdatePresenceState(presState, new AsyncCallback(EndUpdatePresenceState), state);
                }
                else
                {
                    _userEndpoint.PresenceServices.BeginDeleteUserPresenceState(new AsyncCallback(EndDeleteUserPresenceState), state);
                }


            }
            catch (InvalidOperationException ex)
            {
                log.WarnException("InvalidOperationException in BeginPublishPresence.", ex);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception in PublishMachineState.", ex);
            }
        }

        /// <summary>
        /// The LocalOwnerPresence comes from the async state set in PublishStateRinging. Failures
        /// are only logged, and the caller has already cleared _ringingState.
        /// </summary>
        private void DeleteRingingState(IAsyncResult ar)
        {
            LocalOwnerPresence owner = ar.AsyncState as LocalOwnerPresence;
            try
            {
                owner.EndDeletePresence(ar);
                log.Debug("Ringing presence state deleted");
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on DeleteRingingState, more details: '{0}' ", ex);
            }
        }

        /// <summary>
        /// Completes the delete started by PublishMachineState or PublishManualUserState.
        /// UpdateState runs only if EndDeleteUserPresenceState does not throw, and exceptions from
        /// UpdateState are logged by the same catch.
        /// </summary>
        private void EndDeleteUserPresenceState(IAsyncResult ar)
        {
            StatePublishInfo info = ar.AsyncState as StatePublishInfo;
            try
            {
                _userEndpoint.PresenceServices.EndDeleteUserPresenceState(ar);
                if (info.PresenceTimerState != PresenceTimerStates.None)
                    this.UpdateState(info.PresenceTimerState);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on EndDeleteUserPresenceState, more details: ", ex);
            }
        }

        /// <summary>
        /// UpdateState runs on this callback, so an exception rethrown by its Inactive branch is
        /// caught and logged here.
        /// </summary>
        private void EndUpdatePresenceState(IAsyncResult ar)
        {
            StatePublishInfo info = ar.AsyncState as StatePublishInfo;
            try
            {
                _userEndpoint.PresenceServices.EndUpdatePresenceState(ar);
                if (info.PresenceTimerState != PresenceTimerStates.None)
                    this.UpdateState(info.PresenceTimerState);
                log.Debug("'{0}' presence published: '{1}'", this._ownerUri, info.Desc);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on EndUpdatePresenceState, more details: ", ex);
            }
        }

        /// <summary>
        /// Completes SetCallEndPresence's delete of the phone state. Its timer state, Init or the
        /// value from GetInitialState, restarts the idle cycle after the call.
        /// </summary>
        private void EndDeleteCallPresence(IAsyncResult ar)
        {
            StatePublishInfo info = ar.AsyncState as StatePublishInfo;
            try
            {
                _userEndpoint.LocalOwnerPresence.EndDeletePresence(ar);
                if (info.PresenceTimerState != PresenceTimerStates.None)
                    this.UpdateState(info.PresenceTimerState);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on EndDeleteCallPresence, more details: ", ex);
            }
        }

        public void PublishDeviceCapabilities()
        {
            if (!IsOkForPublish())
            {
                return;
            }

            string desc;

            List<PresenceCategoryWithMetaData> deviceCapabilities = new List<PresenceCategoryWithMetaData>();

            string endpointId;
            // The endpoint id comes from the SIP endpoint Uuid. Any other inner endpoint type
            // writes an error event and publishes nothing.
            if (_userEndpoint.InnerEndpoint is SipEndpoint)
            {
                endpointId = (_userEndpoint.InnerEndpoint as SipEndpoint).Uuid;
            }
            else
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.GetEndpointIDFailure, "Can not get endpoint ID");
                return;
            }
            
            string capabilities = string.Format(_deviceCapabilitiesXml, endpointId, _userEndpoint.InnerEndpoint.Gruu, _userEndpoint.OwnerUri);
            // The instance id is generated from the endpoint URI with 32 bits, and the category
            // goes into container 2.
            PresenceCategoryWithMetaData deviceCapability = new PresenceCategoryWithMetaData(PresenceCategory.GenerateInstanceId(_userEndpoint.EndpointUri, 32), 2, new CustomPresenceCategory("device", capabilities));
            deviceCapabilities.Add(deviceCapability);

            desc = string.Format("Set device capabilities");
            try
            {

                // Passing None keeps PublishEnd from touching the idle cycle.
                _userEndpoint.LocalOwnerPresence.BeginPublishPresence(deviceCapabilities, new AsyncCallback(PublishEnd), new StatePublishInfo(_userEndpoint, desc, PresenceTimerStates.None));
            }
            catch (InvalidOperationException ex)
            {
                log.WarnException("InvalidOperationException on BeginPublishPresence. more information: '{0}'", ex);
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on BeginPublishPresence. more information: '{0}'", ex);
            }
        }

        /// <summary>
        /// Both publish calls only start asynchronous requests. The initial availability is stored
        /// before publishing so that LocalOwnerPresence_SubscriptionStateChange can republish it if
        /// the subscription is established later.
        /// </summary>
        public void InitializePresence()
        {
            PublishDeviceCapabilities();

            PresenceAvailability initState;
            // Only the availability is used here; the timer state from GetInitialState is
            // discarded.
            PresenceTimerStates dummy;
            GetInitialState(out initState, out dummy);
            _initAvailability = initState;
            PublishMachineState(initState);
        }

        /// <summary>
        /// Shared completion for every BeginPublishPresence in this class. Null info marks the
        /// ringing publish. Otherwise any timer state other than None goes to UpdateState, so
        /// PublishManualUserState's Init republishes the initial machine state.
        /// </summary>
        private void PublishEnd(IAsyncResult ar)
        {
            StatePublishInfo info = ar.AsyncState as StatePublishInfo;
            try
            {
                _userEndpoint.LocalOwnerPresence.EndPublishPresence(ar);
                if (info != null)
                {
                    if (info.PresenceTimerState != PresenceTimerStates.None)
                        this.UpdateState(info.PresenceTimerState);
                    log.Debug("'{0}' presence published: '{1}'", this._ownerUri, info.Desc);
                }
                else
                {
                    log.Debug("Published ringing '{0}'", this._ownerUri);
                }
            }
            catch (PublishSubscribeException ex)
            {
                // info?.Desc keeps the log call from throwing when the failed publish was the
                // ringing one.
                log.WarnException(string.Format("'{0} error publishing presence '{1}' ('{2}')", _ownerUri, info?.Desc, ex.DiagnosticInformation), ex);
            }
            catch (Exception ex)
            {
                log.WarnException(string.Format("'{0} error publishing presence '{1}'", _ownerUri, info?.Desc), ex);
            }
        }

        public void SetCallStartPresence(bool isConference)
        {
            if (!IsOkForPublish())
            {
                return;
            }

            string desc;
            // The description is fixed text and is the same for calls and conferences.
            desc = "Set phoneState 6500 and machineState 3500";
            PresenceCategory[] presenceCategories = SetCallStartPresenceUcma3(isConference);

            try
            {
                // None is passed, so this publish does not stop a running idle timer or change the
                // cycle; SetCallEndPresence restarts it afterwards.
                _userEndpoint.LocalOwnerPresence.BeginPublishPresence(presenceCategories, new AsyncCallback(PublishEnd), new StatePublishInfo(_userEndpoint, desc, PresenceTimerStates.None));
            }
            catch (Exception ex)
            {
                log.WarnException("Exception at class: PresencePublisher, method: BeginPublishPresence. More information", ex);
            }
        }

        /// <summary>
        /// Calls listed in the hand-over dictionary have their end presence delayed through
        /// DelayTimerHandOver, while any other call ends presence at once. Only the presence of the
        /// key matters; the stored bool is not read.
        /// </summary>
        public void CallEndPresence(string callID)
        {
            bool hObool = false;
            if (!_tordalorUserEndpoint._handOverCallsDic.TryGetValue(callID, out hObool))
            {
                _tordalorUserEndpoint.PresencePublisher.SetCallEndPresence();
            }
            else
            {
                log.Debug("FreeSwitchEndpoint setEndCall '{0}' with delay", callID);
                DelayTimerHandOver dTH = new DelayTimerHandOver(_tordalorUserEndpoint, 2);
            }
        }

        public void SetCallEndPresence()
        {
            if (!IsOkForPublish())
            {
                return;
            }
            try
            {
                // Another established audio/video call on this endpoint keeps the in-call
                // presence. If counting throws, the error is logged and presence is still ended.
                int hasActiveCalls = CheckActiveCalls(_userEndpoint);
                if (hasActiveCalls > 0)
                {
                    log.Info("User '{0}' still active in another {1} calls. Not updating presence", _ownerUri, hasActiveCalls);
                    return;
                }
            }
            catch (Exception ex)
            {
                log.WarnException(string.Format("Error get '{0}' active calls count", _ownerUri), ex);
            }

            PresenceAvailability init;
            PresenceTimerStates newState;
            string desc;
            PresenceState presState;

            // The category to delete is rebuilt from the endpoint URI as an in-a-call phone state.
            // Without a URI, nothing is deleted.
            if (_userEndpoint.EndpointUri != null)
            {
                presState = PresenceState.PhoneInACall(_userEndpoint.EndpointUri);
            }
            else
            {
                return;
            }
            GetInitialState(out init, out newState);
            // Only the description is produced here; the availability from GetInitialState is not
            // published directly by this method.
            SetCallEndPresenceUcma3(init, out desc);

            try
            {
                // With the inactivity timeout at zero, UpdateState(Available) would only log a
                // warning, so Init is sent instead and the callback republishes the initial
                // machine state. Otherwise GetInitialState's timer state goes to the callback, and
                // a None state leaves the idle cycle alone in both branches.
                if (_inactiveAfterMinutes == 0 && newState != PresenceTimerStates.None)
                    _userEndpoint.LocalOwnerPresence.BeginDeletePresence(new PresenceCategory[] { presState }, new AsyncCallback(EndDeleteCallPresence), new StatePublishInfo(_userEndpoint, desc, PresenceTimerStates.Init));
                else
                    _userEndpoint.LocalOwnerPresence.BeginDeletePresence(new PresenceCategory[] { presState }, new AsyncCallback(EndDeleteCallPresence), new StatePublishInfo(_userEndpoint, desc, newState));
            }
            catch (Exception ex)
            {
                log.WarnException("Exception in SetCallEndPresence", ex);
            }
        }

        /// <summary>
        /// Counts only audio/video calls in the Established state across all of the endpoint's
        /// conversations. Other modalities and calls that are still connecting are not counted.
        /// </summary>
        private int CheckActiveCalls(UserEndpoint userEndpoint)
        {
            int activeCallsCount = 0;
            
            foreach (Conversation conv in userEndpoint.GetConversations())
            {
                foreach (Call call in conv.Calls)
                {
                    if (call is Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall && call.State == CallState.Established)
                    {
                        activeCallsCount++;
                    }
                }
            }
            return activeCallsCount;
        }

        public void PublishManualUserState(PresenceAvailability presenceAvailability)
        {
            if (!IsOkForPublish())
            {
                return;
            }
            string desc;
            PresenceState userStateCategory = PublishManualUserStateUcma3(presenceAvailability, out desc);

            // Init goes with both the publish and the delete. Either completion makes UpdateState
            // republish the initial machine state, whose own completion then drives the idle
            // cycle.
            PresenceTimerStates dummy = PresenceTimerStates.Init;

            try
            {
                if (userStateCategory != null)
                {
                    // The endpoint is published as online alongside the user state in one request.
                    PresenceState endpointState = PresenceState.EndpointOnline;
                    _userEndpoint.LocalOwnerPresence.BeginPublishPresence(new PresenceCategory[] { endpointState, userStateCategory }, new AsyncCallback(PublishEnd), new StatePublishInfo(_userEndpoint, desc, dummy));
                }
                else
                {
                    _userEndpoint.PresenceServices.BeginDeleteUserPresenceState(new AsyncCallback(EndDeleteUserPresenceState), new StatePublishInfo(_userEndpoint, desc, dummy));
                }
            }
            catch (Exception ex)
            {
                log.WarnException("Exception in BeginPublishPresence.", ex);
            }
        }

        /// <summary>
        /// Returns false only when the Tordalor endpoint is found and its user service is
        /// Unavailable. A missing Tordalor endpoint is logged (except after termination), and
        /// publishing still goes ahead.
        /// </summary>
        public bool IsOkForPublish()
        {
            TordalorUserEndpoint tordalorUserEndpoint = TordalorUserEndpoint.GetFromEndpoint(_userEndpoint);

            if (tordalorUserEndpoint != null)
            {
                if (tordalorUserEndpoint.RecoveringUserEndpoint.UserServiceState == ServiceState.Unavailable)
                {
                    log.Info("'{0}' UserServiceState is Unavailable. Presence publishing is ignored", _ownerUri);
                    return false;
                }
            }
            else
            {
                if (_userEndpoint.State != LocalEndpointState.Terminated)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.NotFoundTordalorUserEndpointFromEndpoint, "Cannot find '{0}' TordalorUserEndpoint from endpoint context", _ownerUri);
                }
            }
            return true;
        }


        /// <summary>
        /// Runs the idle cycle under the static lock. Available and Inactive reuse the existing
        /// TimerItem by detaching its handlers, attaching the next one and resetting it. Settings
        /// above 1000 minutes only log, leaving _state and any running timer unchanged.
        /// </summary>
        public void UpdateState(PresenceTimerStates newState)
        {

            lock (_syncRoot)
            {

                PresenceAvailability init;

                switch (newState)
                {
                    case PresenceTimerStates.Init:
                        {
                            PresenceTimerStates newState2;
                            _state = newState;
                            // GetInitialState's timer state output is ignored. The next step comes
                            // from PublishMachineState's mapping of init once its update
                            // completes.
                            GetInitialState(out init, out newState2);
                            PublishMachineState(init);
                        }
                        break;
                    case PresenceTimerStates.Available:
                        {
                            if (_inactiveAfterMinutes > 0)
                            {
                                if (_inactiveAfterMinutes < 1001)
                                {
                                    _state = newState;
                                    if (_timerItem != null)
                                    {
                                        // Stops the timer and detaches whichever expiry handler is
                                        // attached, so only SetUserInactive fires after Reset.
                                        StopAndCleanup();
                                        _timerItem.Expired += new EventHandler(SetUserInactive);
                                        try
                                        {

                                            // An exception here is logged and swallowed, unlike in
                                            // the Inactive branch.
                                            _timerItem.Reset(_inactiveTimeSpan);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.WarnException("error in _timerItem.Reset(_inactiveTimeSpan)", ex);
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // The first use creates the item on the global wheel,
                                            // and later transitions reuse it.
                                            _timerItem = new TimerItem(_timerWheel, _inactiveTimeSpan);
                                            _timerItem.Expired += new EventHandler(SetUserInactive);
                                            _timerItem.Start();
                                        }
                                        catch (Exception ex)
                                        {
                                            log.WarnException("error in timerItem creation: _inactiveTimeSpan", ex);
                                        }
                                    }
                                }
                                else
                                {
                                    log.Warn("presence won't change to inactive from availabe because the value of _inactiveAfterMinutes '{0}' is greater than max value 1000", _inactiveAfterMinutes);
                                }
                            }
                            else if (_inactiveAfterMinutes < 0)
                            {
                                // A negative setting turns idle tracking off: the cycle is marked
                                // Terminated and the timer stopped.
                                _state = PresenceTimerStates.Terminated;
                                StopAndCleanup();
                            }
                            else
                            {
                                log.Warn("Presence state machine error. State: available, _inactiveAfterMinutes: '{0}'", _inactiveAfterMinutes);
                            }
                        }
                        break;
                    case PresenceTimerStates.Inactive:
                        {
                            if (_awayAfterInactiveMinutes > 0)
                            {
                                if (_awayAfterInactiveMinutes < 1001)
                                {
                                    _state = newState;
                                    if (_timerItem != null)
                                    {
                                        StopAndCleanup();
                                        _timerItem.Expired += new EventHandler(SetUserAway);
                                        try
                                        {

                                            _timerItem.Reset(_awayTimeSpan);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.WarnException("error in  _timerItem.Reset(_awayTimeSpan)", ex);
                                            // Unlike the Available branch, failures here are
                                            // rethrown after logging. When called from a
                                            // completion callback, that callback's catch logs them
                                            // again.
                                            throw;
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            _timerItem = new TimerItem(_timerWheel, _awayTimeSpan);
                                            _timerItem.Expired += new EventHandler(SetUserAway);
                                            _timerItem.Start();
                                        }
                                        catch (Exception ex)
                                        {
                                            log.WarnException("error in timerItem creation: _awayTimeSpan", ex);
                                            throw;
                                        }
                                    }
                                }
                                else
                                {
                                    log.Warn("presence won't change to away from inactive because the value of _awayAfterInactiveMinutes '{0}' is greater than max value 1000", _awayAfterInactiveMinutes);
                                }
                            }
                            else if (_awayAfterInactiveMinutes < 0)
                            {
                                _state = PresenceTimerStates.Terminated;
                                StopAndCleanup();
                            }
                            else
                            {
                                log.Warn("Presence state machine error. State: inactive, _awayAfterInactiveMinutes: '{0}'", _awayAfterInactiveMinutes);
                            }
                        }
                        break;
                    // Away is the last step, and no timer is armed. The cycle stays Terminated
                    // until an Init or Available update arrives.
                    case PresenceTimerStates.Away:
                        _state = PresenceTimerStates.Terminated;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Timer expiry handler. With the away delay at zero, the Inactive step is skipped and Away
        /// is published at once. Otherwise IdleOnline is published, even for a negative delay, and
        /// its completion moves the cycle to Inactive.
        /// </summary>
        void SetUserInactive(object sender, EventArgs e)
        {
            if (_awayAfterInactiveMinutes != 0)
            {
                PublishMachineState(PresenceAvailability.IdleOnline);
                log.Debug("Updating presence '{0}' --> Inactive, SetUserInactive", _userEndpoint.OwnerUri);
            }
            else
            {
                PublishMachineState(PresenceAvailability.Away);
                log.Debug("Updating presence '{0}' --> Away, SetUserInactive", _userEndpoint.OwnerUri);
            }
        }

        /// <summary>
        /// Publishing Away makes the completion call UpdateState(Away), which ends the idle cycle.
        /// </summary>
        void SetUserAway(object sender, EventArgs e)
        {
            PublishMachineState(PresenceAvailability.Away);
            log.Debug("Updating presence '{0}' --> Away, SetUserAway", _userEndpoint.OwnerUri);
        }

        /// <summary>
        /// Async state for publish and delete calls. Desc is used in log lines, and
        /// PresenceTimerState is the step handed to UpdateState after the call succeeds, with None
        /// meaning no change.
        /// </summary>
        private class StatePublishInfo
        {
            LocalEndpoint _localEndpoint;
            string _desc;
            PresenceTimerStates _presenceTimerState;

            public StatePublishInfo(LocalEndpoint localEndpoint, string desc, PresenceTimerStates presenenceTimerState)
            {
                _localEndpoint = localEndpoint;
                _desc = desc;
                _presenceTimerState = presenenceTimerState;
            }

            public LocalEndpoint LocalEndpoint
            {
                get { return _localEndpoint; }
            }

            public string Desc
            {
                get { return _desc; }
            }
            public PresenceTimerStates PresenceTimerState
            {
                get { return _presenceTimerState; }
            }
        }

        /// <summary>
        /// Builds the categories for a call start: the endpoint goes online and the phone state
        /// becomes in-a-call, or in-a-conference when isConference is true, both bound to this
        /// endpoint URI. An exception while building is logged and null is returned.
        /// </summary>
        private PresenceCategory[] SetCallStartPresenceUcma3(bool isConference)
        {
            PresenceState endpointStateCategory;
            PresenceState phoneStateCategory;

            endpointStateCategory = PresenceState.EndpointOnline;
            try
            {
                if (!isConference)
                {
                    phoneStateCategory = PresenceState.PhoneInACall(_userEndpoint.EndpointUri);
                }
                else
                {
                    phoneStateCategory = PresenceState.PhoneInAConference(_userEndpoint.EndpointUri);
                }

                return new PresenceCategory[] { endpointStateCategory, phoneStateCategory };
            }
            catch (Exception ex)
            {
                log.WarnException("Exception on SetCallStartPresenceUcma3. More info: '{0}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Only builds the log description. For example, Away gives "Expired phoneState and set
        /// machine state Away", while Online gets the shorter text.
        /// </summary>
        private void SetCallEndPresenceUcma3(PresenceAvailability avail, out string desc)
        {
            if (avail != PresenceAvailability.Online)
            {
                desc = string.Format("Expired phoneState and set machine state {0}", avail);
            }
            else
            {
                desc = "Expired phoneState";
            }
        }

        /// <summary>
        /// None returns null, which the caller turns into a delete. IdleOnline shows as available,
        /// and any unmapped value shows as offline.
        /// </summary>
        public PresenceState PublishManualUserStateUcma3(PresenceAvailability presenceAvailability, out string desc)
        {
            if (presenceAvailability == PresenceAvailability.None)
            {
                desc = "Expired userState";
                return null;
            }

            // The enum name goes into the description, for example "Set userState Busy".
            desc = string.Format("Set userState {0}", presenceAvailability.ToString());

            PresenceState userStateCategory;
            switch (presenceAvailability)
            {
                case PresenceAvailability.Online:
                    userStateCategory = PresenceState.UserAvailable;
                    break;
                case PresenceAvailability.IdleOnline:
                    userStateCategory = PresenceState.UserAvailable;
                    break;
                case PresenceAvailability.Away:
                    userStateCategory = PresenceState.UserAway;
                    break;
                case PresenceAvailability.Busy:
                    userStateCategory = PresenceState.UserBusy;
                    break;
                case PresenceAvailability.DoNotDisturb:
                    userStateCategory = PresenceState.UserDoNotDisturb;
                    break;
                case PresenceAvailability.BeRightBack:
                    userStateCategory = PresenceState.UserBeRightBack;
                    break;
                default:
                    userStateCategory = PresenceState.UserOffline;
                    break;
            }
            return userStateCategory;
        }

        /// <summary>
        /// None returns null so the caller deletes the machine state. Unmapped values are
        /// published as online.
        /// </summary>
        private PresenceState PublishMachineStateUcma3(PresenceAvailability availability, out string desc)
        {
            if (availability == PresenceAvailability.None)
            {
                desc = "expired machineState";
                return null;
            }

            // The enum name goes into the description, for example "Set machineState availability
            // Away". Only Online, IdleOnline and Away get their own endpoint category.
            desc = string.Format("Set machineState availability {0}", availability.ToString());

            PresenceState endpointStateCategory;
            switch (availability)
            {
                case PresenceAvailability.Online:
                    endpointStateCategory = PresenceState.EndpointOnline;
                    break;
                case PresenceAvailability.IdleOnline:
                    endpointStateCategory = PresenceState.EndpointIdle;
                    break;
                case PresenceAvailability.Away:
                    endpointStateCategory = PresenceState.EndpointAway;
                    break;
                default:
                    endpointStateCategory = PresenceState.EndpointOnline;
                    break;
            }
            return endpointStateCategory;
        }
    }
}
