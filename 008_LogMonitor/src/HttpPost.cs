/*
 * Registers or removes a UDP log target on a remote server by posting form-encoded parameters over
 * HTTP, then checks the XML reply. Do drives the sequence. Init fills the two shared static
 * parameter collections and creates a request for the server URL. GetPostResponse sends the
 * encoded body on that request and reads the reply text. VerifyXmlResponse then decides whether
 * the reply's root is rsp with stat equal to ok. GetPostResponse uses the request Init created, so
 * Init must run first, and _displayInfoLevel filters all logging.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using NLog;

namespace LogMonitor
{
    class HttpPost
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by every instance: each constructor replaces it with a new empty collection and
        /// Init then fills that same object, so a caller that reads the field right after
        /// construction passes the collection Init will populate before the post.
        /// </summary>
        public static NameValueCollection _nvcAddTarget;

        public static NameValueCollection _nvcRemoveTarget;

        /// <summary>
        /// Verbosity threshold compared with DebugLevel values. The default Error lets only error
        /// logs through, Warning adds warnings, and Mesages adds the informational lines.
        /// </summary>
        public DebugLevel _displayInfoLevel;

        private string _serverUrl;

        /// <summary>
        /// Local port the server is asked to send log datagrams to; it travels as the Port form
        /// value in both requests.
        /// </summary>
        private int _udpLeastenerPort;

        private HttpWebRequest _webRequest;

        /// <summary>
        /// Applied as HttpWebRequest.Timeout in milliseconds, so getting the request stream or the
        /// response waits at most 3 seconds.
        /// </summary>
        private int _webTimeoutMs = 3000;

        public HttpPost(string serverUrl, int udpLeastenerPort)
        {
            _displayInfoLevel = DebugLevel.Error;
            _serverUrl = serverUrl;
            _udpLeastenerPort = udpLeastenerPort;
            _nvcAddTarget = new NameValueCollection();
            _nvcRemoveTarget = new NameValueCollection();
        }

        /// <summary>
        /// Each collection is filled only when empty, so calling Init again on the same instance
        /// adds no duplicate keys. A new request is created on every call because an HttpWebRequest
        /// cannot be sent twice. Failures are logged at Error level and rethrown to the caller.
        /// </summary>
        public void Init()
        {
            try
            {
                if (_nvcAddTarget.Count == 0)
                {
                    _nvcAddTarget.Add("method", "addUdpLogTarget");
                    _nvcAddTarget.Add("Port", _udpLeastenerPort.ToString());
                    _nvcAddTarget.Add("Layout", "CopyFromTarget:console");
                    _nvcAddTarget.Add("level", "Debug");
                }

                if (_nvcRemoveTarget.Count == 0)
                {
                    _nvcRemoveTarget.Add("method", "removeUdpLogTarget");
                    _nvcRemoveTarget.Add("Port", _udpLeastenerPort.ToString());
                }

                _webRequest = (HttpWebRequest) WebRequest.Create(_serverUrl);
            }
            catch (Exception e)
            {
                if (_displayInfoLevel >= DebugLevel.Error)
                {
                    log.ErrorException("Error creating HttpWebRequest", e);
                }
                throw;
            }
        }


        /// <summary>
        /// Returns the whole reply body as text. If setting request properties, writing the body or
        /// reading the reply throws, it returns null and logs a warning instead of rethrowing.
        /// </summary>
        public string GetPostResponse(NameValueCollection nvc)
        {
            if (_displayInfoLevel >= DebugLevel.Mesages)
            {
                log.Info("Send HttpWebRequest with following parameters:");

                foreach (var key in nvc.AllKeys)
                {
                    foreach (var value in nvc.GetValues(key))
                    {
                        log.Info(@"'{0}'='{1}'", key, value);
                    }
                }
            }

            // ParseQueryString on an empty string gives a collection whose ToString emits
            // URL-encoded pairs joined by '&', e.g. method=removeUdpLogTarget&Port=11000.
            NameValueCollection postingData = HttpUtility.ParseQueryString(String.Empty);
            postingData.Add(nvc);
            string strPostingData = postingData.ToString();

            _webRequest.Credentials = new NetworkCredential("<username>", "<password>");
            _webRequest.Method = "POST";
            _webRequest.ContentType = "application/x-www-form-urlencoded";

            byte[] bytes;
            try
            {
                bytes = Encoding.UTF8.GetBytes(strPostingData);
                // ContentLength must equal the UTF-8 byte count rather than the string length, and
                // must be set before the request stream is opened.
                _webRequest.ContentLength = bytes.Length;
                _webRequest.Timeout = _webTimeoutMs;
            }
            catch (Exception e)
            {
                if (_displayInfoLevel >= DebugLevel.Warning)
                {
                    log.WarnException("Error setting webRequest parameters", e);
                }
                return null;
            }


            try
            {
                using (Stream stream = _webRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                if (_displayInfoLevel >= DebugLevel.Warning)
                {
                    log.WarnException("Error writing data stream", e);
                }
                return null;
            }

            try
            {
                // GetResponse also throws WebException for HTTP error status codes, so a
                // non-success reply ends in the outer catch and returns null.
                using (WebResponse webResponse = _webRequest.GetResponse())
                {
                    try
                    {
                        using (Stream stream = webResponse.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(stream))
                            {
                                return streamReader.ReadToEnd();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (_displayInfoLevel >= DebugLevel.Warning)
                        {
                            log.WarnException("Error getting response stream", e);
                        }
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                if (_displayInfoLevel >= DebugLevel.Warning)
                {
                    log.WarnException("Error getting web response", e);
                }
                return null;
            }
        }


        /// <summary>
        /// Checks use &gt;=, so each level also enables every lower-numbered one.
        /// </summary>
        public enum DebugLevel
        {
            Error = 1,
            Warning = 2,
            Mesages = 3
        }


        /// <summary>
        /// Returns true only when the text parses as XML and its document element is rsp with stat
        /// equal to ok, e.g. &lt;rsp stat="ok"/&gt;. Text that fails to parse is logged as a
        /// warning and yields false.
        /// </summary>
        public bool VerifyXmlResponse(string xmlResponse)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(xmlResponse);

                XPathNavigator xpathNavi = xmlDoc.CreateNavigator();

                string xpathStr = "/rsp[@stat='ok']";
                var okNode = xpathNavi.SelectSingleNode(xpathStr);

                if (okNode == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                if (_displayInfoLevel >= DebugLevel.Warning)
                {
                    log.WarnException("XML parsing exception", e);
                }
                return false;
            }
        }

        /// <summary>
        /// Runs one post end to end. A failure in Init terminates the whole process with exit code
        /// -1. An empty, null or non-ok reply only produces warnings telling the user to check the
        /// host and server.
        /// </summary>
        public void Do(NameValueCollection nvc)
        {
            try
            {
                Init();
            }
            catch (Exception e)
            {
                if (_displayInfoLevel >= DebugLevel.Error)
                {
                    log.ErrorException("Error creating HttpPost", e);
                }
                Environment.Exit(-1);
            }

            var s = GetPostResponse(nvc);

            if (string.IsNullOrEmpty(s))
            {
                if (_displayInfoLevel >= DebugLevel.Warning)
                {
                    log.Warn("Error: Null/empty response.");
                    log.Warn("    You should, close the Log Monitor application.");
                    log.Warn("    Ensure '{0}' is legal hostname.", _serverUrl);
                    log.Warn("    Ensure the TORDALOR Log Server is running, then try once more.\n");
                }
            }
            else
            {
                if (_displayInfoLevel >= DebugLevel.Mesages)
                {
                    log.Info("Got response: '{0}'", s);
                }

                if (VerifyXmlResponse(s))
                {
                    if (_displayInfoLevel >= DebugLevel.Mesages)
                    {
                        log.Info("Got OK response");
                    }
                }
                else
                {
                    if (_displayInfoLevel >= DebugLevel.Warning)
                    {
                        log.Warn("Got error response");

                        // Extracts the server's message from an error reply by taking the text
                        // between the first two double quotes after msg=. For <err msg="bad
                        // port"/> this logs bad port. The i > 0 check skips extraction when msg=
                        // is absent.
                        int i = s.IndexOf("msg=");
                        if (i > 0)
                        {
                            int msgStrStart = s.IndexOf('"', i + 1) + 1;
                            int msgStrEnd = s.IndexOf('"', msgStrStart);
                            var errorDescription = s.Substring(msgStrStart, msgStrEnd - msgStrStart);
                            log.Warn(errorDescription);
                        }

                        log.Warn("    You should, close the Log Monitor application.");
                        log.Warn("    Ensure '{0}' is legal hostname.", _serverUrl);
                        log.Warn("    Ensure the TORDALOR Log Server is running, then try once more.\n");
                    }
                }
            }
        }
    }
}
