/*
 * Two small holders for remote presence work: OneTimeRpvContext keeps a request's notification
 * URL, context tag and target map, and RpvTerminatedState pairs a RemotePresenceView with the
 * request it served.
 */
using Microsoft.Rtc.Collaboration.Presence;
using System.Collections.Generic;

namespace Tordalor.Notifications
{
    internal class OneTimeRpvContext
    {
        public string NotifUrl { get; private set; }
        public Dictionary<string, string> Targets { get; private set; }
        public string ContextTag { get; private set; }
        public UserRequest UserRequest { get; private set; }

        /// <summary>
        /// NotifUrl and ContextTag are read once here, the targets dictionary is kept by reference,
        /// and a null request throws NullReferenceException.
        /// </summary>
        public OneTimeRpvContext(UserRequest contactInfoRequest, Dictionary<string, string> targets)
        {
            UserRequest = contactInfoRequest;

            NotifUrl = contactInfoRequest.NotifUrl;
            Targets = targets;
            ContextTag = contactInfoRequest.ContextTag;
        }
    }

    public class RpvTerminatedState
    {
        public RemotePresenceView RemotePresenceView { get; private set; }
        public UserRequest UserRequest { get; private set; }

        public RpvTerminatedState(RemotePresenceView rpv, UserRequest userReq)
        {
            RemotePresenceView = rpv;
            UserRequest = userReq;
        }
    }
}
