using Microsoft.Rtc.Collaboration; 
using Microsoft.Rtc.Collaboration.Presence;
using NLog;
using Tordalor.Notifications;
using System;

namespace Tordalor.Notifications
{
    /// <summary>
    /// The class process ProcessRoutingCategoryNotification from Lync server, own Collect CallForwardingInfo from that notification,
    /// and return information on query GetCallForwarding.
    /// Query "setCallForwarding" publishes to Lync server the same notification format: PresencePublisher.PublishRoutingCategory(),
    /// So it comes back from Lync server as notification, and processed.
    /// </summary>
    public class CallForwardingNotifier
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private object _notifLock = new object();

        public CallForwardingInfo CallForwardingInfo { get; set; }
 
        /// <summary>
        /// Process "Lync server notification" with CallForwardingNotifier
        /// </summary>
        /// <param name="routingCategory"></param>
        public void ProcessRoutingCategoryNotification(PresenceCategoryWithMetaData routingCategory)
        {
            // Categories other than "routing" are ignored without logging.
            if (routingCategory.Name == "routing")
            {
                try
                {
                    string callForwardSettingsXml = routingCategory.Category.GetCategoryDataXml();
                    // Parsing and merging are serialized, so concurrent notifications are applied
                    // one at a time.
                    lock (_notifLock)
                    {
                        CallForwardingInfo newCallForwardInfo = new CallForwardingInfo(callForwardSettingsXml);
                        // A notification whose mode is NotInitedJet returns early. It leaves any stored
                        // forwarding info unchanged and never creates the first one.
                        if (newCallForwardInfo.CallForwardingMode == CallForwardingModes.NotInitedJet)
                        {
                            return;
                        }
                        // The first notification with a real mode becomes the stored info. Later
                        // ones are merged into it through UpdateLists rather than replacing it.
                        if (this.CallForwardingInfo == null)
                        {
                            this.CallForwardingInfo = newCallForwardInfo;
                        }
                        else
                        {
                            this.CallForwardingInfo.UpdateLists(newCallForwardInfo);
                        }

                    }
                }
                catch (Exception ex)
                {
                    // A parse or merge failure is only logged, and the previously stored info
                    // stays in place.
                    log.WarnException("Fail on parse routing notification form Lync server ", ex);
                }
            }
        }


        /// <summary>
        /// Create GetCallForwardingInfoRsp - reply on query "getCallForwarding"
        /// </summary>
        /// <param name="userReq"></param>
        /// <returns></returns>
        public GetCallForwardingInfoRsp GetCallForwarding(UserRequest userReq)
        {
            // This stays null until a routing notification with a mode other than None has been
            // processed. Until then, callers get an ArgumentException instead of a reply.
            if (this.CallForwardingInfo == null)
            {
                throw new ArgumentException(
                    String.Format("CallForwarding info of '{0}' is not ready. {1}{2}{3}",
                    userReq.User,
                    "It will be ready after TORDALOR will receive 'PresenceNotification' from the Lync Server ",
                    "(as usual it comes on init, when endpoint establishing or on change state), ",
                    "or after query 'setCallForwarding'"));
            }
            GetCallForwardingInfoRsp getCallForwardingInfoRsp = new GetCallForwardingInfoRsp();
            getCallForwardingInfoRsp.User = userReq.User;
            getCallForwardingInfoRsp.Mode = this.CallForwardingInfo.ModeStr;
            getCallForwardingInfoRsp.Target = this.CallForwardingInfo.TargetPhoneOrUri;
            getCallForwardingInfoRsp.WaitBeforeForward = this.CallForwardingInfo.WaitBeforeForward;
            getCallForwardingInfoRsp.WorkHoursOnly = this.CallForwardingInfo.WorkHoursOnly;
            getCallForwardingInfoRsp.SendToVoiceMaile = this.CallForwardingInfo.WaitTotal; 

            return getCallForwardingInfoRsp;

        }


    }
}
