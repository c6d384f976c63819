/*
 * Holds the early-media options and the call-origin flags for a back-to-back user agent. The
 * constructor sets each of them once, except IsFromDirectMedia, which has a public setter and
 * starts as false.
 */
using System.Text.RegularExpressions;

namespace BackToBack
{
    public class BackToBackUserAgentSettings
    {
        public EarlyMediaSupported EarlyMediaSupport { get; private set; }
        public Regex IgnoreEarlyMediaFromUaRegex { get; private set; }
        public bool IsCallFromOcs { get; private set; }
        public bool IsFromDirectMedia { get; set; }
        public BackToBackUserAgentSettings(
            EarlyMediaSupported earlyMediaSupport, 
            Regex ignoreEarlyMediaFromUaRegex,
            bool isCallFromOcs
        )
        {
            EarlyMediaSupport = earlyMediaSupport;
            IgnoreEarlyMediaFromUaRegex = ignoreEarlyMediaFromUaRegex;
            IsCallFromOcs = isCallFromOcs;
        }
    }

}
