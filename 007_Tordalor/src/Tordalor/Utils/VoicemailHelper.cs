/*
 * Tracks and recognises voicemail calls. It builds a deposit URI by adding the "app:voicemail"
 * opaque part and a voicememo resource path to a user's SIP URI. A call counts as voicemail if its
 * remote URI carries that opaque part, or if it was recorded when established with an Exchange UM
 * user agent. The shared dictionary of such call ids grows in CheckAndAddVoicemailCall and shrinks
 * when the terminated handler removes the entry.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using Tordalor.Blf;
using System;
using System.Collections.Generic;
using ThreadSafeDict;

namespace Tordalor.Utils
{
    static class VoicemailHelper
    {
        private static Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by SIP call id and shared by every call in the process. The bool value is only a
        /// presence marker.
        /// </summary>
        private static ThreadSafeDictionary<string, bool> _globalVoicemailCalls = new ThreadSafeDictionary<string, bool>();
        private const string _voicemailOpaquePart = "app:voicemail";

        /// <summary>
        /// The result is the owner's SIP URI with the opaque part set and a
        /// local-resource-path=voicememo parameter added. Any parse failure is logged and gives
        /// null.
        /// </summary>
        public static string GetUserVoicemailDepositUri(string ownerUri)
        {
            try
            {
                SipUriParser target = new SipUriParser(ownerUri);
                target.OpaqueUriParameter = _voicemailOpaquePart;
                target.AddParameter(new SipUriParameter("local-resource-path", "voicememo"));
                return target.ToString();
            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Error constructing voicemail uri from '{0}'", ownerUri), e);
                return null;
            }
        }

        public static string ResolveVoicemailDepositUri(UserEndpoint userEndpoint, SipUriParser dialedUri)
        {

            
            // The dialed URI is resolved to a user's SIP URI first. A null or empty result stops
            // here with null instead of building a deposit URI.
            string sipUri = TordalorRemotePresenceManager.ResolveNotifTarget(userEndpoint, dialedUri.ToString());

            if(string.IsNullOrEmpty(sipUri))
            {
                log.Warn("Error resolving number '{0}' for voicemail deposit", dialedUri.ToString());
                return null;
            }

            return GetUserVoicemailDepositUri(sipUri);
                                    
        }


        /// <summary>
        /// Only the Established transition with message data and a user agent is considered. Other
        /// states and calls without a user agent are ignored and never recorded.
        /// </summary>
        public static void CheckAndAddVoicemailCall(AudioVideoCall avCall, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Established)
            {
                if (e.MessageData != null)
                {
                    if(e.MessageData.UserAgent != null)
                    {
                        // The user agent is matched case-insensitively anywhere in the string. The
                        // terminated handler is attached only for calls that were recorded, so
                        // unrecorded calls add no handler.
                        if (e.MessageData.UserAgent.IndexOf("MSExchangeUM", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // this is a voicemail call
                            _globalVoicemailCalls[e.MessageData.CallId] = true;
                            log.Debug<string, int>("Added VM call '{0}', total calls: '{1}'", e.MessageData.CallId, _globalVoicemailCalls.Count);

                            // add the cleanup (note don't do it if we didn't add that call)
                            avCall.StateChanged += VoicemailCallsCleanup;
                        }

                    }
                }
            }

        }

        /// <summary>
        /// A parseable remote URI with the voicemail opaque part returns true at once. Otherwise
        /// the answer comes from the call ids recorded at establishment.
        /// </summary>
        public static bool IsVoicemailCall(AudioVideoCall avCall)
        {
            SipUriParser uri;

            if (avCall.RemoteEndpoint != null && avCall.RemoteEndpoint.Uri != null && SipUriParser.TryParse(avCall.RemoteEndpoint.Uri, out uri))
            {
                if (uri.OpaqueUriParameter != null && uri.OpaqueUriParameter.Equals(_voicemailOpaquePart, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else
            {
                // Reached when the remote endpoint, its URI or the parse is missing. After
                // logging, the check still falls through to the recorded call ids.
                log.Warn("Error trying to parse URI: '{0}'", avCall.RemoteEndpoint != null ? avCall.RemoteEndpoint.Uri : "NULL" );
            }
            
            return _globalVoicemailCalls.ContainsKey(avCall.CallId);
            
        }

        /// <summary>
        /// The handler detaches itself first, so it runs once per recorded call. On Terminated it
        /// removes the call id, and a missing id is only logged.
        /// </summary>
        static private void VoicemailCallsCleanup(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                AudioVideoCall avCall = sender as AudioVideoCall;

                avCall.StateChanged -= VoicemailCallsCleanup;

                if (_globalVoicemailCalls.Remove(avCall.CallId))
                {
                    log.Debug<string, int>("Removed VM call '{0}', total calls: '{1}'", avCall.CallId, _globalVoicemailCalls.Count);
                }
                else
                {
                    log.Warn<string, int>("Failed to remove VM call '{0}', total calls: '{1}'", avCall.CallId, _globalVoicemailCalls.Count);
                }                                
            }            
        }
    }
}
