/*
 * Dialog states used here: None, Terminated and Confirmed, numbered zero to two.
 */
namespace Tordalor.Blf
{
    public enum Rfc4235DialogState
    {
        None = 0,
        Terminated = 1,
        Confirmed = 2
    }
}
