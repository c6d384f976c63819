/*
 * Bridges calls that arrive on the FS-side application endpoint into calls placed from the
 * caller's own user endpoint, and joins each pair through a back-to-back agent, a media relay or a
 * paired direct-media agent. Initialize must run first: it starts the collaboration platform,
 * establishes the application endpoint, and builds the dial tables, regexes and default B2B
 * settings that AvCallReceived reads on every call. AcceptIncomingCalls then registers
 * AvCallReceived with the endpoint. Each incoming call passes through direct-media pairing by UUID
 * header, transfer lookups, locked-user, presence, park, custom-dial, prefix, intercept and
 * handover rules before BeginParticipate joins the two legs. Event handlers hooked on both legs
 * update presence, start transfer and conference handlers, and unhook themselves when a leg
 * terminates. Terminate ends the endpoint and then the platform, waiting a bounded time for each.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using NLog;
using Tordalor.Blf;
using Tordalor.Conference;
using Tordalor.DirectMedia;
using Tordalor.HttpApi;
using Tordalor.Intercept;
using Tordalor.MediaRelaying;
using Tordalor.Messages;
using Tordalor.Park;
using Tordalor.Transfer;
using Tordalor.Utils;
using System.Threading;
using System.Web;
using BackToBack;
using Tordalor.Media;

namespace Tordalor
{
    public class FreeSwitchEndpoint
    {
        /// <summary>
        /// Returns true when the handler has taken over the incoming call, which ends
        /// AvCallReceived's processing for that call; the header map is the one built by
        /// TordalorHeaders.GetTordalorHeaders from the INVITE.
        /// </summary>
        private delegate bool InternalCallHandler(AudioVideoCall inAvCall, Dictionary<string, SignalingHeader> tordalorHeaders);

        /// <summary>
        /// Matches a user part made only of an optional leading plus, digits, star and hash,
        /// optionally followed by ";ext=" and digits: "+4912345", "*72" and "100;ext=22" match,
        /// "alice" and "12-34" do not. FixToUri treats a match as a phone number.
        /// </summary>
        public static Regex RePhoneKeys = new Regex(@"^\+?[0-9\*#]+(;ext=\d+)?$", RegexOptions.Compiled);

        private static Logger log = LogManager.GetCurrentClassLogger();

        private CollaborationPlatform _collabPlatform;
        private ApplicationEndpoint _fsAppEndpoint;

        /// <summary>
        /// Keyed by owner SIP URI: AvCallReceived looks it up with the rewritten from URI and with
        /// media relay owner URIs, and the outgoing-leg handler uses LocalEndpoint.OwnerUri.
        /// </summary>
        private TordalorUserEndpointDict _tordalorUserEndpointsDict;
        /// <summary>
        /// Maps a dialed user part, compared exactly as received, to the availability that dialing
        /// it publishes; filled from configuration by InitManualPresenceDialDict and cleared by
        /// Terminate.
        /// </summary>
        private Dictionary<string, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability> _manualPresenceDial;
        /// <summary>
        /// Exact dial numbers mapped to their translators; a match here is tried before any prefix
        /// rule in _prefixActionList.
        /// </summary>
        private Dictionary<string, CustomDialAction> _customDialHandlerDict;

        private bool _blockIncomingCalls;

        /// <summary>
        /// Prefix rules scanned in insertion order by IsCustomPrefix, so the first prefix that the
        /// dialed user part starts with decides the rule.
        /// </summary>
        private List<PrefixAction> _prefixActionList;

        private Ocs2Fs _ocs2Fs;
        /// <summary>
        /// Holds the first FS leg of a direct-media pair under its X-TORDALOR-EP-UUID until the
        /// second leg with the same UUID arrives and takes the entry out.
        /// </summary>
        private DirectMediaDictionary _directMediaDict;
        /// <summary>
        /// Consulted in list order for every incoming call after direct-media pairing; the first
        /// handler returning true stops further processing.
        /// </summary>
        private List<InternalCallHandler> _internalCallHandlers;
        /// <summary>
        /// One settings object, built by InitDefaultB2bSettings, passed to every
        /// BackToBackUserAgent, MediaRelay and direct-media agent this class creates.
        /// </summary>
        private BackToBackUserAgentSettings _b2bSettingsDefault;

        /// <summary>
        /// Parsed once from configuration in InitializePlatform and appended to the outgoing header
        /// list of each call that reaches the final BeginParticipate in AvCallReceived; the same
        /// header objects are reused for every call.
        /// </summary>
        private List<SignalingHeader> InviteCustHeaders;
        
        public ApplicationEndpoint FsAppEndpoint
        {
            get { return _fsAppEndpoint; }
        }

        /// <summary>
        /// When true, AvCallReceived declines new calls with 503. First legs of a direct-media pair
        /// are stored and return before that check, so they are not declined by it.
        /// </summary>
        public bool BlockIncomingCalls
        {
            get { return _blockIncomingCalls; }
            set { _blockIncomingCalls = value; }
        }
        
        // media relay settings cache
        private bool _mediaRelayAlways;
        /// <summary>
        /// When true, ShouldTransferToMediaRelay returns false for every call, so no established
        /// call is moved to a media relay.
        /// </summary>
        private bool _mediaRelayTransferOutgoingDisabled;
        /// <summary>
        /// Both regexes are set by InitCachedConfigValues and are non-null afterwards, because a
        /// pattern that fails to compile is replaced by one that matches nothing.
        /// </summary>
        private Regex _mediaRelayIncomingOutgoingUaRegex;
        private Regex _mediaRelayOutgoingUaRegex;

        /// <summary>
        /// Only stores dependencies and creates the direct-media map; nothing can take calls until
        /// Initialize has run. The user endpoint map is the process-wide singleton, so entries
        /// added elsewhere are visible here.
        /// </summary>
        public FreeSwitchEndpoint(Ocs2Fs ocs2Fs)
        {
            _ocs2Fs = ocs2Fs;                        
            _tordalorUserEndpointsDict = TordalorUserEndpointDict.Instance;
            _directMediaDict = new DirectMediaDictionary();
        }

        /// <summary>
        /// Starts the collaboration platform on the configured listen port and the resolved local
        /// host name, then parses the custom INVITE headers; both failures of the startup steps are
        /// logged as fatal and rethrown, which aborts Initialize before any endpoint exists.
        /// </summary>
        private void InitializePlatform()
        {
            string hostname;
            int port = AppConfig.Instance.FsEndpointConfig.listenPort;

            try
            {
                // Resolving "localhost" yields this machine's host name, which is passed to the
                // platform settings; a resolution failure is fatal because the platform cannot be
                // created without it.
                hostname = Dns.GetHostEntry("localhost").HostName;
            }
            catch (SocketException e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.DnsLocalhostError, e, "Dns.GetHostEntry(\"localhost\") error");
                throw;
            }

            log.Info("FsEndpoint - Initializing platform on '{0}' port {1}", hostname, port);
            string userAgent = AppConfig.Instance.OcsEndpointConfig.userAgent;

            if (string.IsNullOrEmpty(userAgent))
            {
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                userAgent = "TORDALOR(" + version + ")";
                userAgent = userAgent.Replace(" ", string.Empty);
            }

            try
            {
                ServerPlatformSettings settings = new ServerPlatformSettings(userAgent, hostname, port, null);
                _collabPlatform = new CollaborationPlatform(settings);
                // Begin and End are called back to back, so this blocks until the platform has
                // started or startup has thrown.
                _collabPlatform.EndStartup(_collabPlatform.BeginStartup(null, null));
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.CollabPlatformFailure, e, "Failed to to start FS collab platform");
                throw;
            }

            // Runs after startup succeeds, so InviteCustHeaders stays null if the platform fails
            // to start; AvCallReceived checks for null before appending it.
            var custHeaderToLync = new TordalorCustomHeader(AppConfig.Instance.GeneralConfig.invMsgCustHeaderToLync);
            InviteCustHeaders = custHeaderToLync.GetCustomHeaders();
        }

        private void PlatformShutdown()
        {
            // Waits at most 5000 ms; on timeout only a warning is logged and EndPlatformShutdown
            // may still run later on its own callback thread.
            IAsyncResult ar = _collabPlatform.BeginShutdown(EndPlatformShutdown, _collabPlatform);
            bool complete = ar.AsyncWaitHandle.WaitOne(5000);
            if (!complete)
            {
                log.Warn("Timeout waiting for FS platform shutdown");
            }
        }

        private void EndPlatformShutdown(IAsyncResult ar)
        {
            // The platform travels as the async state, so the callback completes the shutdown for
            // whichever platform started it.
            CollaborationPlatform platform = ar.AsyncState as CollaborationPlatform;
            try
            {
                platform.EndShutdown(ar);
                log.Info("The platform is now shutdown.");
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.CollabPlatformFailure, e, "collabPlatform.EndShutdown fail");
            }
        }

        /// <summary>
        /// Only the FS application endpoint is created here; InitializePlatform must already have
        /// set _collabPlatform.
        /// </summary>
        public void InitApplicationEndpoints()
        {
            InitFsApplicationEndpoint();
        }

        public void InitFsApplicationEndpoint()
        {
            string sipUri;

            try
            {
                // Only the first address in the array is used; any exception, including an empty
                // array, leads to the fixed placeholder host.
                string[] ip4Ar = HttpApi.HttpApi.GetServerIp4Array();
                sipUri = "sip:TORDALOR@" + ip4Ar[0];
            }
            catch (Exception e)
            {
                log.WarnException("Cannot find my IP4 address (?!). Using dummy domain for FS app endpoint", e);
                sipUri = "sip:TORDALOR@TORDALOR";
            }

            try
            {
                log.Info("FsEndpoint - initializing ApplicationEndpoint proxy host:port '{0}':{1}",
                    AppConfig.Instance.FsEndpointConfig.host, AppConfig.Instance.FsEndpointConfig.port);

                ApplicationEndpointSettings settings = new ApplicationEndpointSettings(sipUri,
                    AppConfig.Instance.FsEndpointConfig.host, AppConfig.Instance.FsEndpointConfig.port);

                // presence not supported to FS
                settings.UseRegistration = false;

                // As default routing endpoint it receives incoming requests on this platform that
                // no other endpoint claims, which is how FS calls reach AvCallReceived.
                settings.IsDefaultRoutingEndpoint = true;
                
                _fsAppEndpoint = new ApplicationEndpoint(_collabPlatform, settings);

                // A negative interval leaves the library's session timer settings unchanged; zero
                // turns session timers off; a positive value is applied only if it is at least
                // MinimumSessionTimerInterval, otherwise it is just logged and ignored.
                if (AppConfig.Instance.GeneralConfig.desiredSwitchSessionTimerInterval >= 0)
                {
                    if (AppConfig.Instance.GeneralConfig.desiredSwitchSessionTimerInterval == 0)
                    {
                        _fsAppEndpoint.InnerEndpoint.IsSessionTimerSupported = false;
                    }
                    else
                    {
                        // not the preferred standard way - we're accessing the inner endpoint
                        if (AppConfig.Instance.GeneralConfig.desiredSwitchSessionTimerInterval >=
                            _fsAppEndpoint.InnerEndpoint.MinimumSessionTimerInterval)
                        {
                            _fsAppEndpoint.InnerEndpoint.IsSessionTimerSupported = true;
                            _fsAppEndpoint.InnerEndpoint.DesiredSessionTimerInterval =
                                AppConfig.Instance.GeneralConfig.desiredSwitchSessionTimerInterval;
                        }
                        else
                        {
                            log.Warn("Ignoring configuration value desiredSwitchSessionTimerInterval={0}. Minimum is {1}",
                                AppConfig.Instance.GeneralConfig.desiredSwitchSessionTimerInterval,
                                _fsAppEndpoint.InnerEndpoint.MinimumSessionTimerInterval);
                        }
                    }
                }

                // Blocks until the endpoint is established; any failure in this try block is
                // logged as fatal and rethrown to the caller of Initialize.
                _fsAppEndpoint.EndEstablish(_fsAppEndpoint.BeginEstablish(null, null));

            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e, "Error initializing FreeSwitch ApplicationEndpoint");
                throw;
            }
        }

        /// <summary>
        /// Registers AvCallReceived for audio/video calls. It reads the tables and settings built
        /// by Initialize, so this should only be called after Initialize has completed.
        /// </summary>
        public void AcceptIncomingCalls()
        {
            _fsAppEndpoint.RegisterForIncomingCall<AudioVideoCall>(AvCallReceived);
			log.Info("FsEndpoint ApplicationEndpoint waiting for incoming calls");
        }

        /// <summary>
        /// Turns a parsed destination into the URI string used for the outgoing call. Tel URIs and
        /// URIs without a user part are returned unchanged. A phone-like user part without a
        /// leading plus is either normalized or given the endpoint's phone context, then the host
        /// becomes the endpoint's default domain with user=phone: with normalization off, user
        /// "1234" becomes "1234;phone-context=" plus PhoneContext. Other user parts go through
        /// FixSipDomain. The parser passed in is modified in place. Returns null when rewriting a
        /// phone number throws.
        /// </summary>
        public static string FixToUri(UserEndpoint userEndpoint, SipUriParser toUriParsed)
        {
            if (toUriParsed.Scheme == "tel")
            {
                return toUriParsed.ToString();
            }

            if (string.IsNullOrEmpty(toUriParsed.User))
            {
                string uriTmp = toUriParsed.ToString();
                log.Info("No user part found in SIP URI: '{0}'", uriTmp);
                return uriTmp;
            }

            if (RePhoneKeys.IsMatch(toUriParsed.User))
            {
                // Add phone context

                try
                {
                    // Numbers already in plus form keep their user part as is and only get the new
                    // host and user=phone.
                    if (!toUriParsed.User.StartsWith("+"))
                    {
                        if(AppConfig.Instance.GeneralConfig.normalizeDestNumber)
                        {
                            toUriParsed.User = TordalorRemotePresenceManager.NormalizeDialedNumber(userEndpoint, toUriParsed.User);
                        }
                        else
                        {
                            toUriParsed.User = toUriParsed.User + ";phone-context=" + userEndpoint.PhoneContext;
                        }
                    }

                    // Add host from FQDN and set phone
                    toUriParsed.HostAndPort = userEndpoint.DefaultDomain;
                    toUriParsed.UserParameter = "phone";

                    return toUriParsed.ToString();
                }
                catch (Exception e)
                {
                    log.WarnException(string.Format("Error creating URI from '{0}'", toUriParsed.ToString()), e);
                    // Null tells callers the destination could not be built; AvCallReceived
                    // declines such calls with 484.
                    return null;
                }
            }
            else
            {
                // Not a phonenumber, validate domain
                return FixSipDomain(toUriParsed);
            }
        }

        /// <summary>
        /// Returns null when the string cannot be parsed, otherwise the result of the parser
        /// overload.
        /// </summary>
        public static string FixSipDomain(string sipUri)
        {
            SipUriParser parsed;

            if(!SipUriParser.TryParse(sipUri, out parsed))
            {
                return null;
            }

            return FixSipDomain(parsed);
        }

        public static string FixSipDomain(SipUriParser sipUriParsed)
        {
            if (sipUriParsed.HostNameType != UriHostNameType.Dns)
            {
                // Host is not valid, use default ocs domain
                sipUriParsed.Host = LyncPlatform.Instance.DefaultDomain;
            }

            return "sip:" + sipUriParsed.UserAtHost;
        }

        /// <summary>
        /// Handles every incoming audio/video call on the FS endpoint. Steps run in a fixed order:
        /// direct-media pairing by UUID, internal handlers, shutdown block, URI parsing, transfer
        /// lookups, then (if no outgoing call came from a transfer) the caller's user endpoint
        /// rules: lock, manual presence, park, custom dial, prefix, plain destination. The chosen
        /// B2B object is linked to both legs, then intercept and handover may divert to an
        /// asynchronous query; otherwise the call is tracked and BeginParticipate starts. Every
        /// early exit declines the incoming leg through SafeDecline or hands it to a helper that
        /// answers it.
        /// </summary>
        private void AvCallReceived(object sender, CallReceivedEventArgs<AudioVideoCall> callArgs)
        {
            AudioVideoCall inAvCall = callArgs.Call;

            // Only the tool's own X-TORDALOR headers are extracted; the rest of this method reads
            // them from this map.
            Dictionary<string, SignalingHeader> tordalorHeaders = TordalorHeaders.GetTordalorHeaders(callArgs.RequestData.SignalingHeaders);
            IAsyncResult responseAR = null;

            // check if second call in b2bua direct media call setup
            bool isDirectMedia = TordalorHeaders.IsDirectMediaCall(tordalorHeaders);

            DirectMediaB2bua dmb = null;
            IBackToBackCall tordalorCall;
            // Starts from the configured always-relay flag; a media relay transfer or a custom
            // dial or prefix rule can only turn it on, never off.
            bool useMediaRelay = _mediaRelayAlways;

            SignalingHeader hdr;
            if (tordalorHeaders.TryGetValue("X-TORDALOR-EP-UUID", out hdr))
            {
                string epUuid;

                try
                {
                    // A header that cannot be read is treated as a broken request and declined
                    // with 500 rather than falling back to a normal call.
                    epUuid = hdr.GetValue();
                }
                catch (Exception e)
                {
                    log.WarnException("Error parsing header: X-TORDALOR-EP-UUID", e);
                    SafeDecline(inAvCall, 500);
                    return;
                }

                // Two FS legs that share one X-TORDALOR-EP-UUID belong to one call. The first leg is
                // stored under that UUID, and the second finds it here. The lookup also removes
                // the entry, so a later leg with the same UUID starts a new pair instead of
                // joining a finished one.
                if (_directMediaDict.TryGetAndRemoveEntry(epUuid, out dmb))
                {
                    // found matching entry
                    dmb.SetSecondIncomingCall(inAvCall, isDirectMedia);
                    // With dmb set, the rest of the method continues with this second leg, and the
                    // outgoing call is later attached to dmb unless media relay is chosen.
                    log.Debug("FS received second call for uuid '{0}', direct: {1}", epUuid, isDirectMedia);
                    // everything handled properly
                }
                else
                {
                    // check if UA header is present, indicating that this is first call in b2buca direct media setup
                    SignalingHeader uaHdr;
                    bool uaPresent = false;
                    if (tordalorHeaders.TryGetValue("X-TORDALOR-EP-UA", out uaHdr))
                    {
                        try
                        {
                            // Only an allowed user agent makes this leg the first of a pair; a
                            // present but disallowed value behaves like a missing header.
                            uaPresent = DirectMediaB2bua.IsUaAllowed(uaHdr.GetValue());
                        }
                        catch (Exception e)
                        {
                            log.WarnException(string.Format("Error parsing '{0}' header", "X-TORDALOR-EP-UA"), e);
                            SafeDecline(inAvCall, 500);
                            return;
                        }
                    }

                    // A leg whose UUID has no waiting partner starts a pair only if it carries an
                    // allowed X-TORDALOR-EP-UA. Otherwise it is handled as an ordinary incoming call,
                    // unless it asks for direct media.
                    if (uaPresent)
                    {
                        // The first leg is stored and left ringing with only its event handlers
                        // hooked; no outgoing call is created until the partner leg arrives.
                        DirectMediaB2bua newDmb = new DirectMediaB2bua(inAvCall, isDirectMedia);
                        // AddEntry returns false when the UUID is already present, which means the
                        // partner leg was stored between the earlier lookup and this add.
                        if (_directMediaDict.AddEntry(epUuid, newDmb))
                        {
                            log.Debug("FS received first call for uuid '{0}', direct: {1}", epUuid, isDirectMedia);
                            dmb = newDmb;
                            HookIncomingCallEvents(inAvCall);
                            callArgs.RingBackDisabled = true;
                            return;
                        }
                        else
                        {
                            // we've probably lost a race - and the other call actually arrived between the two operations above
                            if (!_directMediaDict.TryGetAndRemoveEntry(epUuid, out dmb))
                            {
                                log.Error("Failed to get direct media entry '{0}' after failing to add it (?)", epUuid);
                                SafeDecline(inAvCall, 500);
                                return;
                            }

                            dmb.SetSecondIncomingCall(inAvCall, isDirectMedia);
                            log.Debug("FS received second call for uuid '{0}', direct: {1}", epUuid, isDirectMedia);
                        }

                    }
                    else if(isDirectMedia)
                    {
                        // fs B leg is not allowed to use direct media

                        log.Debug("Direct media call denied by configuration");
                        // 488 is sent when a leg asks for direct media but has no partner and no
                        // allowed user agent to start a pair.
                        SafeDecline(inAvCall, 488);
                        return;
                    }
                }
            }

            // Runs for second direct-media legs and ordinary calls alike; first legs have already
            // returned above.
            foreach (InternalCallHandler ich in _internalCallHandlers)
            {
                if (ich(inAvCall, tordalorHeaders))
                {
                    log.Info("Incoming FS call was handled internally");
                    return;
                }
            }
            
            // Read before any rewriting; the final tracker entry still records these original From
            // and To values.
            string fromUri = callArgs.RequestData.FromHeader.Uri;
            string toUri = callArgs.RequestData.ToHeader.Uri;

            log.Info("New FS call '{0}' --> '{1}'", fromUri, toUri);

            // Checked after pairing and internal handlers, so a second direct-media leg arriving
            // during shutdown is declined here while its stored partner stays in the pair.
            if (_blockIncomingCalls)
            {
                log.Warn("System is shutting down. Call declined");
                SafeDecline(inAvCall, 503);
                return;
            }

            SipUriParser toUriParsed;

            // A to URI without a user part cannot be matched against any dial rule, so it is
            // declined with 484 just like an unparsable one.
            if (!SipUriParser.TryParse(toUri, out toUriParsed) || string.IsNullOrEmpty(toUriParsed.User))
            {
                log.Warn("Error parsing 'to' URI: '{0}'", toUri);
                SafeDecline(inAvCall, 484);
                return;
            }

            string newFromUri = FixSipDomain(fromUri);
            if (string.IsNullOrEmpty(newFromUri))
            {
                log.Warn("Error parsing 'from' URI: '{0}'", fromUri);
                SafeDecline(inAvCall, 484);
                return;
            }
            else
            {
                log.Debug("Changed 'from' URI '{0}' --> '{1}'", fromUri, newFromUri);
                fromUri = newFromUri;
            }

            // A non-empty TransferredBy marks a call that an earlier transfer sent back through
            // FS; two kinds are recognized below, and any other transferred call is handled like a
            // new call.
            string transferUri = callArgs.TransferredBy;
            AudioVideoCall outAvCall = null;
            List<SignalingHeader> outHeaders = new List<SignalingHeader>();

            if (!string.IsNullOrEmpty(transferUri))
            {
                // a transfer match with TransferLookup Dictionary of TORDALOR AM
                string otherKey = OcsTransferHandler.GetTransferOtherCallKey(callArgs);
                // A non-null key ties this call to a transfer started on the user endpoint side,
                // whose outgoing call object already exists and must be reused.
                if (otherKey != null)
                {
                    int intKey;

                    // The lookup table is keyed by integers, so a non-numeric key can never match
                    // and is declined with 481.
                    if (!int.TryParse(otherKey, out intKey))
                    {
                        log.Warn("Cannot parse other call key '{0}'", otherKey);
                        SafeDecline(inAvCall, 481);
                        return;
                    }

                    TransferCallInfo tciOtherCall;
                    // The entry is removed on success, so each stored transfer can be consumed by
                    // only one incoming call; a second attempt gets 481.
                    if (!TransferLookup.Instance.TryGetAndRemoveCall(intKey, out tciOtherCall))
                    {
                        log.Warn("Cannot find transfer call in TransferLookup with key '{0}'", otherKey);
                        SafeDecline(inAvCall, 481);
                        return;
                    }

                    // Setting outAvCall skips the whole new-call block below, including lock
                    // checks and dial rules, and leaves mediationBypassConfig null.
                    outAvCall = tciOtherCall.CallToEstablish;
                    toUri = tciOtherCall.DstUri;

                    log.Info("Successfully found transfer call in TransferLookup with key '{0}'", otherKey);
                }
                else
                {
                    // A media relay transfer carries the owner of the relay, an optional call to
                    // replace, an optional destination and extra headers, all recovered from the
                    // transfer URI.
                    MediaRelayCallInfo mediaRelayCi = MediaRelayCallInfo.GetMediaRelayCallInfo(transferUri);
                    if (mediaRelayCi != null)
                    {
                        // lookup owner
                        TordalorUserEndpoint tordalorUser = null;
                        // The outgoing call is placed from the relay owner's endpoint, not from
                        // the from URI of this FS call.
                        if (!_tordalorUserEndpointsDict.TryGetValue(mediaRelayCi.OwnerUri, out tordalorUser))
                        {
                            log.Info("Cannot find OCS UserEndpoint '{0}' from media relay transfer", mediaRelayCi.OwnerUri);
                            SafeDecline(inAvCall, 404);
                            return;
                        }

                        try
                        {
                            // Conversation creation can throw InvalidOperationException, which is
                            // declined with 500 instead of escaping the event handler.
                            Conversation outConv = new Conversation(tordalorUser.UserEndpoint);
                            outAvCall = new AudioVideoCall(outConv);
                        }
                        catch (InvalidOperationException e)
                        {
                            log.WarnException("Error creating new conversation", e);
                            SafeDecline(inAvCall, 500);
                            return;
                        }

                        // The Replaces header asks the far end to substitute the new call for the
                        // call identified by this key.
                        if (!string.IsNullOrEmpty(mediaRelayCi.CallToReplaceKey))
                        {
                            outHeaders.Add(new SignalingHeader("Replaces", mediaRelayCi.CallToReplaceKey));
                        }

                        if(!string.IsNullOrEmpty(mediaRelayCi.OcsDst))
                        {
                            // Without a stored destination the original to URI is kept for the
                            // relayed call.
                            toUri = mediaRelayCi.OcsDst;
                        }

                        if (mediaRelayCi.ExtraHeaders != null)
                        {
                            outHeaders.AddRange(mediaRelayCi.ExtraHeaders);
                        }

                        // enforce media relay
                        useMediaRelay = true;
                    }
                }
            }

            // Stays null for calls whose outgoing leg came from a transfer, and is then passed as
            // null to the direct-media and FS-to-user media providers.
            MediationBypassConfig mediationBypassConfig = null;
            if (outAvCall == null)
            {
                // create new outgoing call

                TordalorUserEndpoint tordalorUser = null;
                // An unknown caller cannot place a call through any user endpoint and is declined
                // with 404; every rule below is evaluated only for known callers.
                if (!_tordalorUserEndpointsDict.TryGetValue(fromUri, out tordalorUser))
                {
                    log.Info("Cannot find OCS UserEndpoint '{0}'", fromUri);
                    SafeDecline(inAvCall, 404);
                    return;
                }

				mediationBypassConfig = tordalorUser.MediationBypassConfig;
				
                // A locked user may still reach numbers its emergency settings list; any other
                // number plays the decline prompt instead of being rejected.
                if (tordalorUser.IsLocked)
                {
                    if (tordalorUser.EmergencySettings != null && tordalorUser.EmergencySettings.IsEmergency(toUriParsed.User))
                    {
                        log.Info("Enable emergency call from locked OCS UserEndpoint '{0}' to emergency number '{1}'",
                            fromUri, toUri);
                    }
                    else
                    {
                        HandleLockedDecline(tordalorUser.UserEndpoint, inAvCall, fromUri, toUri);
                        return;
                    }
                }

                Microsoft.Rtc.Collaboration.Presence.PresenceAvailability availability;
                // The dialed user part is compared exactly, so only the configured presence codes
                // update presence instead of placing a call.
                if (_manualPresenceDial.TryGetValue(toUriParsed.User, out availability))
                {
                    HandleManualPresenceUpdate(tordalorUser, inAvCall, availability);
                    return;
                }

                // The park worker takes over the incoming call; no outgoing conversation is
                // created for it.
                if(toUriParsed.User.Equals(AppConfig.Instance.GeneralConfig.callParkNumber))
                {
                    CallPark cpWorker = new CallPark(inAvCall, tordalorUser);
                    cpWorker.run();
                    return;
                }
				
                Conversation outConv;

                // Any number beginning with the intercept number, not only an exact match, is
                // routed to GetCallInterceptUri below.
                string calInterNbr = AppConfig.Instance.OcsEndpointConfig.callInterceptNumber;

                CustomAnswer customAnswer = null;
                CustomDialAction customDialHandler = null;
                // When the dictionary lookup fails, customDialHandler is set to null, which is how
                // the next check tells a prefix intercept match from a dictionary match. For
                // intercept number "*8", dialing "*8123" reaches here with a null handler.
                if (_customDialHandlerDict.TryGetValue(toUriParsed.User, out customDialHandler) 
                    || (!string.IsNullOrEmpty(calInterNbr) && toUriParsed.User.StartsWith(calInterNbr)))
                {
                    CustomDialTranslator dialHandler;

                    if (customDialHandler == null)
                    {
                        // no dial number match
                        // must be intercept number
                        dialHandler = GetCallInterceptUri;
                    }
                    else
                    {
                        dialHandler = customDialHandler.Translator;

                        // A custom dial rule can switch media relay on for this call, never off.
                        if (customDialHandler.UseMediaRelay)
                        {
                            useMediaRelay = true;
                        }                        
                    }

                    // Translators may append headers to outHeaders, such as the voicemail PIN skip
                    // or the intercept dialed header; a null or empty result is declined with 404.
                    string newToUri = dialHandler(tordalorUser.UserEndpoint, toUri, outHeaders);

                    if (!string.IsNullOrEmpty(newToUri))
                    {
                        log.Info("Changing custom destination '{0}' --> '{1}'", toUri, newToUri);
                        toUri = newToUri;
                    }
                    else
                    {
                        log.Warn("Error getting custom destination for dialed number '{0}'", toUri);
                        SafeDecline(inAvCall, 404);
                        return;
                    }
                }
                else if (IsCustomPrefix(toUriParsed, out customAnswer))
                {
                    // IsCustomPrefix has already stripped the prefix from toUriParsed and built
                    // Dest from it, so the handler receives the remaining number as a URI.
                    string newToUri = customAnswer.Handler(tordalorUser.UserEndpoint, customAnswer.Dest, outHeaders);

                    if (customAnswer.UseMediaRelay)
                    {
                        useMediaRelay = true;
                    }

                    if (!string.IsNullOrEmpty(newToUri))
                    {
                        log.Info("Changing custom destination '{0}' --> '{1}'", toUri, newToUri);
                        toUri = newToUri;
                    }
                    else
                    {
                        log.Warn("Error getting custom destination for dialed number '{0}'", toUri);
                        SafeDecline(inAvCall, 404);
                        return;
                    }
                }                
                else
                {                    
                    // normal call, check that "to" is ok

                    string newToUri = FixToUri(tordalorUser.UserEndpoint, new SipUriParser(toUri));
                    // FixToUri returns null only when rewriting a phone number threw; such calls
                    // are declined with 484.
                    if (string.IsNullOrEmpty(newToUri))
                    {
                        log.Warn("Error parsing 'to' URI: '{0}'", toUri);
                        SafeDecline(inAvCall, 484);
                        return;
                    }
                    else
                    {
                        log.Debug("Changed 'to' URI '{0}' --> '{1}'", toUri, newToUri);
                        toUri = newToUri;
                    }
                }

                try
                {
                    // The outgoing conversation belongs to the caller's user endpoint, so the far
                    // end sees the call as coming from that user.
                    outConv = new Conversation(tordalorUser.UserEndpoint);
                }
                catch(InvalidOperationException e)
                {
                    log.WarnException("Error creating new conversation", e);
                    SafeDecline(inAvCall, 500);
                    return;
                }

                outAvCall = new AudioVideoCall(outConv);
            }

            // Both legs are hooked before participation starts so no state change or transfer
            // request is missed; the handlers unhook themselves on Terminated.
            HookIncomingCallEvents(inAvCall);
            HookOutgoingCallEvents(outAvCall);

            // Disables the automatic ringing response on the incoming leg, as is done for stored
            // first direct-media legs.
            callArgs.RingBackDisabled = true;

            // Media relay takes precedence over a direct-media pair, so a second direct-media leg
            // with relay enabled is joined by a MediaRelay while the pair object is left unused
            // for the join.
            if(useMediaRelay)
            {
                log.Info("Using media relay on incoming FS call");
                tordalorCall = new MediaRelay(inAvCall, outAvCall, _b2bSettingsDefault);
            }
            else if (dmb != null)
            {
                // The pair object becomes the B2B call itself; it already holds both FS legs.
                dmb.SetOutgoingCall(outAvCall, _b2bSettingsDefault, mediationBypassConfig);
                tordalorCall = dmb;
            }
            else
            {
                // The default join passes the caller's bypass settings and the list of
                // direct-media headers to forward to the media provider.
                FsToOcsMediaProvider fsOcsProvider = new FsToOcsMediaProvider(mediationBypassConfig, TordalorHeaders.DirectMediaHeadersToPass);
                tordalorCall = new BackToBackUserAgent(inAvCall, outAvCall, fsOcsProvider, _b2bSettingsDefault);
            }

            // Both legs point at the same B2B object, which the transfer and state handlers can
            // reach through ApplicationContext; the state handlers clear it on Terminated.
            outAvCall.ApplicationContext = tordalorCall;
            inAvCall.ApplicationContext = tordalorCall;

            // In a pair, inAvCall is the current leg; the other stored FS leg also gets the
            // context: when the current leg is the direct one, its partner is the non-direct leg,
            // and vice versa.
            if (dmb != null)
            {
                if (isDirectMedia)
                {
                    dmb.InFsCallNonDirect.ApplicationContext = tordalorCall;
                }
                else
                {
                    dmb.InFsCallDirect.ApplicationContext = tordalorCall;
                }
            }

            // The incoming call id is sent on the outgoing INVITE so the two legs can be
            // correlated.
            var corrIdHdr = new SignalingHeader("X-TORDALOR-CORRID", inAvCall.CallId);
            outHeaders.Add(corrIdHdr);

            FsIncomingImpersonation fsImpersonation = new FsIncomingImpersonation(tordalorCall);
            
            var icn = AppConfig.Instance.OcsEndpointConfig.callInterceptNumber;
            // Runs only for calls that were not transferred and whose dialed user part starts with
            // the intercept number; the to URI at this point is the caller's own URI from
            // GetCallInterceptUri.
            if (string.IsNullOrEmpty(callArgs.TransferredBy) && !string.IsNullOrEmpty(icn) && toUriParsed.User.StartsWith(icn))
			{
                TordalorUserEndpoint tordalorUser = null;
                if (!_tordalorUserEndpointsDict.TryGetValue(fromUri, out tordalorUser))
                {
                    log.Info("Cannot find OCS UserEndpoint '{0}'", fromUri);
                    SafeDecline(inAvCall, 404);
                    return;
                }

                bool ipCached;
                string destinationUri = "";

				// Dialing the bare intercept number searches with an empty destination, and the
				// same empty string is sent in a later query.
				if (toUriParsed.User.Equals(icn))
				{
					destinationUri = "";
					ipCached = ResponseMessage.SearchIncomingCalls(tordalorUser.UserEndpoint.OwnerUri, destinationUri);
				}
				else
				{
					var intDestUri = new SipUriParser(toUriParsed);
					// Strips the intercept number: with intercept number "*8" and user part
					// "*8123", target is "123", which is put into a copy of the URI and resolved
					// to the user to intercept.
					string target = toUriParsed.User.Substring(icn.Length, toUriParsed.User.Length - icn.Length);
					intDestUri.User = target;

					destinationUri = TordalorRemotePresenceManager.ResolveNotifTarget(tordalorUser.UserEndpoint, intDestUri.ToString());
					ipCached = ResponseMessage.SearchIncomingCalls(tordalorUser.UserEndpoint.OwnerUri, destinationUri);
				}
				
                // Without a cached result the call is neither tracked nor joined here; a query is
                // sent and CompleteSendMsg finishes the call with the destination from the answer.
                if (!ipCached)
                {
                    // ParseQueryString on an empty string gives an empty writable collection that
                    // the query fields are added to.
                    NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                    nvc["Query"] = "InterceptCall";
                    nvc["Uri"] = destinationUri;
                    SendMsg sendMsQry = new SendMsg(tordalorUser.UserEndpoint, callArgs, outAvCall, inAvCall, outHeaders, tordalorCall);
                    sendMsQry.BeginSendQuery(CompleteSendMsg, nvc, sendMsQry);
                    return;
                }
            }

            // The handover number is checked after the B2B object is created, so a diverted call
            // reuses it and the headers collected so far.
            if (toUriParsed.User.Equals(AppConfig.Instance.GeneralConfig.callHandOver))
            {
                TordalorUserEndpoint tordalorUser = null;
                if (!_tordalorUserEndpointsDict.TryGetValue(fromUri, out tordalorUser))
                {
                    log.Info("Cannot find OCS UserEndpoint '{0}'", fromUri);
                    SafeDecline(inAvCall, 404);
                    return;
                }

                AudioVideoCall otherCall = null;
                SignalingHeader replHdr = null;
                string replacesHdrName = "Replaces";
                string cid = "";

                // If the caller has an active call with a known remote participant, the new call
                // goes straight to that participant and replaces the existing call.
                otherCall = OcsEndpointsMgr.FindActiveCall(tordalorUser.UserEndpoint);

                if ((otherCall != null) && (otherCall.RemoteEndpoint != null) && (otherCall.RemoteEndpoint.Participant != null) && otherCall.RemoteEndpoint.Participant.Uri != null)
                {
                    // Builds the Replaces value from the active call's id and tags, for example
                    // "id;from-tag=L;to-tag=R" for local tag L and remote tag R.
                    cid = String.Format("{0};from-tag={1};to-tag={2}",
                        otherCall.CallId, otherCall.LocalTag, otherCall.RemoteTag);
                    toUri = otherCall.RemoteEndpoint.Participant.Uri;

                    try
                    {
                        replHdr = new SignalingHeader(replacesHdrName, cid);
                        outHeaders.Add(replHdr);
                    }
                    catch (Exception e)
                    {
                        log.WarnException("Exception on GetCallHandOverUri, more details:", e);
                        SafeDecline(inAvCall, 404);
                        return;
                    }
                }
                else
                {
                    // With no usable active call, a HandOverCall query is sent and CompleteSendMsg
                    // joins the call with the destination it returns.
                    NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);
                    nvc["Query"] = "HandOverCall";
                    SendMsg sendMsQry = new SendMsg(tordalorUser.UserEndpoint, callArgs, outAvCall, inAvCall, outHeaders, tordalorCall);
                    try
                    {
                        sendMsQry.BeginSendQuery(CompleteSendMsg, nvc, sendMsQry);
                    }
                    catch (Exception e)
                    {
                        TordalorEventLogger.Instance.Error(EventLogFailureDesc.PageModeMessagingFailure, e, "Error in BeginSendQuery. More details:");
                        // A failure to even start the query declines the incoming leg with 404 and
                        // ends processing.
                        SafeDecline(inAvCall, 404);
                    }
                    return;
                }
            }

            // Appended last, after all rule-specific headers.
            if (InviteCustHeaders != null && InviteCustHeaders.Count > 0)
            {
                // append custom headers for invite message to lync
                outHeaders.AddRange(InviteCustHeaders);
            }
            // The call is registered with the tracker before participation starts, so
            // B2bParticipateCompleted and the failure path below must end it.
            TordalorCallInfo sci = new TordalorCallInfo(tordalorCall, callArgs.RequestData.FromHeader.Uri, callArgs.RequestData.ToHeader.Uri,
                inAvCall.CallId, outAvCall.Conversation.Endpoint.OwnerUri, toUri, TordalorCallDirection.ToOcs);
            TordalorCallTracker.Instance.StartCall(sci);
            
            try
            {
                // The call info travels as async state, giving B2bParticipateCompleted the tracker
                // entry and the B2B object.
                responseAR = sci.TordalorCall.BeginParticipate(toUri, outHeaders, null, B2bParticipateCompleted, sci);   
            }

            catch (System.Exception e)
            {
                log.WarnException("FsEndpoint BeginParticipate error", e);
            }

			finally
            {
                // A null result means BeginParticipate threw, so no completion callback will come;
                // the tracker entry is ended and the incoming leg declined with 500.
                if (responseAR == null)
                {
                    // since B2bParticipateCompleted will not be called...
                    TordalorCallTracker.Instance.EndCall(sci);
                    SafeDecline(inAvCall, 500);
                }
            }
        }

        /// <summary>
        /// Completion of an intercept or handover query started in AvCallReceived. On query failure
        /// the incoming leg is declined with 404 and the outgoing conversation, created but never
        /// used, is terminated. On success the call is tracked and joined to the answer's
        /// destination, as in the final step of AvCallReceived.
        /// </summary>
        private void CompleteSendMsg(IAsyncResult ar)
        {
            SendMsg asyncDst = ar.AsyncState as SendMsg;
            Answer tordalorAsw;
            try
            {
                tordalorAsw = asyncDst.EndSendQuery(ar);
            }
            catch (Exception e)
            {
                log.WarnException("Exception in CompleteSendQuery. More Details:", e);
                SafeDecline(asyncDst.InAvCall, 404);
                Conversation outConv = asyncDst.OutAvCall.Conversation;
                try
                {
                    // Termination is started without waiting; its own errors are only logged,
                    // since the incoming leg is already declined.
                    outConv.BeginTerminate(r =>
                    {
                        try
                        {
                            outConv.EndTerminate(r);
                        }
                        catch (Exception ex)
                        {
                            log.WarnException("Conversation EndTerminate error", ex);
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    log.WarnException("Conversation BeginTerminate error", ex);
                }
                return;
            }

            try
            {
                // A null answer is turned into an exception so that it follows the same 404
                // decline path as a failed BeginParticipate.
                if (tordalorAsw != null)
                {
                    // Records the request's original From and To, but the destination from the
                    // answer rather than the dialed URI.
                    TordalorCallInfo sci = new TordalorCallInfo(asyncDst.TordalorCall, asyncDst.CallArgs.RequestData.FromHeader.Uri, asyncDst.CallArgs.RequestData.ToHeader.Uri,
                        asyncDst.InAvCall.CallId, asyncDst.OutAvCall.Conversation.Endpoint.OwnerUri, tordalorAsw.DestinationUri, TordalorCallDirection.ToOcs);
                    TordalorCallTracker.Instance.StartCall(sci);
                    sci.TordalorCall.BeginParticipate(tordalorAsw.DestinationUri, asyncDst.OutHeaders, null, B2bParticipateCompleted, sci);
                }
                else
                {
                    throw new Exception("Error, answer is null");
                }
            }
            catch (Exception e)
            {
                log.WarnException("CompleteSendMsg error", e);
                SafeDecline(asyncDst.InAvCall, 404);
            }
        }

        /// <summary>
        /// Paired with UnHookIncomingCallEvents, which inAvCall_StateChanged calls on Terminated,
        /// so each incoming leg is hooked once per call.
        /// </summary>
        private void HookIncomingCallEvents(AudioVideoCall inAvCall)
        {
            inAvCall.StateChanged += inAvCall_StateChanged;
            inAvCall.TransferReceived += inAvCall_TransferReceived;
        }

        private void UnHookIncomingCallEvents(AudioVideoCall inAvCall)
        {
            inAvCall.StateChanged -= inAvCall_StateChanged;
            inAvCall.TransferReceived -= inAvCall_TransferReceived;
        }

        /// <summary>
        /// Also subscribes to the conversation's escalation request, so the conversation must
        /// already exist; every AudioVideoCall here is created on a conversation.
        /// </summary>
        private void HookOutgoingCallEvents(AudioVideoCall outAvCall)
        {
            outAvCall.StateChanged += outAvCall_StateChanged;
            outAvCall.TransferReceived += outAvCall_TransferReceived;
            outAvCall.Conversation.EscalateToConferenceRequested += Conversation_EscalateToConferenceRequested;
        }

        private void UnHookOutgoingCallEvents(AudioVideoCall outAvCall)
        {
            outAvCall.StateChanged -= outAvCall_StateChanged;
            outAvCall.TransferReceived -= outAvCall_TransferReceived;
            outAvCall.Conversation.EscalateToConferenceRequested -= Conversation_EscalateToConferenceRequested;
        }

        /// <summary>
        /// Finishes participation for calls started by AvCallReceived or CompleteSendMsg. A failure
        /// response records its SIP code in FailureResponse; success sets it to 0. A non-zero code
        /// ends the tracker entry. A successful plain B2B call may then be moved to a media relay.
        /// </summary>
        private void B2bParticipateCompleted(IAsyncResult ar)
        {
            TordalorCallInfo sci = ar.AsyncState as TordalorCallInfo;

            bool successful = false;
            try
            {
                sci.TordalorCall.EndParticipate(ar);
                sci.FailureResponse = 0;
                successful = true;
                log.Debug("FsEndpoint Successfull B2B participate");
            }
            catch (FailureResponseException failRespException)
            {
                if (failRespException.ResponseData != null)
                {
                    // The code is only recorded when response data is present; other exceptions
                    // leave FailureResponse as it was.
                    sci.FailureResponse = failRespException.ResponseData.ResponseCode;
                }
                FailureResponseExceptionLogger.FreLog("FS endpoint B2B participate ", failRespException);

            }
            catch (System.Exception e)
            {
                log.WarnException("FS endpoint B2B participate error", e);
            }

            if(sci.FailureResponse != 0)
            {
                TordalorCallTracker.Instance.EndCall(sci);
            }

            // check if new call should be converted to media relay
            if (successful == true && ShouldTransferToMediaRelay(sci.TordalorCall) && !(sci.TordalorCall is MediaRelay))
            {
                log.Info("Destination of incoming FS call is over edge or UA configured for MediaRelay. Tranferring call to MediaRelay");

                // Only established calls reach this point, and the MediaRelay type check keeps
                // relayed calls from being transferred again.
                TransferFsToMediaRelay tfs2mr = new TransferFsToMediaRelay(sci.TordalorCall.IncomingCall as AudioVideoCall,
                    sci.TordalorCall.OutgoingCall as AudioVideoCall);
                // Blocks the completion callback thread for 100 ms before the transfer starts.
                Thread.Sleep(100);      // let things settle a bit first
                tfs2mr.Start();
            }
        }

        /// <summary>
        /// Only BackToBackUserAgent instances are considered. A call over the edge server always
        /// qualifies; otherwise the remote user agent of the established call must match either
        /// configured regex, and a regex that failed to compile never matches.
        /// </summary>
        private bool ShouldTransferToMediaRelay(IBackToBackCall tordalorCall)
        {
            if (!_mediaRelayTransferOutgoingDisabled && tordalorCall is BackToBackUserAgent)
            {
                BackToBackUserAgent b2bua = (BackToBackUserAgent)tordalorCall;

                if (b2bua.IsEstablishedCallOverEdgeServer)
                {
                    return true;
                }
                else
                {
                    // check if outgoing UA header matches configured ua regex
                    return _mediaRelayIncomingOutgoingUaRegex.IsMatch(b2bua.EstablishedCallRemoteUserAgent) ||
                        _mediaRelayOutgoingUaRegex.IsMatch(b2bua.EstablishedCallRemoteUserAgent);
                }
            }

            return false;
        }

        /// <summary>
        /// Counts the failure and its response code before declining, so the counters include
        /// declines that themselves throw; decline errors are only logged.
        /// </summary>
        private void SafeDecline(AudioVideoCall avCall, int respCode)
        {
            // Interlocked keeps the shared counter consistent when several call callbacks decline
            // at the same time.
            Interlocked.Increment(ref TordalorCallTracker.Instance.CallCntToOcs.FailedCalls); 
            TordalorCallTracker.Instance.CallCntToOcs.SafeIncErrCodeCnt(respCode);
            try
            {
                avCall.Decline(new CallDeclineOptions(respCode));
            }
            catch (Exception e)
            {
                log.WarnException("Decline error", e);
            }
        }

        /// <summary>
        /// Logs every state change of an incoming FS leg and, on Terminated, unhooks both handlers
        /// and drops the B2B object reference from the call.
        /// </summary>
        private void inAvCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall inAvCall = sender as AudioVideoCall;
            LocalEndpoint localEndpoint = inAvCall.Conversation.Endpoint;

            log.Debug("Incoming FS call '{0}' ({1}) state changed '{2}' --> '{3}', reason: {4}",
                new object[]{
                    localEndpoint.OwnerUri, inAvCall.CallId, e.PreviousState, e.State, e.TransitionReason
                });

            // cleanup
            if (e.State == CallState.Terminated)
            {
                UnHookIncomingCallEvents(inAvCall);
                inAvCall.ApplicationContext = null;
            }
        }

        private void inAvCall_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            // Each transfer request gets its own handler instance, which takes over the request.
            FsTransferHandler fsTransferHandler = new FsTransferHandler(sender as AudioVideoCall, e);
            fsTransferHandler.Start();
        }

        /// <summary>
        /// Drives the caller's presence from the outgoing leg. Established stops the publisher's
        /// current work and starts call presence, then checks for voicemail. Terminating after an
        /// established call ends call presence by call id; Terminating straight from Establishing
        /// restores the initial machine state. Terminated unhooks the handlers and clears the
        /// application context.
        /// </summary>
        private void outAvCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall outAvCall = sender as AudioVideoCall;
            LocalEndpoint localEndpoint = outAvCall.Conversation.Endpoint;

            log.Debug("Outgoing OCS call '{0}' ({1}) state changed '{2}' --> '{3}', reason: {4}",
                new object[]{
                    localEndpoint.OwnerUri, outAvCall.CallId, e.PreviousState, e.State, e.TransitionReason
                });

            TordalorUserEndpoint tordalorUserEndpoint = null;
	    
            if (e.State == CallState.Established)
            {
                // A missing entry leaves tordalorUserEndpoint null, which skips the presence steps
                // but still runs the voicemail check.
                _tordalorUserEndpointsDict.TryGetValue(localEndpoint.OwnerUri, out tordalorUserEndpoint);
                if (tordalorUserEndpoint != null)
                {
                    tordalorUserEndpoint.PresencePublisher.StopAndCleanup();
                    // Device index 0 publishes call-start presence at once, passing whether the
                    // conversation is already established; any other index hands the work to
                    // DelayTimerStartCall, which is constructed and not kept by this handler.
                    if (tordalorUserEndpoint.DeviceIndex.Equals(0))
                    {
                        if (outAvCall.Conversation.State == ConversationState.Established)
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
                        var delayer = new DelayTimerStartCall(tordalorUserEndpoint, tordalorUserEndpoint.DeviceIndex, outAvCall);
                    }
                }

                // check if call is actually voicemail and not a normal call
                VoicemailHelper.CheckAndAddVoicemailCall(outAvCall, e);
            }
            else if (e.State == CallState.Terminating)
            {
                _tordalorUserEndpointsDict.TryGetValue(localEndpoint.OwnerUri, out tordalorUserEndpoint);
                if (tordalorUserEndpoint != null)
                {
                    // A leg that terminates straight from Establishing never started call
                    // presence, so the machine state is republished instead of ending a call
                    // entry.
                    if (e.PreviousState != CallState.Establishing)
                    {
                        if (outAvCall != null && !string.IsNullOrEmpty(outAvCall.CallId))
                        {
                            tordalorUserEndpoint.PresencePublisher.CallEndPresence(outAvCall.CallId);
                        }
                        else if (e.PreviousState != CallState.Idle)
                        {
                            // this can happen in join coferences because outavcall is passed as null for ccMode
                            // so we should not log error
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.CouldNotFindTORDALORCall, "FreeSwitchEndpoint, outAvCall_StateChanged, Can't find call id");
                        }
                    }
                    else
                    {
                        Microsoft.Rtc.Collaboration.Presence.PresenceAvailability pi;
                        PresenceTimerStates pts;
                        // The initial availability is taken from the publisher's defaults; the
                        // timer state it also returns is not used here.
                        PresencePublisher.GetInitialState(out pi, out pts);
                        tordalorUserEndpoint.PresencePublisher.PublishMachineState(pi);
                    }
                }
            }
            else if (e.State == CallState.Terminated)
            {
                // Matches HookOutgoingCallEvents, including the conversation escalation handler.
                UnHookOutgoingCallEvents(outAvCall);
                outAvCall.ApplicationContext = null;
            }
        }    

        private void outAvCall_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            // Like incoming transfers, each outgoing-leg transfer request gets its own handler.
            OcsTransferHandler OcsTransferHandler = new OcsTransferHandler(sender as AudioVideoCall, e);
            OcsTransferHandler.Start();
        }

        private void Conversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            // The escalation worker is given the conversation that raised the request and takes it
            // from there.
            EscalateToConf ecwEscalator = new EscalateToConf(sender as Conversation);
            ecwEscalator.Start();
        }

        private void TerminateApplicationEndpoints()
        {
            TimedTerminateEndpoint(_fsAppEndpoint, 5, "FS application endpoint");
        }

        /// <summary>
        /// Starts endpoint termination and waits up to timeoutSecs seconds; a timeout is only
        /// logged and TerminateEndpointEnd still completes the operation when it finishes.
        /// </summary>
        private void TimedTerminateEndpoint(LocalEndpoint ep, int timeoutSecs, string name)
        {
            log.Info("Starting termination of '{0}' endpoint", name);
            try
            {
                IAsyncResult ar1 = ep.BeginTerminate(TerminateEndpointEnd, ep);
                bool complete1 = ar1.AsyncWaitHandle.WaitOne(timeoutSecs * 1000);
                if (!complete1)
                {
                    log.Warn("Timeout waiting for termination of '{0}' endpoint", name);
                }

                log.Info("'{0}' endpoint terminated successfully", name);
            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Error during '{0}' endpoint termination", name), e);
            }
        }

        private void TerminateEndpointEnd(IAsyncResult ar)
        {
            // The endpoint travels as async state so one callback serves any endpoint terminated
            // this way.
            LocalEndpoint ep = ar.AsyncState as LocalEndpoint;

            try
            {
                ep.EndTerminate(ar);
            }
            catch (Exception e)
            {
                log.WarnException("Endpoint EndTerminate error", e);
            }
        }

        /// <summary>
        /// Publishes the chosen availability, plays the confirmation prompt and answers the call so
        /// the caller hears it; the call is not bridged anywhere. Accept errors are only logged.
        /// </summary>
        private void HandleManualPresenceUpdate(TordalorUserEndpoint tordalorUserEndpoint, AudioVideoCall inAvCall, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability availability)
        {
            log.Info("Manually updating '{0}' userState availability to user {1} per user request",
                tordalorUserEndpoint.UserEndpoint.OwnerUri, availability);
            tordalorUserEndpoint.PresencePublisher.PublishManualUserState(availability);

            PlayerHelper ph = new PlayerHelper(inAvCall);
            ph.PlayWmaFile(AppConfig.Instance.GeneralConfig.mediaOk, 1, true);
            
            try
            {
                inAvCall.BeginAccept(ManualUpdateAcceptEnd, inAvCall);
            }
            catch (Exception e)
            {
                log.WarnException("BeginAccept error for manual update", e);
            }
        }

        /// <summary>
        /// A locked user's call to a non-emergency number is answered only to play the decline
        /// prompt; no outgoing call is made.
        /// </summary>
        private void HandleLockedDecline(UserEndpoint userEndpoint, AudioVideoCall inAvCall, string fromUri, string toUri)
        {
            PlayerHelper ph = new PlayerHelper(inAvCall);
            ph.PlayWmaFile(AppConfig.Instance.GeneralConfig.lckDecline, 1, true);

            log.Info("Decline call from locked OCS UserEndpoint '{0}' to non-emergency number '{1}'",
                fromUri, toUri);

            try
            {
                inAvCall.BeginAccept(ManualUpdateAcceptEnd, inAvCall);
            }
            catch (Exception e)
            {
                log.WarnException("BeginAccept error for locked decline", e);
            }
        }
        
        /// <summary>
        /// Shared completion for both prompt-playing answers above; it only finishes the accept and
        /// logs errors.
        /// </summary>
        private void ManualUpdateAcceptEnd(IAsyncResult ar)
        {
            AudioVideoCall inAvCall = ar.AsyncState as AudioVideoCall;
            try
            {
                inAvCall.EndAccept(ar);
            }
            catch (Exception e)
            {
                log.WarnException("EndAccept error for manual update", e);
            }
        }

        /// <summary>
        /// Each configured code maps to one availability; the reset code maps to None. Codes are
        /// written in a fixed order, so if two settings hold the same code, the later one in this
        /// list wins.
        /// </summary>
        private void InitManualPresenceDialDict()
        {
            _manualPresenceDial = new Dictionary<string, Microsoft.Rtc.Collaboration.Presence.PresenceAvailability>();
            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.presenceAvailableDial))
            {
                _manualPresenceDial[AppConfig.Instance.OcsEndpointConfig.presenceAvailableDial] = Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Online;
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.presenceBusyDial))
            {
                _manualPresenceDial[AppConfig.Instance.OcsEndpointConfig.presenceBusyDial] = Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Busy;
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.presenceDndDial))
            {
                _manualPresenceDial[AppConfig.Instance.OcsEndpointConfig.presenceDndDial] = Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.DoNotDisturb;
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.presenceBeRightBackDial))
            {
                _manualPresenceDial[AppConfig.Instance.OcsEndpointConfig.presenceBeRightBackDial] = Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.BeRightBack;
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.presenceAwayDial))
            {
                _manualPresenceDial[AppConfig.Instance.OcsEndpointConfig.presenceAwayDial] = Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.Away;
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.presenceResetDial))
            {
                _manualPresenceDial[AppConfig.Instance.OcsEndpointConfig.presenceResetDial] = Microsoft.Rtc.Collaboration.Presence.PresenceAvailability.None;
            }
        }

        /// <summary>
        /// Holds at most two rules, auto-answer then voicemail deposit; when both prefixes match a
        /// number, the auto-answer rule is used. The capacity of 5 is only an initial size.
        /// </summary>
        private void InitCustomDestList()
        {
            _prefixActionList = new List<PrefixAction>(5);

            if(!string.IsNullOrEmpty(AppConfig.Instance.GeneralConfig.autoAnswerPrefix))
            {
                _prefixActionList.Add(new PrefixAction(AppConfig.Instance.GeneralConfig.autoAnswerPrefix, AddAutoAnswerHeader, false));
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.voicemailDepositPrefix))
            {
                bool mediaRel = AppConfig.Instance.GeneralConfig.mediaRelayVoicemail;
                // Voicemail deposit calls follow the same relay setting as calls to the voicemail
                // number.
                _prefixActionList.Add(new PrefixAction(AppConfig.Instance.OcsEndpointConfig.voicemailDepositPrefix, ResolveVoiceMailDepositUri, mediaRel));
            }
        }

        /// <summary>
        /// Exact dial numbers for voicemail, call intercept and test call. If two settings share
        /// the same number, the later assignment wins, so a test call number equal to the voicemail
        /// number would route to the test call.
        /// </summary>
        private void InitCustomDialHandlerDict()
        {
            _customDialHandlerDict = new Dictionary<string, CustomDialAction>();
            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.voicemailNumber))
            {
                bool mediaRel = AppConfig.Instance.GeneralConfig.mediaRelayVoicemail;
                CustomDialAction action = new CustomDialAction(GetVoicemailUri, mediaRel);
                _customDialHandlerDict[AppConfig.Instance.OcsEndpointConfig.voicemailNumber] = action;
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.callInterceptNumber))
            {
                CustomDialAction action = new CustomDialAction(GetCallInterceptUri, false);
                _customDialHandlerDict[AppConfig.Instance.OcsEndpointConfig.callInterceptNumber] = action;
            }

            if (!string.IsNullOrEmpty(AppConfig.Instance.OcsEndpointConfig.testCallNumber))
            {
                CustomDialAction action = new CustomDialAction(GetTestCallUri, false);
                _customDialHandlerDict[AppConfig.Instance.OcsEndpointConfig.testCallNumber] = action;
            }
        }

        /// <summary>
        /// Copies relay flags and compiles the user agent regexes once so each call does not reread
        /// configuration.
        /// </summary>
        private void InitCachedConfigValues()
        {
            _mediaRelayAlways = AppConfig.Instance.GeneralConfig.mediaRelayOutgoingAlways;
            _mediaRelayTransferOutgoingDisabled = AppConfig.Instance.GeneralConfig.mediaRelayTransferOutgoingDisabled;

            try
            {
                _mediaRelayIncomingOutgoingUaRegex = new Regex(AppConfig.Instance.GeneralConfig.mediaRelayUaRegex, RegexOptions.Compiled);
            }
            catch (Exception e)
            {
                log.ErrorException(string.Format("Regex config value error: '{0}'", AppConfig.Instance.GeneralConfig.mediaRelayUaRegex), e);
                // "z^" can never match: after consuming a z the position is no longer the start of
                // the string, so a bad configured pattern disables that test.
                _mediaRelayIncomingOutgoingUaRegex = new Regex("z^", RegexOptions.Compiled); // never match regex
            }

            try
            {
                _mediaRelayOutgoingUaRegex = new Regex(AppConfig.Instance.GeneralConfig.mediaRelayOutgoingUaRegex, RegexOptions.Compiled);
            }
            catch (Exception e)
            {
                log.ErrorException(string.Format("Regex config value error: '{0}'", AppConfig.Instance.GeneralConfig.mediaRelayOutgoingUaRegex), e);
                _mediaRelayOutgoingUaRegex = new Regex("z^", RegexOptions.Compiled); // never match regex
            }
        }

        /// <summary>
        /// The list starts empty; AvCallReceived iterates it for each call, so with no entries
        /// every call continues to the normal path.
        /// </summary>
        private void RegisterInternalCallHandlers()
        {
            _internalCallHandlers = new List<InternalCallHandler>();
        }

        /// <summary>
        /// Picks one early media mode: disable wins over unreliable, and reliable is used when
        /// neither flag is set. With both flags true the mode is None and no ignore regex is
        /// passed.
        /// </summary>
        private void InitDefaultB2bSettings()
        {
            bool noEarlyMedia = AppConfig.Instance.GeneralConfig.earlyMediaFromOcsDisable;
            bool unreliableEarlyMedia = AppConfig.Instance.GeneralConfig.earlyMediaUnreliableFromOcs;
            string egressIgnoreEarlyMedia = AppConfig.Instance.GeneralConfig.earlyMediaFromOcsIgnoreUa;

            Regex egressUaIgnoreRegex = null;
            try
            {
                egressUaIgnoreRegex = new Regex(egressIgnoreEarlyMedia, RegexOptions.Compiled);
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.InitRegexFailure, e, "Error initializing Regex earlyMediaFromOcsIgnoreUa '{0}'. Value ignored",
                    egressIgnoreEarlyMedia);
                // An empty pattern matches every string; it stands in when the configured pattern
                // fails to compile.
                egressUaIgnoreRegex = new Regex(string.Empty);
            }
            
            if (noEarlyMedia)
            {
                _b2bSettingsDefault = new BackToBackUserAgentSettings(EarlyMediaSupported.None, null, false);
            }
            else if (unreliableEarlyMedia)
            {
                _b2bSettingsDefault = new BackToBackUserAgentSettings(EarlyMediaSupported.Unreliable, egressUaIgnoreRegex, false);
            }
            else
            {
                _b2bSettingsDefault = new BackToBackUserAgentSettings(EarlyMediaSupported.Reliabe, egressUaIgnoreRegex, false);
            }
        }

        /// <summary>
        /// Reads the voicemail URI from the user's provisioning data; any failure returns null,
        /// which AvCallReceived declines with 404. When PIN skipping is configured, a header is
        /// added before the URI is returned.
        /// </summary>
        private string GetVoicemailUri(UserEndpoint userEndpoint, string dialedUri, List<SignalingHeader> headers)
        {
            try
            {
                ProvisioningData pd = userEndpoint.GetProvisioningData();
                string vum = pd.ServerConfiguration.VoicemailUri;
                if (AppConfig.Instance.GeneralConfig.exchUmNoPin)
                {
                    headers.Add(new SignalingHeader("Ms-Exchange-Command", "skip-pin"));
                }

                log.Info("Found voicemail URI '{0}' for '{1}'", vum, userEndpoint.OwnerUri);
                return vum;
            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Error getting voicemail URI for '{0}'", userEndpoint.OwnerUri), e);
                return null;
            }
        }

        /// <summary>
        /// Returns the test bot URI from the server configuration properties, or null when the
        /// configuration or its properties are missing or reading them throws.
        /// </summary>
        private string GetTestCallUri(UserEndpoint userEndpoint, string dialedUri, List<SignalingHeader> headers)
        {
            try
            {
                var planner = userEndpoint.GetProvisioningData();

                if (planner.ServerConfiguration == null || planner.ServerConfiguration.Properties == null)
                {
                    return null;
                }

                var botSipUri = planner.ServerConfiguration.Properties["botSipUriForTestCall"];
                return botSipUri;
            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Error getting test call URI for '{0}'", userEndpoint.OwnerUri), e);
                return null;
            }
        }

        /// <summary>
        /// Routes an intercept call back to the caller's own URI and carries the originally dialed
        /// URI in a header, so the intercept target is known from that header.
        /// </summary>
        private string GetCallInterceptUri(UserEndpoint userEndpoint, string dialedUri, List<SignalingHeader> headers)
        {
			headers.Add(new SignalingHeader("X-TORDALOR-INTERCEPT-DIALED", dialedUri));
            return userEndpoint.OwnerUri;
        }
        /// <summary>
        /// Marks the outgoing call for auto-answer, then builds the destination as for a normal
        /// call; the dialed URI here already has the prefix removed by IsCustomPrefix. An
        /// unparsable URI returns null.
        /// </summary>
        private string AddAutoAnswerHeader(UserEndpoint userEndpoint, string dialedUri,
            List<SignalingHeader> headers)
        {
            SignalingHeader autoAnswerHeader = TordalorHeaders.FsAutoAnswerHeader;
            headers.Add(autoAnswerHeader);
            SipUriParser dialedUriParsed;
            dialedUri = SipUriParser.TryParse(dialedUri, out dialedUriParsed) ? FixToUri(userEndpoint, dialedUriParsed) : null;
            return dialedUri;
        }

        /// <summary>
        /// Receives the dialed URI with the deposit prefix already removed and lets VoicemailHelper
        /// build the deposit destination for this user; an unparsable URI returns null.
        /// </summary>
        private string ResolveVoiceMailDepositUri(UserEndpoint userEndpoint, string dialedUri, List<SignalingHeader> headers)
        {
            SipUriParser parsed;
            if (!SipUriParser.TryParse(dialedUri, out parsed))
            {
                log.Warn("Error parsing URI: '{0}'", dialedUri);
                return null;
            }

            return VoicemailHelper.ResolveVoicemailDepositUri(userEndpoint, parsed);
        }

        /// <summary>
        /// True whenever the header is present; its value is not examined, and a null map gives
        /// false.
        /// </summary>
        private static bool ShouldUseMediaRelay(Dictionary<string, SignalingHeader> tordalorHeaders)
        {
            if (tordalorHeaders != null && tordalorHeaders.ContainsKey("X-TORDALOR-MEDIA-RELAY"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true and a CustomAnswer when the dialed user part starts with a configured
        /// prefix and has digits left after it. dest is modified in place: with prefix "*9" and
        /// user "*9555", dest.User becomes "555". A bare prefix returns false and AvCallReceived
        /// then treats the call as a normal one.
        /// </summary>
        private bool IsCustomPrefix(SipUriParser dest, out CustomAnswer answer)
        {
            foreach (PrefixAction ca in _prefixActionList)
            {
                if(dest.User.StartsWith(ca.Prefix))
                {
                    // Strips only the prefix length from the front, so the rest of the user part
                    // is passed on unchanged.
                    string newDialed = dest.User.Substring(ca.Prefix.Length);

                    if(string.IsNullOrEmpty(newDialed))
                    {
                        log.Warn("No number after AddCustomHeader prefix: '{0}'", dest);
                        answer = new CustomAnswer(ca.Action, null, ca.UseMediaRelay);
                        return false;
                    }
                    else
                    {
                        // Because dest is toUriParsed in AvCallReceived, later checks there, such
                        // as the handover number, see the number without its prefix.
                        dest.User = newDialed;
                        answer = new CustomAnswer(ca.Action, dest.ToString(), ca.UseMediaRelay);
                        return true;
                    }
                }
            }

            answer = null;
            return false;
        }
        
        /// <summary>
        /// Order matters: the platform must exist before the endpoint, and the endpoint is
        /// established before the dial tables and settings exist, so AcceptIncomingCalls should
        /// only be called after this method returns.
        /// </summary>
        public void Initialize()
        {
            InitializePlatform();
            InitApplicationEndpoints();
            InitManualPresenceDialDict();
            InitCustomDialHandlerDict();
            InitCachedConfigValues();
            InitDefaultB2bSettings();
            RegisterInternalCallHandlers();
			InitCustomDestList();
        }

        /// <summary>
        /// Clears the manual presence codes, then terminates the endpoint before shutting down the
        /// platform, each with a bounded wait.
        /// </summary>
        public void Terminate()
        {
            _manualPresenceDial.Clear();
            TerminateApplicationEndpoints();
            PlatformShutdown();
        }
    }
}
