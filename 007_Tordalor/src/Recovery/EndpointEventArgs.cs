/*
 * Event argument that carries a single UserEndpoint, fixed at construction; the other endpoint
 * event arguments in this namespace derive from it.
 */
using System;

using Microsoft.Rtc.Collaboration;

namespace Tordalor.Recovery
{
    public class EndpointEventArgs : EventArgs
    {
        private UserEndpoint _userEndpoint;
        public UserEndpoint UserEndpoint { get { return _userEndpoint; } }
        public EndpointEventArgs(UserEndpoint userEndpoint)
        {
            _userEndpoint = userEndpoint;
        }
    }
}
