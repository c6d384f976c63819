using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using Tordalor.Notifications;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Tordalor.PresenceApi
{
    /// <summary>
    /// One instance per application endpoint. A restart builds a new one with a new
    /// RemotePresenceView.
    /// </summary>
    class RemotePresenceViewMgr
    {
        private static Logger                       log = LogManager.GetCurrentClassLogger();

        private ApplicationEndpoint                 _applicationEndpoint;

        private RemotePresenceView                  _remotePresenceView;

        public                  PresenceApi         PresenceApi { get; private set; }

        public                  PresenceNotifier    PresencePermanentSubscribeNotifier { get; private set; }

        private                 TimeSpan            _maxInitStartTime = TimeSpan.FromMinutes(60);

        public RemotePresenceViewMgr(PresenceApi presenceApi, ApplicationEndpoint appEndpoint)
        {
            PresenceApi = presenceApi;
            _applicationEndpoint = appEndpoint;
            PresencePermanentSubscribeNotifier = new PresenceNotifierEx_PresenceApi(presenceApi, appEndpoint);
        }

        public void Start()
        {
            _remotePresenceView = new RemotePresenceView(_applicationEndpoint);
            // Handlers are attached before the self-subscription so its first state change is not
            // missed.
            _remotePresenceView.SubscriptionStateChanged += SubscriptionStateChanged;
            _remotePresenceView.PresenceNotificationReceived +=
                PresencePermanentSubscribeNotifier.PresenceNotificationReceived;

            // Always subscribe to self. This way:
            // 1) It MUST work (both registration and publish rights)
            // 2) We know which sip uri the app endpoint is using. We need it for example to make 
            //    tel URLs with a phone context.
            try
            {
                _remotePresenceView.StartSubscribingToPresentities(
                    new RemotePresentitySubscriptionTarget[] {
                        new RemotePresentitySubscriptionTarget(_remotePresenceView.SubscriberEndpoint.OwnerUri)
                    });
            }
            catch (Exception exc)
            {
                TordalorEventLogger.Instance.Fatal(
                    EventLogFailureDesc.AddTargetUriFailure,
                    exc,
                    "Error adding self as target URI");

                // We have to end the process immediately if we can't subscribe to self
                // NOTE: we can't return the error as a HTTP request return value because
                // we can't reply to requests before LyncPlatform has published the app id.
                Environment.Exit(-1);
            }

            log.Info("Remote presence application endpointed started OK");
        }

        public void Stop()
        {
            // Only the handlers are detached; the view and its subscriptions are left as they are.
            _remotePresenceView.SubscriptionStateChanged -= SubscriptionStateChanged;
            _remotePresenceView.PresenceNotificationReceived -=
                PresencePermanentSubscribeNotifier.PresenceNotificationReceived;
        }

        public void AddTargets(IEnumerable<string> targetUris)
        {
            // Subscribe to targets        
            var subscribeTargets = new List<RemotePresentitySubscriptionTarget>();

            // Targets are subscribed in batches of 20, e.g. 45 URIs give calls of 20, 20 and 5.
            // The pause follows each full batch only, so 40 URIs pause twice.
            int split          = 20;
            int interDelay     = AppConfig.Instance.GeneralConfig.startupInterSubscribeDelayMs;
            TimeSpan intDelay  = TimeSpan.FromMilliseconds(interDelay);

            try
            {
                foreach (var targetUri in targetUris)
                {
                    subscribeTargets.Add(new RemotePresentitySubscriptionTarget(targetUri));
                    if (subscribeTargets.Count >= split)
                    {
                        _remotePresenceView.StartSubscribingToPresentities(subscribeTargets);
                        subscribeTargets = new List<RemotePresentitySubscriptionTarget>();

                        // The sleep blocks the caller, e.g. 1000 targets at 100 ms add 50 pauses,
                        // or 5 s.
                        if (interDelay > 0) { Thread.Sleep(intDelay); }
                    }
                }
                if (subscribeTargets.Count > 0)
                {
                    _remotePresenceView.StartSubscribingToPresentities(subscribeTargets);
                }
            }
            catch (Exception exc)
            {
                log.WarnException("Error subscribing to targets", exc);
                // Batches started before the failure stay subscribed; the caller sees the original
                // exception.
                throw;
            }
        }

        public void RemoveTargets(IEnumerable<string> targets)
        {
            _remotePresenceView.StartUnsubscribingToPresentities(targets);
        }

        public void GetPresence(IEnumerable<string> targets, UserRequest userReq)
        {
            // A notifier created per request posts only to that request's NotifUrl, not to the
            // target's stored servers.
            var presenceNotifier = new PresenceNotifier(_applicationEndpoint, new string[] { userReq.NotifUrl });
            presenceNotifier.StartGetPresenceRequest(targets, userReq);                
        }

        private void SubscriptionStateChanged(object sender, RemoteSubscriptionStateChangedEventArgs e)
        {
            // If we detect a terminated state for a target (which means that target was never
            // confirmed -> we haven't sent any notification about the target, we will send a
            // notification to web app about the terminated target and remove the target from
            // dynamic subscribers).
            Dictionary<string, List<TerminatedTarget>> terminatedTargetsPerNotifServer = null;

            foreach (var change in e.SubscriptionStateChanges)
            {
                string targetUri = change.Key.Uri;

                // Update presence state in subscription state notifications as well. If we ever
                // start missing notifications, we'll still have valid state.
                log.Info("'{0}' remote presence '{1}' -> '{2}' ('{3}')",
                         targetUri,
                         change.Value.PreviousState,
                         change.Value.State,
                         change.Value.TransitionReason);

                TargetInfoItem targetInfoItem;
                if (PresenceApi.TargetsData.TryGetTargetInfoItem(targetUri, out targetInfoItem))
                {
                    // State is stored for every change, not only terminations.
                    targetInfoItem.UpdatePresenceState(change.Value.State);
                }
                else
                {
                    // This MAYBE can happen for example if target is removed using http API and a 
                    // notification arrives late. However, this very seldom happens in practice. Surprisingly for 
                    // example with GET notify=false temporary subscriptions never even get confirmed.
                    // The only exception is self subscription.
                    if (targetUri.Equals(_applicationEndpoint.OwnerUri, StringComparison.OrdinalIgnoreCase))
                    {
                        // Uninteresting - we always autosubscribe ourselves
                        continue;
                    }

                    log.Warn("Received presence state notification for non-subscribed target '{0}'", targetUri);
                    continue;
                }

                if (change.Value.State == RemotePresentitySubscriptionState.Terminated)
                {
                    log.Info("Deleting terminated target '{0}'", targetUri);
                    if (terminatedTargetsPerNotifServer == null)
                    {
                        // Keys ignore case, so server URLs differing only in case share one
                        // notification.
                        terminatedTargetsPerNotifServer = new Dictionary<string, List<TerminatedTarget>>(StringComparer.OrdinalIgnoreCase);
                    }

                    // The servers are collected here, before Delete removes the target and its
                    // server list.
                    if (PresenceApi.TargetsData.TryGetTargetInfoItem(targetUri, out targetInfoItem))
                    {
                        foreach (var notifServer in targetInfoItem.GetNotifServers())
                        {
                            List<TerminatedTarget> list;
                            if (!terminatedTargetsPerNotifServer.TryGetValue(notifServer, out list))
                            {
                                list = new List<TerminatedTarget>();
                                terminatedTargetsPerNotifServer.Add(notifServer, list);
                            }

                            // A target watched by several servers appears once in each server's
                            // list.
                            TerminatedTarget tt = new TerminatedTarget();
                            tt.Target = targetUri;
                            list.Add(tt);
                        }
                    }

                    // Delete from _targets
                    PresenceApi.TargetsData.Delete(targetUri);
                }
            }

            // Send target terminated notification
            if (terminatedTargetsPerNotifServer != null)
            {
                foreach (var notifObj in terminatedTargetsPerNotifServer)
                {
                    // Only its Url is used, to address the notification.
                    HttpPresenceNotif dummyRequest = new HttpPresenceNotif(notifObj.Key);

                    NotifBody body = new NotifBody();
                    body.NotifType = NotifType.TargetTerminated;
                    body.TerminatedTargets = notifObj.Value.ToArray();

                    // The capacity assumes about 50 characters per target.
                    StringBuilder termTargetsLogMsg = new StringBuilder(50 * body.TerminatedTargets.Length);
                    foreach (var tt in body.TerminatedTargets)
                    {
                        termTargetsLogMsg.AppendFormat("<target='{0}'>", tt.Target);
                    }

                    // One notification per server carries every target that terminated in this
                    // event.
                    NotificationSender notifSender = new NotificationSender(new string[] { dummyRequest.Url });
                    notifSender.SendNotifDetailed(body.NotifType, body, termTargetsLogMsg.ToString());

                    log.Info("Started http target terminated notification to '{0}'", dummyRequest.Url);
                }
            }
        }

        public string GetAppEndpointState()
        {
            if (_applicationEndpoint != null)
            {
                return _applicationEndpoint.State.ToString();
            }

            // Null until an endpoint has been supplied.
            return null;
        }
    }
}
