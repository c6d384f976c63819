namespace Tordalor.PresenceApi
{
    /// <summary>
    /// Immutable after construction.
    /// </summary>
    public class TargetSubscribeInfo
    {
        /// <summary>
        /// Subscribe target.
        /// </summary>
        public string Target { get; private set; }

        /// <summary>
        /// Web app notification URL.
        /// </summary>
        public string NotifUrl { get; private set; }

        /// <summary>
        /// Expiration time in seconds (or 0 for non expiring/temporary subscription).
        /// </summary>
        public int Expires { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public TargetSubscribeInfo(string target, string notifUrl, int expires)
        {
            this.Target = target;
            this.NotifUrl = notifUrl;
            // Stored as given; 0 marks a temporary subscription, and no range is checked here.
            this.Expires = expires;
        }
    }
}
