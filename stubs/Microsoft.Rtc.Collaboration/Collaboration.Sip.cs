// Stands in for UCMA 4's Microsoft.Rtc.Collaboration.Sip namespace, which Tordalor only imports: nothing of it is used.
namespace Microsoft.Rtc.Collaboration.Sip
{
    internal static class NamespaceMarker
    {
    }
}
