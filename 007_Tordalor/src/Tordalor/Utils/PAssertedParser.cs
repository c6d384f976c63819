using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Rtc.Signaling;

namespace Tordalor.Utils
{
    /// <summary>
    /// Parses a caller-identity header into display name, SIP URI and tel URI. Properties stay null
    /// for parts that are absent.
    /// </summary>
    class PAssertedParser
    {
        private string _displayName;
        private string _sipUri;
        private string _telUri;

        public string DisplayName
        {
            get { return _displayName; }
        }

        public string SipUri
        {
            get { return _sipUri; }
        }

        public string TelUri
        {
            get { return _telUri; }
        }

        /// <summary>
        /// Parsing happens in the constructor, so an invalid header throws from new. A null or
        /// empty header leaves all three properties null.
        /// </summary>
        public PAssertedParser(string header)
        {
            Parse(header);            
        }


        /// <summary>
        /// Single left-to-right pass. A display name is read only when the header starts with '"'.
        /// Then the first &lt;...&gt; block becomes the SIP URI and the second becomes the tel URI.
        /// Characters between blocks are ignored. Example: "\"Front Desk\" &lt;sip:1001@x&gt;
        /// &lt;tel:+1200&gt;" gives Front Desk, sip:1001@x and tel:+1200.
        /// </summary>
        private void Parse(string header)
        {

            // [ <display name"> ] <{ sip:1001@domain.name }> <{ tel:+12001111111 }>

            bool dispNameComplete = false;
            bool sipUriCompileted = false;
            bool telUriCompleted = false;
            bool sipUriStarted = false;
            bool telUriStarted = false;
            bool containsSpecialChar = false;

            if (string.IsNullOrEmpty(header))
            {
                // nothing to do
                return;
            }

            StringBuilder strBuff = new StringBuilder(header.Length);

            // The opening quote at index 0 is skipped because the display name branch starts at
            // idx 1.
            if (!header[0].Equals('"'))
            {
                // no display name. move on to SIP Uri
                dispNameComplete = true;
            }

            for (int idx = 0; idx < header.Length; idx++)
            {
                // check and extract the display name
                if (!dispNameComplete && idx > 0)
                {
                    // there is a display name. extract and confirm if it ended correctly
                    if (header[idx].Equals('"'))
                    {
                        // check if this is NOT an escaped double-quote
                        if (!header[idx - 1].Equals('\\'))
                        {
                            // wrap it up and transport the buffer to a stringbuilder object                            
                            dispNameComplete = true;
                            _displayName = strBuff.ToString();
                            strBuff.Remove(0, strBuff.Length);
                            continue;
                        }
                    }

                    // the next two if-blocks remove the '\' escape character from between escaped chracters
                    if (header[idx].Equals('\\') && !containsSpecialChar)
                    {
                        containsSpecialChar = true;
                    }
                    else
                    {
                        // append the escaped character to strBuff
                        strBuff.Append(header[idx]);
                        containsSpecialChar = false;
                    }


                }

                // check and extract the sip uri
                else if (dispNameComplete && !sipUriCompileted)
                {

                    // typical SIP uri format - <sip:1001@domain.name>. extract the SIP Uri and confirm if it ended correctly                    
                    if (header[idx].Equals('<') && !sipUriStarted)
                    {
                        sipUriStarted = true;
                    }
                    else if (header[idx].Equals('>') && sipUriStarted)
                    {
                        sipUriCompileted = true;
                        _sipUri = strBuff.ToString();
                        strBuff.Remove(0, strBuff.Length);
                    }
                    // check for the next block of tel uri
                    else if (header[idx].Equals('>') && !sipUriStarted)
                    {
                        sipUriCompileted = true;
                    }
                    else if (sipUriStarted && !sipUriCompileted)
                    {
                        strBuff.Append(header[idx]);
                    }
                }

                // check and extract the tel uri if one exists
                else if (dispNameComplete & sipUriCompileted && !telUriCompleted)
                {
                    // typical tel uri format - <tel:+12001111111>
                    if (header[idx].Equals('<') && !telUriStarted)
                    {
                        telUriStarted = true;
                    }
                    else if (header[idx].Equals('>') && telUriStarted)
                    {
                        telUriCompleted = true;
                        _telUri = strBuff.ToString();
                        strBuff.Remove(0, strBuff.Length);
                    }
                    else if (header[idx].Equals('>') && !telUriStarted)
                    {
                        telUriCompleted = true;
                    }
                    else if (telUriStarted && !telUriCompleted)
                    {
                        strBuff.Append(header[idx]);
                    }
                }
            }

            // final validation before we blow up the existence of the Uri objects
            if (
                    (telUriStarted && !telUriCompleted)
                    ||
                    (sipUriStarted && !sipUriCompileted)
                    ||
                    (!telUriStarted && telUriCompleted)
                    ||
                    (!sipUriStarted && sipUriCompileted)
                    ||
                    (!sipUriStarted && !sipUriCompileted)
                    ||
                    (_sipUri.Length < 4)
             )
            {
                // Reached when a block is opened but not closed, closed without being opened, or
                // when there is no SIP block at all.
                throw new Exception("P-Asserted header is invalid");
            }

            // parser quirks - some clients put the tel uri as the sip uri. corrrect it.
            if (!string.IsNullOrEmpty(_sipUri))
            {
                // When the first bracketed URI starts with "tel" in any case, the two swap. TelUri
                // then holds it, and SipUri takes the second block or null. Example: "<tel:+1200>
                // <sip:1001@x>".
                if (string.Compare(_sipUri.Substring(0, 3), "tel", true).Equals(0))
                {
                    string tmpPhoneUri = _telUri;

                    _telUri = _sipUri;
                    _sipUri = tmpPhoneUri;
                }
            }
        }
    }
}
