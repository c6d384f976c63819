using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Collaboration.Sip;
using Microsoft.Rtc.Signaling;
using NLog;
using Tordalor.Utils;

namespace Tordalor.DirectMedia
{
    public class FsDirectMediaProvider : FsToOcsMediaProvider
    {
        //
        // FsDirectMediaProvider is an FsToOcsMediaProvider, except that it saves the
        // unanswered SDP offer in FsDirectMediaSdpOffer in case the call is forced to
        // fall back to media relay. The subscriber of this provider can then use this
        // information to send the SDP offer via another channel. For example, via the
        // stand alone B2BUA or as Conversation Application.
        //
        private static Logger log = LogManager.GetCurrentClassLogger();

        public event EventHandler DirectAnswerReceivedEvent;
        private SdpOffer _fsDirectMediaSdpOffer;
        public SdpOffer FsDirectMediaSdpOffer { get { return _fsDirectMediaSdpOffer; } }
        public FsDirectMediaProvider(MediationBypassConfig mediationBypassConfig, IEnumerable<String> headersToPass)
            : base(mediationBypassConfig, headersToPass)
        {
        }

        /// <summary>
        /// An offer marked as direct media is only stored for later relay and never reaches the
        /// base. All other offers go to the base as usual.
        /// </summary>
        protected override void SetIncomingCallOffer(OfferAnswerContext offerAnswerContext, SdpOffer offer)
        {
            if (TordalorHeaders.IsDirectMediaCall(offer.MessageHeaders) == true)
            {
                _fsDirectMediaSdpOffer = new SdpOffer(offer.Offers, null);
                return;
            }
            else
            {
                base.SetIncomingCallOffer(offerAnswerContext, offer);
            }
        }

        protected override void SetAnswer(OfferAnswerContext context, SdpOffer originalOffer, SdpAnswer answer)
        {
            Boolean isRelayMode = false;
            // Only a reliable answer with a body and direct media headers counts as a direct
            // answer. Anything else goes straight to the base.
            if (answer.Status == SdpAnswerStatus.ReliableAnswerReceived && answer.Answer != null &&
                answer.MessageHeaders != null && TordalorHeaders.IsDirectMediaCall(answer.MessageHeaders) == true)
            {
                //
                // answer is 200 OK with direct media SDP answer - strip it as if it is a 100 Trying (i.e. no SDP)
                // but make sure to save the direct media SDP
                // If we don't strip the answer here, the call setup will be delayed until symmetric rtp is achieved,
                // which in case of direct media to Lync requiring ICE will take many seconds for different network side effects.
                //
                base.SetIncomingCallOffer(context, _fsDirectMediaSdpOffer);
                isRelayMode = true;
            }

            base.SetAnswer(context, originalOffer, answer);
            // The event is raised only after base.SetAnswer has returned, and only for a direct
            // media answer.
            if (isRelayMode == true && DirectAnswerReceivedEvent != null)
            {
                DirectAnswerReceivedEvent(this, EventArgs.Empty);
            }
        }
    }
}
