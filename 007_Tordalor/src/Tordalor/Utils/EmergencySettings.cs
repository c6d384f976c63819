/*
 * Reads emergency calling settings from provisioning data and says whether a dialed number is one
 * of the configured emergency numbers. The provisioning constructor parses the location policy XML
 * through LoadProvisioningXml. It then fills EmergencyNumbersDict with the dial string and each
 * part of the semicolon-separated dial mask. IsEmergency is an exact key lookup in that
 * dictionary.
 */
using Microsoft.Rtc.Collaboration.Presence;
using System;
using System.Collections.Generic;
using System.Xml;
using NLog;
using System.Diagnostics;


namespace Tordalor.Utils
{
    public class EmergencySettings
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public bool EnhancedEmergencyServicesEnabled { get; private set; }
        public string EmergencyDialString { get; private set; }
        public string EmergencyDialMask { get; private set; }
        public List<string> EmergencyNumbers { get; private set; }
        /// <summary>
        /// Only the keys are used, and this class stores null as every value. The dictionary stays
        /// null under the parameterless constructor or without location policy data, and
        /// IsEmergency then returns false for every number.
        /// </summary>
        public Dictionary<string, object> EmergencyNumbersDict;

        public EmergencySettings()
        {
            EnhancedEmergencyServicesEnabled = false;
            EmergencyDialString = "";
            EmergencyDialMask = "";
        }

        public EmergencySettings(ProvisioningData provisioningData)
        {
            if (provisioningData == null || provisioningData.LocationPolicyConfiguration == null)
            {
                EnhancedEmergencyServicesEnabled = false;
                EmergencyDialString = "";
                EmergencyDialMask = "";
                return;
            }

            // LoadProvisioningXml sets the dial string and mask only when their elements exist;
            // otherwise they keep their null default, which is why both are null-checked below.
            LoadProvisioningXml(provisioningData);
            EmergencyNumbersDict = new Dictionary<string, object>();
            if (EmergencyDialString != null && !EmergencyDialString.Equals(""))
                EmergencyNumbersDict[EmergencyDialString] = null;
            if (EmergencyDialMask != null && !EmergencyDialMask.Equals(""))
            {
                // A dial string "911" and a mask "112;999" give the keys 911, 112 and 999. A
                // repeated number collapses into one key, and empty parts such as those from ";;"
                // are skipped.
                var parrts = EmergencyDialMask.Split(';');
                if (parrts != null)
                {
                    foreach (var num in parrts)
                    {
                        if (num != string.Empty && !num.Equals(""))
                            EmergencyNumbersDict[num] = null;
                    }
                }
            }
        }

        public bool IsEmergency(string number)
        {
            // The match is exact on the whole string with no trimming, so "911 " does not match
            // 911.
            return number != null && EmergencyNumbersDict != null && EmergencyNumbersDict.ContainsKey(number);
        }

        /// <summary>
        /// Public and callable again; it overwrites only the values whose elements are found and
        /// does not rebuild EmergencyNumbersDict.
        /// </summary>
        public void LoadProvisioningXml(ProvisioningData provisioningData)
        {
            string elementXml = provisioningData.LocationPolicyConfiguration.ElementXml;
            XmlDocument doc = new XmlDocument();
            string root = "dummyRoot";

            try
            {
                // The element XML may hold several sibling elements, which are not a valid
                // document on their own. Wrapping them in one root lets LoadXml parse them, and
                // the lookups below then search only the root's direct children in the
                // provisioning notification namespace.
                doc.LoadXml("<" + root + ">" + elementXml + "</" + root + ">");
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("myns", "http://schemas.microsoft.com/2006/09/sip/provisiongrouplist-notification");

                XmlNode node = doc.SelectSingleNode(root);

                // EnhancedEmergencyServicesEnabled
                XmlNode property = node.SelectSingleNode("myns:property[@name='EnhancedEmergencyServicesEnabled']", nsmgr);
                bool flag;
                if (property != null && bool.TryParse(property.InnerText, out flag))
                {
                    EnhancedEmergencyServicesEnabled = flag;
                }

                // EmergencyDialString
                property = node.SelectSingleNode("myns:property[@name='EmergencyDialString']", nsmgr);
                if (property != null)
                {
                    EmergencyDialString = property.InnerText;
                }

                // EmergencyDialMask
                property = node.SelectSingleNode("myns:property[@name='EmergencyDialMask']", nsmgr);
                if (property != null)
                {
                    EmergencyDialMask = property.InnerText;
                }

                log.Debug("Emergency is {0} : EmergencyDialString = '{1}', EmergencyDialMask = '{2}'",
                    EnhancedEmergencyServicesEnabled ? "Supported" : "Not-Supported", EmergencyDialString, EmergencyDialMask);
            }
            catch (Exception ex)
            {
                // Any parse error is logged and swallowed, and values assigned before the failure
                // stay in place.
                log.WarnException("Error parsing LocationPolicyConfiguration", ex);
            }
        }
    }
}
