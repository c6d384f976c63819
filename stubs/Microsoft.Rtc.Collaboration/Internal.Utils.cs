// Stands in for UCMA 4's Microsoft.Rtc.Internal.Utils namespace, which Tordalor only imports: nothing of it is used.
namespace Microsoft.Rtc.Internal.Utils
{
    internal static class NamespaceMarker
    {
    }
}
