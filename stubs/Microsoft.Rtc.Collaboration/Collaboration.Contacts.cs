// Stands in for UCMA 4's Microsoft.Rtc.Collaboration.Contacts namespace, which Tordalor only imports: nothing of it is used.
namespace Microsoft.Rtc.Collaboration.Contacts
{
    internal static class NamespaceMarker
    {
    }
}
