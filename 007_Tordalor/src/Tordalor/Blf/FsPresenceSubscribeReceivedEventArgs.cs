using System;

namespace Tordalor.Blf
{
    /// <summary>
    /// All values are set once in the constructor and are read-only after that. Subscriptions are
    /// told apart by FsSubscribeCallId.
    /// </summary>
    public class FsPresenceSubscribeReceivedEventArgs : EventArgs
    {
        string _from;
        string _to;
        long _expireUtcTicks;
        string _fsSubscribeCallId;

        public FsPresenceSubscribeReceivedEventArgs(string from, string to, long expireUtcTicks, string fsSubscribeCallId)
        {
            _from = from;
            _to = to;
            _expireUtcTicks = expireUtcTicks;
            _fsSubscribeCallId = fsSubscribeCallId;
        }

        public string From
        {
            get { return _from; }
        }

        public string To
        {
            get { return _to; }
        }

        public long ExpireUtcTicks
        {
            get { return _expireUtcTicks; }
        }

        public string FsSubscribeCallId
        {
            get { return _fsSubscribeCallId; }
        }
    }
}
