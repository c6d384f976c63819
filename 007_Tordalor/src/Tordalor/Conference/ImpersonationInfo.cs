namespace Tordalor.Conference
{
    /// <summary>
    /// The identity a dial-out should present. Any field may be null or empty.
    /// </summary>
    public class ImpersonationInfo
    {
        public string Uri { get; private set; }
        public string PhoneUri { get; private set; }
        public string DisplayName { get; private set; }

        public ImpersonationInfo(string uri, string phoneUri, string displayName)
        {
            Uri = uri;
            PhoneUri = phoneUri;
            DisplayName = displayName;
        }
    }
}
