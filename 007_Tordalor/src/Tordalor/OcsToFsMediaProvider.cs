/*
 * Chooses which SDP offer an incoming OCS-to-FS call passes to the base media provider, and
 * adjusts the answer when mediation bypass was accepted. SetIncomingCallOffer tries the custom
 * MIME parts first, then the multipart/alternative offers, and otherwise uses the outer offer cut
 * down to a single body. IsOfferOkForMediationBypass also stores the accepted bypass id and
 * content id. SetAnswer and EndGetAnswer read that content id later, so they change the answer
 * only after an offer on the same instance was chosen through bypass.
 */
using HttpUtils;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Signaling;
using Tordalor.Utils;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;

namespace Tordalor {
    public class OcsToFsMediaProvider : TordalorMediaProviderBase {

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private Collection<MimePartContentDescription> _customMimeParts;
        private string _xBypassId;
        private string _xBypassContentId;
        /// <summary>
        /// Set once in the constructor; when true, an application/tordalor-sdp part is never
        /// chosen, even if the receiver user agent allows direct media.
        /// </summary>
        private bool _isFsBypassMedia;
        private bool _isReceiverUaDirectMediaAllowed;
        private static readonly string _acceptedContentIdName = "ms-accepted-content-id";
        /// <summary>
        /// A single shared header instance, added to every offer built from an
        /// application/tordalor-sdp part.
        /// </summary>
        private static readonly SignalingHeader _directMediaHeader = new SignalingHeader("X-TORDALOR-DIRECT-MEDIA", "true");


        public Collection<MimePartContentDescription> CustomMimeParts {
            get { return _customMimeParts; }
        }

        public bool IsFsBypassMedia {
            get { return _isFsBypassMedia; }
        }
        public bool IsReceiverUaDirectMediaAllowed {
            get { return _isReceiverUaDirectMediaAllowed; }
        }

        public OcsToFsMediaProvider(Collection<MimePartContentDescription> customMimeParts,
            MediationBypassConfig mediationBypassConfig, bool isFsBypassMedia, bool isReceiverUaDirectMediaAllowed, IEnumerable<string> headersToPass)
            : base(mediationBypassConfig, headersToPass) {
            _customMimeParts = customMimeParts;
            _isFsBypassMedia = isFsBypassMedia;
            _isReceiverUaDirectMediaAllowed = isReceiverUaDirectMediaAllowed;
        }

        protected override void SetIncomingCallOffer(OfferAnswerContext offerAnswerContext, SdpOffer offer) {
            // order of preference is as follows:
            // 1. Conferencing: Check custom MIME parts for application/tordalor-sdp as first choice
            // 2. Conferencing: found the content type application/x-ms-mediabypass in a custom MIME part
            // 3. Check offers in the multipart/alternative
            // 4. Just use the outer MIME part as is

            SdpOffer sdpOffer = null;

            // The loop stops at the first part that qualifies under either branch. A qualifying
            // mediation bypass part that comes before a tordalor-sdp part in the collection is
            // therefore the one used.
            if (_customMimeParts != null && _customMimeParts.Count > 0) {
                foreach (var mimePart in _customMimeParts) {
                    if (mimePart.ContentType.MediaType == "application/tordalor-sdp" && _isReceiverUaDirectMediaAllowed
                        && !_isFsBypassMedia)
                    {
                        sdpOffer = new SdpOffer(new SdpContentDescription(mimePart.GetBody()), offer.MessageHeaders);
                        sdpOffer.MessageHeaders.Add(_directMediaHeader);
                        break;
                    } else if (mimePart.ContentType.MediaType.Equals(MediationBypassContentType,
                                                               StringComparison.OrdinalIgnoreCase) &&
                         IsOfferOkForMediationBypass(mimePart.ContentType.Parameters[XBypassId], mimePart.ContentId)) {
                        // Reached only when the media type matches case-insensitively and the
                        // part's bypass id equals the configured one; that check has already
                        // stored the content id the answer will carry.
                        sdpOffer = new SdpOffer(new SdpContentDescription(mimePart.GetBody()), offer.MessageHeaders);
                        break;
                    }
                }
            }

            if (sdpOffer == null) {
                // Iterate over the sdp offers in the multipart/alternative and look for x-ms-mediabypass
                foreach (var sdpContentDesc in offer.Offers) {
                    // Applies the same bypass test to each alternative in order, and the first
                    // match wins; only that alternative's body goes into the new offer.
                    if (sdpContentDesc.ContentType.MediaType.Equals(MediationBypassContentType,
                                                            StringComparison.OrdinalIgnoreCase) &&
                        IsOfferOkForMediationBypass(sdpContentDesc.ContentType.Parameters[XBypassId], sdpContentDesc.ContentId)) {
                        sdpOffer = new SdpOffer(new SdpContentDescription(sdpContentDesc.GetBody()), offer.MessageHeaders);
                        break;
                    }
                }
            }
            if (sdpOffer == null) {
                // No bypass match, so the caller's own offer object is passed on.
                sdpOffer = offer;       // use the outer MIME part as is
                MakeSingleSdpOffer(sdpOffer);
            }

            base.SetIncomingCallOffer(offerAnswerContext, sdpOffer);
        }

        /// <summary>
        /// Succeeds only when a bypass config exists, OCS-to-FS bypass is enabled and the offered
        /// id equals the configured one, compared case-sensitively. On success both ids are stored
        /// for SetAnswer and EndGetAnswer; on failure the fields keep their earlier values.
        /// </summary>
        private bool IsOfferOkForMediationBypass(string bypassId, string bypassContentId) {
            if (_mediationBypassConfig != null && _mediationBypassConfig.EnableOcsToFsBypass && bypassId.Equals(_mediationBypassConfig.BypassId)) {
                _xBypassId = bypassId;
                _xBypassContentId = bypassContentId;
                return true;
            } else
                return false;
        }

        /// <summary>
        /// With a recorded bypass content id, the answer body is parsed and an x-bypass attribute
        /// with no value is appended to the first media description. A new answer with the same
        /// status then replaces the original. A body that fails to parse becomes an answer
        /// generation failure that wraps the parse error.
        /// </summary>
        protected override void SetAnswer(OfferAnswerContext offerAnswerContext, SdpOffer offer, SdpAnswer answer) {
            // Mediation case: add x-bypass attribute to the answer
            if (!string.IsNullOrEmpty(_xBypassContentId)) {
                Sdp<SdpGlobalDescription, SdpMediaDescription> sdp = new Sdp<SdpGlobalDescription, SdpMediaDescription>();
                ContentDescription answerContentDesc = answer.Answer;

                try {
                    sdp.Parse(answerContentDesc.GetBody());
                } catch (MessageParsingException e) {
                    throw new OfferAnswerException(OfferAnswerFailureReason.AnswerGenerationFailure,
                        "Could not parse SDP", e);
                }

                sdp.MediaDescriptions[0].Attributes.Add(new SdpAttribute("x-bypass", null));

                answer = new SdpAnswer(new SdpContentDescription(sdp.GetBytes()), answer.Status);
            }

            base.SetAnswer(offerAnswerContext, offer, answer);
        }

        /// <summary>
        /// When bypass was accepted, adds the bypass-supported header and an ms-accepted-content-id
        /// header that names the content id of the accepted part.
        /// </summary>
        protected override SdpAnswer EndGetAnswer(IAsyncResult result) {
            SdpAnswer sdpAnswer = base.EndGetAnswer(result);
            if (!string.IsNullOrEmpty(_xBypassContentId)) {
                sdpAnswer.MessageHeaders.Add(_msBypassSupportedHeader);
                sdpAnswer.MessageHeaders.Add(new SignalingHeader(_acceptedContentIdName, _xBypassContentId));
            }
            return sdpAnswer;
        }

        /// <summary>
        /// Reduces the offer to one alternative, picked by useSdpOfferIndex, and changes the offer
        /// in place. An index past the end falls back to the first. For example, with three offers
        /// an index of 1 keeps the second and an index of 5 keeps the first.
        /// </summary>
        private void MakeSingleSdpOffer(SdpOffer sdpOffer) {
      if (sdpOffer.Offers == null || sdpOffer.Offers.Count == 1) return;
            int totalOffers = sdpOffer.Offers.Count;
            int index = AppConfig.Instance.GeneralConfig.useSdpOfferIndex;
            if (index >= totalOffers) index = 0;
            var selOffer = sdpOffer.Offers[index];
            sdpOffer.Offers.Clear();
            sdpOffer.Offers.Add(selOffer);


    }
    }
}
