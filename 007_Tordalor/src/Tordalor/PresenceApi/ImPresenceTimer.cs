/*
 * Runs a per-user presence state machine that publishes an online category, then idle, then away,
 * to the user's endpoint as configured minute timeouts expire on a shared timer wheel.
 * InitAvailabilityStateMachine(AndPublish) and OnSendInstantMessage cancel any pending timer and
 * restart the countdown from Available. Disable (via OnRemoteControlPublish) and Destroy (on
 * endpoint termination) stop it and set the state to None. The timer's Expired handler publishes
 * the pending category and then advances the state, which may arm the next timer. All state
 * changes happen under _syncRoot, and publishing is skipped while registration reports the user
 * service as Unavailable.
 */
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using System.Collections.Generic;
using NLog;

namespace Tordalor.PresenceApi
{
    class ImPresenceTimer
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read from config once, when the class is first used, and shared by every instance.
        /// UpdateState arms a timer only for a positive value and logs an error for zero.
        /// </summary>
        private static int _inactiveAfterMinutes = AppConfig.Instance.OcsEndpointConfig.showInactiveAfterMinutes;

        private static int _awayAfterInactiveMinutes = AppConfig.Instance.OcsEndpointConfig.showAwayAfterInactiveMinutes;

        /// <summary>
        /// TimeSpan(hours, minutes, seconds), so a setting of 5 becomes a 5-minute span.
        /// </summary>
        private static TimeSpan _inactiveTimeSpan = new TimeSpan(0, _inactiveAfterMinutes, 0);

        private static TimeSpan _awayTimeSpan = new TimeSpan(0, _awayAfterInactiveMinutes, 0);

        /// <summary>
        /// Each list holds one category and is handed to BeginPublishPresence as the collection to
        /// publish.
        /// </summary>
        private static List<PresenceCategory> _availableStatesToPublish = new List<PresenceCategory>() {
            PresenceState.EndpointOnline
        };

        private static List<PresenceCategory> _inactiveStatesToPublish = new List<PresenceCategory>() {
            PresenceState.EndpointIdle
        };

        private static List<PresenceCategory> _awayStatesToPublish = new List<PresenceCategory>() {
            PresenceState.EndpointAway
        };

        #region Properties

        public UserEndpoint UserEndpoint => _userEndpoint;
        public string LocalUri => _userEndpoint.OwnerUri;
        /// <summary>
        /// Starts with the constructor's value and is then overwritten by registration events other
        /// than Unknown; Publish consults it before every publish.
        /// </summary>
        public ServiceState UserServiceState { get; private set; }

        #endregion
        #region Members

        /// <summary>
        /// Replaced each time Available or Inactive arms a new timer, so it refers only to the most
        /// recent one.
        /// </summary>
        private TimerItem _timerItem;

        private TimerWheel _timerWheel;

        private PresenceTimerStates _state;

        /// <summary>
        /// Set together with _nextStateToPublish when a timer is armed; both are consumed by
        /// handler_SetNextState on expiry.
        /// </summary>
        private PresenceTimerStates _nextState;

        private List<PresenceCategory> _nextStateToPublish;

        private UserEndpoint _userEndpoint;

        /// <summary>
        /// Guards the state fields and _timerItem against concurrent calls from timer expiry,
        /// endpoint events and the public methods.
        /// </summary>
        private object _syncRoot = new object();

        #endregion

        #region Construction

        public ImPresenceTimer(UserEndpoint userEndpoint, ServiceState initialServiceState)
        {
            _userEndpoint = userEndpoint;
            UserServiceState = initialServiceState;
            ((SipEndpoint)_userEndpoint.InnerEndpoint).RegistrationStateChanged += SipEndpointRegistrationStateChanged;
            _userEndpoint.StateChanged += UserEndpointStateChanged;
            _timerWheel = GlobalTimerWheel.Instance.TmrWheel;
            _state = PresenceTimerStates.Init;
            _nextState = PresenceTimerStates.None;
            _nextStateToPublish = null;
        }

        /// <summary>
        /// Update UserServiceState with the state received from the UserEndpoint
        /// </summary>
        private void SipEndpointRegistrationStateChanged(
            object sender,
            RegistrationStateChangedEventArgs e)
        {
            // Unknown is ignored so the last known service state stays in effect.
            if (e.UserServicesState != ServiceState.Unknown)
            {
                UserServiceState = e.UserServicesState;
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// If the userEndpoint state is 'Terminated' we clean the timers
        /// </summary>
        private void UserEndpointStateChanged(
            object sender,
            LocalEndpointStateChangedEventArgs e)
        {
            // Both handlers are detached before Destroy so no further endpoint events reach this
            // instance.
            if (e.State == LocalEndpointState.Terminated)
            {
                ((UserEndpoint)sender).StateChanged -= UserEndpointStateChanged;
                ((SipEndpoint)_userEndpoint.InnerEndpoint).RegistrationStateChanged -= SipEndpointRegistrationStateChanged;
                Destroy();
            }
        }

        /// <summary>
        /// Publish presence state text and log results
        /// </summary>
        private void Publish(ICollection<PresenceCategory> presenceStates)
        {
            // The publish is dropped, not queued, and the state machine still advances as if it
            // had happened.
            if (UserServiceState == ServiceState.Unavailable)
            {
                log.Warn("'{0}' ImPresenceTimer publish ignored because ServiceState is Unavailable", LocalUri);
                return;
            }
            try
            {
                // Completion is handled in PublishCompleted; an exception thrown while starting
                // the publish is only logged.
                UserEndpoint.LocalOwnerPresence.BeginPublishPresence(presenceStates, PublishCompleted, presenceStates);
            }
            catch (Exception exc)
            {
                log.WarnException(String.Format("Error: when '{0}' Begin publish presence", LocalUri), exc);
            }
        }

        /// <summary>
        /// Publish completed.
        /// Log results.
        /// </summary>
        private void PublishCompleted(IAsyncResult ar)
        {
            try
            {
                // EndPublishPresence surfaces any failure of the asynchronous publish, which is
                // logged as a warning and not retried.
                UserEndpoint.LocalOwnerPresence.EndPublishPresence(ar);
                log.Info(string.Format("'{0}' publish presence", LocalUri));
            }
            catch (Exception exc)
            {
                log.WarnException(String.Format("Error: when '{0}' End publish presence", LocalUri), exc);
            }
        }

        #endregion

        public void Destroy()
        {
            // Stopping and unhooking the pending timer keeps a late expiry from publishing for an
            // ended endpoint.
            lock (_syncRoot)
            {
                if (_timerItem != null)
                {
                    _timerItem.Stop();
                    _timerItem.Expired -= handler_SetNextState;
                }
                _state = PresenceTimerStates.None;
            }
        }

        /// <summary>
        /// Update state of the state machine.
        /// This will create the next time event.
        /// </summary>
        public void UpdateState(PresenceTimerStates newState)
        {
            lock (_syncRoot)
            {
                switch (newState)
                {
                    // Init publishes online immediately and arms no timer; the countdown only
                    // starts from Available.
                    case PresenceTimerStates.Init:
                        _state = newState;
                        Publish(_availableStatesToPublish);
                        break;

                    case PresenceTimerStates.Available:
                        // Example: with 5 inactive minutes and 10 away minutes, Available at t=0
                        // publishes idle at 5 minutes and away at 15 minutes.
                        if (_inactiveAfterMinutes > 0)
                        {
                            _state = newState;
                            _nextStateToPublish = _inactiveStatesToPublish;
                            _nextState = PresenceTimerStates.Inactive;
                            _timerItem = new TimerItem(_timerWheel, _inactiveTimeSpan);
                            _timerItem.Expired += handler_SetNextState;
                            _timerItem.Start();
                        }
                        else if (_inactiveAfterMinutes < 0)
                        {
                            _state = PresenceTimerStates.Away;
                        }
                        else
                        {
                            // Zero leaves the state unchanged and arms no timer, so the machine
                            // stays put until restarted.
                            TordalorEventLogger.Instance.Error(
                                EventLogFailureDesc.PresenceFailure,
                                "Presence state machine error. State: available, _inactiveAfterMinutes: '{0}'",
                                _inactiveAfterMinutes);
                        }
                        break;

                    case PresenceTimerStates.Inactive:
                        if (_awayAfterInactiveMinutes > 0)
                        {
                            _state = newState;
                            _nextStateToPublish = _awayStatesToPublish;
                            _nextState = PresenceTimerStates.Away;
                            _timerItem = new TimerItem(_timerWheel, _awayTimeSpan);
                            _timerItem.Expired += handler_SetNextState;
                            _timerItem.Start();
                        }
                        else if (_awayAfterInactiveMinutes < 0)
                        {
                            _state = PresenceTimerStates.Away;
                        }
                        else
                        {
                            TordalorEventLogger.Instance.Error(
                                EventLogFailureDesc.PresenceFailure,
                                "Presence state machine error. State: inactive, _awayAfterInactiveMinutes: '{0}'",
                                _awayAfterInactiveMinutes);
                        }
                        break;

                    // Away is the end of the chain: no timer is armed, so only a restart through
                    // InitAvailabilityStateMachineAndPublish leaves it.
                    case PresenceTimerStates.Away:
                        _state = PresenceTimerStates.Away;
                        break;
                }
                // Logs _state, which may be unchanged when the configuration led to no transition.
                log.Info(String.Format("'{0}' presence state text now is '{1}'", LocalUri, _state.ToString()));
            }
        }

        /// <summary>
        /// Set state of the state machine when time event is expired.
        /// Will use the nextStatetoPublish.
        /// First publish and then update state plus start the relevant timer.
        /// </summary>
        private void handler_SetNextState(object sender, EventArgs e)
        {
            lock (_syncRoot)
            {
                // The expired timer is stopped and unhooked first so it cannot fire again, and
                // UpdateState below may then replace _timerItem with the next timer.
                TimerItem ti = sender as TimerItem;
                ti.Stop();
                ti.Expired -= handler_SetNextState;
                // Publish first, then advance. Moving to Inactive arms the away timer, and moving
                // to Away ends the chain. UpdateState takes the same lock again, which Monitor
                // allows on the same thread.
                Publish(_nextStateToPublish);
                UpdateState(_nextState);
            }
        }

        /// <summary>
        /// Handler for the Disable action.
        /// Stop presence publishing on behalf of this user.
        /// </summary>
        public void Disable()
        {
            lock (_syncRoot)
            {
                if (_timerItem != null)
                {
                    // Stop is called only for a running timer; the handler is detached either way.
                    if (_timerItem.IsStarted)
                    {
                        _timerItem.Stop();
                    }
                    _timerItem.Expired -= handler_SetNextState;
                }
                _state = PresenceTimerStates.None;
            }
        }

        /// <summary>
        /// will publish available presence category and then init the availability state timer machine.
        /// </summary>
        private void InitAvailabilityStateMachineAndPublish(bool withPublish)
        {
            lock (_syncRoot)
            {
                // Any running timer is cancelled first so only one countdown chain is ever active
                // per user.
                if (_timerItem != null)
                {
                    if (_timerItem.IsStarted)
                    {
                        _timerItem.Stop();
                    }
                    _timerItem.Expired -= handler_SetNextState;
                }
                if (withPublish)
                {
                    // With withPublish false, only the countdown is restarted and the current
                    // published category is left as it is.
                    Publish(_availableStatesToPublish);
                }
                UpdateState(PresenceTimerStates.Available);
            }
        }

        public void InitAvailabilityStateMachine()
        {
            InitAvailabilityStateMachineAndPublish(false);
        }

        public void InitAvailabilityStateMachineAndPublish()
        {
            InitAvailabilityStateMachineAndPublish(true);
        }

        /// <summary>
        /// Stops the timers so this class publishes no more idle or away changes until a restart.
        /// </summary>
        public void OnRemoteControlPublish()
        {
            Disable();
        }

        /// <summary>
        /// Every sent message republishes online and restarts the idle countdown from zero.
        /// </summary>
        public void OnSendInstantMessage()
        {
            InitAvailabilityStateMachineAndPublish();
        }

        private class SetNextStateArgs : EventArgs
        {
            public PresenceTimerStates State { get; private set; }

            public SetNextStateArgs(PresenceTimerStates state)
            {
                State = state;
            }
        }
    }
}
