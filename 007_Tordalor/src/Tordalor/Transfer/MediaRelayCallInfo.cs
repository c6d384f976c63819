namespace Tordalor.Transfer
{
	using NLog;
	using Microsoft.Rtc.Signaling;
	using System;
	using System.Collections.Generic;
	using global::Tordalor.Utils;

	/// <summary>
	/// Handling transfer between FS call and outgoing OCS call via media relay
	/// That is, we replace Lync/ExUM endpoint for FS call, thereby initiating media relay with the FS endpoint
	/// </summary>
	internal class MediaRelayCallInfo
	{
		private static Logger log = LogManager.GetCurrentClassLogger();

		public string OwnerUri { get; private set; }
		public string CallToReplaceKey { get; private set; }
		public string OcsDst { get; private set; }
		public IEnumerable<SignalingHeader> ExtraHeaders { get; private set; }

		private MediaRelayCallInfo(string ownerUri, string callToReplaceKey, string ocsDst, IEnumerable<SignalingHeader> extraHeaders)
		{
			OwnerUri = ownerUri;
			CallToReplaceKey = callToReplaceKey;
			OcsDst = ocsDst;
			ExtraHeaders = extraHeaders;
		}

		/// <summary>
		/// Returns null unless the input parses as a SIP URI with user@host and carries the media
		/// relay flag. An empty Replaces or Dst, or a Dst that fails to decode, also yields null.
		/// Exceptions are logged and turned into null.
		/// </summary>
		public static MediaRelayCallInfo GetMediaRelayCallInfo(string transferredBy)
		{
			// https://tools.ietf.org/html/rfc3892#section-3
			//
			// Referred-By and Replaces (from Reference 7)
			//
			// This draft describes two new SIP header fields that are primarily intended to
			// indicate the participation of the referring party in the replacement INVITE
			// request. These header fields are called "Referred-By" and "Replaces".
			//
			// 2.7.  The SIP "Replaces" header field
			//
			// The Replaces request header field in a SIP INVITE request tells a UAS to
			// cause a particular dialog (identified by the Call-ID, to-tag, and from-tag)
			// to be terminated (as specified in Section 2.2) and replaced by the new
			// dialog. 
			//
			// Refer-To: <call from FS to Lync>?Replaces=<call from TORDALOR to Lync>
			// Referred-By: sip:<call from from TORDALOR to Lync>
			//  
			// Refer-To: <call from FS to Lync>?Replaces=<call from TORDALOR to Lync>
			// Referred-By: sip:<call from from TORDALOR to Lync>?X-TORDALOR-REFER-FROM-OCS&X-TORDALOR-USE-MEDIA-RELAY
			// In the latter case we got "USE-MEDIA-RELAY" token in Referred-By header field, then ignore the Replaces header field and creat a new call from Lync to TORDALOR.

			try 
			{
				SipUriParser ownerUri;
				if (SipUriParser.TryParse(transferredBy, out ownerUri))
				{
					if (String.IsNullOrEmpty(ownerUri.UserAtHost))
					{
						return null;
					}

					// Only user@host is kept, and all parameters and headers are dropped from the
					// owner.
					var owner = "sip:" + ownerUri.UserAtHost;

					// check X-TORDALOR-USE-MEDIA-RELAY
					if (ownerUri.FindParameter(TransferFsToMediaRelay.UseMediaRelayParamName) == null)
					{
						return null;
					}
				
					// check Replaces
					string replaces = null;

					var replacesHeader = ownerUri.FindParameter(TransferFsToMediaRelay.ReplacesParamName);
					// An absent Replaces leaves CallToReplaceKey null, meaning a new call is set
					// up. A Replaces that is present but empty rejects the whole request.
					if (replacesHeader != null)
					{
						replaces = replacesHeader.Value;
						if (String.IsNullOrEmpty(replaces))
						{
							return null;
						}
						replaces = Base32Url.ConvertFromBase32String(replaces);
					}

					string ocsDst = null;
					IEnumerable<SignalingHeader> headers = null;
					var ocsDstHeader = ownerUri.FindParameter(TransferFsToMediaRelay.OcsDstParamName);
					if (ocsDstHeader != null)
					{
						var dst = ocsDstHeader.Value;
						if (String.IsNullOrEmpty(dst))
						{
							return null;
						}

						try
						{
							ocsDst = Base32Url.ConvertFromBase32String(dst);
						}
						catch (Exception ex)
						{
							log.WarnException(String.Format("Error base32 decoding '{0}'", dst), ex);
							return null;
						}

						// Extra headers such as the skip-pin command are collected only when Dst
						// is present; otherwise ExtraHeaders stays null.
						headers = ownerUri.GetHeaders();
					}

					return new MediaRelayCallInfo(owner, replaces, ocsDst, headers);
				}

				log.Warn("Error parsing transfer for media realy header");

			}
			catch (Exception ex)
			{
				log.WarnException("Error parsing transfer for media realy header", ex);
			}

			return null;
		}
	}
}
