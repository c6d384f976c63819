using System;

namespace Tordalor.Blf
{
    /// <summary>
    /// The same shape as the presence subscription args without a call id. All fields are fixed at
    /// construction.
    /// </summary>
    public class FsMwiSubscribeReceivedEventArgs : EventArgs
    {
        string _from;
        string _to;
        long _expireUtcTicks;

        public FsMwiSubscribeReceivedEventArgs(string from, string to, long expireUtcTicks)
        {
            _from = from;
            _to = to;
            _expireUtcTicks = expireUtcTicks;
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
    }
}
