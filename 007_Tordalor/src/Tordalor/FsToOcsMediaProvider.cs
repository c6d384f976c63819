using BackToBack;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Signaling;
using Tordalor.Utils;
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Text;

namespace Tordalor
{
    //Flow 2: Convert SDP in OK message to standard SDP before sending to client.
    public class FsToOcsMediaProvider : TordalorMediaProviderBase
    {
        private bool _enableFsToOcsBypass;

        public FsToOcsMediaProvider(MediationBypassConfig mediationBypassConfig, IEnumerable<string> headersToPass)
            : base(mediationBypassConfig, headersToPass)
        {
            _enableFsToOcsBypass =
                AppConfig.Instance.GeneralConfig.outgoingMediationServerMediaBypass &&
                _mediationBypassConfig != null &&
                _mediationBypassConfig.BypassEnabled &&
                !string.IsNullOrEmpty(_mediationBypassConfig.BypassId);
           
        }

 

        //
        // This function modifies the SDP to meet MSFT mediation bypass specification requirement.
        //
        protected override SdpOffer EndGetOffer(IAsyncResult result)
        {
            // The base applies the crypto fix first. The bypass changes build on that result.
            var sdp = base.EndGetOffer(result);


            // Without config enabling bypass, the offer passes through as the base produced it.
            if (_mediationBypassConfig != null &&
                _mediationBypassConfig.EnableFsToOcsBypass)
            {
                sdp.MessageHeaders.Add(_msBypassSupportedHeader);

                // we need to parse the sdp, and add the x-bypassid attribute (and make sure it's in all media
                // descriptions!)
                var remoteSdpParser = new Sdp<SdpGlobalDescription, SdpMediaDescription>();

                // Exactly one offer body is required. Zero or several abort the offer with
                // OfferAnswerException.
                if (sdp.Offers == null || sdp.Offers.Count != 1)
                {
                    throw new OfferAnswerException("Unexpected number of offers in SDP");
                }


                if (!remoteSdpParser.TryParse(sdp.Offers[0].GetBody()))
                {
                    throw new OfferAnswerException("Failed to parse SDP");
                }


                // The same bypass id goes on every media description.
                foreach (SdpMediaDescription media in remoteSdpParser.MediaDescriptions)
                {
                    media.Attributes.Add(new SdpAttribute(XBypassId, _mediationBypassConfig.BypassId));
                }


                // The offer is rebuilt from the re-serialized SDP with the earlier headers,
                // including the ms-bypass Supported header, plus TordalorOutMediationBypassHeader.
                sdp = new SdpOffer(
                    new SdpContentDescription(remoteSdpParser.GetBytes()),
                    sdp.MessageHeaders)
                { MessageHeaders = { TordalorHeaders.TordalorOutMediationBypassHeader } };
            }

            return sdp;
        }

        protected override void SetAnswer(OfferAnswerContext context, SdpOffer originalOffer, SdpAnswer answer)
        {

            if (answer.Answer != null)
            {
                // With bypass enabled, a bypass-type answer is relabelled as plain SDP before the
                // base handles it. The body is left unchanged.
                if (answer.Answer.ContentType.MediaType.Equals(MediationBypassContentType, StringComparison.OrdinalIgnoreCase))
                {
                    if (_mediationBypassConfig != null && _mediationBypassConfig.EnableFsToOcsBypass)
                    {
                        answer.Answer.ContentType = new ContentType(SdpContentType);
                    }
                }
            }

            base.SetAnswer(context, originalOffer, answer);
        }

    }
}
