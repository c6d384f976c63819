/*
 * Builds an HTTP endpoint on HttpHandler that dispatches on one request parameter. The constructor
 * registers the listen URL with ReqHandler. ReqHandler reads the parameter named by
 * dispatchParamName and looks its value up first among raw handlers, which reply on the context
 * themselves, then among API handlers, whose returned Response SendResponse serializes to XML.
 * Missing names, unknown names and handler exceptions all yield HTTP 400 with no body. The static
 * helpers build OK or failure Response objects and either send them or return them for API
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using NLog;
using System.IO;
using System.Collections.Specialized;

namespace HttpUtils
{
    /* A listner for HTTP requests. Processes them using handlers in _methodDict, sends back the resulting XML.
     * Can be subclassed/extended in order to provide more customized behaviour, or simply instantiated and extended in runtime.*/
    public class XmlResponder : HttpHandler
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public Dictionary<string, HttpReqHandler> MethodDict { get { return _methodDict; } }
        public Dictionary<string, ApiReqHandler> MethodDictNew { get { return _methodDictNew; } }

        /// <summary>
        /// Keys ignore case, so "GetItem" and "getitem" select the same handler.
        /// </summary>
        private Dictionary<string, HttpReqHandler> _methodDict = new Dictionary<string,HttpReqHandler>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, ApiReqHandler> _methodDictNew = new Dictionary<string, ApiReqHandler>(StringComparer.OrdinalIgnoreCase);

        private string _dispatchParamName;

        public XmlResponder( string listenUrl, string user, string password, string dispatchParamName )
        {
            ConstructorHelper(listenUrl, user, password, dispatchParamName);
        }

        /// <summary>
        /// The given dictionaries replace the defaults after the prefix is registered, so their own
        /// key comparer decides the case rules. ReqHandler reads these fields on every request, so
        /// later changes to them take effect.
        /// </summary>
        public XmlResponder( string listenUrl, string user, string password, string dispatchParamName,
                             Dictionary<string, HttpReqHandler> methodDict,
                             Dictionary<string, ApiReqHandler> methodDictNew )
        {
            ConstructorHelper(listenUrl, user, password, dispatchParamName );
            _methodDict = methodDict;
            _methodDictNew = methodDictNew;
        }

        void ConstructorHelper( string listenUrl, string user, string password, string dispatchParamName )
        {
            _dispatchParamName = dispatchParamName;
            if( string.IsNullOrEmpty(listenUrl) || string.IsNullOrEmpty(dispatchParamName) )
            {
                throw new ArgumentException("Invalid listenUrl or dispatchParamName");
            }
            // Credentials are applied only when both are given. With only one, no auth is set and
            // no exception is raised, unlike a direct call to SetBasicAuth.
            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password) )
            {
                SetBasicAuth(user, password);
            }
            AddPrefixHandler(listenUrl, ReqHandler);
        }

        /// <summary>
        /// Add throws if the name already exists, while SetHandler replaces the entry; the API
        /// versions below follow the same pairing.
        /// </summary>
        public void AddHandler( string paramVal, HttpReqHandler cb )
        {
            _methodDict.Add(paramVal, cb);
        }

        public void SetHandler( string paramVal, HttpReqHandler cb )
        {
            _methodDict[paramVal] = cb;
        }

        // use new-style API
        public void SetApiHandler( string paramVal, ApiReqHandler cb )
        {
            _methodDictNew[paramVal] = cb;
        }

        public void AddApiHandler( string paramVal, ApiReqHandler cb )
        {
            _methodDictNew.Add(paramVal, cb);
        }

        /// <summary>
        /// Sends only the status code with a zero-length body and disposes the response; any
        /// failure is logged.
        /// </summary>
        static void SendErrorWithoutBody( HttpListenerContext context, HttpStatusCode code, string text )
        {
            try
            {
                using( HttpListenerResponse response = context.Response )
                {
                    response.ContentLength64 = 0;
                    response.StatusCode = (int)code;
                    response.Close();
                }
            }
            catch( Exception e )
            {
                log.WarnException("Error writing error response", e);
            }
        }

        /// <summary>
        /// Serializes before touching the response, so a serialization failure can still be
        /// answered with 500. The status stays at the default 200, so a failure Response still
        /// arrives as HTTP 200 with stat="fail".
        /// </summary>
        public static void SendResponse( HttpListenerContext context, object rsp )
        {
            byte[] resStr;
            try
            {
                resStr = XmlSerializerCache.Instance.Serialize(rsp);
            }
            catch( Exception e )
            {
                log.WarnException("Serialization error", e);
                SendErrorWithoutBody(context, System.Net.HttpStatusCode.InternalServerError, e.Message);
                return;
            }
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    using (Stream stream = response.OutputStream)
                    {
                        response.ContentLength64 = resStr.Length;
                        response.ContentType = "text/xml";
                        try
                        {
                            // On a write error it logs and returns, and the using blocks still
                            // dispose the stream and response.
                            stream.Write(resStr, 0, resStr.Length);
                        }
                        catch (Exception e)
                        {
                            log.WarnException("Http write exception", e);
                            return;
                        }
                        stream.Close();
                    }
                    response.Close();
                }
            }
            catch( Exception e )
            {
                log.WarnException("Http write exception", e);
            }
        }

        /// <summary>
        /// The dispatch value must appear exactly once; with dispatch name "method",
        /// "?method=list&amp;method=add" is refused like a missing value. A name present in both
        /// dictionaries goes to the raw handler, because that dictionary is checked first.
        /// </summary>
        void ReqHandler( HttpListenerContext context, NameValueCollection queryParams )
        {
            /* handle one of registered method handlers */
            string methodName = GetSingleVal(queryParams, _dispatchParamName);
            if (string.IsNullOrEmpty(methodName))
            {
                log.Info("Missing mandatory param: '{0}'", _dispatchParamName);
                SendErrorWithoutBody(context, System.Net.HttpStatusCode.BadRequest, string.Empty);
                return;
            }
            HttpReqHandler handler = null;
            _methodDict.TryGetValue(methodName, out handler);
            if( handler == null )
            {
                ApiReqHandler newHandler;
                if (!_methodDictNew.TryGetValue(methodName, out newHandler))
                {
                    log.Info("No handler for '{0}'='{1}'", _dispatchParamName, methodName);
                    SendErrorWithoutBody(context, System.Net.HttpStatusCode.BadRequest, string.Empty);
                    return;
                }
                try
                {
                    Response rsp = newHandler(queryParams);
                    SendResponse(context, rsp);
                }
                catch( Exception e )
                {
                    log.WarnException(string.Format("Error handling '{0}'='{1}'", _dispatchParamName, methodName), e);
                    // An API handler exception yields a bare 400, not a failure Response.
                    SendErrorWithoutBody(context, System.Net.HttpStatusCode.BadRequest, string.Empty);
                }
            }
            else
            {
                try
                {
                    // The raw handler sends its own reply. If it throws after replying, the 400
                    // below fails on the disposed response, and SendErrorWithoutBody only logs
                    // that.
                    handler(context, queryParams);
                }
                catch (Exception e)
                {
                    log.WarnException(string.Format("Error handling '{0}'='{1}'", _dispatchParamName, methodName), e);
                    SendErrorWithoutBody(context, System.Net.HttpStatusCode.BadRequest, string.Empty);
                    return;
                }
            }
        }

        /// <summary>
        /// Produces &lt;rsp stat="ok"&gt; with no err element, since Error stays null.
        /// </summary>
        public static void SendEmptySuccessResponse( HttpListenerContext context )
        {
            Response rsp = new Response();
            rsp.Status = ResponseStatus.OK;
            SendResponse(context, rsp);
        }

        public static Response GetEmptySuccessResponse()
        {
            return new Response() { Status = ResponseStatus.OK };
        }

        /// <summary>
        /// The application error code goes into the XML err element, separate from the HTTP status:
        /// code 5 with "bad id" gives &lt;err code="5" msg="bad id"/&gt; inside &lt;rsp
        /// stat="fail"&gt;.
        /// </summary>
        public static void SendErrResponse( HttpListenerContext context, int errCode, string errText )
        {
            log.Warn("Sending error response code: {0}, msg: '{1}'", errCode, errText);
            ResponseError err = new ResponseError() { Code = errCode, Message = errText };
            Response rsp = new Response() { Status = ResponseStatus.Failed, Error = err };
            SendResponse(context, rsp);
        }

        /// <summary>
        /// Builds the same failure Response as SendErrResponse but returns it, for an API handler
        /// to hand back.
        /// </summary>
        public static Response GetErrResponse( int errCode, string errText )
        {
            log.Warn("Sending error response code: {0}, msg: '{1}'", errCode, errText);
            ResponseError err = new ResponseError() { Code = errCode, Message = errText };
            Response rsp = new Response() { Status = ResponseStatus.Failed, Error = err };
            return rsp;
        }

        public static void SendErrResponseFormat( HttpListenerContext context, int errCode, string fmt, params object[] args )
        {
            SendErrResponse(context, errCode, string.Format(fmt, args));
        }

        public static Response GetErrResponseFormat( int errCode, string fmt, params object[] args )
        {
            return GetErrResponse(errCode, string.Format(fmt, args));
        }

        /// <summary>
        /// Appends the exception message after the formatted text: "Bad id {0}" with argument 7 and
        /// message "x" gives "Bad id 7. Exception details: x".
        /// </summary>
        public static void SendErrResponseFormatEx(HttpListenerContext context, int errCode, Exception e, string fmt, params object[] args)
        {
            StringBuilder errStr = new StringBuilder();
            errStr.AppendFormat(fmt, args);
            errStr.Append(". Exception details: ");
            errStr.Append(e.Message);
            SendErrResponse(context, errCode, errStr.ToString());
        }

        public static Response GetErrResponseFormatEx( int errCode, Exception e, string fmt, params object[] args )
        {
            StringBuilder errStr = new StringBuilder();
            errStr.AppendFormat(fmt, args);
            errStr.Append(". Exception details: ");
            errStr.Append(e.Message);
            return GetErrResponse(errCode, errStr.ToString());
        }
    }
}
