/*
 * Runs one HTTP request against the admin API and turns its XML reply into success or failure
 * through an IAsyncResult. A derived class supplies the URL and credentials, the query parameters
 * and the parsing of the 'ok' element. BeginQuery or BeginPostBytes builds the request with
 * InitHttpWebRequest and starts an AsyncHttpResponse, whose completion runs ResponseCompleted.
 * That callback stores the reply text in _xmlResponse, which GetRspOkNode and GetRspFailResults
 * each parse again, so it must be set before either is called. Callers finish with EndQuery or
 * EndPostBytes on the returned result.
 */
using NLog;
using Tordalor.Utils;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Tordalor.HttpApi
{
    using Utilities;

    /// <summary>
    /// Sips admin API:
    ///    * Query results as xml
    ///    * Timeouts
    /// </summary>
    internal abstract class AdminApi
    {
        // Derived implement this to set up query URL and parameteres
        protected abstract UrlUserPassword UrlUserPassword
        {
            get;
        }
        protected abstract NameValueCollection GetQueryParams();
        protected abstract bool ParseOkNode(XPathNavigator okNode);

        /// <summary>
        /// Holds the text of the latest reply. ResponseCompleted sets it and both response parsers
        /// read it; it is null until a reply arrives.
        /// </summary>
        protected string _xmlResponse = null;
        /// <summary>
        /// 3000 ms, which is 3 seconds, assigned to each request's Timeout in InitHttpWebRequest.
        /// </summary>
        private const int _httpTimeoutMs = 3000;
        private static Logger log = LogManager.GetCurrentClassLogger();

        public AdminApi()
        {
        }

        /// <summary>
        /// Builds a request for the given URL, credentials and optional query. Bad input throws,
        /// while a failure inside WebRequest.Create is only logged and yields null.
        /// </summary>
        protected HttpWebRequest InitHttpWebRequest(UrlUserPassword urlUserPassword, NameValueCollection query)
        {
            // validate url
            try { new Uri(urlUserPassword.Url); }
            catch (UriFormatException e)
            {
                string desc = String.Format("Invalid URL: '{0}'", urlUserPassword.Url);
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.UriFormatException, e, desc);
                // A new exception carrying the URL text is thrown; the original exception goes
                // only to the event log.
                throw new UriFormatException(desc);
            }
            // In network cred, domain parameter must not be empty string. Either set to null or to a valid sting.
            // https://msdn.microsoft.com/en-us/library/ekxe26xw(v=vs.110).aspx
            string user = urlUserPassword.User;
            string password = urlUserPassword.Password;
            // Rejects the case where exactly one of user and password is set. Both empty or both
            // non-empty pass, so a user with an empty password throws ArgumentException.
            if ((String.IsNullOrEmpty(user) && (!String.IsNullOrEmpty(password))) ||
                ((!String.IsNullOrEmpty(user)) && (String.IsNullOrEmpty(password))))
            {
                string desc = "user and password must both be set or clear";
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.AdminApiAuthenticationDetailsError, desc);
                throw new ArgumentException(desc);
            }
            // add query
            string url = urlUserPassword.Url;
            if (query != null)
            {
                // add query
                NameValueCollection queryString = System.Web.HttpUtility.ParseQueryString(String.Empty);
                queryString.Add(query);
                // The collection's ToString URL-encodes the pairs and joins them with '&', so
                // method=userCount and server=HOST append '?method=userCount&server=HOST' to the
                // URL.
                url += "?" + queryString.ToString();
            }
            // create web request
            HttpWebRequest request = null;
            try { request = (HttpWebRequest)WebRequest.Create(url); }
            catch (Exception e)
            {
                log.WarnException("Error creating web request", e);
                // Returns null rather than throwing. In BeginPostBytes the next property set on
                // the null request then throws into that method's catch.
                return null;
            }
            request.Credentials = urlUserPassword.Credential;
            // Lets the authenticated connection be kept and reused by later requests instead of
            // authenticating each one again.
            request.UnsafeAuthenticatedConnectionSharing = true;
            request.Timeout = _httpTimeoutMs;

            return request;
        }

        /// <summary>
        /// Starts a GET with the derived class's query. Setup errors are not thrown to the caller;
        /// they complete the result at once, marked synchronous, with that exception.
        /// </summary>
        public virtual IAsyncResult BeginQuery(int maxRespBytes, AsyncCallback callback, object state)
        {
            AsyncResultNoResult ret = new AsyncResultNoResult(callback, state);
            try
            {
                HttpWebRequest request = InitHttpWebRequest(UrlUserPassword, GetQueryParams());
                AsyncHttpResponse response = new AsyncHttpResponse(request, null, maxRespBytes);
                // The response object is stored on the result because ResponseCompleted gets this
                // result as its state and needs the response to finish it.
                ret.Data = response;
                response.BeginGetUtf8Response(ResponseCompleted, ret);
            }
            catch (Exception e)
            {
                ret.SetAsCompleted(e, true);
            }
            return ret;
        }

        /// <summary>
        /// Same flow as BeginQuery, but sends postBytes as a text/xml POST body with no query
        /// string. ContentLength is taken from the array length, and a null array throws into the
        /// catch.
        /// </summary>
        public virtual IAsyncResult BeginPostBytes(byte[] postBytes, int maxRespBytes, AsyncCallback callback, object state)
        {
            AsyncResultNoResult ret = new AsyncResultNoResult(callback, state);
            try
            {
                HttpWebRequest request = InitHttpWebRequest(UrlUserPassword, null);
                request.Method = "POST";
                request.ContentLength = postBytes.Length;
                request.ContentType = "text/xml";
                AsyncHttpResponse response = new AsyncHttpResponse(request, postBytes, maxRespBytes);
                ret.Data = response;
                response.BeginGetUtf8Response(ResponseCompleted, ret);
            }
            catch (Exception e)
            {
                ret.SetAsCompleted(e, true);
            }
            return ret;
        }

        /// <summary>
        /// Completion callback that reads the UTF-8 reply. It completes with success only when an
        /// 'ok' element is present and ParseOkNode accepts it; every other outcome completes with
        /// an exception carrying the reason.
        /// </summary>
        private void ResponseCompleted(IAsyncResult ar)
        {
            AsyncResultNoResult arNoResult = ar.AsyncState as AsyncResultNoResult;
            AsyncHttpResponse response = arNoResult.Data as AsyncHttpResponse;
            try
            {
                // Stored before the parsers run, because both read _xmlResponse rather than taking
                // the text as an argument.
                _xmlResponse = response.EndGetUtf8Response(ar);
                XPathNavigator okNode = GetRspOkNode();
                if (okNode != null)
                {
                    if (ParseOkNode(okNode))
                    {
                        arNoResult.SetAsCompleted(null, false);
                    }
                    else
                    {
                        throw new InvalidOperationException("Admin API parse fail");
                    }
                }
                else
                {
                    AdminApiFailResults fail = GetRspFailResults();
                    string failMsg;
                    if (fail != null)
                    {
                        // For <err code="1000" msg="Request not authenticated"/> this gives "Admin
                        // API error: 1000, 'Request not authenticated'".
                        failMsg = String.Format("Admin API error: {0}, '{1}'", fail.Code, fail.Msg);
                    }
                    else
                    {
                        failMsg = String.Format("Admin API error: didn't return 'ok' or 'fail'");
                    }
                    throw new InvalidOperationException(failMsg);
                }
            }
            catch (Exception e)
            {
                // Passing false marks completion as asynchronous, unlike the setup failures in the
                // Begin methods.
                arNoResult.SetAsCompleted(e, false);
            }
        }

        /// <summary>
        /// Expects the AsyncResultNoResult returned by a Begin method. Any other type makes the
        /// 'as' cast null, and the call then throws NullReferenceException.
        /// </summary>
        public virtual void EndQuery(IAsyncResult ar)
        {
            (ar as AsyncResultNoResult).EndInvoke();
        }

        public virtual void EndPostBytes(IAsyncResult ar)
        {
            // Both Begin methods return the same result type, so a post is finished the same way
            // as a query.
            EndQuery(ar);
        }

        // sips admin api returns xml that looks like:
        //   <?xml version="1.0" encoding="UTF-8"?>
        //   <rsp stat="ok">
        //     <userInfo a1-hash="..." max-extensions="0" />
        //   </rsp>
        // or
        //   <?xml version="1.0" encoding="UTF-8"?>
        //   <rsp stat="fail">
        //     <err code="1000" msg="Request not authenticated" />
        //   </rsp>
        // this method returns the ok node, or null if response is fail

        public XPathNavigator GetRspOkNode()
        {
            // load xml
            XmlDocument xml = new XmlDocument();
            // Parses the whole stored reply again on each call; malformed XML is logged and
            // treated as not ok.
            try { xml.LoadXml(_xmlResponse); }
            catch (XmlException e)
            {
                log.WarnException("Error parsing xml response", e);
                return null;
            }
            XPathNavigator nav = xml.CreateNavigator();
            // get ok
            XPathNodeIterator iter;
            try { iter = nav.Select("/rsp[@stat='ok']"); }
            catch (Exception e)
            {
                log.WarnException("Xpath error", e);
                return null;
            }
            // Exactly one <rsp stat="ok"> root counts as success, and the navigator positioned on
            // it is returned. A reply with stat="fail" matches nothing and gives null.
            if (iter.Count == 1)
            {
                iter.MoveNext();
                return iter.Current;
            }
            if (iter.Count != 0)
            {
                log.Warn("Found {0} OK responses (?)", iter.Count);
            }
            return null;
        }

        // if the last response was a fail, will get fail code and message
        public AdminApiFailResults GetRspFailResults()
        {
            // load xml
            XmlDocument xml = new XmlDocument();
            // Reparses _xmlResponse independently of GetRspOkNode, so it works on whatever reply
            // was stored last.
            try { xml.LoadXml(_xmlResponse); }
            catch (XmlException e)
            {
                log.WarnException("Error parsing xml response", e);
                return null;
            }
            XPathNavigator nav = xml.CreateNavigator();
            // get fail err node
            try { nav = nav.SelectSingleNode("/rsp[@stat='fail']/err"); }
            catch (Exception e)
            {
                log.WarnException("Xpath error for fail results", e);
                return null;
            }
            if (nav == null)
            {
                log.Warn("Missing fail err node");
                return null;
            }
            // get code and message
            string codeStr = nav.GetAttribute("code", string.Empty);
            int code;
            // A missing code attribute comes back as an empty string, which fails TryParse. The
            // result is then null, and ResponseCompleted reports that neither 'ok' nor 'fail' was
            // returned.
            if (!Int32.TryParse(codeStr, out code))
            {
                log.Warn("Illegal fail code '{0}'", codeStr);
                return null;
            }
            string msg = nav.GetAttribute("msg", string.Empty);
            // An absent or empty msg is only logged; the result is still built with an empty
            // message.
            if (String.IsNullOrEmpty(msg))
            {
                log.Warn("Missing/empty fail msg");
            }
            return new AdminApiFailResults(code, msg);
        }
    }
}
