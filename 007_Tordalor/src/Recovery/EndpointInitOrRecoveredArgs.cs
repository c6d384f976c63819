/*
 * Endpoint event argument that adds a Recovered flag, fixed by the constructor.
 */
using Microsoft.Rtc.Collaboration;

namespace Tordalor.Recovery
{
    public class EndpointInitOrRecoveredArgs : EndpointEventArgs 
    {
        public EndpointInitOrRecoveredArgs(UserEndpoint userEndpoint, bool recovered) : base(userEndpoint)
        {
            Recovered = recovered;
        }
        public bool Recovered { get; private set; }
    }
}
