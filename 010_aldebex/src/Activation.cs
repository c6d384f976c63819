/*
 * Activates and inspects a HASP license for one feature through the Aladdin.HASP API and a native
 * activation wrapper. ConfigActivationSettings must run first, because Login, Activate,
 * GetLicense, GetC2V and createV2C all read the feature id or server address it stores. Activate
 * gets the key's update information (C2V) from GetC2V and sends it with a product key through the
 * wrapper, which returns V2C text; Activate then applies that text with Hasp.Update. GetLicense
 * queries the feature, parses the XML into the disabled, expired and demo flags, and has
 * buildLicenseString turn each license element into a readable message. The properties then expose
 * those results.
 */
using System;
using System.Runtime.InteropServices;
using Aladdin.HASP;
using System.Collections.Specialized;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace aldebex
{
    public class Activation
    {
        /// <summary>
        /// The native wrapper calls report success as this value, so their return codes are
        /// compared against it.
        /// </summary>
        const int success_status = 0;

        /// <summary>
        /// Scope XML that limits a query to the license manager on the local host.
        /// </summary>
        public const string localScope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?> " +
            "<haspscope>" +
            "    <license_manager hostname =\"localhost\" /> " +
            "</haspscope>";
        /// <summary>
        /// Empty scope passed to Login.
        /// </summary>
        public const string defaultScope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?> " +
            "<haspscope/> ";

        #region variables
        protected StringCollection stringCollection = null;
        protected TextBox textHistory = null;
        string m_server_address;
        uint m_server_port;
        int m_feature_id;
        /// <summary>
        /// Set from each feature element's disabled attribute in GetLicense. A later feature
        /// element overwrites an earlier one.
        /// </summary>
        bool m_disabled;
        bool m_expired;
        /// <summary>
        /// True when a feature's locked attribute is exactly "false".
        /// </summary>
        bool m_demo;
        string m_licString;
        Hasp m_hasp;
        /// <summary>
        /// Set once a started trial has been reported. Later license elements that describe an
        /// unstarted trial then leave the message unchanged.
        /// </summary>
        bool m_trial_active;
        /// <summary>
        /// Set by a perpetual license. Trial licenses that come later in the same GetLicense pass
        /// then leave the message unchanged.
        /// </summary>
        bool m_perpetual;
        #endregion
        /// <summary>
        /// Prepares the native wrapper for the given host and returns 0 on success.
        /// </summary>
        [DllImport("hasp_act_wrapper_x64.dll")]
        public static extern int Hasp_act_wrapper_init(string host);

        /// <summary>
        /// Sends C2V text and a product key and writes the resulting V2C text into the builder.
        /// Both callers pass 0 as maxSz.
        /// </summary>
        [DllImport("hasp_act_wrapper_x64.dll")]
        public static extern int Hasp_act_wrapper_v2c([In]string c2v,
            [In]string product_key,
            [In,Out]StringBuilder v2c,
            [In]int maxSz);

        #region public function

        public Activation()
        {
        }

        /// <summary>
        /// Builds a new Hasp handle for the configured feature on every call, which replaces any
        /// earlier handle. Returns the login HaspStatus as an int.
        /// </summary>
        public  int Login()
        {
            HaspFeature m_feature = HaspFeature.FromFeature(m_feature_id);
            m_hasp = new Hasp(m_feature);
            HaspStatus m_status = m_hasp.Login(VendorCode.Code, defaultScope);
            return ((int)m_status);
        }

        /// <summary>
        /// Returns -1 when no handle exists or the session is not logged in. Otherwise it returns
        /// the logout HaspStatus as an int.
        /// </summary>
        public int Logout()
        {
            if (m_hasp == null) return -1;
            if (!m_hasp.IsLoggedIn())
            {
                return -1;
            }
           
            HaspStatus m_status = m_hasp.Logout();
            return((int)m_status);
        }

        public void ConfigActivationSettings(string serverAdd, int port, int featureID)
        {
            m_server_address = serverAdd;
            // The cast is unchecked, so a negative port becomes a large unsigned value.
            m_server_port = (uint)port;
            m_feature_id = featureID;

        }

        /// <summary>
        /// Returns the wrapper's own code if initialisation fails, -1 if V2C generation or
        /// Hasp.Update fails, and 0 on success.
        /// </summary>
        public int Activate(string strProductKey)
        {
            int retVal = -1;
            retVal = Hasp_act_wrapper_init(m_server_address);
            if (retVal != success_status) return retVal;
            string c2v_str = null;
            // GetC2V reports no status, so the C2V text is passed on exactly as the query left it.
            GetC2V(ref c2v_str);
            // Gives the wrapper room for 20480 characters of V2C text.
            StringBuilder v2cInfo = new StringBuilder(1024 * 20);
            retVal = Hasp_act_wrapper_v2c(c2v_str, strProductKey, v2cInfo, 0);
            if (retVal != success_status) return -1;
            string xmlresponse = null;
            // Applies the V2C to the key. The XML response is not examined.
            HaspStatus status = Hasp.Update(v2cInfo.ToString(), ref xmlresponse);
            if (status != HaspStatus.StatusOk) return -1;
            return success_status;
        }
        /// <summary>
        /// Clears the message and both suppression flags, so each call rebuilds the license summary
        /// from scratch.
        /// </summary>
        public int GetLicense()
        {
            m_licString = "";
            m_trial_active = false;
            m_perpetual = false; 
            string info = null;
            // Restricts the query to this feature on HASP-SL keys.
            string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                 "<haspscope>" +
                 "   <feature id=\"" + m_feature_id.ToString() + "\">" +
                 "       <hasp type=\"HASP-SL\" />" +
                 "   </feature>" +
                 "</haspscope>";

            // Asks for each feature's locked, expired and disabled attributes, its license
            // element, and the id of the key that holds it.
            string format = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                 "<haspformat root=\"hasp_info\">" +
                 "    <feature>" +
                 "       <attribute name=\"locked\" />" +
                 "       <attribute name=\"expired\" />" +
                 "       <attribute name=\"disabled\" />" +
                 "       <element name=\"license\" />" +
                 "       <hasp>" +
                 "           <attribute name=\"id\" />" +
                 "       </hasp>" +
                 "    </feature>" +
                 "</haspformat>";

            HaspStatus status = Hasp.GetInfo(scope, format, VendorCode.Code, ref info);

            //Check Gethasp Status
            if (status != HaspStatus.StatusOk) return -1;
            // Writes the raw XML to xml_info.xml in the current working directory and replaces any
            // earlier copy.
            StreamWriter writestream = new StreamWriter("xml_info.xml");

            //read hasp xml output
            writestream.Write(info);
            writestream.Close();
            StringReader stringreader = new StringReader(info);
            XmlTextReader reader = new XmlTextReader(stringreader);
        
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        // The Console output only echoes the parsed structure and has no effect on
                        // the results.
                        Console.Write("<" + reader.Name);

                        if (reader.Name == "feature")
                        {
                            // After MoveToAttribute, reader.Name and reader.Value refer to the
                            // current attribute, not to the feature element.
                            for (int i = 0; i < reader.AttributeCount; i++)
                            {
                                reader.MoveToAttribute(i);
                                if (reader.Name == "disabled")
                                {
                                    if (reader.Value == "true")
                                    {
                                        m_disabled = true;
                                    }
                                    else
                                    {
                                        m_disabled = false;
                                    }
                                }
                                if (reader.Name == "expired")
                                {
                                    if (reader.Value == "true")
                                    {
                                        m_expired = true;
                                    }
                                    else
                                    {
                                        m_expired = false;
                                    }
                                }
                                if (reader.Name == "locked")
                                {
                                    if (reader.Value == "false")
                                    {
                                        m_demo = true;
                                    }
                                    else
                                    {
                                        m_demo = false;
                                    }
                                }
                            }
                        }
                        if (reader.Name == "license")
                        {
                            // buildLicenseString advances this same reader, so parsing here
                            // resumes after the license content it consumed.
                            buildLicenseString(reader);
                        }

                        break;
                    case XmlNodeType.Text: //Display the text in each element.
                        Console.WriteLine(reader.Value);
                        break;
                    case XmlNodeType.EndElement: //Display the end of the element.
                        Console.Write("</" + reader.Name);
                        Console.WriteLine(">");
                        break;
                    case XmlNodeType.Attribute:                         

                        break;
                }
            }
            
            // On success this is HaspStatus.StatusOk cast to int.
            return (int)status;
        }

        public void buildLicenseString( XmlTextReader reader)
        {
            string lic_type = null;
            string trial_time_start = null;
            string total_time = null;
            bool licenseRead = false;
            // Reads forward until an end element arrives after all three values are known, or
            // after a perpetual type has been seen.
            while (!licenseRead && reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        if (reader.Name == "license_type")
                        {
                            // Moves onto the text node, so the check below compares the license
                            // type value itself.
                            reader.Read();
                        }
                        if (reader.Value == "trial" || reader.Value == "perpetual")
                        {
                            lic_type = reader.Value;
                        }
                        if (reader.Name == "time_start")
                        {
                            reader.Read();
                            trial_time_start = reader.Value;
                        }
                        if (reader.Name == "total_time")
                        {
                            reader.Read();
                            total_time = reader.Value;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (lic_type != null && trial_time_start != null && total_time != null
                            || lic_type == "perpetual")
                        {
                            licenseRead = true;
                        }
                        break;
                    case XmlNodeType.Attribute:

                        break;
                    case XmlNodeType.Text:                        
                        break;
                }
            }

            if (lic_type == "trial")
            {
                if (m_perpetual) return;

                // total_time is in seconds, and TimeSpan counts 10,000,000 ticks per second. For
                // example, 2592000 seconds gives totalDays = 30.
                Int64 totalSeconds = Convert.ToInt64(total_time);
                TimeSpan totalTimeSpan = new TimeSpan(totalSeconds * 10000000);
                long totalDays = totalTimeSpan.Days;
                long delta = 0;
                // An unstarted trial reports its full length. It is skipped when a started trial
                // has already set the message.
                if (trial_time_start == "uninitialized")
                {
                    if (m_trial_active) return;
                    trial_time_start = "0";
                    delta = totalDays;
                }
                else
                {
                    TimeSpan spanFromEpoch = DateTime.Now - new DateTime(1970, 1, 1);
                    var dayFromEpch = spanFromEpoch.Days;
                    Int64 trialStartSeconds = Convert.ToInt64(trial_time_start);
                    TimeSpan trialStartTimeSpan = new TimeSpan(trialStartSeconds * 10000000);
                    var trialStartDays = trialStartTimeSpan.Days;
                    // Whole days left equal total days minus the days elapsed since the start.
                    // Both counts run from 1970-01-01, with the current time taken in local time.
                    // For example, total 30, start at day 19000 and today at day 19010 gives 20.
                    delta = totalDays - (dayFromEpch - trialStartDays);
                    m_trial_active = true;
                }

                // Clamps an overrun trial to 0 days left instead of a negative count.
                if (delta < 0) delta = 0;
                m_licString = "Your demo license is still active. " +
                    delta + " of " + totalDays + " days left.";
                return;

            }
            if (lic_type == "perpetual")
            {
                // Always overwrites the message, and it also blocks trial messages that come after
                // it.
                m_licString = "Your license is perpetual ";
                m_perpetual = true;
                return;
            }
            if (lic_type == "expiration")
            {
                if (m_perpetual) return;

                Int64 total_expired_secs = Convert.ToInt64(total_time);
                DateTime expiration_date = new DateTime(total_expired_secs);
                m_licString = "Your license is expiration on  " +
                    expiration_date.Date.ToShortDateString();
                m_perpetual = true;
                return;
            }
        }
        /// <summary>
        /// The "updateinfo" format makes GetInfo return the key's C2V text, which is written into
        /// c2v_str.
        /// </summary>
        private void GetC2V(ref string c2v_str)
        {
            string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                    "<haspscope>" +
                    "   <feature id=\"" + m_feature_id.ToString() + "\">" +
                    "       <hasp type=\"HASP-SL\" />" +
                    "   </feature>" +
                    "</haspscope>";

            string format = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                 "<haspformat format=\"updateinfo\" />";
            HaspStatus status = Hasp.GetInfo(scope, format, VendorCode.Code, ref c2v_str);
        }

        /// <summary>
        /// Runs the same wrapper steps as Activate but takes the caller's C2V and does not apply
        /// the result. It returns the wrapper's code, and outV2CInfo is set even when V2C
        /// generation fails.
        /// </summary>
        public int createV2C(string c2vInfo, string strProductKey, ref string outV2CInfo)
        {
            int retVal = Hasp_act_wrapper_init(m_server_address);
            if (retVal != success_status) return retVal;
            StringBuilder v2cInfo = new StringBuilder(1024 * 20);
            retVal = Hasp_act_wrapper_v2c(c2vInfo, strProductKey, v2cInfo, 0);
            outV2CInfo = v2cInfo.ToString();
            return retVal;
        }
        /// <summary>
        /// Reflects the last GetLicense call and is null before the first one.
        /// </summary>
        public string LicenseString
        {
           get{return m_licString;}
        }

        /// <summary>
        /// Reflects the locked attribute from the last GetLicense call and is false before any
        /// call.
        /// </summary>
        public bool IsDemo
        {
           get{return m_demo;}
        }
        public bool IsDisabed
        {
            get { return m_disabled; }
        }
        public bool IsExpired
        {
            get { return m_expired; }
        }
        #endregion
    }
}
