/*
 * Asks the admin API for this machine's configuration and merges each returned attribute into the
 * local settings. The query names the method and sends the machine name. On an 'ok' reply, each
 * element below rsp is read as a section and each of its attributes as a property and value. A
 * remote value is applied only while the local value still equals its default, so locally edited
 * properties keep their value and are logged instead.
 */
using NLog;
using Tordalor.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.XPath;

namespace Tordalor.HttpApi
{
    /// <summary>
    /// Retrieves 'getConfiguration' from sips admin API
    /// </summary>
    internal class AdminApiGetConfiguration : AdminApi
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public AdminApiGetConfiguration()
        {

        }

        protected override NameValueCollection GetQueryParams()
        {
            return new NameValueCollection()
            {
                { "method", "getConfiguration" },
                { "server", Environment.MachineName }
            };
        }

        protected override UrlUserPassword UrlUserPassword => AdminReqHelper.UrlUserPassword;

        /// <summary>
        /// Any exception while applying is logged and turned into false, which the base callback
        /// reports as a parse failure.
        /// </summary>
        protected override bool ParseOkNode(XPathNavigator okNode)
        {
            try
            {
                return ApplyRemoteConfigWithoutSave(okNode);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                return false;
            }
        }

        private bool ApplyRemoteConfigWithoutSave(XPathNavigator node)
        {
            if (node == null && !node.Name.Equals("rsp"))
            {
                throw new ArgumentException("Remote configuration parsing sections error");
            }
            // Moves from the rsp element to its first child, so the loop starts at the first
            // section.
            if (!node.MoveToFirstChild())
            {
                throw new ArgumentException("Remote configuration sections not found");
            }

            List<string> listSections = new List<string>();
            List<string> listProperties = new List<string>();
            List<string> listValues = new List<string>();
            do
            {
                // Each pass treats the current element as a section. The loop then moves to the
                // next element in document order, so nested elements are read as sections too, not
                // only direct children.
                string section = node.Name;
                // Each non-empty attribute adds one entry to all three lists at the same index;
                // for example, <general timeout="60"/> adds general, timeout and 60.
                if (node.HasAttributes && node.MoveToFirstAttribute())
                {
                    do
                    {
                        string property = node.Name;
                        string value = node.InnerXml;
                        if (!String.IsNullOrEmpty(property) && !String.IsNullOrEmpty(value))
                        {
                            listSections.Add(section);
                            listProperties.Add(property);
                            listValues.Add(value);
                        }
                    }
                    while (node.MoveToNextAttribute());
                }
            }
            while (node.MoveToFollowing(XPathNodeType.Element));

            if (listSections.Count != listProperties.Count || listProperties.Count != listValues.Count)
            {
                throw new ArgumentException("section/property/value count mismatch");
            }

            // For now, check to make sure when updating the configuration values from web admin,
            // that values hasn't changed since the last time it was saved on local disk
            // in this case - do nothing (just report it on the log file)
            for (int i = 0; i < listSections.Count; i++)
            {
                string defaultValue = ConfigHelper.GetConfigDefaultValue(listSections[i], listProperties[i]).ToString();
                string currentValue = ConfigHelper.GetSingleConfigData(listSections[i], listProperties[i]).ToString();

                // Example: with default 30, local 30 and remote 60, the value is set to 60. If the
                // local value is 45, it stays 45 and the remote 60 is only logged.
                if (string.Compare(defaultValue, currentValue).Equals(0))
                {
                    ConfigHelper.SetSingleConfigData(listSections[i], listProperties[i], listValues[i]);
                }
                else
                {
                    log.Info($"section: '{listSections[i]}', property: '{listProperties[i]}', value: {listValues[i]}  " +
                             $"hasn't saved from web admin because changes were made in same property in local config file. The local value is '{currentValue}'");
                }
            }
            // Returns true even when every value was skipped, since skipping is not treated as an
            // error.
            return true;
        }
    }
}
