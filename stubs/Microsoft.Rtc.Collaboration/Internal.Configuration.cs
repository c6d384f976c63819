// Stands in for UCMA 4's Microsoft.Rtc.Internal.Configuration namespace, which Tordalor only imports: nothing of it is used.
namespace Microsoft.Rtc.Internal.Configuration
{
    internal static class NamespaceMarker
    {
    }
}
