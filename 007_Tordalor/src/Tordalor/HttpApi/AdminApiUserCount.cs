/*
 * Queries the admin API's userCount method and reads the total attribute of the returned userCount
 * element into TotalUsers.
 */
using System;
using System.Collections.Specialized;
using System.Xml.XPath;
using NLog;

namespace Tordalor.HttpApi
{
    /// <summary>
    ///  Returns the number of TORDALOR users
    /// </summary>
    internal class AdminApiUserCount : AdminApi
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays 0 until a reply is parsed successfully, and keeps its previous value when a later
        /// parse fails.
        /// </summary>
        private int _totalUsers;
        public int TotalUsers
        {
            get { return _totalUsers; }
        }

        public AdminApiUserCount()
        {
        }

        protected override NameValueCollection GetQueryParams()
        {
            return new NameValueCollection()
            {
                {"method", "userCount"},
            };
        }

        protected override UrlUserPassword UrlUserPassword => AdminReqHelper.UrlUserPassword;

        protected override bool ParseOkNode(XPathNavigator okNode)
        {
            // For <rsp stat="ok"><userCount total="42"/></rsp> this moves to userCount and sets
            // TotalUsers to 42. A missing element, an empty total or non-integer text returns
            // false, which fails the whole request.
            if (!okNode.MoveToChild("userCount", string.Empty))
            {
                return false;
            }
            // get total
            string totalStr = okNode.GetAttribute("total", string.Empty);
            if (!string.IsNullOrEmpty(totalStr))
            {
                int total;
                if (Int32.TryParse(totalStr, out total))
                {
                    _totalUsers = total;
                }
                else
                {
                    log.Warn("Got invalid total = '{0}'", totalStr);
                    return false;
                }
            }
            else
            {
                log.Info("Didn't find total");
                return false;
            }
            return true;
        }
    }
}
