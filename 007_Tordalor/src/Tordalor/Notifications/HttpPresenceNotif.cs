/*
 * Points the AdminApi request flow at a notification URL with no user or password and no query
 * parameters; any response that reaches the ok node counts as success.
 */
using System.Collections.Specialized;
using System.Web;
using System.Xml.Serialization;
using HttpUtils;
using System.Xml.XPath;
using Tordalor.HttpApi;

namespace Tordalor.Notifications
{
    class HttpPresenceNotif:AdminApi
    {
        string _notifUrl;
        public string Url { get { return _notifUrl; } }
        public HttpPresenceNotif(string notifUrl)
        {
            _notifUrl = notifUrl;
        }


        protected override UrlUserPassword UrlUserPassword
        {
            get { return new UrlUserPassword(_notifUrl, null, null); }
        }

        protected override NameValueCollection GetQueryParams()
        {
            return null;
        }


        /// <summary>
        /// The ok node's content is not read.
        /// </summary>
        protected override bool ParseOkNode(XPathNavigator okNode)
        {
            return true;
        }

    }
}
