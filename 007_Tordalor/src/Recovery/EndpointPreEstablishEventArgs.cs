/*
 * Endpoint event argument that adds nothing to its base except its own type.
 */
using Microsoft.Rtc.Collaboration;

namespace Tordalor.Recovery
{
    public class EndpointPreEstablishEventArgs : EndpointEventArgs 
    {
        public EndpointPreEstablishEventArgs(UserEndpoint userEndpoint) : base(userEndpoint){}
    }
}
