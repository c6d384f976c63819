/*
 * Call forwarding modes; default zero is NotInitedJet, and the seven other values run from TurnOff
 * to SimultaneousRingWithDelegates.
 */
namespace Tordalor.Notifications
{
    public enum CallForwardingModes
    {
        NotInitedJet = 0,
        TurnOff = 1,
        ForwardToVocemail = 2,
        ForwardToTarget = 3,
        ForwardToDelegates = 4,
        SimultaneousRingWithTarget = 5,
        SimultaneousRingWithTeam = 6,
        SimultaneousRingWithDelegates = 7
    }
}
