/*
 * State-change argument for RegistrarState. The constructor takes the current state first but
 * passes the previous state first to its base.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

namespace Tordalor.Recovery
{
    public class RegistrarStateChangedEventArgs : StateChangedEventArgs<RegistrarState>
    {
        public RegistrarStateChangedEventArgs(RegistrarState registrarCurrentState, RegistrarState registrarPreviousState) : base(registrarPreviousState, registrarCurrentState)
        {
        }
    }
}
