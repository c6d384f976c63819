// Stands in for UCMA 4's Microsoft.Rtc.Sip namespace, which Tordalor only imports: nothing of it is used.
namespace Microsoft.Rtc.Sip
{
    internal static class NamespaceMarker
    {
    }
}
