/*
 * Serves diagnostic requests over HTTP for a service built on the Microsoft.Rtc.Collaboration
 * platform. It runs test sign-ins and calls for a given SIP user, and reports tables of held user
 * endpoints and cached presence, DNS SRV records, mutual-TLS reachability, certificate expiry and
 * application endpoint state. The three test-call methods either write their reply to the
 * HttpListenerContext themselves or hand the context and response to a DiagnosticCall; the other
 * handlers build a Response and return it to the caller. AppEndpointReady stores the application
 * endpoint and signals a ManualResetEvent shared with the subclasses. The Ocs2Fs subclass
 * subscribes it at construction, while the console subclass subscribes on demand and blocks until
 * the event or a 15-second timer fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using NLog;
using System.Net;
using System.Collections.Specialized;
using Microsoft.Rtc.Collaboration.Presence;
using HttpUtils;
using Microsoft.Rtc.Signaling;
using ARSoft.Tools.Net.Dns;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.Security;
using System.Globalization;
using System.Security.Authentication;
using Tordalor.Blf;
using Tordalor.XmlResponderErrors;

namespace Tordalor.HttpApi
{
    /// <summary>
    /// Base handler set. It holds the application endpoint once the platform reports it, plus the
    /// event that signals its arrival. Both fields are protected so that subclasses can read
    /// _appEndpoint and wait on or set _mre.
    /// </summary>
    public class TordalorDiagnostics
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null until AppEndpointReady receives args that carry an endpoint. Every handler in
        /// this file that reads it checks for null first and reports a fallback text instead.
        /// </summary>
        protected ApplicationEndpoint _appEndpoint;
        /// <summary>
        /// Created unsignaled in the constructor and set either by AppEndpointReady or by the
        /// console timer. Nothing in this file resets it, so once it is set, any later wait returns
        /// at once.
        /// </summary>
        protected System.Threading.ManualResetEvent _mre;

        public TordalorDiagnostics()
        {
            _mre = new System.Threading.ManualResetEvent(false);
        }

        /// <summary>
        /// Handler for the platform's ready-or-restarted event. The stored endpoint is replaced
        /// only when the args carry one, so a restart overwrites the old value. The event is set in
        /// every case, so a blocked console caller is released even when the args are null.
        /// </summary>
        public void AppEndpointReady(object sender, AppEndpointReadyOrRestartedArgs e)
        {
            if ((e != null) && (e.ApplicationEndpoint != null))
            {
                _appEndpoint = e.ApplicationEndpoint;
            }
            _mre.Set();
        }

        /// <summary>
        /// Signs in the user given by the 'user' query parameter and runs the incoming-call
        /// scenario; 'server' is optional. This method sends the reply itself only when validation
        /// fails or when building the settings, endpoint or DiagnosticCall throws. Otherwise the
        /// context and resp are passed to DiagnosticCall and nothing is sent from here.
        /// </summary>
        public void DbgTestLyncUserIncomingCall(HttpListenerContext context, NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;
            DbgResult dbgResult = new DbgResult();
            resp.DbgResult = dbgResult;

            string sipUri = HttpHandler.GetSingleVal(queryParams, "user");
            // An absent or empty user ends the request with Status still OK. Only the text in
            // Result tells the caller what went wrong.
            if (string.IsNullOrEmpty(sipUri))
            {
                dbgResult.Title = "Test login";
                dbgResult.Result = "Missing 'Lync sign-in address' parameter. Please fill in and try again.";
                XmlResponder.SendResponse(context, resp);
                return;
            }

            if (!sipUri.StartsWith("sip:"))
                sipUri = "sip:" + sipUri;

            string server = HttpHandler.GetSingleVal(queryParams, "server");
            try
            {
                UserEndpointSettings userEndpointSettings;
                // With no server, the settings take only the URI and rely on the platform's
                // default routing for that user. With a server, the named host is used as the
                // endpoint's proxy. The title records which case was taken.
                if (string.IsNullOrEmpty(server))
                {
                    dbgResult.Title = string.Format("User '{0}' test login on default server", sipUri);
                    userEndpointSettings = new UserEndpointSettings(sipUri);
                }
                else
                {
                    dbgResult.Title = string.Format("User '{0}' test login on server '{1}'", sipUri, server);
                    userEndpointSettings = new UserEndpointSettings(sipUri, server);
                }
                // The endpoint is created on the shared collaboration platform but is not
                // established here. The OperationFunc value tells DiagnosticCall which scenario to
                // run once Begin is called.
                UserEndpoint userEndpoint = new UserEndpoint(LyncPlatform.Instance.CollabPlatform, userEndpointSettings);
                DiagnosticCall diagnosticCall = new DiagnosticCall(userEndpoint, context, resp,
                    OperationFunc.EstablishIncomingCallTerminate);
                diagnosticCall.Begin();
            }
            catch (Exception e)
            {
                // Reached when the settings, the endpoint or the call object throws. Title was
                // already set for the chosen server, so the reply carries both the title and the
                // exception message, and Status stays OK.
                dbgResult.Result = string.Format("Error establishing user '{0}': '{1}'", sipUri, e.Message);
                XmlResponder.SendResponse(context, resp);
            }
        }
        /// <summary>
        /// Test call from 'user' to 'call_to', optionally through 'server'. Unlike the login tests,
        /// a missing parameter sets Status to Failed. The result carries a one-second auto-refresh
        /// interval.
        /// </summary>
        public void DbgTestLyncUserOutgoingCall(HttpListenerContext context, NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;
            DbgResult dbgResult = new DbgResult();
            dbgResult.AutoRefreshSecs = 1;
            resp.DbgResult = dbgResult;

            string sipUri = HttpHandler.GetSingleVal(queryParams, "user");
            if (string.IsNullOrEmpty(sipUri))
            {
                dbgResult.Title = "Test outgoiing call";
                dbgResult.Result = "Missing 'Lync sign-in address' parameter. Please fill in and try again.";
                resp.Status = ResponseStatus.Failed;
                XmlResponder.SendResponse(context, resp);
                return;
            }

            if (!sipUri.StartsWith("sip:"))
                sipUri = "sip:" + sipUri;

            string callTo = HttpHandler.GetSingleVal(queryParams, "call_to");
            if (string.IsNullOrEmpty(callTo))
            {
                dbgResult.Title = "Test outgoiing call";
                dbgResult.Result = "Missing 'Call to address' parameter. Please fill in and try again.";
                resp.Status = ResponseStatus.Failed;
                XmlResponder.SendResponse(context, resp);
                return;
            }

            if ((!callTo.Contains('@')) && (!callTo.StartsWith("tel:")))
                callTo = @"tel:" + callTo;  // user isn't in format sip:aaa@bbb or tel:0521234123 so assuming its telephone number
            else if ((!callTo.StartsWith("sip:")) && (!callTo.StartsWith("tel:")))
                callTo = "sip:" + callTo;
                                                                          
            string server = HttpHandler.GetSingleVal(queryParams, "server");
            try
            {
                UserEndpointSettings userEndpointSettings;
                string title;
                if (string.IsNullOrEmpty(server))
                {
                    title = string.Format("Test outgoing call from '{0}' to '{1}' on default server",
                        sipUri, callTo);
                    userEndpointSettings = new UserEndpointSettings(sipUri);
                }
                else
                {
                    title = string.Format("Test outgoing call from '{0}' to '{1}' on server '{2}'",
                        sipUri, callTo, server);
                    userEndpointSettings = new UserEndpointSettings(sipUri, server);
                }

                // Appends the test length read from DiagnosticCall._UserEndpointLiveDuration. It
                // is printed from TotalSeconds, which is a double, so a fractional duration shows
                // its decimals.
                title += string.Format(". Test duration is {0} seconds", DiagnosticCall._UserEndpointLiveDuration.TotalSeconds);
                dbgResult.Title = title;

                UserEndpoint userEndpoint = new UserEndpoint(LyncPlatform.Instance.CollabPlatform, userEndpointSettings);
                // Only this scenario passes the normalised target as the extra constructor
                // argument.
                DiagnosticCall diagnosticCall = new DiagnosticCall(userEndpoint, context, resp,
                   OperationFunc.EstablishOutgoingCallTerminate, callTo);
                diagnosticCall.Begin();
            }
            catch (Exception e)
            {
                dbgResult.Result = string.Format("Error establishing user '{0}': '{1}'", sipUri, e.Message);
                XmlResponder.SendResponse(context, resp);
            }
        }
        /// <summary>
        /// Plain login test that passes OperationFunc.EstablishAndTerminate to DiagnosticCall. Its
        /// validation, titles, reply path and error handling match the incoming-call test.
        /// </summary>
        public void DbgTestLyncUser(HttpListenerContext context, NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;
            DbgResult dbgResult = new DbgResult();
            resp.DbgResult = dbgResult;

            string sipUri = HttpHandler.GetSingleVal(queryParams, "user");
            if (string.IsNullOrEmpty(sipUri))
            {
                dbgResult.Title = "Test login";
                dbgResult.Result = "Missing 'Lync sign-in address' parameter. Please fill in and try again.";
                XmlResponder.SendResponse(context, resp);
                return;
            }

            if (!sipUri.StartsWith("sip:"))
                sipUri = "sip:" + sipUri;

            string server = HttpHandler.GetSingleVal(queryParams, "server");
            try
            {
                UserEndpointSettings userEndpointSettings;
                if (string.IsNullOrEmpty(server))
                {
                    dbgResult.Title = string.Format("User '{0}' test login on default server", sipUri);
                    userEndpointSettings = new UserEndpointSettings(sipUri);
                }
                else
                {
                    dbgResult.Title = string.Format("User '{0}' test login on server '{1}'", sipUri, server);
                    userEndpointSettings = new UserEndpointSettings(sipUri, server);
                }
                UserEndpoint userEndpoint = new UserEndpoint(LyncPlatform.Instance.CollabPlatform, userEndpointSettings);

                DiagnosticCall diagnosticCall = new DiagnosticCall(userEndpoint, context, resp,
                    OperationFunc.EstablishAndTerminate);

                diagnosticCall.Begin();
            }
            catch (Exception e)
            {
                dbgResult.Result = string.Format("Error establishing user '{0}': '{1}'", sipUri, e.Message);
                XmlResponder.SendResponse(context, resp);
            }
        }

        /// <summary>
        /// Table of the users currently held in TordalorUserEndpointDict. The response is returned
        /// to the caller instead of being written to a context.
        /// </summary>
        public Response DbgTestTable(NameValueCollection queryParams)
        {
            // Nothing is sent from here; the caller serialises and sends the returned resp.
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;
            DbgTestTableResult sTableResult = new DbgTestTableResult();
            sTableResult.Title = "TORDALOR logged in users";
            resp.DbgTestTableResult = sTableResult;

            sTableResult.Columns = new DbgHandlerNameDescription[]
            {
                new DbgHandlerNameDescription("uri", "SIP URI"),
                new DbgHandlerNameDescription("convs", "Conversations"),
                new DbgHandlerNameDescription("calls", "Established Calls"),
                new DbgHandlerNameDescription("dummy", "Dummy")
            };
            // The keys are copied to an array first and each one is looked up again with
            // TryGetValue. A user removed between the snapshot and the lookup is therefore skipped
            // rather than breaking the loop.
            string[] keys = TordalorUserEndpointDict.Instance.Keys.ToArray();
            List<DbgTestTableRow> rows = new List<DbgTestTableRow>(keys.Length);
            System.Random r = new Random();
            foreach (var key in keys)
            {
                TordalorUserEndpoint tordalorUserEndpoint;
                if (TordalorUserEndpointDict.Instance.TryGetValue(key, out tordalorUserEndpoint))
                {
                    DbgTestTableRow row = new DbgTestTableRow();
                    row.Uri = tordalorUserEndpoint.UserEndpoint.OwnerUri;
                    
                    // The counts come from the live endpoint. Each conversation adds one to
                    // ConversationsCnt and its Calls.Count to CallsCnt, so two conversations
                    // holding one and two calls give 2 and 3.
                    foreach (Conversation conv in tordalorUserEndpoint.UserEndpoint.GetConversations())
                    {
                        row.ConversationsCnt += 1;
                        row.CallsCnt += conv.Calls.Count;
                    }

                    // r.Next(0, 2) returns 0 or 1, so about half the rows get the Dummy text and
                    // the rest leave it unset.
                    if (r.Next(0, 2) != 0)
                        row.Dummy = "Dummy value";
                    rows.Add(row);
                }
            }
            sTableResult.Rows = rows.ToArray();

            return resp;
        }

        /// <summary>
        /// Lists SRV records for the 'domain' parameter, or for the configured default domain when
        /// it is absent, with the title saying which one was used. Rows keep the order that
        /// GetSortedDnsServers returns, with no filtering or re-sorting here.
        /// </summary>
        public Response getDnsServicesTable(NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;
            GetDnsServicesTableResult sTableResult = new GetDnsServicesTableResult();
            sTableResult.AutoRefreshSecs = 0;
            sTableResult.Title = "DNS SRV Records";

            sTableResult.Columns = new DbgHandlerNameDescription[]
            {
                new DbgHandlerNameDescription("priority", "Priority"),
                new DbgHandlerNameDescription("weight", "Weight"),
                new DbgHandlerNameDescription("port", "Port"),
                new DbgHandlerNameDescription("target", "Target Host")
            };

            string domain = HttpHandler.GetSingleVal(queryParams, "domain");
            if (string.IsNullOrEmpty(domain))
            {
                domain = LyncPlatform.Instance.DefaultDomain; // as configured
                sTableResult.Title += string.Format(" (default domain is '{0}')", domain);
            }
            else
            {
                sTableResult.Title += string.Format(" (domain is '{0}')", domain);
            }

            string useDomain;
            List<SrvRecord> sortedServers = Tordalor.Recovery.CachedDnsSrvClient.GetSortedDnsServers(domain, out useDomain);
            // Each SrvRecord is copied field by field into a row carrying priority, weight, port
            // and target host.
            List<GetDnsServicesTableRow> rows = new List<GetDnsServicesTableRow>(sortedServers.Count());
            foreach (var server in sortedServers)
            {
                GetDnsServicesTableRow row = new GetDnsServicesTableRow();
                row.Priority = server.Priority;
                row.Weight = server.Weight;
                row.Port = server.Port;
                row.Target = server.Target;
                rows.Add(row);
            }

            sTableResult.Rows = rows.ToArray();
            // Status is reset to Failed when the lookup returns no records. The reply still
            // carries the title and columns, so an empty table arrives marked as a failure.
            if (sTableResult.Rows.Count() > 0)
            {
                resp.Status = ResponseStatus.OK;
            }
            else
            {
                resp.Status = ResponseStatus.Failed;
            }
            resp.GetDnsServicesTableResult = sTableResult;
            return resp;
        }

        /// <summary>
        /// Reports the application endpoint's URI and state once AppEndpointReady has stored it.
        /// Before that it still returns OK, with a not-ready message rather than an error.
        /// </summary>
        public Response GetActivationHandler(NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;

            resp.GetActivationState = new GetActivationState();
            if (_appEndpoint != null)
            {
                resp.GetActivationState.Result = string.Format("Application Endpoint '{0}' is ready and its state is '{1}'",
                    _appEndpoint.OwnerUri, _appEndpoint.State);
            }
            else
            {
                resp.GetActivationState.Result = "Application Endpoint is not ready yet";
            }

            return resp;
        }

        /// <summary>
        /// Reports when the local certificate chosen by GetX509Certificate2 expires, either as text
        /// or as seconds since 1970-01-01. The sec_from_1970 parameter is lower-cased before
        /// comparison: absent or 'false' gives text, 'true' gives seconds, and any other value
        /// gives an error message. Status stays OK in every case, including when an exception is
        /// thrown.
        /// </summary>
        public Response GetCertificateExpirationHandler(NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;

            
            resp.GetExpirationDate = new GetExpirationDate();
            string result;
            try
            {
                X509Certificate2 x509Certificate2 = GetX509Certificate2();
                if (x509Certificate2 != null)
                {
                    string sec_from_1970 = HttpHandler.GetSingleVal(queryParams, "sec_from_1970");
                    DateTime expirationDateParsed;

                    // GetExpirationDateString returns the expiry as local time in the current
                    // culture's format, so it is parsed back with that same culture and
                    // AssumeLocal. If parsing fails, the result is 'failed to parse date' and no
                    // exception is raised.
                    if (DateTime.TryParse(x509Certificate2.GetExpirationDateString(),
                                          CultureInfo.CurrentCulture.DateTimeFormat,
                                          DateTimeStyles.AssumeLocal, out expirationDateParsed))
                    {
                        // c. get the date by number of seconds of 01/01/1970  
                        if (string.IsNullOrEmpty(sec_from_1970) || string.Compare(sec_from_1970.ToLower(), "false").Equals(0))
                        {
                            // The hh pattern with tt gives a 12-hour clock with an AM/PM marker,
                            // and MMMM spells out the full month name.
                            result = string.Format("Certificate expiration data: {0}", expirationDateParsed.ToString("dd/MMMM/yyyy hh:mm:ss tt"));
                            log.Debug(result);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(sec_from_1970) && string.Compare(sec_from_1970.ToLower(), "true").Equals(0))
                            {
                                DateTime originDate = new DateTime(1970, 1, 1, 0, 0, 0, 0); // Birthday of unix :) 
                                // TotalSeconds is a double. Convert.ToString formats it in the
                                // current culture, so a difference of exactly 90 seconds gives
                                // "90", while a fractional value keeps its decimals.
                                result = Convert.ToString((expirationDateParsed - originDate).TotalSeconds);
                            }
                            else
                            {
                                result = "Invalid parameter value. should be 'true' or 'false'";
                                log.Debug(result);
                            }
                        }
                    }
                    else
                    {
                        result = "failed to parse date";
                        log.Debug(result);
                    }
                }
                else
                {
                    result = "Can't find certificate.";
                    log.Warn(result);
                }

                resp.GetExpirationDate.Result = result;
            }
            catch (Exception e)
            {
                // Reports the innermost exception of the chain. It is formatted through its
                // ToString text, which includes type, message and stack trace, and is logged as a
                // warning.
                e = DiagnosticCall.MostInnerException(e);
                result = string.Format("Error in GetExpirationHandler. More details: {0}", e);
                log.WarnException(result, e);
                resp.GetExpirationDate.Result = result;
            }
            return resp;
        }

        /// <summary>
        /// Tests mutual-TLS reachability of SIP servers. Three input forms are accepted: nothing,
        /// which uses the SRV records of the default domain; 'domain' alone, which uses that
        /// domain's SRV records; or 'server' together with 'port', which tests that single host.
        /// Mixing domain with server or port, or giving only one of server and port, returns an
        /// error response before any network work.
        /// </summary>
        public Response TlsPingHandler(NameValueCollection queryParams)
        {
            bool isFromSrv = false;
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;
            TlsPingTableResult sTableResult = new TlsPingTableResult();
            sTableResult.AutoRefreshSecs = 0;
            sTableResult.Title = "TLS Connectivity Test";
            sTableResult.Columns = new DbgHandlerNameDescription[]
            {
                new DbgHandlerNameDescription("target", "Target Host"),
                new DbgHandlerNameDescription("port", "Port"),
                new DbgHandlerNameDescription("available", "Available (Y/N)"),
                new DbgHandlerNameDescription("details", "Details")
            };

            string domain = HttpHandler.GetSingleVal(queryParams, "domain");
            string serverName = HttpHandler.GetSingleVal(queryParams, "server");
            string serverPort = HttpHandler.GetSingleVal(queryParams, "port");
            if (!String.IsNullOrEmpty(domain) && (!String.IsNullOrEmpty(serverName) || !String.IsNullOrEmpty(serverPort)))
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.MutualExclusiveParams, "Domain and (server or port) are mutual exclusive");
            }
            // True when exactly one of server and port is given. Because && binds tighter than ||,
            // the two halves are the two one-sided cases.
            if (!String.IsNullOrEmpty(serverName) && String.IsNullOrEmpty(serverPort) || String.IsNullOrEmpty(serverName) && !String.IsNullOrEmpty(serverPort))
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.MissingParams, "Server must come with port and vise versa");
            }
            // isFromSrv marks the two SRV-based cases. When server and port are given, the default
            // domain goes only into the title and the named host itself is pinged.
            if (string.IsNullOrEmpty(domain) && string.IsNullOrEmpty(serverName) && string.IsNullOrEmpty(serverPort))
            {
                domain = LyncPlatform.Instance.DefaultDomain; // as configured
                sTableResult.Title += string.Format(" (default domain is '{0}')", domain);
                isFromSrv = true;
            }
            else if (string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(serverPort))
            {
                domain = LyncPlatform.Instance.DefaultDomain; // as configured
                sTableResult.Title += string.Format(" (default domain is '{0}')", domain);
            }
            else if (!String.IsNullOrEmpty(domain))
            {
                sTableResult.Title += string.Format(" (domain is '{0}')", domain);
                isFromSrv = true;
            }
            else
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.MissingParams, "Invalid params combination. valid combination:1:all empty 2.type only domain 3.type server and port domain empty.");
            }

            List<TlsPingTableRow> rows;
            if (isFromSrv)
            {
                string useDomain;
                // The SRV targets are pinged one after another on the request thread. The reply
                // waits until every TCP connect and handshake has finished or failed.
                List<SrvRecord> sortedServers = Tordalor.Recovery.CachedDnsSrvClient.GetSortedDnsServers(domain, out useDomain);
                rows = new List<TlsPingTableRow>(sortedServers.Count());

                foreach (var server in sortedServers)
                {
                    TlsPingTableRow row = new TlsPingTableRow();
                    row.Target = server.Target;
                    row.Port = server.Port;
                    row = DoPingToServer(row);
                    rows.Add(row);
                }
            }
            else
            {
                rows = new List<TlsPingTableRow>(1);
                TlsPingTableRow row = new TlsPingTableRow();
                row.Target = serverName;
                int portValue;
                try
                {
                    // Convert.ToInt32 throws on text that is not a number or is outside the int
                    // range, such as '5061x', and that becomes a PortNotInt error. A value such as
                    // '-1' parses, then fails inside TlsPing's connect and shows up as a 'Cannot
                    // connect' row.
                    portValue = Convert.ToInt32(serverPort);
                }
                catch
                {
                    return XmlResponder.GetErrResponse(XmlTordalorRespErrors.PortNotInt, "port must be int");
                }
                row.Port = portValue;
                row = DoPingToServer(row);
                rows.Add(row);
            }
            
            sTableResult.Rows = rows.ToArray();
            // Status becomes Failed only when there are no rows at all, as with an empty SRV
            // lookup. Rows whose ping failed still count, so unreachable servers leave Status at
            // OK with 'No' in their rows.
            if (sTableResult.Rows.Count() > 0)
            {
                resp.Status = ResponseStatus.OK;
            }
            else
            {
                resp.Status = ResponseStatus.Failed;
            }
            resp.tlsPingTableResult = sTableResult;
            return resp;
        }

        /// <summary>
        /// Fills in the availability and details of the given row in place and returns that same
        /// object. The host name serves both as the TCP target and as the name the server
        /// certificate is checked against.
        /// </summary>
        private TlsPingTableRow DoPingToServer(TlsPingTableRow row)
        {
            string details;
            if (TlsPing(row.Target, row.Target, row.Port, out details))
            {
                row.AvailableState = "Yes";
            }
            else
            {
                row.AvailableState = "No";
            }
            row.Details = details;
            return row;
        }

        /// <summary>
        /// Opens a TCP connection, then runs a TLS client handshake that presents the local
        /// certificate, allows TLS 1.0 to 1.2 and checks certificate revocation. Because no
        /// validation callback is given, the default checks apply, so the server certificate must
        /// chain to a trusted root and match serverName. Every failure becomes a false return with
        /// a message in retDetails, so callers never see an exception.
        /// </summary>
        private bool TlsPing(string machineName, string serverName, int serverPort, out string retDetails)
        {
            try
            {
                X509Certificate2 x509Certificate2 = GetX509Certificate2();
                if (x509Certificate2 != null)
                {
                    X509Certificate2Collection x509Collection = new X509Certificate2Collection(x509Certificate2);
                    SslProtocols sslprotocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                    using (TcpClient tcpClient = new TcpClient(machineName, serverPort))
                    {
                        log.Debug("Client connected to machine '{0}'", machineName);
                        using (SslStream sslStream = new SslStream(tcpClient.GetStream(),
                                                                   false,
                                                                   null,
                                                                   null))
                        {
                            try
                            {
                                sslStream.AuthenticateAsClient(serverName, x509Collection, sslprotocols, true);
                                // IsMutuallyAuthenticated is false when the client certificate was
                                // not used in the handshake. A server that completes only one-way
                                // TLS is therefore reported as unavailable.
                                if (sslStream.IsMutuallyAuthenticated == false)
                                    throw new Exception("sslStream.IsMutuallyAuthenticated is false");
                                log.Info("MTLS successfully established to '{0}:{1}' using '{2}'", serverName, serverPort, sslStream.SslProtocol.ToString());

                            }
                            catch (Exception exception)
                            {
                                // Handshake failures are reported as 'Cannot autenticate' so they
                                // can be told apart from connect failures caught further down. The
                                // details hold the outer message followed by the innermost one.
                                // The client is closed before returning, and the using blocks also
                                // dispose the stream and the client.
                                string exceptionDetails = exception.Message;
                                log.WarnException("Authentication error", exception);
                                exception = DiagnosticCall.MostInnerException(exception);
                                exceptionDetails += string.Format(" Inner exception: {0}", exception.Message);
                                log.Warn("Cannot autenticate at server '{0}' Inner exception: {1}",
                                    serverName, exception.Message);
                                log.Warn("Authentication at server '{0}' failed - closing the connection.", serverName);
                                tcpClient.Close();
                                retDetails = string.Format("Cannot autenticate. {0}", exceptionDetails);
                                return false;
                            }
                            tcpClient.Close();
                            log.Debug("Client closed at server '{0}.", serverName);
                            retDetails = string.Format("Test: connected and closed connection", serverName, serverPort);
                            return true;
                        }
                    }
                }
                else
                {
                    // A missing certificate is raised as an exception so that the outer catch
                    // reports it as a 'Cannot connect' result, in the same way as a network
                    // failure.
                    throw new Exception("Failure in getting certificate");
                }
                
            }
            catch (Exception exception)
            {
                // Catches errors thrown before or outside the handshake, such as a failed host
                // lookup or a refused connection from the TcpClient constructor, and the
                // missing-certificate case. The details join the outer and innermost exception
                // messages.
                string exceptionDetails = exception.Message;
                log.Warn("Exception: {0}", exception.Message);
                exception = DiagnosticCall.MostInnerException(exception);
                exceptionDetails += string.Format(" Inner exception: {0}", exception.Message);
                log.Warn("Cannot connect to server '{0}' Inner exception: {1}",
                    serverName, exception.Message);
                log.Warn("Connection to server '{0}' failed.", serverName);
                retDetails = string.Format("Cannot connect. {0}", exceptionDetails);
                return false;
            }
        }

        /// <summary>
        /// Finds the certificate the platform's connection manager uses locally: its serial-number
        /// bytes are turned into a string and looked up through LyncPlatform.GetCertBySerialNumber.
        /// Returns null when the platform, the collaboration platform or the connection manager is
        /// not yet available, and callers treat null as 'certificate not found'.
        /// </summary>
        private X509Certificate2 GetX509Certificate2()
        {
            if (LyncPlatform.Instance != null && 
                LyncPlatform.Instance.CollabPlatform != null &&
                LyncPlatform.Instance.CollabPlatform.ConnectionManager != null)
            {
                return LyncPlatform.GetCertBySerialNumber(PlatformCommon.CertByteArrayToString(LyncPlatform.Instance.CollabPlatform.ConnectionManager.GetLocalCertificateSerialNumber()));
            }
            return null;
        }
        
        /// <summary>
        /// Snapshot of the presence data cached by GlobalSubscribeData, one row per URI. As in
        /// DbgTestTable, the URIs are copied first and each is read again with
        /// TryGetCachedPresence, so entries dropped in between are skipped. Enum and time values
        /// are shown through ToString, so MaxValidTimeUtc follows the current culture's date
        /// format.
        /// </summary>
        public Response DbgGetCachedPresence(NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;
            DbgCachedPresenceTableResult sTableResult = new DbgCachedPresenceTableResult();
            sTableResult.Title = "Cached presence";
            resp.DbgCachedPresenceTableResult = sTableResult;

            sTableResult.Columns = new DbgHandlerNameDescription[]
            {
                new DbgHandlerNameDescription("uri", "URI"),
                new DbgHandlerNameDescription("subscription", "Subscription"),
                new DbgHandlerNameDescription("availability", "Availability"),
                new DbgHandlerNameDescription("activity", "Activity"),
                new DbgHandlerNameDescription("maxValidTimeUtc", "Valid until (UTC)"),
                new DbgHandlerNameDescription("rfc4235Dialog", "RFC 4235 Dialog"),
                new DbgHandlerNameDescription("notifReceived", "Notif Received"),
            };
            string[] uris = GlobalSubscribeData.Instance.GetCachedPresenceUris();
            List<DbgCachedPresenceRow> rows = new List<DbgCachedPresenceRow>(uris.Length);
            foreach (var uri in uris)
            {
                CachedPresence cachedPresence;
                if (GlobalSubscribeData.Instance.TryGetCachedPresence(uri, out cachedPresence))
                {
                    DbgCachedPresenceRow row = new DbgCachedPresenceRow();
                    row.Uri = uri;
                    row.SubscriptionState = cachedPresence.SubscriptionState.ToString();
                    row.Availability = cachedPresence.Availability.ToString();
                    row.Activity = cachedPresence.ActivityToken;
                    row.MaxValidTimeUtc = cachedPresence.MaxPresenceValidTimeUtc.ToString();
                    row.DialogState = cachedPresence.DialogState.ToString();
                    row.NotificationEverReceived = cachedPresence.NotificationEverReceived;
                    rows.Add(row);
                }
            }
            sTableResult.Rows = rows.ToArray();

            return resp;
        }
    }

    /// <summary>
    /// Variant that adds recovery information backed by an Ocs2Fs instance. It subscribes
    /// AppEndpointReady at construction, so LyncPlatform.Instance must already exist when it is
    /// built.
    /// </summary>
    class TordalorDiagnosticsOcs2Fs : TordalorDiagnostics
    {
        private Ocs2Fs _ocs2Fs;

        public TordalorDiagnosticsOcs2Fs(Ocs2Fs ocs2Fs)
        {
            _ocs2Fs = ocs2Fs;
            // Nothing waits on _mre in this class. Handlers may run before the first ready event
            // arrives, and until then _appEndpoint is null and they fall back to their placeholder
            // texts.
            LyncPlatform.Instance.AppEndpointReadyOrRestarted += AppEndpointReady;
        }

        /// <summary>
        /// Compares the count of all held user endpoints with the number that
        /// Ocs2Fs.OcsEndpointsMgr reports as established. It then adds the application endpoint and
        /// the topology data, with fields falling back to 'Unknwon' when either is absent.
        /// </summary>
        public Response GetDbgRecoveryInfo(NameValueCollection queryParams)
        {
            TordalorResponse resp = new TordalorResponse();
            resp.Status = ResponseStatus.OK;

            DbgRecoveryInfo dbgLyncPlatform = new DbgRecoveryInfo();
            resp.DbgRecoveryInfo = dbgLyncPlatform;
            dbgLyncPlatform.Title = "TORDALOR Recovery Info";
            dbgLyncPlatform.AutoRefreshSecs = 0;
            dbgLyncPlatform.TotalUsers = TordalorUserEndpointDict.Instance.Count;
            dbgLyncPlatform.RegisteredUsers = _ocs2Fs.OcsEndpointsMgr.EstablishedUsersCount;

            if (_appEndpoint != null)
            {
                dbgLyncPlatform.AppEndpointUri = _appEndpoint.OwnerUri;
                dbgLyncPlatform.AppEndpointState = _appEndpoint.State.ToString();
                dbgLyncPlatform.InitCount = LyncPlatform.Instance.InitCount;
            }
            else
            {
                dbgLyncPlatform.AppEndpointUri = "Unknwon ?!";
            }

            // InitCount is filled whether or not the application endpoint is ready yet.
            dbgLyncPlatform.InitCount = LyncPlatform.Instance.InitCount;
            if (LyncPlatform.Instance.CollabPlatform.ApplicationTopologyData != null)
            {
                SipUriParser sipPoolUri;
                if (SipUriParser.TryParse(LyncPlatform.Instance.CollabPlatform.ApplicationTopologyData.PoolGruu,
                                          out sipPoolUri))
                {
                    dbgLyncPlatform.ApplicationPool = sipPoolUri.UserAtHost;
                }
                else
                {
                    dbgLyncPlatform.ApplicationPool = LyncPlatform.Instance.CollabPlatform.ApplicationTopologyData.PoolGruu;
                }
                dbgLyncPlatform.ApplicationSiteId = LyncPlatform.Instance.CollabPlatform.ApplicationTopologyData.SiteId;
            }
            else
            {
                dbgLyncPlatform.ApplicationPool = "Unknwon";
                dbgLyncPlatform.ApplicationSiteId = "Unknwon";
            }

            return resp;
        }
    }

    /// <summary>
    /// Variant for console use. It subscribes to the ready event only when GetAppEndpoint4Console
    /// is called and blocks that caller until the event fires or a timer expires.
    /// </summary>
    class TordalorDiagnosticsConsole : TordalorDiagnostics
    {
        private TimerItem _timer;

        public TordalorDiagnosticsConsole()
        {
        }

        /// <summary>
        /// Blocks the calling thread until AppEndpointReady runs or 15 seconds pass, whichever
        /// comes first. After a timeout, _appEndpoint may still be null.
        /// </summary>
        public void GetAppEndpoint4Console()
        {
            LyncPlatform.Instance.AppEndpointReadyOrRestarted += AppEndpointReady;
            Wait4AppReady();
        }

        private void Wait4AppReady()
        {
            // The timer is started before WaitOne so that the wait is bounded. CleanTimer runs
            // after either release path and stops and detaches the timer if it has not fired.
            _timer = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, new TimeSpan(0, 0, 15));
            _timer.Expired += timer_Expired;
            _timer.Start();

            _mre.WaitOne();
            CleanTimer();
        }

        private void CleanTimer()
        {
            // Idempotent: after the first call _timer is null, so any later call does nothing.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Expired -= timer_Expired;
                _timer = null;
            }
        }

        /// <summary>
        /// Releases the waiter by setting the same event that AppEndpointReady sets, and the event
        /// stays signaled afterwards. The handler also detaches itself, and CleanTimer later stops
        /// the timer and clears the field.
        /// </summary>
        protected void timer_Expired(object sender, EventArgs e)
        {
            TimerItem timerItem = sender as TimerItem;
            _mre.Set();
            timerItem.Expired -= timer_Expired;
        }
    }
}
