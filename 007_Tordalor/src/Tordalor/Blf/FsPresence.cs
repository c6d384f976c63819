/*
 * Bridges FreeSWITCH presence traffic and collaboration SDK presence in both directions.
 * ListenToSubscribeEvents registers handlers for PRESENCE_PROBE and PRESENCE_IN events on the
 * shared socket manager. Probes are turned into presence or MWI subscribe events, and PRESENCE_IN
 * events tagged as SIP publishes are turned into publish events for subscribers. In the other
 * direction, SendPresenceToFs turns a PresenceAvailability plus activity token into a PIDF XML
 * body and an RFC 4235 dialog state, and sends both as a sendevent PRESENCE_IN command. Static
 * state (hostname, ringing text, dialog version counter) is shared by every instance, and the
 * constructor resets the hostname and counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;

using FreeSwitchSocket;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

using NLog;
using System.Net;

namespace Tordalor.Blf
{
    class FsPresence
    {
        /// <summary>
        /// Each of these three events is raised only when at least one handler is attached;
        /// otherwise the matching probe or publish is dropped after parsing.
        /// </summary>
        public event EventHandler<FsPresenceSubscribeReceivedEventArgs> FsPresenceSubscribeReceived = null;
        public event EventHandler<FsPublishReceivedEventArgs> FsPublishReceived = null;
        public event EventHandler<FsMwiSubscribeReceivedEventArgs> FsMwiSubscribeReceived = null;

        private static Logger log = LogManager.GetCurrentClassLogger();
        private FreeSwitchSocketManager _fsSocketManager;

        /// <summary>
        /// Used both as the expiry when a probe has no "expires" value and as extra grace time
        /// added to every non-zero expiry.
        /// </summary>
        private static long _notifyExpiresSecsDefault = 3600;

        /// <summary>
        /// Static, so every constructor call overwrites the value used by all instances; it fills
        /// the tordalor_notifier header of each notification.
        /// </summary>
        private static string _hostname;
        
        /// <summary>
        /// Read once, when the type is first used; an activity token equal to this text forces the
        /// "Ringing" presentation in BuildNotifBody.
        /// </summary>
        private static string ringingTextValue = AppConfig.Instance.GeneralConfig.ringingPresenceText;
        /// <summary>
        /// Placeholders: {0} event name, {1} hostname, {2} target, {3} dialog version, {4} astate,
        /// {5} call-id, {6} content type, {7} body length, {8} body. Headers end with a single
        /// newline and the blank line ends the header block, so no header value may contain a line
        /// break.
        /// </summary>
        private static string _fsPresenceNotifyBodyCmdTemplate =
            "sendevent {0}\n" +
            "tordalor_notifier: {1}\n" +
            "proto: sip\n" +
            "from: {2}\n" +
            "event_type: presence\n" +
            "alt_event_type: dialog\n" +
            "tordalor_dialog_version: {3}\n" +
            "astate: {4}\n" +
            "call-id: {5}\n" +
            "content_type: {6}\n" +
            "content-length: {7}\n\n" +
            "{8}";

        private static string _notifContentType = "application/pidf+xml";

        /// <summary>
        /// {0} is the entity URI, {1} is "open" or "closed", {2} is the rpid activities block or
        /// nothing, and {3} is the note. The note text is XML-escaped before insertion.
        /// </summary>
        private static string _notifBodyTemplate =
            "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?> \n" +
            "<presence xmlns='urn:ietf:params:xml:ns:pidf' \n" +
            "xmlns:dm='urn:ietf:params:xml:ns:pidf:data-model' \n" +
            "xmlns:rpid='urn:ietf:params:xml:ns:pidf:rpid' \n" +
            "xmlns:c='urn:ietf:params:xml:ns:pidf:cipid' entity='{0}'>\n" +
            " <tuple id='t6a5ed77e'>\n" +
            "  <status>\r\n   <basic>{1}</basic>\n  </status>\n" +
            " </tuple>\n" +
            " <dm:person id='p06360c4a'>\n" +
            "{2}" +
            "  <dm:note>{3}</dm:note>\n" +
            " </dm:person>\n" +
            "</presence>";

        /// <summary>
        /// {0} is the activity token, so "busy" yields an element like &lt;rpid:busy/&gt;; the
        /// block is left out entirely when BuildNotifBody has no status.
        /// </summary>
        private static string _rpidActivitiesTemplate =
            "<rpid:activities>\r\n" +
            "<rpid:{0}/>\n" +
            "</rpid:activities>\n"
            ;


        /// <summary>
        /// Shared counter for the tordalor_dialog_version header; it is seeded by the constructor
        /// and incremented atomically per sent notification.
        /// </summary>
        private static int _dialogVersion = 0;

        /// <summary>
        /// Text values written into the astate header; GetRfc4235DialogStatesStr maps each enum
        /// value to one of these.
        /// </summary>
        public const string Rfc4235DialogStateNoneStr = "None";
        public const string Rfc4235DialogStateTerminatedStr = "terminated";
        public const string Rfc4235DialogStateConfirmedStr = "confirmed";

        /// <summary>
        /// The hostname is sent as tordalor_notifier in every notification. A lookup failure does not
        /// stop construction; a fixed placeholder name is used instead.
        /// </summary>
        public FsPresence(FreeSwitchSocketManager fsSocketManager) 
        {
            _fsSocketManager = fsSocketManager;
            try
            {
                _hostname = Dns.GetHostName();
            }
            catch(Exception ex)
            {
                // Only a warning is logged; construction continues with the fallback name below.
                log.WarnException("GetHostName() error(?)", ex);
                _hostname = "unknown-hostname";
            }

            // Initialize dialog version value
            try
            {
                // Seeds the counter from elapsed time, counting four per second since a fixed
                // reference moment, so 1000 seconds elapsed gives 4000. Once the product exceeds
                // Int32 range (after roughly 17 years), Convert.ToInt32 throws an
                // OverflowException and the catch falls back to 0.
                _dialogVersion = Convert.ToInt32((DateTime.Now - new DateTime(2012, 04, 23)).TotalSeconds * 4);
            }
            catch(Exception)
            {
                _dialogVersion = 0;
            }
            // During tordalor restart, dialog number might go timely backwards!
        }

        /// <summary>
        /// Handlers must be registered and listen events added before ListenToEvents is called, so
        /// that the listen request already includes both event names.
        /// </summary>
        public void ListenToSubscribeEvents() 
        {
            // Makes the manager issue ListenToEvents again every time it reports the socket ready,
            // not only on this first call.
            _fsSocketManager.FreeSwitchSocketReadyHandler += _fsSocketManager_FreeSwitchSocketReadyHandler;

            string presenceProbeEvent = "PRESENCE_PROBE";
            _fsSocketManager.RegisterForFsEvent(presenceProbeEvent, HandleFsPresenceProbe);
            _fsSocketManager.AddListenEvent(presenceProbeEvent, false);

            string presenceInEvent = "PRESENCE_IN";
            _fsSocketManager.RegisterForFsEvent(presenceInEvent, HandleFsPresenceIn);
            _fsSocketManager.AddListenEvent(presenceInEvent, false);


            _fsSocketManager.ListenToEvents();
        }

        private void _fsSocketManager_FreeSwitchSocketReadyHandler(object sender, EventArgs e)
        {
            _fsSocketManager.ListenToEvents();
        }

        // from: sip:user@domain;verto-av=123456 or
        //       sip:user@domain;verto-video=123456 or
        //       sip:user@domain;verto-vid=123456
        private void HandleFsPresenceProbe(Dictionary<string, string> eventParams)
        {
            try
            {
                string rawTarget = null;
                // A missing "to", "from" or "event_type" key throws KeyNotFoundException, which
                // the catch below logs at debug level, dropping the probe.
                rawTarget = HttpUtility.UrlDecode(eventParams["to"]);

                // from is used as userUri, not fromR or login
                string fsUser = HttpUtility.UrlDecode(eventParams["from"]);

                // Default handling in case 'expires' is missing:
                long expireTicksUtc;
                string expiresStr;

                // If "expires" is present but not a valid number, long.TryParse sets expiresSecs
                // to 0, so the probe is then treated as expiring now.
                long expiresSecs = _notifyExpiresSecsDefault;
                if (eventParams.TryGetValue("expires", out expiresStr))
                {
                    long.TryParse(expiresStr, out expiresSecs);
                }

                // An expiry of 0 is passed on as tick value 0 rather than as a time.
                if(expiresSecs == 0)
                {
                    // expire now
                    expireTicksUtc = 0;
                }
                else
                {
                    // Absolute UTC expiry in ticks with the default added as grace: "expires" 600
                    // gives 600 + 3600 = 4200 seconds, i.e. 4200 * 10,000,000 ticks after now; a
                    // missing value gives 7200 seconds.
                    expireTicksUtc = DateTime.UtcNow.Ticks + (expiresSecs + _notifyExpiresSecsDefault) * TimeSpan.TicksPerSecond;
                }

                string eventType = HttpUtility.UrlDecode(eventParams["event_type"]);
                // The comparison ignores case, so "Message-Summary" also takes the MWI path.
                if(eventType.Equals("message-summary", StringComparison.OrdinalIgnoreCase))
                {
                    if (FsMwiSubscribeReceived != null)
                    {
                        FsMwiSubscribeReceivedEventArgs eventArgs = new FsMwiSubscribeReceivedEventArgs(
                            fsUser,
                            rawTarget,
                            expireTicksUtc);

                        log.Info("FS MWI subscribe '{0}' -> '{1}', expires: {2}",
                            fsUser, rawTarget, expiresSecs);

                        // raise event to be handled in TordalorLyncEndpointManager
                        // => SubscribeManager
                        FsMwiSubscribeReceived(this, eventArgs);
                    }
                    // MWI probes always stop here, whether or not an MWI handler was attached, so
                    // they never reach the presence path.
                    return; 
                }
                // An empty type, and any type other than message-summary, falls through and is
                // handled as a presence subscription.
                if (string.IsNullOrEmpty(eventType))
                {
                    log.Info("No event type received, assuming 'presence'");
                }

                string subCallId = null;
                // The subscribe call id is optional and stays null when absent;
                // FsPresenceCmdHelper later replaces a null or empty id with "*".
                if (eventParams.TryGetValue("sub-call-id", out subCallId))
                {
                    subCallId = HttpUtility.UrlDecode(subCallId);
                }

                if (FsPresenceSubscribeReceived != null)
                {
                    FsPresenceSubscribeReceivedEventArgs eventArgs = new FsPresenceSubscribeReceivedEventArgs(
                        fsUser,
                        rawTarget,
                        expireTicksUtc,
                        subCallId);

                    log.Info("FS presence subscribe request '{0}' -> '{1}', expires: {2}",
                        fsUser, rawTarget, expiresSecs);

                    // raise event to be handled in TordalorLyncEndpointManager
                    // => SubscribeManager
                    FsPresenceSubscribeReceived(this, eventArgs);
                }
            }
            catch (KeyNotFoundException ex)
            {
                log.DebugException("Ignoring presence probe due to missing keys", ex);
            }
        }

        ////////////////////////////////////////////////////////////////////////     

        // Lync target:  "from"  payload key is sip Uri of presence target = Sip_Uri of Lync ucsPresentitySet
        //  FS target:   "login" payload key is sip Uri of presence target = Sip_Uri of Lync ucsPresentitySet
        // Lync publisher user token: "rpid" payload key, equals from-UCS.default_profile_info.activity; where 'from' is client uri. 
        //  FS publisher user token:  "rpid" payload key. Vaguely: equals from-UCS.user_activity; where 'from' is fs uri
        //  "status" is nothing special, it is probably sent by FreeSwitch common code for all PRESENCE_IN events


        // from: sip:subscriber@domain
        // login: sip:target@target_domain
        private void HandleFsPresenceIn(Dictionary<string, string> eventParams)
        {
            // Verto: no presence requests, only PRESENCE_IN notifications
            try
            {
                string fsUser, availabilityStr;

                string tordalorReason;
                // Only PRESENCE_IN events carrying tordalor-reason "sip-publish" are processed;
                // all others are ignored silently.
                if (!eventParams.TryGetValue("tordalor-reason", out tordalorReason) ||
                    tordalorReason != "sip-publish")
                {
                    return;
                }

                // A missing "proto" key throws and is caught below, just like a missing "from".
                if (eventParams["proto"] != "sip")
                {
                    // verto and other non-free-switch protocol handling:
                    return;
                }

                fsUser = HttpUtility.UrlDecode(eventParams["from"]);

                string containerId;
                // Without an rpid value, no publish event is raised.
                if (!eventParams.TryGetValue("rpid", out containerId))
                {
                    // Empty rpid?
                    return;
                }
                containerId = HttpUtility.UrlDecode(containerId);

                if (eventParams.TryGetValue("status", out availabilityStr))
                {
                    availabilityStr = HttpUtility.UrlDecode(availabilityStr);
                }
                else
                {
                    availabilityStr = string.Empty;
                }

                if (FsPublishReceived != null)
                {
                    // The event carries only the decoded "from" user and the decoded rpid value.
                    FsPublishReceivedEventArgs eventArgs = new FsPublishReceivedEventArgs(fsUser, containerId);

                    // raise event to be handled in TordalorLyncEndpointManager
                    FsPublishReceived(this, eventArgs);
                }
            }
            catch (KeyNotFoundException ex)
            {
                log.DebugException("Ignoring presence in due to missing keys", ex);
            }
        }

        ////////////////////////////////////////////////////////////////////////

        private static string BuildNotifBody(
            string fsRawTarget,
            PresenceAvailability availability,
            string activityToken)
        {
            // Examples:
            // E.g. notif activity token: on-the-phone (previous activity data thrown away)

            string status;
            string note;
            bool is_open;

            // Ringing must be handled at single point, cannot be part of two variables.
            if (!string.IsNullOrEmpty(activityToken) && activityToken.Equals(ringingTextValue))
            {
                // The ringing check comes before the availability switch, so a ringing token
                // overrides every availability, including Offline.
                is_open = true;
                status = "busy";
                note = "Ringing";
            }
            else
            {
                // In each case a non-empty activity token replaces the default note text, while
                // open/closed and the rpid status come from the availability.
                switch (availability)
                {
                    case PresenceAvailability.None:
                        is_open = false;
                        status = "away";
                        note = string.IsNullOrEmpty(activityToken) ? "Unknown status" : activityToken;
                        break;

                    case PresenceAvailability.Offline:
                        is_open = false;
                        status = "away";
                        note = string.IsNullOrEmpty(activityToken) ? "Offline" : activityToken;
                        break;

                    case PresenceAvailability.DoNotDisturb:
                        is_open = true;
                        status = "busy";
                        note = string.IsNullOrEmpty(activityToken) ? "Do not disturb" : activityToken;
                        break;

                    case PresenceAvailability.IdleBusy:
                    case PresenceAvailability.Busy:
                        is_open = true;
                        // For Busy and IdleBusy, the two call-related tokens get fixed notes and
                        // the on-the-phone rpid activity; any other token is shown as busy.
                        if (activityToken == "on-the-phone")
                        {
                            status = "on-the-phone";
                            note = "On the phone";
                        }
                        else if (activityToken == "in-a-conference")
                        {
                            status = "on-the-phone";
                            note = "In a conference";
                        }
                        else
                        {
                            status = "busy";
                            note = string.IsNullOrEmpty(activityToken) ? "Busy" : activityToken;
                        }
                        break;

                    case PresenceAvailability.Online:
                        is_open = true;
                        // A null status means the body carries no rpid:activities block, only
                        // basic open and the note.
                        status = null;
                        note = string.IsNullOrEmpty(activityToken) ? "Online" : activityToken;
                        break;

                    case PresenceAvailability.IdleOnline:
                        is_open = true;
                        status = null;
                        note = string.IsNullOrEmpty(activityToken) ? "Online inactive" : activityToken;
                        break;

                    case PresenceAvailability.BeRightBack:
                        is_open = true;
                        status = null;
                        note = string.IsNullOrEmpty(activityToken) ? "Be right back" : activityToken;
                        break;

                    case PresenceAvailability.Away:
                        is_open = true;
                        status = null;
                        note = string.IsNullOrEmpty(activityToken) ? "Online away" : activityToken;
                        break;

                    // Values outside the listed cases are shown as open with no activity, and with
                    // the token (or empty text) as the note.
                    default:
                        is_open = true;
                        status = null;
                        note = (activityToken != null) ? activityToken : string.Empty;
                        break;
                }
            }

            string openStr = is_open ? "open" : "closed";

            string rpidActivity;
            if (status != null)
            {
                rpidActivity = string.Format(_rpidActivitiesTemplate, status);
            }
            else
            {
                rpidActivity = string.Empty;
            }

            // The entity gets a "sip:" prefix before the target. Only the note is XML-escaped, so
            // a token "A & B" becomes "A &amp; B"; the target and status are inserted as they are.
            return string.Format(_notifBodyTemplate,
                "sip:" + fsRawTarget, // as sent by FS
                openStr,
                rpidActivity, System.Security.SecurityElement.Escape(note));
        }

        // FS subscribe states: {active, trying, pending, terminated}
        // FS notif: 'astate': {early, confirmed, terminated}
        // 'confirmed' must map to Confirmed, any other state mapped to Terminated
        public static Rfc4235DialogState GetRfc4235DialogPresenceState(
            PresenceAvailability availability,
            string activityToken)
        {
            // Only Busy, not IdleBusy, yields Confirmed: IdleBusy with "on-the-phone" shows
            // on-the-phone in the body but is sent with astate "terminated".
            if (availability == PresenceAvailability.Busy &&
                !string.IsNullOrEmpty(activityToken))
            {
                if (activityToken == "on-the-phone" ||
                    activityToken == "in-a-conference")
                {
                    return Rfc4235DialogState.Confirmed;
                }
            }

            return Rfc4235DialogState.Terminated;
        }

        /// <summary>
        /// Enum values other than the three listed throw ArgumentException, which propagates out of
        /// SendPresenceToFs before anything is sent.
        /// </summary>
        private static string GetRfc4235DialogStatesStr(Rfc4235DialogState state)
        {
            switch(state)
            {
                case Rfc4235DialogState.None:
                    return Rfc4235DialogStateNoneStr;
                case Rfc4235DialogState.Terminated:
                    return Rfc4235DialogStateTerminatedStr;
                case Rfc4235DialogState.Confirmed:
                    return Rfc4235DialogStateConfirmedStr;
                default:
                    throw new ArgumentException("Invalid dialog state value");
            }
        }

        /// <summary>
        /// Builds the PIDF body and the astate text from the helper's values, then sends both as a
        /// single PRESENCE_IN sendevent command.
        /// </summary>
        public void SendPresenceToFs(
            string resolvedTargetUri,
            string fsRawTarget,
            FsPresenceCmdHelper fsPresenceCmdHelper)
        {
            // resolvedTargetUri is actually not needed
            string body = BuildNotifBody(fsRawTarget, fsPresenceCmdHelper.Availability, fsPresenceCmdHelper.ActivityToken);

            string astate = GetRfc4235DialogStatesStr(fsPresenceCmdHelper.DialogStateNotif);

            SendFsPresenceEvent(fsRawTarget, _notifContentType, body, astate, fsPresenceCmdHelper.FsSubscribeCallId);
        }

        private void SendFsPresenceEvent(
            string fsRawTarget,
            string contentType,
            string body,
            string dialogStateStr,
            string fsSubscribeCallId)
        {
            // Interlocked gives each notification a distinct version even when several sends run
            // at once; the version then rises by one per notification.
            int thisDialogVersion = Interlocked.Increment(ref _dialogVersion);
            // Line breaks are stripped from the target and call id because a CR or LF would end
            // the header line early and corrupt the header block; content-length is the body's
            // character count.
            FreeSwitchCommand cmd = new FreeSwitchCommand(
                string.Format(_fsPresenceNotifyBodyCmdTemplate,
                "PRESENCE_IN",
                _hostname,
                StripLineBreaks(fsRawTarget),
                thisDialogVersion,
                dialogStateStr,
                StripLineBreaks(fsSubscribeCallId),
                contentType,
                body.Length,
                body),
                 FsPresenceSendResult,
                 null);

            // The outcome is delivered to FsPresenceSendResult; no retry is attempted.
            _fsSocketManager.SendCommand(cmd);
        }

        private static string StripLineBreaks(string value)
        {
            // Null passes through unchanged; "abc\r\n" becomes "abc".
            return value == null ? null : value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        private void FsPresenceSendResult(FreeSwitchCommand fsCmd, object userData)
        {
            // Failures are only logged with the response text; the caller is not told.
            if (!fsCmd.Success)
            {
                log.Warn("Error sending FS presence command: '{0}'", fsCmd.Response);
            }

        }
    }

    /// <summary>
    /// Immutable carrier for the values SendPresenceToFs needs, set once in the constructor.
    /// </summary>
    class FsPresenceCmdHelper
    {
        public PresenceAvailability Availability
        {
            get;
            private set;
        }

        public string ActivityToken
        {
            get;
            private set;
        }

        public Rfc4235DialogState DialogStateNotif
        {
            get;
            private set;
        }

        public string FsSubscribeCallId
        {
            get;
            private set;
        }

        public FsPresenceCmdHelper(PresenceAvailability availability, string activityToken,
            Rfc4235DialogState dialogStateNotif, string fsSubscribeCallId)
        {
            this.Availability = availability;
            this.ActivityToken = activityToken;
            this.DialogStateNotif = dialogStateNotif;

            // A null or empty call id becomes "*", so the call-id header is never left blank.
            if (string.IsNullOrEmpty(fsSubscribeCallId))
                this.FsSubscribeCallId = "*";
            else
                this.FsSubscribeCallId = fsSubscribeCallId;
        }
    }
}
