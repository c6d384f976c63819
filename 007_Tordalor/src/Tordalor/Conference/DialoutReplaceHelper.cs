namespace Tordalor.Conference
{
    using Microsoft.Rtc.Collaboration.AudioVideo;
    using Microsoft.Rtc.Signaling;

    public static class DialoutReplaceHelper
    {
        /// <summary>
        /// Adds a Replaces header holding the call's Call-ID, with the remote tag as from-tag and
        /// the local tag as to-tag.
        /// </summary>
        public static string GetDialoutReplacesUri(string origUri, AudioVideoCall ocsCallToReplace)
        {
            SipUriParser dialoutUri = new SipUriParser(origUri);
            dialoutUri.AddHeader(new SignalingHeader("REPLACES", ocsCallToReplace.CallId + ";from-tag=" + ocsCallToReplace.RemoteTag + ";to-tag=" + ocsCallToReplace.LocalTag));

            return dialoutUri.ToString();
        }
    }
}
