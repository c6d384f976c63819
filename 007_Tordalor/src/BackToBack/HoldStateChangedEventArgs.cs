/*
 * Event data wrapping one HoldRequestInfo, set once by the constructor and exposed read-only, so
 * handlers can read the hold type, SRTP flag and both dialog contexts.
 */
using System;

namespace BackToBack
{
    public class HoldStateChangedEventArgs : EventArgs
    {
        #region Private Variables

        private HoldRequestInfo _holdRequestInfo;

        #endregion

        #region Public Properties

        public HoldRequestInfo HoldRequestInfo
        {
            get { return _holdRequestInfo; }
        }

        #endregion

        public HoldStateChangedEventArgs(HoldRequestInfo holdRequestInfo)
        {
            _holdRequestInfo = holdRequestInfo;
        }
    }
}
