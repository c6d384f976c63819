using Microsoft.Rtc.Signaling;

namespace BackToBack
{
    /// <summary>
    /// Stores information about a "hold request".
    /// </summary>
    public class HoldRequestInfo
    {
        #region Private Variables

        private HoldRequestType _holdRequestType;
        private bool _isSrtp;
        /// <summary>
        /// These name opposite legs of the bridged call. Swapping them reverses which endpoint
        /// counts as the one that asked for hold.
        /// </summary>
        private DialogContext _requestingDialogContext;
        private DialogContext _matchingDialogContext;

        #endregion                               

        #region Public Properties

        public HoldRequestType HoldRequestType
        {
            get { return _holdRequestType; }
        }

        /// <summary>
        /// True when the held call's media is encrypted.
        /// </summary>
        public bool IsSrtp
        {
            get { return _isSrtp; }
        }

        /// <summary>
        /// The dialog context on which the hold request was made.  The "requesting" endpoint.
        /// </summary>
        public DialogContext RequestingDialogContext
        {
            get { return _requestingDialogContext; }
        }

        /// <summary>
        /// The opposite dialog context, also referred to as the "matching" endpoint.
        /// </summary>
        public DialogContext MatchingDialogContext
        {
            get { return _matchingDialogContext; }
        }

        #endregion

        /// <summary>
        /// All four values are set only here and no property has a setter, so the description stays
        /// fixed once built. Arguments are stored as given.
        /// </summary>
        public HoldRequestInfo(HoldRequestType holdRequestType, bool isSrtp, DialogContext requestingDialogContext, DialogContext matchingDialogContext)
        {
            _holdRequestType = holdRequestType;
            _isSrtp = isSrtp;
            _requestingDialogContext = requestingDialogContext;
            _matchingDialogContext = matchingDialogContext;
        }
    }
}
