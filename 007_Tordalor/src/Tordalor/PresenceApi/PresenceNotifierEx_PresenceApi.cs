using NLog;
using Microsoft.Rtc.Collaboration;
using Tordalor.Notifications;

namespace Tordalor.PresenceApi
{
    /// <summary>
    /// Sends permanent-subscription notifications to each target's own notification servers. The
    /// base class therefore gets no fixed URL list.
    /// </summary>
    class PresenceNotifierEx_PresenceApi : PresenceNotifier
    {       
        private static Logger log = LogManager.GetCurrentClassLogger();

        public PresenceApi PresenceApi { get; private set; }

        /// <summary>
        /// Constructs PresenceNotifier.
        /// </summary>
        /// <param name="presenceApi">PresenceApi class.</param>
        /// <param name="appEndpoint">Application endpoint to use for sending notifications.</param>
        public PresenceNotifierEx_PresenceApi(PresenceApi presenceApi, ApplicationEndpoint appEndpoint) : base(appEndpoint, null)
        {
            this.PresenceApi = presenceApi;
        }

        /// <summary>
        /// Updates presence state.
        /// </summary>
        /// <param name="e">Event args.</param>
        protected override void UpdatePresenceState(ref PresenceUpdateStateArgs e)
        {
            // Update presence state and find out notification servers to send notifications to.
            TargetInfoItem targetInfoItem;
            // For an unknown target no notifiers are added, so nothing is sent.
            if (PresenceApi.TargetsData.TryGetTargetInfoItem(e.TargetUri, out targetInfoItem))
            {
                // The stored presence is updated before the notifiers are chosen, so notifications
                // carry the new state.
                targetInfoItem.TargetPresence.Update(e.PresenceAvailability, e.ActivityToken);
                e.AddNotifiersToSend(targetInfoItem.GetNotifServers());
            }
            else
            {
                // This can happen for example if target is removed using http API and a 
                // notification arrives late.
                log.Warn("Received presence notification for non-subscribed target '{0}'", e.TargetUri);
            }
        }
    }
}
