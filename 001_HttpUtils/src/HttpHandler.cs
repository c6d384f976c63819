/*
 * Wraps HttpListener to serve form-style requests. Callers register prefixes with handlers, may
 * set Basic credentials, then call Start, which arms an asynchronous accept loop. Each accepted
 * request re-arms the accept, has keep-alive turned off, is counted against a concurrency cap and
 * is passed to ProcessHttpRequest. That method checks credentials, maps the URL path to a handler
 * and invokes it with parameters parsed from the query string or from a urlencoded POST body.
 * Handlers answer through SendResponseOk or SendResponseWithoutBody, and Stop closes the listener,
 * which the pending accept treats as exit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Net.Mime;
using System.Threading;
using NLog;
using System.Collections.Specialized;
using System.Web;

namespace HttpUtils
{
    public class HttpHandler
    {
        /* Simple HttpListener wrapper.*/
        private static Logger log = LogManager.GetCurrentClassLogger();

        public delegate Response ApiReqHandler(NameValueCollection queryParams);
        /// <summary>
        /// Receives the live context and the parsed parameters; the handler itself writes the
        /// reply, for example through SendResponseOk.
        /// </summary>
        public delegate void HttpReqHandler(HttpListenerContext context, NameValueCollection queryParams);

        private HttpListener _httpListener;

        /// <summary>
        /// Largest accepted POST content length, 51200 bytes, checked before any body byte is read;
        /// static, so shared by every instance.
        /// </summary>
        static int _maxReqSize = 512 * 100;

        /// <summary>
        /// Static like the size limit, so the setter changes the cap for all instances at once.
        /// </summary>
        static int _maxRequestsInProgress = 30;
        public static int MaxRequestsInProgress
        {
            get { return _maxRequestsInProgress; }
            set { _maxRequestsInProgress = value; }
        }
        /// <summary>
        /// Updated only through Interlocked, because accept callbacks run on pool threads and
        /// several requests can be in progress together.
        /// </summary>
        private int _requestsInProgress = 0;

        Dictionary<string, HttpReqHandler> _prefixHandlerDict = new Dictionary<string, HttpReqHandler>();
        /// <summary>
        /// Kept only so the error messages logged by Start can list the listening URLs.
        /// </summary>
        List<string> _origPrefixesList = new List<string>();

        // Content types
        private const string _application_x_www_form_urlencoded = "application/x-www-form-urlencoded";

        // Auth related
        private string _user;
        private string _password;
        /// <summary>
        /// Gates the name and password check in ProcessHttpRequest; true only after both
        /// credentials were set.
        /// </summary>
        private bool _basicAuth;

        public HttpHandler()
        {
            if( !HttpListener.IsSupported )
            {
                log.Fatal("HttpListener not supported");
                throw new InvalidOperationException("HttpListener not supported");
            }

            _httpListener = new HttpListener();
            // Write failures to a client that went away do not throw into the sending methods.
            _httpListener.IgnoreWriteExceptions = true;
        }

        /// <summary>
        /// Both empty turns checking off, both set turns Basic on, and exactly one set throws
        /// ArgumentException after the values were already stored.
        /// </summary>
        public void SetBasicAuth( string user, string password )
        {
            _user = user;
            _password = password;
            if( string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password) )
            {
                // disale auth
                _basicAuth = false;
                return;
            }
            else if( !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password) )
            {
                // set auth
                _httpListener.AuthenticationSchemes = AuthenticationSchemes.Basic;
                // Mono's listener answers a POST without a length with 411 itself and still hands it
                // on; its own 401 to that closed reply would fail and lose the pending accept, so such
                // a request goes unchallenged to httpGetContextEnd, which drops it.
                _httpListener.AuthenticationSchemeSelectorDelegate = request =>
                    request.HttpMethod == "POST" && request.Headers["Content-Length"] == null && request.Headers["Transfer-Encoding"] == null
                        ? AuthenticationSchemes.Anonymous : AuthenticationSchemes.Basic;
                // The listener only asks for Basic; the comparison with _user and _password
                // happens per request in ProcessHttpRequest.
                _basicAuth = true;
                return;
            }
            else
            {
                log.Fatal("Only one of 'User' and 'Password' specified");
                throw new ArgumentException("Only one of 'User' and 'Password' specified");
            }
        }

        /* Here we are dependent on prefix conventions.
         * A valid prefix is always constructed as [Scheme]://[Host]:[Port]/[Path]. */
        static string GetPathFromPrefix( string prefix )
        {
            int threeSlashes = -1;
            int count = 0;
            for (int i = 0; i < prefix.Length; ++i)
                if (prefix[i] == '/' && ++count == 3) { threeSlashes = i; break; }
            if (threeSlashes < 0) return null;

            return prefix.Substring(threeSlashes);
        }

        /// <summary>
        /// Returns null both when the key is missing and when it repeats, e.g. "a=1&amp;a=2", so
        /// callers cannot tell the two apart.
        /// </summary>
        public static string GetSingleVal( NameValueCollection queryParams, string key )
        {
            string[] vals = queryParams.GetValues(key);
            if( (vals == null) || (vals.Length != 1))
            {
                return null;
            }
            return vals[0];
        }

        /// <summary>
        /// intVal is 0 whenever false is returned, since int.TryParse also sets 0 on failure, e.g.
        /// "abc".
        /// </summary>
        public static bool TryGetSingleInt( NameValueCollection queryParams, string key, out int intVal )
        {
            string val = GetSingleVal(queryParams, key);
            if (val == null)
            {
                intVal = 0;
                return false;
            }
            return int.TryParse(val, out intVal);
        }

        /// <summary>
        /// An empty value such as "a=" also yields defVal, not "".
        /// </summary>
        public static string GetSingleValOrDefault( NameValueCollection queryParams, string key, string defVal )
        {
            string val = GetSingleVal(queryParams, key);
            if( string.IsNullOrEmpty(val))
            {
                return defVal;
            }
            else
            {
                return val;
            }
        }

        /// <summary>
        /// An unparsable prefix is logged and skipped. Two prefixes with the same path, e.g.
        /// differing only in port, map to one key, so the second Dictionary.Add throws after that
        /// prefix was already given to the listener.
        /// </summary>
        public void AddPrefixHandler( string prefix, HttpReqHandler handler )
        {
            string path = GetPathFromPrefix(prefix);
            if( string.IsNullOrEmpty(path) )
            {
                log.Error("Invalid prefix: '{0}'", prefix);
                return;
            }
            _origPrefixesList.Add(prefix);
            _httpListener.Prefixes.Add(prefix);
            _prefixHandlerDict.Add(path, handler);
            log.Info("Added http prefix handler: '{0}", prefix);
        }

        /// <summary>
        /// Starts the listener first, then arms the first accept; either failure is logged with the
        /// prefix list and rethrown to the caller.
        /// </summary>
        public void Start()
        {
            try
            {
                _httpListener.Start();
                log.Info("http listener started");
            }
            catch( Exception e )
            {
                log.FatalException(string.Format("HttpListener.Start error.\n" +
                                               "Probably the listening port is already in use. Check these listening urls:\n{0}",
                                               string.Join(", ", _origPrefixesList.ToArray())), e);
                throw;
            }
            try
            {
                // The listener is passed as state so the callback can end and re-arm the accept on
                // it.
                _httpListener.BeginGetContext(httpGetContextEnd, _httpListener);
            }
            catch( Exception e )
            {
                log.FatalException(string.Format("HttpListener.BeginGetContext error.\n" +
                                               "Probably the listening port is already in use. Check these listening urls:\n{0}",
                                               string.Join(", ", _origPrefixesList.ToArray())), e);
                throw;
            }
        }

        void httpGetContextEnd( IAsyncResult ar )
        {
            HttpListener listener = ar.AsyncState as HttpListener;
            try
            {
                // The next accept is armed right after this one ends and before processing, so a
                // slow handler does not hold up further requests; that is why requests run in
                // parallel and the counter uses Interlocked.
                HttpListenerContext ctx = listener.EndGetContext(ar);

                // schedule next async accept
                listener.BeginGetContext(httpGetContextEnd, listener);

                try
                {
                    // Mono's HttpListener, when a sent response is disposed (the replies below are),
                    // writes a stray empty reply on a connection kept alive: each reply closes it.
                    ctx.Response.KeepAlive = false;
                }
                catch (ObjectDisposedException e)
                {
                    // The listener has already answered and closed this reply itself, e.g. 411 for a
                    // POST without a body.
                    log.WarnException("Http request already answered by the listener", e);
                    return;
                }

                try
                {
                    // Increment then compare: with a cap of 30 the 31st concurrent request sees 31
                    // and gets 503. The finally decrements for denied requests too, including
                    // after the return below, so the count stays balanced.
                    if( Interlocked.Increment(ref _requestsInProgress) <= _maxRequestsInProgress )
                    {
                        ProcessHttpRequest(ctx);
                    }
                    else
                    {
                        log.Warn("Maximum http requests in progress ({0}) reached. Denying request", _maxRequestsInProgress);
                        SendResponseWithoutBody(ctx, 503, "Maximum http requests in progress reached");
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Processing errors are logged and answered with 500. The accept loop has
                    // already been re-armed, so it keeps running.
                    log.WarnException("Error processing http request", e);
                    SendResponseWithoutBody(ctx, 500, "Error processing http request");
                }
                finally
                {
                    // Runs for success, denial and failure alike.
                    Interlocked.Decrement(ref _requestsInProgress);
                }
            }
            catch (ObjectDisposedException e)
            {
                // Raised once Stop has closed the listener; treated as normal exit.
                log.InfoException("HttpListener exiting", e);
            }
            catch (HttpListenerException e)
            {
                // operation aborted - the listener is being stopped
                if (e.ErrorCode == 995)
                {
                    log.InfoException("HttpListener exiting", e);
                    return;
                }
                // Any other listener error is rethrown from the callback; if EndGetContext itself
                // failed, no new accept was armed and no further requests are taken.
                throw;
            }
            catch (Exception e)
            {
                log.FatalException("HttpListener.EndGetContext/BeginGetContext error", e);
                throw;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: credentials, path lookup, query string, method, content
        /// type, body length, body read, then parsing and the handler call. Each failed step
        /// answers 400 or 401 and returns.
        /// </summary>
        void ProcessHttpRequest( HttpListenerContext context )
        {
            HttpListenerRequest request = context.Request;

            if( _basicAuth )
            {
                // A request let through as Anonymous by the selector carries no Basic identity and
                // gets 401 here.
                if( context.User.Identity is HttpListenerBasicIdentity )
                {
                    HttpListenerBasicIdentity idenity = context.User.Identity as HttpListenerBasicIdentity;
                    if( idenity.Name != _user || idenity.Password != _password )
                    {
                        log.Info("Unauthorized request with user '{0}'", idenity.Name);
                        SendResponseWithoutBody(context, 401, "Unauthorized request");
                        return;
                    }
                }
                else
                {
                    log.Warn("Cannot get HttpListenerBasicIdentity");
                    SendResponseWithoutBody(context, 401, "Unauthorized request");
                    return;
                }
            }

            // "/" has the single segment "/", so the root path is refused; "/api" gives "/" and
            // "api".
            if( request.Url.Segments.Length < 2 )
            {
                SendResponseWithoutBody(context, 400, string.Format("Unexpected segements length ({0})", request.Url.Segments.Length));
                return;
            }

            HttpReqHandler handler = null;

            // add slash at the end
            string path = request.Url.AbsolutePath;
            if (!path.EndsWith("/"))
                path = path + "/";

            // The default string comparer is ordinal, so "/API/" does not find a handler
            // registered for "/api/".
            if( !_prefixHandlerDict.TryGetValue(path, out handler) )
            {
                SendResponseWithoutBody(context, 400, string.Format("No handler registered for: '{0}'", request.Url.AbsolutePath));
                return;
            }

            // handle GET method
            if (!string.IsNullOrEmpty(request.Url.Query))
            {
                // we have some params encoded in url
                NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(request.Url.Query, System.Text.Encoding.UTF8);
                // A non-empty query string wins for any method, so a POST with one is served from
                // the URL and its body is never read.
                handler.Invoke(context, queryParams);
                return;
            }
            else if (request.HttpMethod == "GET")
            {
                SendResponseWithoutBody(context, 400, string.Format("No arguments in GET method"));
                return;
            }

            // here we should handle POST

            if( request.HttpMethod != "POST" )
            {
                SendResponseWithoutBody(context, 400, string.Format("Unexpected HTTP method: '{0}'", request.HttpMethod));
                return;
            }

            // Stays UTF-8 when the header has no charset or names an unknown one.
            Encoding encoding = System.Text.Encoding.UTF8;
            // try to get content encoding from content type
            try
            {
                if( string.IsNullOrEmpty(request.ContentType))
                {
                    SendResponseWithoutBody(context, 400, "Missing ContentType");
                    return;
                }
                // A malformed header makes the ContentType constructor throw, answered by the
                // catch below with 400. The media type is compared case-insensitively and its
                // parameters are ignored.
                ContentType contentType = new System.Net.Mime.ContentType(request.ContentType);
                if( !contentType.MediaType.Equals(_application_x_www_form_urlencoded, StringComparison.OrdinalIgnoreCase))
                {
                    SendResponseWithoutBody(context, 400, string.Format("Unexpected ContentType: '{0}'", request.ContentType));
                    return;
                }
                if ( !string.IsNullOrEmpty(contentType.CharSet))
                {
                    try
                    {
                        // fetching encoding from charset
                        encoding = Encoding.GetEncoding(contentType.CharSet);
                    }
                    catch (Exception e)
                    {
                        log.WarnException(
                            string.Format("Unknown encoding '{0}'. Using '{1}' instead.", contentType.CharSet, encoding.WebName), e);
                    }
                }
            }
            catch( Exception e )
            {
                SendResponseWithoutBody(context, 400, string.Format("Bad ContentType: '{0}' ({1})", request.ContentType, e.Message));
                return;
            }

            if( !request.HasEntityBody )
            {
                SendResponseWithoutBody(context, 400, "HTTP request without body");
                return;
            }
            // ContentLength64 is -1 when no length was sent, e.g. chunked, so only 1 to 51200
            // passes.
            if( request.ContentLength64 <= 0 || request.ContentLength64 > _maxReqSize )
            {
                SendResponseWithoutBody(context, 400, string.Format("Unknown, zero or too largw content length: {0}", request.ContentLength64));
                return;
            }

            // Cannot overflow, since the check above caps the value at 51200.
            Int32 contentLen = System.Convert.ToInt32(request.ContentLength64);
            const Int32 bufSize = 1024;
            // Buffer is min(length, 1024): 300 bytes gives a 300-byte buffer, 5000 bytes a
            // 1024-byte one read at least five times.
            byte[] buf = new byte[ contentLen < bufSize ? contentLen : bufSize ];

            string body = null;

            using (Stream inputStream = request.InputStream)
            {
                // read in blocks, remember total stream length
                using (MemoryStream ms = new MemoryStream(contentLen))
                {
                    Int32 bytesRead = 0;
                    Int32 totalBytesRead = 0;
                    try
                    {
                        while ((bytesRead = inputStream.Read(buf, 0, buf.Length)) != 0)
                        {
                            totalBytesRead += bytesRead;
                            // More bytes than declared ends the read at once with 400; the finally
                            // still closes both streams.
                            if (totalBytesRead > contentLen)
                            {
                                SendResponseWithoutBody(context, 400,
                                    string.Format("Total bytes read ({0}) exceed content length ({1})", totalBytesRead, contentLen));
                                return;
                            }
                            ms.Write(buf, 0, bytesRead);
                        }
                        // Fewer bytes than declared, e.g. a client that disconnected early, is
                        // also refused.
                        if (totalBytesRead != contentLen)
                        {
                            SendResponseWithoutBody(context, 400,
                                string.Format("Content length ({0}) != bytes read ({1})", contentLen, totalBytesRead));
                            return;
                        }
                        // all stream bytes read
                        ms.Position = 0;
                        // The body is decoded as ASCII because urlencoded text is percent-escaped;
                        // the charset encoding is applied later, when ParseQueryString unescapes
                        // %XX sequences.
                        using (StreamReader sr = new StreamReader(ms, Encoding.ASCII, false))
                        {
                            body = sr.ReadToEnd();
                            sr.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        SendResponseWithoutBody(context, 400,
                            string.Format("Error reading http request ('{0}')", e.Message));
                        return;
                    }
                    finally
                    {
                        // Closes both streams on every path out of the try, including the early
                        // returns.
                        ms.Close();
                        inputStream.Close();
                    }
                }
            }

            if( !string.IsNullOrEmpty(body) )
            {
                // Unescaping uses the charset-derived encoding: with charset=iso-8859-1, "n=%E9"
                // gives n = "é".
                NameValueCollection queryParams = System.Web.HttpUtility.ParseQueryString(body, encoding);
                handler.Invoke(context, queryParams);
            }
        }

        /// <summary>
        /// The listener prefix and the path map are removed independently, and either one missing
        /// is only logged. _origPrefixesList is left as it is.
        /// </summary>
        public void RemovePrefixHandler( string prefix )
        {
            if( !_httpListener.Prefixes.Remove(prefix) )
            {
                log.Warn("Asked to remove prefix '{0}' but not found", prefix);
            }
            string path = GetPathFromPrefix(prefix);
            if( string.IsNullOrEmpty(path) )
            {
                log.Warn("Error getting path from prefix '{0}'", prefix);
                return;
            }
            if( !_prefixHandlerDict.Remove(path) )
            {
                log.Warn("Asked to remove path '{0}' but not found", path);
            }
        }

        /// <summary>
        /// Closing makes the pending accept end with an exception that httpGetContextEnd logs as
        /// exit.
        /// </summary>
        public void Stop()
        {
            _httpListener.Stop();
            log.Info("http listener stopped");
            _httpListener.Close();
        }

        /// <summary>
        /// Puts the message in the status line, sends a zero-length body and disposes the response.
        /// Errors while sending, e.g. an already closed response, are logged and not thrown.
        /// </summary>
        public void SendResponseWithoutBody(HttpListenerContext context, int code, string error )
        {
            using (HttpListenerResponse response = context.Response)
            {
                try
                {
                    response.ContentType = "text/plain";
                    response.StatusCode = code;
                    // A null message keeps the default status description.
                    if (error != null)
                        response.StatusDescription = error;
                    response.ContentLength64 = 0;
                    response.OutputStream.Close();
                    response.Close();
                    if (code != 200)
                        log.Warn(error);
                    else
                        log.Debug("Sent HTTP 200 OK response without body");
                }
                catch (Exception e)
                {
                    log.WarnException("Error sending http response without body", e);
                }
            }
        }

        /// <summary>
        /// Encodes the body as UTF-8 and sets the length from the byte count, so "é" counts as 2.
        /// The write completes asynchronously and StreamWriteEnd disposes the response, so callers
        /// must not touch it afterwards.
        /// </summary>
        public void SendResponseOk( HttpListenerContext context, string contentType, string body )
        {
            HttpListenerResponse response = context.Response;
            Stream outputStream = null;
            try
            {
                response.ContentType = contentType;
                byte[] bigResponse = System.Text.Encoding.UTF8.GetBytes(body);
                response.ContentLength64 = bigResponse.Length;
                outputStream = response.OutputStream;
                outputStream.BeginWrite(bigResponse, 0, bigResponse.Length, StreamWriteEnd, response);
            }
            catch( Exception e )
            {
                log.WarnException("Error begin writing HTTP response", e);
                // Empty using blocks just dispose the stream and response when BeginWrite never
                // started.
                if (outputStream != null) using (outputStream) { }
                using (response) { }
            }
        }

        /// <summary>
        /// Finishes the write begun by SendResponseOk, then disposes the stream and the response
        /// taken from the async state; failures are only logged.
        /// </summary>
        void StreamWriteEnd( IAsyncResult ar )
        {
            using (HttpListenerResponse response = ar.AsyncState as HttpListenerResponse)
            {
                try
                {
                    using (Stream os = response.OutputStream)
                    {
                        os.EndWrite(ar);
                    }
                }
                catch (Exception e)
                {
                    log.WarnException("Error end writing HTTP response", e);
                }
            }
        }
    }
}
