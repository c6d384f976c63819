/*
 * Enumerations for the back-to-back call state, early media support levels and hold request kinds,
 * all with explicit numbers.
 */
namespace BackToBack
{
    public enum BackToBackState
    {
        Idle = 0,
        Connected = 1,
        Connecting = 2,
        Terminating = 3,
        Terminated = 4
    }

    public enum EarlyMediaSupported
    {
        None = 0,
        Unreliable = 1,
        Reliabe = 2
    }

    public enum HoldRequestType
    {
        Invalid = 0,
        Hold = 1,
        Unhold = 2
    }
}
