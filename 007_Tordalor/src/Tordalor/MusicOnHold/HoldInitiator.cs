/*
 * Internal hold initiator values; the default zero value is Invalid.
 */
namespace Tordalor.MusicOnHold
{
    internal enum HoldInitiator
    {
        Invalid = 0,
        Fs = 1,
        Ocs = 2
    }
}
