using BackToBack;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Signaling;
using Tordalor.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Net.Mime;

namespace Tordalor
{
    /// <summary>
    /// Base media provider. Offers for new focus conversations or participants get their transport
    /// line corrected before the caller sees them.
    /// </summary>
    public abstract class TordalorMediaProviderBase : BackToBackMediaProvider
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        protected MediationBypassConfig _mediationBypassConfig;

        public const string MediationBypassContentType = "application/gw-sdp";
        public const string SdpContentType = "application/sdp";
        public const string XBypassId = "x-bypassid";

        /// <summary>
        /// One shared header instance is added to outgoing offers by derived classes.
        /// </summary>
        protected static SignalingHeader _msBypassSupportedHeader = new SignalingHeader("Supported", "ms-bypass");

        public MediationBypassConfig MediationBypassConfig => _mediationBypassConfig;

        public TordalorMediaProviderBase(MediationBypassConfig mediationBypassConfig, IEnumerable<string> headersToPass)
            : base(headersToPass)
        {
            _mediationBypassConfig = mediationBypassConfig;
        }

        protected override IAsyncResult BeginGetOffer(OfferAnswerContext context, Collection<SdpContentDescription> lastLocalOutgoingSdps, AsyncCallback userCallback, Object state)
        {
            // The caller's result completes only after GetOfferCompleted has post-processed the
            // base offer. Data carries the context to that callback.
            Utilities.AsyncResult<SdpOffer> asyncResult = new Utilities.AsyncResult<SdpOffer>(userCallback, state);
            asyncResult.Data = context;

            base.BeginGetOffer(context, lastLocalOutgoingSdps, new AsyncCallback(GetOfferCompleted), asyncResult);

            return asyncResult;
        }


        private void GetOfferCompleted(IAsyncResult ar)
        {
            var asyncResult = (Utilities.AsyncResult<SdpOffer>)ar.AsyncState;
            try
            {
                // The base version is called explicitly because the override below expects the
                // wrapper result, not the base one.
                var sdpOffer = base.EndGetOffer(ar);
                var context = (OfferAnswerContext)asyncResult.Data;

                if (context.LocalEndpoint.EndpointType == EndpointType.FocusCallControl &&
                    (context.Reason == SdpOfferAnswerReason.NewConversation ||
                     context.Reason == SdpOfferAnswerReason.NewParticipant))
                {
                    // Workaround for an off-by-one error in the OCS SDK stack. OCS will generate a SAVP/crypto SDP for AVP endpoints.
                    // Note we can't fix this at the generation stage since we don't know whether an INVITE to an SRTP endpoint will fail
                    // until we get the critical response code (415?) from OCS after sending the INVITE
                    FixSdpOfferAvpCryptoMismatch(sdpOffer);
                }

                asyncResult.SetAsCompleted(sdpOffer, false);
            }
            catch (Exception ex)
            {
                log.WarnException("GetOfferCompleted error", ex);
                // The error is stored in the wrapper for the caller's EndGetOffer instead of being
                // thrown on the callback thread.
                asyncResult.SetAsCompleted(ex, false);
            }
        }

        /// <summary>
        /// Derived overrides call this first and receive the offer after the fix.
        /// </summary>
        protected override SdpOffer EndGetOffer(IAsyncResult result)
        {
            return ((Utilities.AsyncResult<SdpOffer>)result).EndInvoke();
        }

        private static void FixSdpOfferAvpCryptoMismatch(SdpOffer sdpOffer)
        {
            // An entry is replaced only when FixAvpCryptoMismatch returned a new object.
            for (int i = 0; i < sdpOffer.Offers.Count; i++)
            {
                SdpContentDescription sdp = FixAvpCryptoMismatch(sdpOffer.Offers[i]);
                if (sdp != sdpOffer.Offers[i])
                {
                    sdpOffer.Offers[i] = sdp;
                }
            }
        }

        private static SdpContentDescription FixAvpCryptoMismatch(SdpContentDescription sdp)
        {
            // Workaround for an off-by-one error in the OCS SDK stack. OCS will generate a SAVP/crypto SDP for AVP endpoints.
            // Note we can't fix this at the generation stage since we don't know whether an INVITE to an SRTP endpoint will fail
            // until we get the critical response code (415?) from OCS after sending the INVITE

            string sdpStr = sdp.ToString();

            // this logic's bad. if this SDP doesn't contains RTP/AVP and crypto somewhere,
            // then that's the only way to detect that SRTP line is wrong (I'm not even sure
            // if that's still relevant)
            if (sdpStr.IndexOf("RTP/AVP", StringComparison.OrdinalIgnoreCase) >= 0
                && sdpStr.IndexOf("crypto", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Reached when the text mentions both RTP/AVP and crypto anywhere. The check per
                // media line decides what changes: e.g. an RTP/AVPF line passes this test but
                // stays unchanged.
                var globalDesc = new Sdp<SdpGlobalDescription, SdpMediaDescription>();
                if (globalDesc.TryParse(sdpStr))
                {
                    foreach (SdpMediaDescription mediaDesc in globalDesc.MediaDescriptions)
                    {
                        bool foundCrypto = false;
                        foreach (SdpAttribute attrib in mediaDesc.Attributes)
                        {
                            if (attrib.Name.IndexOf("crypto", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                foundCrypto = true;
                                break;
                            }
                        }

                        // Only lines whose transport is exactly RTP/AVP and that carry a crypto
                        // attribute become RTP/SAVP.
                        if (foundCrypto && mediaDesc.TransportProtocol.Equals("RTP/AVP", StringComparison.OrdinalIgnoreCase))
                        {
                            mediaDesc.TransportProtocol = "RTP/SAVP";
                        }
                    }

                    log.Info("Fixed 'RTP/SAVP' with crypto to 'RTP/SAVP'");
                    // A rebuilt description is returned whenever parsing succeeds, even if no line
                    // changed, so the caller replaces that entry.
                    return new SdpContentDescription(globalDesc.GetBytes());
                }
                else
                {
                    log.Warn("Failed to parse SDP. Ignoring");
                    // SDP that cannot be parsed goes out unchanged.
                    return sdp;
                }
            }

            // No fix was needed
            return sdp;
        }
    }
}
