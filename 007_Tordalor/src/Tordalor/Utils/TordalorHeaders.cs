/*
 * Holds the names of the gateway's custom signalling headers and builds the header objects that go
 * with them. These include a shared auto-answer header, a per-process correlation id and a
 * configurable auto-answer value with the local IPv4 address filled in. It also collects the
 * headers that start with the prefix (plus ms-edge-proxy-message-trust) into a dictionary and
 * reads the direct-media flag from either a header sequence or that dictionary.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Rtc.Signaling;
using System.Collections.Generic;
using NLog;

namespace Tordalor.Utils
{    
    /// <summary>
    /// Names and builders for gateway-specific signalling headers. Most share the "X-TORDALOR-"
    /// prefix that GetTordalorHeaders collects on.
    /// </summary>
    public class TordalorHeaders
    {

        private static Logger log = NLog.LogManager.GetCurrentClassLogger();
        public const string CorrelationId    = "X-TORDALOR-CORRID";
        public const string MediaRelay       = "X-TORDALOR-MEDIA-RELAY";
        public const string FsEpUuid         = "X-TORDALOR-EP-UUID";
        public const string FsEpUserAgent    = "X-TORDALOR-EP-UA";
        public const string DirectMedia      = "X-TORDALOR-DIRECT-MEDIA";
        public const string InterceptDialed  = "X-TORDALOR-INTERCEPT-DIALED";
        public const string HandOverDialed   = "X-TORDALOR-HandOver-DIALED";
        public const string CustomHeader     = "X-TORDALOR-HEADERS";
        public const string TordalorQueryContentType = "X-TORDALOR/Query";

        public const string FsAutoAnswer       = "X-TORDALOR-AUTO-ANSWER";
        /// <summary>
        /// Created lazily on first access and then reused, so every caller gets the same header
        /// object with the fixed value "true".
        /// </summary>
        static private SignalingHeader _fsAutoAnswerHeader = null;
        public static SignalingHeader FsAutoAnswerHeader
        {
            get
            {
                if (_fsAutoAnswerHeader == null)
                {
                    _fsAutoAnswerHeader = new SignalingHeader(FsAutoAnswer, "true");
                }

                return _fsAutoAnswerHeader;
            }
        }

        public const string DialoutImersonateUri   = "X-TORDALOR-DIALOUT-URI";
        public const string DialoutImpersonatePhone   = "X-TORDALOR-DIALOUT-PHONE";
        public const string DialoutImpersonateName   = "X-TORDALOR-DIALOUT-NAME";

        public const string DirectMediaContentType = "application/tordalor-sdp";

        public const string TordalorOriginatedOffer = "X-TORDALOR-ORIGINATED";

        public const string FsRawReplaces = "X-TORDALOR-FS-REPLACES";
        public const string TordalorReplacesCallId = "X-TORDALOR-REPLACES-CALLID";

        public const string MohId = "X-TORDALOR-MOH-ID";
        public const string MohResumeId = "X-TORDALOR-MOH-RESUME-ID";

        public const string TordalorDummyEarlyMedia = "X-TORDALOR-EARLY-MEDIA-GENERATED";

        public const string IvrCallerUserAgent = "X-TORDALOR-IVR-CALLER-UA";

        // array to all headers that should be relayed to FS in both directions (only used for direct media calls)
        public static string[] DirectMediaHeadersToPass = new string[] { TordalorHeaders.DirectMedia };

        /// <summary>
        /// A single static Reason header instance with SIP cause 200, shared by every call that
        /// uses it.
        /// </summary>
        public static SignalingHeader AnsweredElsewhereReason = new SignalingHeader("Reason", "SIP;cause=200;text=\"Call completed elsewhere\"");

        public static string TordalorHeaderPrefix
        {
            get
            {                
                return _tordalorHeaderPrefix;
            }
        }


        /// <summary>
        /// StartsWith in GetTordalorHeaders is case-sensitive, so a header whose prefix differs only
        /// in case is not collected.
        /// </summary>
        const string _tordalorHeaderPrefix = "X-TORDALOR-";

        // we will also look for ms-edge-proxy-message-trust on all headers

        static readonly Dictionary<string, SignalingHeader> _emptyTordalorHeadersDict = new Dictionary<string, SignalingHeader>();

        const string _tordalorOutMediationBypass = "X-TORDALOR-MEDIATION-BYPASS";

        static SignalingHeader _tordalorOutMediationBypassHeader;
        public static SignalingHeader TordalorOutMediationBypassHeader
        {
            get
            {
                if (_tordalorOutMediationBypassHeader == null)
                {
                    _tordalorOutMediationBypassHeader = new SignalingHeader(_tordalorOutMediationBypass, "true");
                }

                return _tordalorOutMediationBypassHeader;
            }
        }

        /// <summary>
        /// The name comparisons here are exact: StartsWith is culture-sensitive and case-sensitive,
        /// and the edge header uses ordinal equality. Null input, or input with no matches, returns
        /// one shared empty dictionary, so adding to a returned dictionary without checking would
        /// change what every later caller sees.
        /// </summary>
        public static Dictionary<string, SignalingHeader> GetTordalorHeaders(IEnumerable<SignalingHeader> headers)
        {
            Dictionary<string, SignalingHeader> tordalorHeaders = null;

            if(headers == null)
            {
                return _emptyTordalorHeadersDict;
            }

            foreach (SignalingHeader header in headers)
            {
                if (header.Name.StartsWith(_tordalorHeaderPrefix) || header.Name == "ms-edge-proxy-message-trust")
                {
                    if (tordalorHeaders == null)
                    {
                        tordalorHeaders = new Dictionary<string, SignalingHeader>();
                    }

                    try
                    {
                        // A repeated header name makes Add throw ArgumentException. That throw is
                        // logged, and the first occurrence stays in the dictionary.
                        tordalorHeaders.Add(header.Name, header);
                    }
                    catch (ArgumentException e)
                    {
                        log.WarnException(string.Format("Error adding TORDALOR header '{0}'", header.Name), e);
                    }
                    catch (MessageParsingException e)
                    {
                        log.WarnException(string.Format("Error adding TORDALOR header '{0}'", header.Name), e);
                    }
                    


                }


            }

            if(tordalorHeaders != null)
            {
                return tordalorHeaders;
            }

            return _emptyTordalorHeadersDict;
        }

        static int _processId = 0;
        /// <summary>
        /// Zero serves as the "not yet read" marker. After the first call the Process handle is
        /// disposed and the cached id is returned.
        /// </summary>
        static private int GetProcessId()
        {
            if (_processId == 0)
            {
                using (Process proc = Process.GetCurrentProcess())
                {
                    _processId = proc.Id;
                }
            }

            return _processId;
        }

        /// <summary>
        /// Seeded with the number of seconds since the Unix epoch when the type initializes. Ids
        /// from a restarted process therefore start above those of an earlier run, provided it ran
        /// for less time than the gap.
        /// </summary>
        static int _id = Convert.ToInt32((DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerSecond);
        static public SignalingHeader CreateCorridHeader()
        {
            // Interlocked.Increment gives each caller a distinct value even across threads. If the
            // seed is 1000, the first header carries "<pid>-1001".
            int id = Interlocked.Increment(ref _id);

            string corridValue = string.Format("{0}-{1}", GetProcessId(), id);          

            return new SignalingHeader(CorrelationId, corridValue);
        }

        /// <summary>
        /// The value comes from configuration, and any "{IP}" placeholder is replaced by the first
        /// IPv4 address of the local host. Null is returned if the addresses cannot be read, if no
        /// IPv4 address exists, or if the header cannot be built, so callers must handle null.
        /// </summary>
        static public SignalingHeader BuildFsAutoAnswerHeader()
        {
            string headerValue = AppConfig.Instance.GeneralConfig.dialerAutoAnswerHeader;

            if (headerValue.Contains("{IP}"))
            {
                // retrive my IP address first

                IPAddress[] addresses;
                string myIPv4Address;

                try
                {
                    // Passing an empty string to Dns.GetHostAddresses returns the local host's own
                    // addresses.
                    addresses = Dns.GetHostAddresses(string.Empty);
                }
                catch (Exception e)
                {
                    log.WarnException("Error getting our IP address", e);
                    return null;
                }


                myIPv4Address = null;

                // IPv6 addresses are skipped. The order the resolver returns decides which IPv4
                // address is used when there are several.
                foreach (IPAddress address in addresses)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        myIPv4Address = address.ToString();
                        break;
                    }
                }

                if (string.IsNullOrEmpty(myIPv4Address))
                {
                    log.Warn("Didn't find my IPv4");
                    return null;
                }

                headerValue = headerValue.Replace("{IP}", myIPv4Address);
            }

            // build the header

            try
            {
                return new SignalingHeader(TordalorHeaders.FsAutoAnswer, headerValue);
            }
            catch (Exception e)
            {
                log.WarnException("Error building FS auto answer header", e);
                return null;
            }

        }


        /// <summary>
        /// The first header whose name matches DirectMedia case-insensitively decides the answer.
        /// Its value must be "true" in any case, and any exception, including a null sequence, is
        /// logged and yields false.
        /// </summary>
        public static bool IsDirectMediaCall(IEnumerable<SignalingHeader> headers)
        {            
            try
            {
                foreach (SignalingHeader header in headers)
                {
                    if (header.Name.Equals(TordalorHeaders.DirectMedia, StringComparison.OrdinalIgnoreCase))
                    {
                        return header.GetValue().Equals("true",StringComparison.OrdinalIgnoreCase);
                    }
                }

            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Error parsing '{0}' header", TordalorHeaders.DirectMedia), e);
            }
            

            return false;
        }

        /// <summary>
        /// The key lookup follows the dictionary's comparer. Dictionaries from GetTordalorHeaders
        /// match the exact case only.
        /// </summary>
        public static bool IsDirectMediaCall(Dictionary<string, SignalingHeader> headers)
        {
            SignalingHeader value;

            try
            {
                if (headers.TryGetValue(TordalorHeaders.DirectMedia, out value))
                {
                    return value.GetValue().Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Error parsing '{0}' header", TordalorHeaders.DirectMedia), e);
            }


            return false;
        }

    }
}
