namespace Tordalor.Conference
{
    using Microsoft.Rtc.Signaling;
    using Tordalor.Utils;
    using System;

    /// <summary>
    /// Carries an ImpersonationInfo as custom SIP URI parameters. Decode reads back what Encode
    /// writes.
    /// </summary>
    public static class DialoutImpersonationHelper
    {
        // Encode impersonation info
        public static string Encode(string dialoutUri, ImpersonationInfo impersonationIfo)
        {
            SipUriParser modifiedUri = new SipUriParser(dialoutUri);

            // Null or empty fields add no parameter, and Decode then returns null for them.
            if (!string.IsNullOrEmpty(impersonationIfo.Uri))
            {
                modifiedUri.AddParameter(new SipUriParameter("X-TORDALOR-DIALOUT-URI", impersonationIfo.Uri));
            }
            if (!string.IsNullOrEmpty(impersonationIfo.PhoneUri))
            {
                modifiedUri.AddParameter(new SipUriParameter("X-TORDALOR-DIALOUT-PHONE", impersonationIfo.PhoneUri));
            }
            if (!string.IsNullOrEmpty(impersonationIfo.DisplayName))
            {
                try
                {
                    // The display name is free text, so it is Base32 encoded before going into a
                    // URI parameter. If encoding fails, only the name is dropped and the URI is
                    // still returned.
                    string base32encDisplay = Base32Url.ConvertToBase32String(impersonationIfo.DisplayName);
                    modifiedUri.AddParameter(new SipUriParameter("X-TORDALOR-DIALOUT-NAME", base32encDisplay));
                }
                catch (Exception exc)
                {
                    log.WarnException(string.Format("Error base32 encoding '{0}'", impersonationIfo.DisplayName), exc);
                }
            }

            return modifiedUri.ToString();
        }

        // Decode impersonation info
        public static ImpersonationInfo Decode(string dialoutUri)
        {
            SipUriParser parser = new SipUriParser(dialoutUri);
            SipUriParameter param;

            string uri = null;
            string phone = null;
            string displayName = null;

            // A missing parameter leaves its field null.
            param = parser.FindParameter("X-TORDALOR-DIALOUT-URI");
            if (param != null)
            {
                uri = param.Value;
            }

            param = parser.FindParameter("X-TORDALOR-DIALOUT-PHONE");
            if (param != null)
            {
                phone = param.Value;
            }

            param = parser.FindParameter("X-TORDALOR-DIALOUT-NAME");
            if (param != null)
            {
                try
                {
                    // A name that cannot be decoded stays null instead of failing the whole
                    // decode.
                    displayName = Base32Url.ConvertFromBase32String(param.Value);
                }
                catch (Exception exc)
                {
                    log.WarnException(string.Format("Error base32 decoding '{0}'", param.Value), exc);
                }
            }

            return new ImpersonationInfo(uri, phone, displayName);
        }

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    }
}
