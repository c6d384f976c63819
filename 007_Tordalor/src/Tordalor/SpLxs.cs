/*
 * Supports a back-to-back call gateway built on the Microsoft.Rtc collaboration API with five
 * helpers. One logs SIP failure responses with their diagnostic details. One keeps the incoming
 * leg's local participant matched to whoever answers or rings on the outgoing leg. One places an
 * originate call by ringing the caller's own endpoint first and then transferring it to the
 * target. One caches user XML in memory and on disk, with hourly expiry checked every five
 * minutes. The last bundles the objects of one admin HTTP request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Net;
using System.Diagnostics;
using System.IO;
using NLog;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.Rtc.Collaboration;
using System.Collections.Specialized;
using Microsoft.Rtc.Collaboration.AudioVideo;
using BackToBack;
using Microsoft.Rtc.Signaling;
using HttpUtils;

namespace Tordalor
{
    class FailureResponseExceptionLogger
    {
        /// <summary>
        /// One logger shared by every call, since FreLog is static.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Writes one log line for a failed SIP transaction, picking the level and wording from
        /// whichever of the response data and diagnostic header are present.
        /// </summary>
        public static void FreLog(string header, FailureResponseException fre)
        {
            // Stays -1 when no response was received; the diagnostic branch below uses that value
            // to pick its wording.
            int responseCode = -1;
            if (fre.ResponseData != null)
            {
                responseCode = fre.ResponseData.ResponseCode;
                // A 487 is the normal answer to a cancelled request, so it is logged at Info and
                // the diagnostic details are skipped.
                if (responseCode == 487)
                {
                    log.Info("{0} normal cancel: {1} '{2}'", header, responseCode, fre.ResponseData.ResponseText);
                    return;
                }
            }
            // Without a diagnostic header, only the response code and text can be reported, or
            // nothing at all when there was no response either.
            if (fre.DiagnosticInformation == null)
            {
                if (fre.ResponseData == null)
                {
                    log.Warn("{0} error. No more details", header);
                }
                else
                {
                    log.Warn("{0} error {1}: '{2}'", header, responseCode, fre.ResponseData.ResponseText);
                }
                return;
            }
            // From here on the diagnostic header is known to be non-null, so its attributes can be
            // read safely.
            StringBuilder sb = new StringBuilder(512);
            if (responseCode != -1)
            {
                sb.AppendFormat("{0} error {1}: '{2}' (diagnostic header: '{3}')", header, responseCode, fre.ResponseData.ResponseText, fre.DiagnosticInformation);
            }
            else
            {
                sb.AppendFormat("{0} error (no response received): '{1}'", header, fre.DiagnosticInformation);
            }
            StringDictionary diag = fre.DiagnosticInformation.Attributes;
            // Each attribute is written as 'key'='value' followed by a comma and a space, so the
            // finished message ends with a trailing separator.
            if (diag.Count > 0)
            {
                sb.Append(" details: ");
                foreach (string key in diag.Keys)
                {
                    sb.AppendFormat("'{0}'='{1}', ", key, diag[key]);
                }
            }
            // Passing the exception itself lets the logger record its stack trace along with the
            // built message.
            log.WarnException(sb.ToString(), fre);
        }

    }

    /// <summary>
    /// Watches one back-to-back call and re-impersonates its incoming leg as the party seen on the
    /// outgoing leg. Subscriptions are made in the constructor and removed once the call reaches
    /// Terminated.
    /// </summary>
    class FsIncomingImpersonation
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The call being watched. Its outgoing conversation is the source of identities and its
        /// incoming conversation is where they are applied.
        /// </summary>
        private readonly IBackToBackCall _b2b;
        /// <summary>
        /// Read once from configuration at construction. When true, Impersonate ignores the phone
        /// URI and always uses the SIP URI.
        /// </summary>
        private Boolean _fromAsSipUri;
        /// <summary>
        /// Identity taken from the last provisional response that changed it. A later response for
        /// the same URI fills only the parts it lacks from these fields.
        /// </summary>
        private String _provisionalResponseUri;
        private String _provisionalResponsePhone;
        private String _provisionalResponseName;
        /// <summary>
        /// Set by the first 101 response whose diagnostic header carries a translated number. It is
        /// then used to build a tel: URI when a later response has none.
        /// </summary>
        private String _translatedNumber;

        public FsIncomingImpersonation(IBackToBackCall b2b)
        {
            _b2b = b2b;
            HookEvents(true);
            _fromAsSipUri = AppConfig.Instance.OcsEndpointConfig.fromAsSipUri;
        }

        /// <summary>
        /// Adds or removes the same three handlers, so a true call and a false call must pair up.
        /// Unhooking reaches through OutgoingCall, which must still be set at termination.
        /// </summary>
        private void HookEvents(Boolean on)
        {
            if (on)
            {
                _b2b.StateChanged += B2bStateChanged;
                _b2b.ProvisionalResponsePreRelay += OutOcsCallProvisionalResponsePreRelay;
                _b2b.OutgoingCall.Conversation.RemoteParticipantAttendanceChanged += OutOcsConvRemoteParticipantAttendanceChanged;
            }
            else
            {
                _b2b.StateChanged -= B2bStateChanged;
                _b2b.ProvisionalResponsePreRelay -= OutOcsCallProvisionalResponsePreRelay;
                _b2b.OutgoingCall.Conversation.RemoteParticipantAttendanceChanged -= OutOcsConvRemoteParticipantAttendanceChanged;
            }
        }

        /// <summary>
        /// Runs when participants join the outgoing conversation, for example after the far end
        /// answers.
        /// </summary>
        private void OutOcsConvRemoteParticipantAttendanceChanged(Object sender, ParticipantAttendanceChangedEventArgs e)
        {
            Conversation conv = sender as Conversation;
            // Nothing is done once there is more than one remote participant, which keeps a
            // conference roster from driving impersonation.
            if (conv.RemoteParticipants.Count > 1)
            {
                return;
            }
            Boolean fromAsSipUri = AppConfig.Instance.OcsEndpointConfig.fromAsSipUri;
            // Only the first added participant is used: the loop returns on its first pass whether
            // or not that participant has a URI.
            foreach (ConversationParticipant cp in e.Added)
            {
                if (String.IsNullOrEmpty(cp.Uri))
                {
                    return;
                }
                Impersonate(cp.Uri, cp.PhoneUri, cp.DisplayName);
                return;
            }

        }

        /// <summary>
        /// Searches the response's headers from last to first for an ms-diagnostics header with
        /// error code 14011 and returns its TranslatedNumber attribute. It returns null when no
        /// such header exists or when that attribute is absent.
        /// </summary>
        private static String GetTranslatedNumber(SipResponseData resp)
        {
            foreach (SignalingHeader h in resp.SignalingHeaders.Reverse())
            {
                if (h.Name.Equals("ms-diagnostics", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        DiagnosticHeader dh = new DiagnosticHeader(h);
                        if (dh.ErrorCode == 14011)
                        {
                            return dh.Attributes["TranslatedNumber"];
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("Error getting translated number", ex);
                        // A diagnostic header that fails to parse ends the whole search, so
                        // earlier headers are not checked.
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs before a provisional response is relayed to the incoming side. It gathers a URI, a
        /// phone URI and a display name from the response and impersonates the incoming leg with
        /// them.
        /// </summary>
        private void OutOcsCallProvisionalResponsePreRelay(Object sender, CallProvisionalResponseReceivedEventArgs e)
        {
            String uri = null;
            String phoneUri = null;
            String name = null;
            Int32 uriHeaderCount = 0;
            Int32 statusCode = e.ResponseData.ResponseCode;
            // 101 and 180 always get through. Any other code gets through only if it carries early
            // media or is 182, so for example a plain 183 without media is ignored.
            switch (statusCode)
            {
                case 101:
                case 180:
                    break;
                default:
                    if (!e.IsEarlyMedia && statusCode != 182)
                    {
                        return;
                    }
                    break;
            }
            // A 101 is used only to record the translated number, and only the first non-empty one
            // found is kept. It never triggers impersonation itself.
            if (statusCode == 101)
            {
                if (_translatedNumber == null)
                {
                    String tn = GetTranslatedNumber(e.ResponseData);
                    if (!String.IsNullOrEmpty(tn))
                    {
                        _translatedNumber = tn;
                    }
                }
                return;
            }
            
            // At most two P-Asserted-Identity headers are read. A value found in the second one
            // replaces the same kind of value from the first, so one header can give the SIP URI
            // and the other the tel URI.
            foreach (SignalingHeader header in e.ResponseData.SignalingHeaders)
            {
                if (header.Name.Equals("P-ASSERTED-IDENTITY", StringComparison.OrdinalIgnoreCase))
                {
                    ++uriHeaderCount;
                    try
                    {
                        Tordalor.Utils.PAssertedParser usp = new Tordalor.Utils.PAssertedParser(header.GetValue());
                        if (!String.IsNullOrEmpty(usp.SipUri))
                        {
                            uri = usp.SipUri;
                        }
                        if (!String.IsNullOrEmpty(usp.TelUri))
                        {
                            phoneUri = usp.TelUri;
                        }
                        if (!String.IsNullOrEmpty(usp.DisplayName))
                        {
                            name = usp.DisplayName;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(String.Format("Error parsing '{0}' header", header.Name), ex);
                    }
                    if (uriHeaderCount == 2)
                    {
                        break;
                    }
                }
            }
            // With no asserted SIP URI, the To header URI stands in for it.
            if (uri == null)
            {
                uri = e.ResponseData.ToHeader.Uri;
            }
            // The phone falls back first to the translated number, for example tel:+15550100 from
            // a stored "+15550100". Only when there is none is the To header used, and only if it
            // is a phone address.
            if (phoneUri == null)
            {
                if (_translatedNumber != null)
                {
                    phoneUri = "tel:" + _translatedNumber;
                }
                else
                {
                    RealTimeAddress rtAddress = new RealTimeAddress(e.ResponseData.ToHeader.Uri);
                    if(rtAddress.IsPhone)
                    {
                        phoneUri = rtAddress.Uri;
                    }
                }
            }
            // A new or changed URI replaces all three stored values, including with nulls.
            if (_provisionalResponseUri == null || (uri != _provisionalResponseUri))
            {
                _provisionalResponseUri = uri;
                _provisionalResponsePhone = phoneUri;
                _provisionalResponseName = name;
            }
            else if (_provisionalResponseUri == uri)
            {
                // The same URI with no new phone or name adds nothing, so impersonation is
                // skipped.
                if(String.IsNullOrEmpty(phoneUri) && String.IsNullOrEmpty(name))
                {
                    return;
                }
                // Parts missing from this response are filled from the stored ones, and parts that
                // are present overwrite the stored ones. Each response therefore improves on the
                // last without losing what was already known.
                if (phoneUri == null)
                {
                    phoneUri = _provisionalResponsePhone;
                }
                else
                {
                    _provisionalResponsePhone = phoneUri;
                }
                if (name == null)
                {
                    name = _provisionalResponseName;
                }
                else
                {
                    _provisionalResponseName = name;
                }
            }
            // An empty URI means no identity could be found, so the incoming leg is left
            // unchanged.
            if (!String.IsNullOrEmpty(uri))
            {
                Impersonate(uri, phoneUri, name);
            }
        }

        /// <summary>
        /// Removing the handlers at Terminated releases this object from the call's events, and no
        /// further impersonation happens after that.
        /// </summary>
        private void B2bStateChanged(Object sender, BackToBackStateChangedEventArgs e)
        {
            if (e.NewState == BackToBackState.Terminated)
            {
                HookEvents(false);
            }
        }

        /// <summary>
        /// Works out the impersonation URI and display name and applies them to the incoming
        /// conversation. It does this only when they differ from the local participant's current
        /// values.
        /// </summary>
        private void Impersonate(String uri, String phone, String name)
        {
            String imp = null;
            String impPhone = null;
            String dn = name;
            if (!_fromAsSipUri && !String.IsNullOrEmpty(phone))
            {
                SipUriParser spUri;
                if (!SipUriParser.TryParse(phone, out spUri))
                {
                    log.Error("Error parsing impersonation phone: '{0}'", phone);
                    // A phone that cannot be parsed stops impersonation entirely, and the method
                    // does not fall back to the SIP URI.
                    return;
                }
                if (spUri.Scheme.Equals("tel", StringComparison.OrdinalIgnoreCase))
                {
                    String ph = spUri.OpaquePart;
                    String dom = LyncPlatform.Instance.DefaultDomain;
                    StringBuilder sb = new StringBuilder(50);
                    sb.Append("sip:");
                    sb.Append(ph);
                    sb.Append('@');
                    sb.Append(dom);
                    imp = sb.ToString();
                }
                else if (spUri.Scheme.Equals("sip", StringComparison.OrdinalIgnoreCase))
                {
                    // For a sip: phone URI only the user@host part is kept, behind a fresh "sip:"
                    // prefix.
                    imp = "sip:" + spUri.UserAtHost;
                }
                else
                {
                    log.Warn("Impersonation phone uri unexpected scheme '{0}'?", phone);
                    imp = phone;
                }
                // The phone URI passed to Impersonate is null on both branches, so only the SIP
                // URI and display name are set.
                impPhone = null;
            }
            else
            {
                imp = uri;
                impPhone = null;
            }
            SipUriParser spUriUri;
            // With no display name, one is taken from the original URI: the number part for a
            // phone URI, the user part otherwise.
            if (String.IsNullOrEmpty(dn) && SipUriParser.TryParse(uri, out spUriUri))
            {
                if (spUriUri.IsPhoneUri())
                {
                    dn = spUriUri.OpaquePart;
                }
                else
                {
                    dn = spUriUri.User;
                }
            }
            ConversationParticipant participant = _b2b.IncomingCall.Conversation.LocalParticipant;
            if (participant != null)
            {
                // Comparing with the current values avoids impersonating again when repeated
                // provisional responses carry the same identity.
                if (participant.Uri != imp || participant.PhoneUri != impPhone || participant.DisplayName != dn)
                {
                    try
                    {
                        log.Info("Impersonating FS incoming call to '{0}', '{1}', '{2}'", imp, impPhone, dn);
                        _b2b.IncomingCall.Conversation.Impersonate(imp, impPhone, dn);
                        // A direct-media B2BUA that is not in direct-media mode has a second
                        // incoming conversation, which gets the same identity so both stay in
                        // step.
                        DirectMedia.DirectMediaB2bua ddmB2bua = _b2b as DirectMedia.DirectMediaB2bua;
                        if (ddmB2bua != null && !ddmB2bua.DirectMediaMode)
                        {
                            ddmB2bua.InFsCallDirect.Conversation.Impersonate(imp, impPhone, dn);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("Error impersonationg incoming FS call", ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Places an originate request for a user endpoint. It first calls that endpoint's own URI with
    /// ringback playing. Once that call is answered it calls the target from the same endpoint,
    /// then transfers the first call to the second.
    /// </summary>
    class FsOriginate
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// First leg: from the user endpoint to its own URI, so the user's devices ring.
        /// </summary>
        private AudioVideoCall _avCall1;
        /// <summary>
        /// Second leg: from the same endpoint to the target URI. It is created only after the first
        /// leg is established.
        /// </summary>
        private AudioVideoCall _avCall2;
        private String _fromFsUri;
        private String _toOcsUri;
        private Boolean _autoAnswer;
        private UserEndpoint _ocsUserEndpoint;
        private Media.PlayerHelper _playerHelper;

        public String FromFsUri
        {
            get
            {
                return _fromFsUri;
            }
        }

        public String ToOcsUri
        {
            get
            {
                return _toOcsUri;
            }
        }

        public Boolean AutoAnswer
        {
            get
            {
                return _autoAnswer;
            }
        }

        /// <summary>
        /// Stores the request only; nothing is dialled until Start is called.
        /// </summary>
        public FsOriginate(String fromFsUri, String toOcsUri, Boolean autoAnswer)
        {
            _fromFsUri = fromFsUri;
            _toOcsUri = toOcsUri;
            _autoAnswer = autoAnswer;
        }

        /// <summary>
        /// Begins the first leg. If no registered endpoint matches the from URI, nothing happens
        /// and nothing is logged.
        /// </summary>
        public void Start()
        {
            log.Info("Received originate request '{0}' -> '{1}'", _fromFsUri, _toOcsUri);
            TordalorUserEndpoint ucmaUserEndpoint;
            if (TordalorUserEndpointDict.Instance.TryGetValue(_fromFsUri, out ucmaUserEndpoint))
            {
                try
                {
                    _ocsUserEndpoint = ucmaUserEndpoint.UserEndpoint;
                    Conversation convDest = new Conversation(_ocsUserEndpoint);
                    _avCall1 = new AudioVideoCall(convDest);
                    _avCall1.StateChanged += _avCall1_StateChanged;
                    new PresenceFromTordalorEndPoint(_avCall1, ucmaUserEndpoint);
                    _playerHelper = new Media.PlayerHelper(_avCall1);
                    // Ringback starts on the first leg before it is established, using the
                    // configured media file.
                    _playerHelper.PlayWmaFile(AppConfig.Instance.GeneralConfig.mediaRingback, -1);
                    CallEstablishOptions ceo = new CallEstablishOptions();
                    // With auto-answer, the header from TordalorHeaders is added so the called
                    // endpoint can answer by itself. If that header is null, the call goes out
                    // without it.
                    if (_autoAnswer)
                    {
                        SignalingHeader cih = Utils.TordalorHeaders.FsAutoAnswerHeader;
                        if (cih != null)
                        {
                            ceo.Headers.Add(cih);
                        }
                    }
                    _avCall1.BeginEstablish(_ocsUserEndpoint.EndpointUri, ceo, Call1Established, _avCall1);
                }
                catch (Exception rc)
                {
                    log.WarnException("Ocs originate BeginEstablish error", rc);
                }
            }
        }

        /// <summary>
        /// Once an established first leg starts terminating, a second leg that is still
        /// establishing is cancelled. On Terminated the handler unsubscribes itself.
        /// </summary>
        private void _avCall1_StateChanged(Object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminating && e.PreviousState == CallState.Established)
            {
                if (_avCall2 != null && _avCall2.State == CallState.Establishing)
                {
                    TerminateCall(_avCall2);
                }
            }
            else if (e.State == CallState.Terminated)
            {
                _avCall1.StateChanged -= _avCall1_StateChanged;
            }
        }

        /// <summary>
        /// Completes the first leg and, if it was answered, starts the second leg from the same
        /// user endpoint. A failed first leg is only logged and no second leg is started.
        /// </summary>
        private void Call1Established(IAsyncResult ar)
        {
            AudioVideoCall avCall = ar.AsyncState as AudioVideoCall;
            try
            {
                avCall.EndEstablish(ar);
            }
            catch (Exception ex)
            {
                log.WarnException("Ocs originate EndEstablish error", ex);
                return;
            }
            log.Info("Originate call established to '{0}'", _fromFsUri);
            try
            {
                Conversation convDest = new Conversation(_ocsUserEndpoint);
                _avCall2 = new AudioVideoCall(convDest);
                _avCall2.BeginEstablish(_toOcsUri, new CallEstablishOptions(), Call2Established, _avCall2);
            }
            catch (Exception ex)
            {
                log.WarnException("Ocs originate BeginEstablish error", ex);
                // If the second leg cannot even be started, the configured error media is played
                // on the first leg.
                _playerHelper.PlayWmaFile(AppConfig.Instance.GeneralConfig.mediaError, 1, true);
            }
        }

        /// <summary>
        /// Fire-and-forget termination whose callback only completes the operation. Callers use it
        /// for cleanup without waiting.
        /// </summary>
        private void TerminateCall(AudioVideoCall call)
        {
            call.BeginTerminate(
                delegate(IAsyncResult asyncResult)
                {
                    call.EndTerminate(asyncResult);
                },
            null);
        }

        /// <summary>
        /// Completes the second leg. On success it transfers the first leg onto it; on failure it
        /// plays the error media on the first leg.
        /// </summary>
        private void Call2Established(IAsyncResult ar)
        {
            AudioVideoCall avCall2 = ar.AsyncState as AudioVideoCall;
            try
            {
                avCall2.EndEstablish(ar);
            }
            catch (Exception ex)
            {
                log.WarnException(String.Format("Ocs originate to '{0}' error", _toOcsUri), ex);
                _playerHelper.PlayWmaFile(AppConfig.Instance.GeneralConfig.mediaError, 1, true);
                return;
            }
            log.Info("Originate call established to '{0}'", _toOcsUri);
            try
            {
                CallTransferOptions cto = new CallTransferOptions();
                // Transferring to an established call connects the user to the target without a
                // new dial.
                _avCall1.BeginTransfer(_avCall2, cto, TransferCompleted, _avCall1);
            }
            catch (InvalidOperationException ie)
            {
                log.WarnException("InvalidOperationException occured. more details:", ie);
                log.Debug("Starting transfer without replaces to destination '{0}'", _toOcsUri);
                _avCall2.BeginTerminate(TerminateCompleted, _avCall2);
            }
            catch (Exception ex)
            {
                log.WarnException("Originate BeginTransfer error", ex);
                TerminateCall(_avCall1);
                TerminateCall(_avCall2);
            }
        }

        /// <summary>
        /// Runs after the second leg has ended and sends the first leg to the target by URI, so the
        /// target is dialled again as part of the transfer.
        /// </summary>
        private void TerminateCompleted(IAsyncResult ar)
        {
            AudioVideoCall call= ar.AsyncState as AudioVideoCall;
            call.EndTerminate(ar);
            try
            {
                _avCall1.BeginTransfer(_toOcsUri, TransferCompleted, _avCall1);
            }
            catch (Exception ex)
            {
                log.WarnException("Transfer without replaces error", ex);
            }
        }

        /// <summary>
        /// Completes either kind of transfer. A failed transfer ends both legs; with the plain
        /// transfer the second leg is already gone by then.
        /// </summary>
        private void TransferCompleted(IAsyncResult ar)
        {
            AudioVideoCall avCall = ar.AsyncState as AudioVideoCall;
            try
            {
                avCall.EndTransfer(ar);
            }
            catch (Exception ex)
            {
                log.WarnException("Originate EndTransfer error", ex);
                TerminateCall(_avCall1);
                TerminateCall(_avCall2);
            }
        }

    }

    /// <summary>
    /// One cached XML string with the UTC time it was last written or confirmed. That time drives
    /// hourly expiry in UserXmlCache.
    /// </summary>
    class UserXmlCacheEntry
    {
        private String _userXml;
        private DateTime _lastUpdate;

        public UserXmlCacheEntry(String userXml)
        {
            _userXml = userXml;
            _lastUpdate = DateTime.UtcNow;
        }

        public String UserXml
        {
            get
            {
                return _userXml;
            }
            // Setting a value also refreshes the timestamp, so replacing XML counts as activity.
            set
            {
                _userXml = value;
                _lastUpdate = DateTime.UtcNow;
            }
        }

        public DateTime LastUpdate
        {
            get
            {
                return _lastUpdate;
            }
        }

        /// <summary>
        /// Refreshes the timestamp without changing the XML, used when an update brings identical
        /// content.
        /// </summary>
        public void Touch()
        {
            _lastUpdate = DateTime.UtcNow;
        }

    }

    /// <summary>
    /// Caches user XML by "user@domain" in a thread-safe dictionary mirrored to files in a local
    /// directory. The constructor removes stale files and reloads the rest in the background. A
    /// timer then drops entries not updated for over an hour, checking every five minutes.
    /// </summary>
    class UserXmlCache
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Relative path, so it resolves against the process's current directory.
        /// </summary>
        private static String _cacheDirectory = "UserXmlCache";

        private ThreadSafeDict.ThreadSafeDictionary<String, UserXmlCacheEntry> _userXmlCache;
        /// <summary>
        /// Entries older than one hour are removed from memory and from disk.
        /// </summary>
        private readonly TimeSpan _maxCacheAge = new TimeSpan(1, 0, 0);
        private readonly TimeSpan _cacheCheckPeriod = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Files are read only up to 10 KB (10240 bytes) when loading.
        /// </summary>
        private readonly Int32 _maxFileBytes = 10 * 1024;

        TimerWheel _timeWheel;
        TimerItem _timerItem;

        Utils.AsyncFileCache _fileCache;

        /// <summary>
        /// Keys and file names share the "user@domain" form, which lets a file name be checked by
        /// prefixing "sip:".
        /// </summary>
        private String BuildKey(String user, String domain)
        {
            return user + "@" + domain;
        }

        public UserXmlCache()
        {
            _userXmlCache = new ThreadSafeDict.ThreadSafeDictionary<String, UserXmlCacheEntry>();
            _fileCache = new Utils.AsyncFileCache(_cacheDirectory);
            // Expiring files before loading keeps stale XML out of memory at startup.
            Int32 deleted = _fileCache.ExpireEntries(_maxCacheAge);
            if (deleted > 0)
            {
                log.Info("Deleted {0} entries from file cache", deleted);
            }
            // Loading is asynchronous, so lookups made right after construction can miss entries
            // that are still being read.
            LoadCacheFromFiles();
            _timeWheel = GlobalTimerWheel.Instance.TmrWheel;
            _timerItem = new TimerItem(_timeWheel, _cacheCheckPeriod);
            _timerItem.Expired += _timerItem_Expired;
            // The first expiry check runs five minutes after construction.
            _timerItem.Start();
        }

        /// <summary>
        /// Starts an asynchronous read for every file whose name parses as a SIP URI after "sip:"
        /// is added, and deletes files whose names do not.
        /// </summary>
        private void LoadCacheFromFiles()
        {
            try
            {
                foreach (String entryName in _fileCache.GetEntries())
                {
                    SipUriParser spUri;
                    if (!SipUriParser.TryParse("sip:" + entryName, out spUri))
                    {
                        log.Warn("Invalid file name in user XML cache: '{0}'", entryName);
                        try
                        {
                            _fileCache.Delete(entryName);
                        }
                        catch (Exception ex)
                        {
                            log.WarnException(String.Format("Error deleting invalid XML cache file: '{0}'", entryName), ex);
                        }
                        // A bad name is never read, whether or not its delete succeeded.
                        continue;
                    }
                    try
                    {
                        _fileCache.BeginReadEntry(entryName, _maxFileBytes, LoadFileEntryEnd, entryName);
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(String.Format("File cache '{0}' BeginReadEntry error", entryName), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException("Error getting cache entries", ex);
            }
        }

        /// <summary>
        /// Completes one file read. Content that is not valid UTF-8 XML causes the file to be
        /// deleted. Valid content becomes an entry stamped with the load time, not the file's age,
        /// so it can stay in memory up to another hour.
        /// </summary>
        private void LoadFileEntryEnd(IAsyncResult ar)
        {
            String entryName = ar.AsyncState as String;
            Byte[] entry;
            try
            {
                entry = _fileCache.EndReadEntry(ar);
            }
            catch (Exception ex)
            {
                log.WarnException(String.Format("File cache '{0}' EndReadEntry error", entryName), ex);
                return;
            }
            String entryString;
            try
            {
                entryString = Encoding.UTF8.GetString(entry);
                XmlDocument doc = new XmlDocument();
                // The document is parsed only to validate it; the original string is what gets
                // cached.
                doc.LoadXml(entryString);
            }
            catch(Exception ex)
            {
                log.WarnException(String.Format("Error getting string from entry '{0}'", entryName), ex);
                try
                {
                    _fileCache.Delete(entryName);
                }
                catch (Exception ex2)
                {
                    log.WarnException(String.Format("Error deleting file '{0}'", entryName), ex2);
                }
                return;
            }
            UserXmlCacheEntry uce = new UserXmlCacheEntry(entryString);
            _userXmlCache.Add(entryName, uce);
        }

        /// <summary>
        /// Removes in-memory entries whose last update is over an hour old, then expires the files.
        /// For example, an entry last updated 65 minutes earlier is removed, while one at 55
        /// minutes stays until a later check.
        /// </summary>
        private void _timerItem_Expired(Object sender, EventArgs e)
        {
            TimerItem item = sender as TimerItem;
            ICollection<String> keys = _userXmlCache.Keys;
            DateTime now = DateTime.UtcNow;
            foreach (String key in keys)
            {
                UserXmlCacheEntry uce;
                // The key may already be gone by the time it is looked up, so a miss is skipped
                // quietly.
                if (_userXmlCache.TryGetValue(key, out uce))
                {
                    if (now - uce.LastUpdate > _maxCacheAge)
                    {
                        _userXmlCache.RemoveSafe(key);
                        log.Debug("Removed user xml cache entry '{0}'", key);
                    }
                }
            }
            Int32 fileDeleted = _fileCache.ExpireEntries(_maxCacheAge);
            if (fileDeleted > 0)
            {
                log.Info("Deleted {0} expired entries from file cache", fileDeleted);
            }
            // Starting the item again at the end schedules the next check one period later.
            item.Start();
        }

        /// <summary>
        /// Returns the cached XML for the user and domain, or null when there is none.
        /// </summary>
        public String GetUserXmlCache(String user, String domain)
        {
            String key = BuildKey(user, domain);
            UserXmlCacheEntry uce = null;
            if (_userXmlCache.TryGetValue(key, out uce))
            {
                return uce.UserXml;
            }
            return null;
        }

        /// <summary>
        /// Stores XML for a user. Identical content only refreshes the memory and file timestamps.
        /// Changed or new content replaces the entry and rewrites the file asynchronously.
        /// </summary>
        public void UpdateUserXmlCache(String user, String domain, String userXml)
        {
            String key = BuildKey(user, domain);
            UserXmlCacheEntry newUce = new UserXmlCacheEntry(userXml);
            UserXmlCacheEntry existingUce = null;
            if (_userXmlCache.TryGetValue(key, out existingUce))
            {
                if (newUce.UserXml == existingUce.UserXml)
                {
                    existingUce.Touch();
                    try
                    {
                        _fileCache.Touch(key);
                        // Returning here only after a successful file touch means a touch failure
                        // falls through and rewrites the file with the same content.
                        return;
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(String.Format("Error touching '{0}'",key), ex);
                    }
                }
            }
            // The memory entry is replaced before the file write, so readers see the new XML even
            // if the write fails.
            _userXmlCache[key] = newUce;
            try
            {
                Byte[] entry = Encoding.UTF8.GetBytes(newUce.UserXml);
                _fileCache.BeginWriteEntry(key, entry, WriteFileCacheEntryEnd, key);
            }
            catch (Exception ex)
            {
                log.WarnException(String.Format("Error BeginWriteEntry '{0}'", key), ex);
            }
        }

        /// <summary>
        /// Completes a file write. Failures are logged only, leaving the memory entry in place.
        /// </summary>
        private void WriteFileCacheEntryEnd(IAsyncResult ar)
        {
            String entryName = ar.AsyncState as String;
            try
            {
                _fileCache.EndWriteEntry(ar);
            }
            catch (Exception ex)
            {
                log.WarnException(String.Format("Error EndWriteEntry '{0}'", entryName), ex);
            }
        }

    }

    /// <summary>
    /// Holds one admin HTTP request's listener context and query parameters together with the admin
    /// API object that handles it, so they can be passed on as one value.
    /// </summary>
    class AdminApiState
    {
        private HttpListenerContext _context;
        private NameValueCollection _queryParams;
        private HttpApi.AdminApi _adminApi;

        public HttpListenerContext Context
        {
            get
            {
                return _context;
            }
        }

        public NameValueCollection QueryParams
        {
            get
            {
                return _queryParams;
            }
        }

        public HttpApi.AdminApi AdminApi
        {
            get
            {
                return _adminApi;
            }
        }

        /// <summary>
        /// Stores the three references as given, without checking them for null.
        /// </summary>
        public AdminApiState(HttpListenerContext context, NameValueCollection queryParams, HttpApi.AdminApiUserInfo adminApi)
        {
            _context = context;
            _queryParams = queryParams;
            _adminApi = adminApi;
        }
    }

}
