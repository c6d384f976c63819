/*
 * Media relay configuration choices; the default zero value is MediaRelayDisabled.
 */
namespace Tordalor.MediaRelaying
{
    public enum MediaRelayConfig
    {
        MediaRelayDisabled = 0,
        MediaRelayFromEdge = 1,
        MediaRelayAlwaysFromOcs = 2,
        MediaRelayAuto = 3
    }
}
