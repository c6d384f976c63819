/*
 * Parses media bypass settings from provisioning XML and combines them with the global application
 * config to decide, per call direction, whether media bypass is on. The constructor starts with
 * everything off or null. LoadProvisioningXml fills the four parsed values and then sets the two
 * direction flags.
 */
using NLog;
using System;
using System.Xml;


namespace Tordalor.Utils
{
    public class MediationBypassConfig
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public bool BypassEnabled { get; private set; }
        public string InternalBypassMode { get; private set; }
        public string ExternalBypassMode { get; private set; }
        public string BypassId { get; private set; }
        public bool EnableFsToOcsBypass { get; private set; }
        public bool EnableOcsToFsBypass { get; private set; }

        
        /// <summary>
        /// Intialise the MediationBypassConfig
        /// </summary>
        public MediationBypassConfig()
        {
            BypassEnabled = false;
            ExternalBypassMode =
                InternalBypassMode = BypassId = null;
            EnableFsToOcsBypass = EnableOcsToFsBypass = false;
        }

        public void LoadProvisioningXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            string root = "dummyRoot";

            try
            {
                // Wrapping the fragment in one root lets several sibling property elements parse
                // as one document; lookups then search the root's direct children.
                doc.LoadXml("<" + root + ">" + xml + "</" + root + ">");
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("myns", "http://schemas.microsoft.com/2006/09/sip/provisiongrouplist-notification");

                XmlNode node = doc.SelectSingleNode(root);

                // BypassEnabled
                XmlNode property = node.SelectSingleNode("myns:property[@name='bypassEnabled']", nsmgr);
                bool flag;
                // A value that bool.TryParse rejects leaves BypassEnabled unchanged.
                if (property != null && bool.TryParse(property.InnerText, out flag))
                {
                    BypassEnabled = flag;
                }

                // InternalBypassMode
                property = node.SelectSingleNode("myns:property[@name='internalBypassMode']", nsmgr);
                // A property absent from this XML keeps whatever value an earlier call set.
                if (property != null)
                {
                    InternalBypassMode = property.InnerText;
                }

                // ExternalBypassMode
                property = node.SelectSingleNode("myns:property[@name='externalBypassMode']", nsmgr);
                if (property != null)
                {
                    ExternalBypassMode = property.InnerText;
                }

                // BypassId
                property = node.SelectSingleNode("myns:property[@name='bypassId']", nsmgr);
                if (property != null)
                {
                    BypassId = property.InnerText;
                }

                // A direction is enabled only when all of these hold: bypass is not disabled
                // globally in config, provisioning enables bypass, the bypass id is non-empty, and
                // that direction's own config flag is set. For example, bypassEnabled "true", an
                // id present and only incomingMediationServerMediaBypass set give
                // EnableOcsToFsBypass true and EnableFsToOcsBypass false.
                if (!AppConfig.Instance.GeneralConfig.mediationServerMediaBypassDisable && BypassEnabled &&
                    !string.IsNullOrEmpty(BypassId))
                {
                    // The direction flags are only ever set to true here, so a later call on the
                    // same object never switches a direction off.
                    if (AppConfig.Instance.GeneralConfig.outgoingMediationServerMediaBypass)
                        EnableFsToOcsBypass = true;
                    if (AppConfig.Instance.GeneralConfig.incomingMediationServerMediaBypass)
                        EnableOcsToFsBypass = true;
                }
            }
            catch (Exception ex)
            {
                // A parse error is logged and swallowed; if it happens before the direction check,
                // both flags keep their earlier values.
                log.WarnException("Error parsing MediationBypassConfig", ex);
            }
        }
    }
}
