using System;

namespace Tordalor.Blf
{
    /// <summary>
    /// The sender and the Rpid text are stored as given and never change after construction.
    /// </summary>
    public class FsPublishReceivedEventArgs : EventArgs
    {
        string _from;
        string _rpid;

        public FsPublishReceivedEventArgs(string from, string rpid)
        {
            _from = from;
            _rpid = rpid;
        }

        public string From
        {
            get { return _from; }
        }

        public string Rpid
        {
            get { return _rpid; }
        }
    }
}
