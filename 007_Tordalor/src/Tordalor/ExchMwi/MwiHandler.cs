/*
 * Relays a Lync user's voicemail-waiting state to FreeSWITCH. It reads the "mwi" presence category
 * and sends a MESSAGE_WAITING event through the FreeSwitch socket manager. RegisterForExchMwi must
 * run first: it looks up the user's TordalorUserEndpoint wrapper and subscribes to presence
 * notifications and endpoint state. Each mwi notification is parsed, cached in CachedMwi and sent.
 * Termination of the endpoint detaches both handlers again.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using NLog;
using FreeSwitchSocket;

namespace Tordalor.ExchMwi
{
    public class MwiHandler
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Format slots: {0} is yes or no, {1} is the FS SIP URI, and {2}/{3} are the unread and
        /// read counts. For example, waiting with 2 unread and 5 read gives "MWI-Messages-Waiting:
        /// yes" and "MWI-Voice-Message: 2/5 (0/0)".
        /// </summary>
        static string _fsMwiNotifyCmdTemplate = "sendevent MESSAGE_WAITING\n" +
                                                "sofia-profile: internal\n" +
                                                "MWI-Messages-Waiting: {0}\n" +
                                                "MWI-Message-Account: {1}\n" +
                                                "MWI-Voice-Message: {2}/{3} (0/0)\n\n";

        /// <summary>
        /// Filled by RegisterForExchMwi; SendCachedMwiToFs takes its FsSipUri as the message
        /// account.
        /// </summary>
        private TordalorUserEndpoint _tordalorUserEndpoint;

        public UserEndpoint Endpoint { get; private set; }
        public FreeSwitchSocketManager FsSocketManager { get; private set; }
        /// <summary>
        /// Holds the last mwi values that parsed fully; it stays unchanged when a notification
        /// fails to parse.
        /// </summary>
        public ExchMwiInfo CachedMwi { get; private set; }

        public MwiHandler(UserEndpoint userEndpoint, FreeSwitchSocketManager fsSocketManager)
        {
            Endpoint = userEndpoint;
            FsSocketManager = fsSocketManager;
        }
        /// <summary>
        /// The user must already be in TordalorUserEndpointDict. Otherwise no handlers are attached
        /// and nothing is ever sent to the switch for this endpoint.
        /// </summary>
        public void RegisterForExchMwi()
        {
            //
            // Get our TordalorUserEndpoint wrapper
            //
            if (!TordalorUserEndpointDict.Instance.TryGetValue(Endpoint.OwnerUri, out _tordalorUserEndpoint))
            {
                log.Warn("Cannot find mwi user '{0}' in dict", Endpoint.OwnerUri);
                return;
            }
            // Handlers are attached only after the wrapper lookup succeeds, so a user not in the
            // dictionary never gets notifications handled here.
            Endpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(EndpointStateChanged);
            Endpoint.LocalOwnerPresence.PresenceNotificationReceived += new EventHandler<Microsoft.Rtc.Collaboration.Presence.LocalPresentityNotificationEventArgs>(LocalOwnerPresenceNotificationReceived);
        }
        private void EndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (e.State == LocalEndpointState.Terminated)
            {
                // Terminated is the only state that causes unsubscription; other endpoint states
                // are ignored.
                UnregisterForExchMwi();
            }
        }
        private void UnregisterForExchMwi()
        {
            // Removing a newly built delegate works because delegates on the same instance and
            // method compare equal.
            Endpoint.LocalOwnerPresence.PresenceNotificationReceived -= new EventHandler<Microsoft.Rtc.Collaboration.Presence.LocalPresentityNotificationEventArgs>(LocalOwnerPresenceNotificationReceived);
            Endpoint.StateChanged -= new EventHandler<LocalEndpointStateChangedEventArgs>(EndpointStateChanged);
        }
        private void LocalOwnerPresenceNotificationReceived(object sender, Microsoft.Rtc.Collaboration.Presence.LocalPresentityNotificationEventArgs e)
        {
            var castSender = sender as Microsoft.Rtc.Collaboration.Presence.LocalOwnerPresence;
            string user = castSender.SubscriberEndpoint.OwnerUri;
            HandlePresenceCategoryNotifications(user, e.AllCategories);
        }
        private void HandlePresenceCategoryNotifications(string user, Collection<Microsoft.Rtc.Collaboration.Presence.PresenceCategoryWithMetaData> categoryList)
        {
            // Only the first category named "mwi" is processed; every path inside it returns, so
            // any later categories in the same notification are ignored.
            foreach (var cat in categoryList)
            {
                //
                // Find the 'mwi' category
                //
                if (cat.Name == "mwi")
                {
                    try
                    {
                        var mwiParseDoc = new XmlDocument();
                        var mwiParseCategory = cat.Category;
                        var mwiParseDataXml = mwiParseCategory.GetCategoryDataXml();
                        // The category data is XML whose root element carries the messageWaiting,
                        // unreadVoiceMailCount and readVoiceMailCount attributes.
                        mwiParseDoc.LoadXml(mwiParseDataXml);
                        var elementMwi = mwiParseDoc.DocumentElement;
                        if (elementMwi == null)
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.MWIFailure, "Can't find mwi DocumentElement");
                            return;
                        }
                        if (elementMwi.Attributes == null)
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.MWIFailure, "no mwi attributes");
                            return;
                        }
                        XmlAttribute mwiAttr;
                        String val = null;
                        Boolean messageWaiting = false;
                        Int32 unreadVoiceMailCount = 0;
                        Int32 readVoiceMailCount = 0;
                        mwiAttr = elementMwi.Attributes["messageWaiting"];
                        // Each attribute must be present, non-empty and parse as its type, for
                        // example messageWaiting="true" and unreadVoiceMailCount="3"; the first
                        // one that fails logs an error and returns before anything is cached or
                        // sent.
                        if (mwiAttr == null || string.IsNullOrEmpty(val = mwiAttr.Value) || !Boolean.TryParse(val, out messageWaiting))
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.GetMsgWaitingFailure, "error getting messageWaiting value");
                            return;
                        }
                        mwiAttr = elementMwi.Attributes["unreadVoiceMailCount"];
                        if (mwiAttr == null || string.IsNullOrEmpty(val = mwiAttr.Value) || !Int32.TryParse(val, out unreadVoiceMailCount))
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.GetVoiceMailCount, "error getting unreadVoiceMailCount value");
                            return;
                        }
                        mwiAttr = elementMwi.Attributes["readVoiceMailCount"];
                        if (mwiAttr == null || string.IsNullOrEmpty(val = mwiAttr.Value) || !Int32.TryParse(val, out readVoiceMailCount))
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.GetVoiceMailCount, "error getting readVoiceMailCount value");
                            return;
                        }
                        //
                        // Send MWI info to FreeSWITCH
                        //
                        var newMwi = new ExchMwiInfo(messageWaiting, unreadVoiceMailCount, readVoiceMailCount);
                        // The cache is updated before the send, so a later SendCachedMwiToFs call
                        // can resend the same values.
                        CachedMwi = newMwi;
                        log.Info("New MWI '{0}' for '{1}'", newMwi, user);
                        SendCachedMwiToFs();
                        return;
                    }
                    catch (Exception exc)
                    {
                        // Any exception from XML loading or sending is logged with the user and
                        // swallowed, so one bad notification does not end presence handling.
                        TordalorEventLogger.Instance.Error(EventLogFailureDesc.ParsingFailure, exc, "Error parsing or sending mwi notification for '{0}'", user);
                        return;
                    }
                }
            }
        }
        public void SendCachedMwiToFs()
        {
            // Does nothing until a notification has been parsed successfully; the endpoint's owner
            // URI goes along as user data for the result callback.
            if (CachedMwi != null)
            {
                var fsNotifyCmd = new FreeSwitchCommand(string.Format(_fsMwiNotifyCmdTemplate, CachedMwi.MwiOn ? "yes" : "no", _tordalorUserEndpoint.FsSipUri, CachedMwi.UnreadVm, CachedMwi.ReadVm), FsPresenceSendResult, Endpoint.OwnerUri);
                FsSocketManager.SendCommand(fsNotifyCmd);
                log.Debug("Sent cached MWI to '{0}': '{1}'", Endpoint.OwnerUri, CachedMwi.ToString());
            }
        }
        private void FsPresenceSendResult(FreeSwitchCommand fsCmd, object userData)
        {
            var user = userData as string;
            // The send result is only logged; failures are not retried.
            if (!fsCmd.Success)
            {
                log.Warn("Error sending FS MWI for '{0}': '{1}'", user, fsCmd.Response);
            }
        }
    }
}
