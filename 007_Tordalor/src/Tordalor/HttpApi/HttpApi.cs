/*
 * Runs an HTTP administration and diagnostics API that maps a "method" query parameter to handlers
 * for logging targets, call and user status, configuration, license data, bind address, shutdown,
 * presence queries, PIN checks and debug tests. Start registers every handler on one XmlResponder
 * and then starts it, and Stop stops it. Handlers read shared singletons such as
 * TordalorUserEndpointDict, TordalorCallTracker, TordalorLicenseMgr and AppConfig, plus the Ocs2Fs
 * passed to the constructor. The application endpoint arrives later through a platform event, so
 * handlers that need it must cope with it being absent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.IO;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.PinManagement;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using NLog;
using NlogUtils;
using Tordalor.LicenseMgr;
using HttpUtils;
using Tordalor.Utils;
using System.Xml;
using System.Xml.XPath;
using Tordalor.PresenceApi;
using Tordalor.Notifications;
using Tordalor.XmlResponderErrors;
using TordalorLicense;

namespace Tordalor.HttpApi
{
    /// <summary>
    /// Owns the HTTP listener and its handlers. It keeps two pieces of shared state across
    /// requests: the application endpoint delivered by the platform event, and a counter that
    /// limits blocking PIN checks.
    /// </summary>
    class HttpApi
    {
        /// <summary>
        /// Created only in Start, and only when a listen URL is configured. It stays null if Start
        /// returns early or throws, and Stop checks for that.
        /// </summary>
        private HttpUtils.XmlResponder _xmlResponder;
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The Ocs2Fs passed to the constructor. Stop parameters, license test parameters, graceful
        /// shutdown and device termination read or change it.
        /// </summary>
        private Ocs2Fs _ocs2Fs;
        /// <summary>
        /// Null until the platform raises AppEndpointReadyOrRestarted. Reads should go through the
        /// ApplicationEndpoint property, which throws while it is unset. VerifyPin tests the field
        /// directly so it can return its own error code.
        /// </summary>
        private ApplicationEndpoint _appEndpointInternalDontUse;
        /// <summary>
        /// The number of VerifyPin calls currently inside the wait. It is changed only with
        /// Interlocked, because handlers can run on several request threads at once.
        /// </summary>
        private int _numOfWaitingRequests;
        /// <summary>
        /// Static limit shared by all instances. With a limit of 20, the call whose increment
        /// reaches 20 is rejected, so at most 19 PIN checks block at the same time.
        /// </summary>
        private static int _maxNumOfWaitingRequests = 20;
        /// <summary>
        /// Filled by AddDebugHandler and AddApiDebugHandler during Start, and returned as is by
        /// GetDbgMethods. The same method name can appear once for each registration.
        /// </summary>
        private List<DbgHandlerInfo> _dbgHandlerInfoList = new List<DbgHandlerInfo>();
        /// <summary>
        /// A marker value, not an address. GetBindAddress returns it when the FS endpoint uses its
        /// default host, and SetBindAddress treats an argument equal to it as a request to go back
        /// to the default.
        /// </summary>
        private static string DefaultBindAddress = "DefaultBindAddress";
        private PresenceApi.PresenceApi _presenceApi;
        /// <summary>
        /// Keeps the test buffers referenced so the garbage collector cannot reclaim them. It is
        /// created on first use and set back to null when freed.
        /// </summary>
        private List<byte[]> _dbgTestMemAllocList;

        /// <summary>
        /// Used both as the query parameter name read by SetDbgLicenseParams and as the parameter
        /// name listed for that debug method. Changing it changes the API.
        /// </summary>
        public const string Autonomic_License_Expire_Time_in_Minutes = "Autonomic_License_Expire_Time_in_Minutes";
        public const string Expire_Check_Timer_Period_in_Seconds = "Expire_Check_Timer_Period_in_Seconds";
        
        /// <summary>
        /// Exposes the Ocs2Fs this API was built with. It is fixed at construction.
        /// </summary>
        public Ocs2Fs Ocs2Fs {
            get { return _ocs2Fs; }
        }

        /// <summary>
        /// Returns the current application endpoint, or throws OperationFailureException if the
        /// ready event has not arrived yet. GetPresenceHandler relies on that exception being
        /// caught and turned into an error response.
        /// </summary>
        public ApplicationEndpoint ApplicationEndpoint 
        {
            get
            {
                if (_appEndpointInternalDontUse != null)
                    return _appEndpointInternalDontUse;
                else
                    throw new OperationFailureException("Application endpoint not initialized");
            }
        }

        /// <summary>
        /// Holds the diagnostics helper built in the constructor. Start registers several of its
        /// methods as handlers, so it must exist before Start runs.
        /// </summary>
        public TordalorDiagnosticsOcs2Fs TordalorDiagnosticsOcs2Fs { get; private set; }

        /// <summary>
        /// Does not start listening. It only stores Ocs2Fs, builds the diagnostics helper and
        /// subscribes to the platform event that supplies the application endpoint.
        /// </summary>
        public HttpApi(Ocs2Fs ocs2Fs)
        {
            _ocs2Fs = ocs2Fs;
            _appEndpointInternalDontUse = null;
            _numOfWaitingRequests = 0;

            // LyncPlatform is a singleton, so the subscription lasts as long as the platform.
            // Every later ready or restart event replaces the stored endpoint.
            LyncPlatform lyncPlatform = LyncPlatform.Instance;

            TordalorDiagnosticsOcs2Fs = new TordalorDiagnosticsOcs2Fs(_ocs2Fs);

            lyncPlatform.AppEndpointReadyOrRestarted += new EventHandler<AppEndpointReadyOrRestartedArgs>(AppEndpointReady);
        }

        /// <summary>
        /// Reads the listen settings and registers every method name. The listener is started only
        /// after all handlers are in place. Invalid credentials throw ConfigurationErrorsException
        /// before anything is created, which leaves Stop with nothing to stop.
        /// </summary>
        public void Start()
        {
            // Initiate HTTP API
            string prefix = AppConfig.Instance.GeneralConfig.listenApiUrl;

            // Is the API disabled?
            if (String.IsNullOrEmpty(prefix))
            {
                // An empty listen URL disables the API. No responder is created, and no other
                // method here can serve requests.
                log.Warn("Http API disabled due to empty httpApiUrl");
                return;
            }

            // Basic auth
            string listenApiUser = AppConfig.Instance.GeneralConfig.listenApiUser;
            string listenApiPassword = AppConfig.Instance.GeneralConfig.listenApiPassword;
            // Basic authentication needs both values or neither. For example, a user with an empty
            // password throws here, while two empty values create a responder with no
            // authentication details.
            if (String.IsNullOrEmpty(listenApiUser) && !String.IsNullOrEmpty(listenApiPassword)
                || !String.IsNullOrEmpty(listenApiUser) && String.IsNullOrEmpty(listenApiPassword))
            {
                throw new ConfigurationErrorsException("Only one of httpApi 'User' and 'Password' specified");
            }

            // "method" is the name of the query parameter whose value selects the handler
            // registered below.
            _xmlResponder = new XmlResponder(prefix, listenApiUser, listenApiPassword, "method");
            
            // AddApiHandler handlers return a Response object for the responder to send.
            // AddHandler handlers receive the HttpListenerContext and write their own response, as
            // AddUdpLogTarget does through SendErrResponseFormatEx and SendEmptySuccessResponse.
            _xmlResponder.AddApiHandler("ping", PingHandler);

            // Both UDP log target handlers need the caller's network address, which only the
            // listener context provides. That is why they use the context form.
            _xmlResponder.AddHandler("addUdpLogTarget", AddUdpLogTarget);
            _xmlResponder.AddHandler("removeUdpLogTarget", RemoveUdpLogTarget);
            _xmlResponder.AddApiHandler("addLog4jTarget", AddLog4jTarget);
            _xmlResponder.AddHandler("removeLog4jTarget", RemoveLog4jTarget);

            _xmlResponder.AddApiHandler("getTotalCallCounters", GetTotalCallCounters);
            _xmlResponder.AddApiHandler("getTordalorUsers", GetTordalorUsers);
            _xmlResponder.AddApiHandler("getCurrentCalls", GetCurrentCalls);
            _xmlResponder.AddApiHandler("getAllCallCounters", GetAllCallCounters);
            _xmlResponder.AddApiHandler("getAppDetails", GetAppDetails);
            _xmlResponder.AddApiHandler("getAllConfigData", GetAllConfigData);
            _xmlResponder.AddApiHandler("setConfigData", SetConfigData);
            _xmlResponder.AddApiHandler("getTordalorLicenseInfo", GetTordalorLicenseInfo);
            _xmlResponder.AddApiHandler("getTordalorLicenseUsage", GetTordalorLicenseUsage);
            _xmlResponder.AddApiHandler("getLicenseSessionInfo", GetLicenseSessionInfo);
            _xmlResponder.AddApiHandler("getServerIp4List", GetServerIp4List);
            _xmlResponder.AddApiHandler("getBindAddress", GetBindAddress);
            _xmlResponder.AddApiHandler("setBindAddress", SetBindAddress);
            _xmlResponder.AddApiHandler("getStopParams", GetStopParams);
            _xmlResponder.AddApiHandler("setStopParams", SetStopParams);
            _xmlResponder.AddApiHandler("terminateCall", TerminateCall);
            _xmlResponder.AddApiHandler("resetCallCounters", ResetCallCounters);
            _xmlResponder.AddApiHandler("getTordalorUsersCount", GetTordalorUsersCount);
            _xmlResponder.AddApiHandler("terminateTordalorUser", TerminateTordalorUser);
            _xmlResponder.AddApiHandler("gracefulShutdown", GracefulShutdown);
            _xmlResponder.AddApiHandler("getContactList", GetContactList);
            _xmlResponder.AddApiHandler("getPresence", GetPresenceHandler);
            _xmlResponder.AddApiHandler("getTordalorXmppUsers", GetTordalorXmppUsers);
            _xmlResponder.AddApiHandler("verifyPin", VerifyPin);
            _xmlResponder.AddApiHandler("setLock", SetLock);
            _xmlResponder.AddApiHandler("getContactInfo", GetContactInfo);
            _xmlResponder.AddApiHandler("getUsersRecovery", GetUsersRecovery);
            _xmlResponder.AddApiHandler("getDbgMethods", GetDbgMethods);
            // These diagnostics names are registered here and again in the debug section below
            // with SetApiHandler or SetHandler. The second registration also records their
            // descriptions for GetDbgMethods.
            _xmlResponder.AddApiHandler("getDnsServices", TordalorDiagnosticsOcs2Fs.getDnsServicesTable);
            _xmlResponder.AddApiHandler("getDbgLicenseParams", GetDbgLicenseParams);
            _xmlResponder.AddApiHandler("tlsPing", TordalorDiagnosticsOcs2Fs.TlsPingHandler);
            _xmlResponder.AddApiHandler("getActivationState", TordalorDiagnosticsOcs2Fs.GetActivationHandler);
            _xmlResponder.AddApiHandler("getExpirationDate", TordalorDiagnosticsOcs2Fs.GetCertificateExpirationHandler);
            _xmlResponder.AddApiHandler("testMemAlloc", DbgTestMemAlloc);
            _xmlResponder.AddApiHandler("getDbgRecoveryInfo", TordalorDiagnosticsOcs2Fs.GetDbgRecoveryInfo);
            _xmlResponder.AddApiHandler("logEventTest", EventLog);
            _xmlResponder.AddApiHandler("getDbgTestTable", TordalorDiagnosticsOcs2Fs.DbgTestTable);
            _xmlResponder.AddApiHandler("setDbgLicenseParams", SetDbgLicenseParams);
            _xmlResponder.AddHandler("testLyncUser", TordalorDiagnosticsOcs2Fs.DbgTestLyncUser);
            _xmlResponder.AddHandler("testLyncUserIncomingCall", TordalorDiagnosticsOcs2Fs.DbgTestLyncUserIncomingCall);
            _xmlResponder.AddHandler("testLyncUserOutgoingCall", TordalorDiagnosticsOcs2Fs.DbgTestLyncUserOutgoingCall);

            // Debug API
            AddApiDebugHandler("getDbgTestTable", "Table Test", null, TordalorDiagnosticsOcs2Fs.DbgTestTable);
            // Each DbgHandlerNameDescription pairs a query parameter name with the label shown to
            // the debug client. The parameter name must match what the handler reads.
            AddApiDebugHandler("getDnsServices", "DNS SRV Records",
               new DbgHandlerNameDescription[]
               {
                   new DbgHandlerNameDescription("domain", "Domain"),
                   new DbgHandlerNameDescription("", "")
               },
               TordalorDiagnosticsOcs2Fs.getDnsServicesTable);
            AddApiDebugHandler("getDbgLicenseParams", "Get Test License Params", null, GetDbgLicenseParams);
            AddApiDebugHandler("tlsPing", "TLS Connectivity Test",
                           new DbgHandlerNameDescription[]
                           {
                        new DbgHandlerNameDescription("domain", "TLS Domain"),
                        new DbgHandlerNameDescription("server", "TLS Server"),
                        new DbgHandlerNameDescription("port", "server's port"),
                        new DbgHandlerNameDescription("", "")
                           }, TordalorDiagnosticsOcs2Fs.TlsPingHandler);
            AddApiDebugHandler("getActivationState", "Activation State", null, TordalorDiagnosticsOcs2Fs.GetActivationHandler);
            AddApiDebugHandler("getExpirationDate", "Certificate Expiration Date", null, TordalorDiagnosticsOcs2Fs.GetCertificateExpirationHandler);
            AddDebugHandler("testLyncUser", "Test Lync user login",
                new DbgHandlerNameDescription[] 
                { 
                    new DbgHandlerNameDescription("user", "Lync sign-in address"), 
                    new DbgHandlerNameDescription("server", "Lync server (empty for automatic)") 
                },
                TordalorDiagnosticsOcs2Fs.DbgTestLyncUser);
            // The label says "MB" while DbgTestMemAlloc reads the query key "mb". Whether both
            // reach the handler depends on how the responder looks up query keys.
            AddApiDebugHandler("testMemAlloc", "Mem Alloc (*** DANGER !! FOR TEST ONLY ***)",
                new DbgHandlerNameDescription[] 
                { 
                    new DbgHandlerNameDescription("MB", "Megabytes to alloc (zero to free)")
                }, DbgTestMemAlloc);
            AddDebugHandler("testLyncUserIncomingCall", "Test Lync user Incoming Call",
                new DbgHandlerNameDescription[] 
                { 
                    new DbgHandlerNameDescription("user", "Lync sign-in address"), 
                    new DbgHandlerNameDescription("server", "Lync server (empty for automatic)") 
                }, TordalorDiagnosticsOcs2Fs.DbgTestLyncUserIncomingCall);
            AddDebugHandler("testLyncUserOutgoingCall", "Test Lync user Outgoing Call",
                new DbgHandlerNameDescription[] 
                { 
                    new DbgHandlerNameDescription("user", "Lync sign-in address"), 
                    new DbgHandlerNameDescription("call_to", "user call to it"), 
                    new DbgHandlerNameDescription("server", "Lync server (empty for automatic)") 
                }, TordalorDiagnosticsOcs2Fs.DbgTestLyncUserOutgoingCall);
            // restartAppEndpoint and getCachedPresence are registered only through this debug
            // helper, so they appear in the GetDbgMethods list and nowhere in the plain handler
            // list above.
            AddApiDebugHandler("restartAppEndpoint", "Restart Application Endpoint", null, DbgRestartAppEndpoint);
            AddApiDebugHandler("getDbgRecoveryInfo", "Get Recovery Info", null, TordalorDiagnosticsOcs2Fs.GetDbgRecoveryInfo);
            AddApiDebugHandler("getCachedPresence", "Get Cached Presence", null, TordalorDiagnosticsOcs2Fs.DbgGetCachedPresence);
            AddApiDebugHandler("logEventTest", "TORDALOR Event Logger Tester",
                new DbgHandlerNameDescription[]
                { 
                    new DbgHandlerNameDescription("level", "Log level - valid values: Info, Warn, Error, Fatal"), 
                    new DbgHandlerNameDescription("eventId", "Event ID"), 
                    new DbgHandlerNameDescription("msg", "message")
                }, EventLog);
            // The parameter names come from the public constants, so the debug client sends
            // exactly the keys that SetDbgLicenseParams reads.
            AddApiDebugHandler("setDbgLicenseParams", "Set Test License Params",
                new DbgHandlerNameDescription[]
                { 
                    new DbgHandlerNameDescription(Autonomic_License_Expire_Time_in_Minutes, "Autonomic License Expire Time in Minutes"), 
                    new DbgHandlerNameDescription(Expire_Check_Timer_Period_in_Seconds, "Expire Check Timer Period in Seconds")
                }, SetDbgLicenseParams);



            // This should appear last in this method
            ((HttpHandler)_xmlResponder).Start();

            // Logged only after the responder has started. A failure in Start surfaces as an
            // exception from there instead of this message.
            log.Info("Started http api on '{0}'", prefix);
        }

       

        /// <summary>
        /// Safe to call when Start never created a responder. In that case it does nothing and logs
        /// nothing.
        /// </summary>
        public void Stop()
        {
            if (_xmlResponder != null)
            {
                ((HttpHandler)_xmlResponder).Stop();
                log.Info("Stopped http api");
            }
        }
        
        /// <summary>
        /// Registers a context-writing handler with SetHandler, which may replace an earlier
        /// registration of the same name. It also appends a description entry, copying the
        /// parameters into an array, or leaving them unset when the argument is null.
        /// </summary>
        private void AddDebugHandler(string method, string description, IEnumerable<DbgHandlerNameDescription> inputParams, HttpHandler.HttpReqHandler dbgHandler)
        {
            _xmlResponder.SetHandler(method, dbgHandler);
            DbgHandlerInfo info = new DbgHandlerInfo();
            info.Method = method;
            info.Description = description;
            if (inputParams != null)
                info.DbgHandlerInputParams = inputParams.ToArray();
            _dbgHandlerInfoList.Add(info);
        }

        /// <summary>
        /// Same as AddDebugHandler, but for handlers that return a Response. Both helpers must run
        /// after _xmlResponder is created in Start.
        /// </summary>
        private void AddApiDebugHandler(string method, string description, IEnumerable<DbgHandlerNameDescription> inputParams, HttpHandler.ApiReqHandler dbgApiHandler)
        {
            _xmlResponder.SetApiHandler(method, dbgApiHandler);
            DbgHandlerInfo info = new DbgHandlerInfo();
            info.Method = method;
            info.Description = description;
            if (inputParams != null)
                info.DbgHandlerInputParams = inputParams.ToArray();
            _dbgHandlerInfoList.Add(info);
        }

        /// <summary>
        /// A liveness check that needs no state or parameters and always returns an OK response.
        /// </summary>
        public TordalorResponse PingHandler(NameValueCollection queryParams)
        {
            Ping ping = new Ping();
            ping.Result = "TORDALOR is alive";

            TordalorResponse res = new TordalorResponse();
            res.Status = ResponseStatus.OK;
            res.Ping = ping;

            return res;
        }

        /// <summary>
        /// Returns the caller's address as text, or "localhost" when the remote and local addresses
        /// are equal strings. For example, a request from the same machine on the same interface
        /// yields "localhost". Otherwise the address must parse as an IPAddress or an exception is
        /// thrown.
        /// </summary>
        private string GetHost(HttpListenerContext context)
        {
            string localHost = context.Request.LocalEndPoint.Address.ToString();
            string hostVal = context.Request.RemoteEndPoint.Address.ToString();

            if (String.IsNullOrEmpty(hostVal))
            {
                throw new Exception("host null or empty");
            }

            // An ordinal comparison of the two address strings. The same host reached through a
            // different local interface compares as different and keeps its numeric address.
            if (String.Compare(localHost, hostVal) == 0)
            {
                hostVal = "localhost";
            }
            else
            {
                // validate host
                IPAddress hostAddr = null;
                if (!IPAddress.TryParse(hostVal, out hostAddr))
                {
                    string errorMsg = string.Format("host '{0}' is not valid IP Address", hostVal);
                    log.Warn(errorMsg);
                    throw new Exception(errorMsg);
                }
            }

            return hostVal;
        }

        /// <summary>
        /// Adds an NLog UDP target that sends to the caller's own address, so a client can only
        /// direct logs to itself. Each failure stage sends a different error code and returns, so
        /// at most one response is written per request.
        /// </summary>
        private void AddUdpLogTarget(HttpListenerContext context, NameValueCollection queryParams)
        {
            string host = null;
            try
            {
                host = GetHost(context);
            }
            catch (Exception ex)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlTordalorRespErrors.IvalidHostAddUdpLogTarget, ex, "Error resolving host '{0}'", host);
                return;
            }

            // 8016 is the default port that RemoveUdpLogTarget also assumes. A target added with a
            // custom port must be removed with the same port.
            int port = 8016;
            string portStr = HttpHandler.GetSingleVal(queryParams, "port");
            if (!String.IsNullOrEmpty(portStr))
            {
                try
                {
                    // Int32.Parse throws on text such as "abc" and on values beyond the int range.
                    // Both cases are reported as an invalid port. The port range itself is not
                    // checked here.
                    port = Int32.Parse(portStr);
                }
                catch (Exception ex)
                {
                    XmlResponder.SendErrResponseFormatEx(context, XmlTordalorRespErrors.InvalidPortAddUdpLogTarget, ex, "Invalid port '{0}'", portStr);
                    return;
                }
            }

            // Level defaults to "info" and layout to the configured network layout.
            // LogLevel.FromString throws on an unknown level name, which the catch below reports
            // as a target error.
            string levelStr = HttpHandler.GetSingleValOrDefault(queryParams, "level", "info");
            string layoutStr = HttpHandler.GetSingleValOrDefault(queryParams, "layout", AppConfig.Instance.GeneralConfig.nlogNetworkLayout);

            try
            {
                LogLevel level = LogLevel.FromString(levelStr);
                NlogUtils.NlogUtils.AddUdpNetworkTarget(host, port, level, layoutStr);
                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception ex)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlTordalorRespErrors.AddingTargetAddUdpLogTarget, ex, "Error adding udp network target");
            }
        }

        /// <summary>
        /// Adds a log4j network target for a host given in the query. An empty host means
        /// "localhost", and a host that is not IPv4 text is resolved by DNS. Errors are returned as
        /// Response objects rather than written to the context.
        /// </summary>
        public HttpUtils.Response AddLog4jTarget(NameValueCollection queryParams)
        {
            string host = HttpHandler.GetSingleVal(queryParams, "host");
            if (String.IsNullOrEmpty(host))
            {
                host = "localhost";
            }
            else
            {
                // Not uri host - resolve dns
                try
                {
                    // Only literal IPv4 text skips DNS. Names and IPv6 text are resolved, and the
                    // first address returned is used, which may be of either family. An empty
                    // result list throws and is reported as a host error.
                    if (Uri.CheckHostName(host) != UriHostNameType.IPv4)
                    {
                        host = Dns.GetHostEntry(host).AddressList[0].ToString();
                    }
                }
                catch (Exception ex)
                {
                    return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.IvalidHostAddLog4jTarget, ex, "Error resolving host '{0}'", host);
                }
            }

            // 4445 is the default port that RemoveLog4jTarget also assumes.
            int port = 4445;
            string portStr = HttpHandler.GetSingleVal(queryParams, "port");
            if (!String.IsNullOrEmpty(portStr))
            {
                try
                {
                    port = Int32.Parse(portStr);
                }
                catch (Exception ex)
                {
                    return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.InvalidPortAddLog4jTarget, ex, "Invalid port '{0}'", portStr);
                }
            }

            string levelStr = HttpHandler.GetSingleValOrDefault(queryParams, "level", "info");

            try
            {
                LogLevel level = LogLevel.FromString(levelStr);
                NlogUtils.NlogUtils.AddLog4jTarget(host, port, level);
                return XmlResponder.GetEmptySuccessResponse();
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.AddingTargetAddLog4jTarget, ex, "Error adding log4j network target");
            }
        }

        /// <summary>
        /// Removes the UDP target that AddUdpLogTarget created for this caller, taking the host
        /// from the request's remote address.
        /// </summary>
        private void RemoveUdpLogTarget(HttpListenerContext context, NameValueCollection queryParams)
        {
            RemoveLogTarget(context, queryParams, 8016);
        }

        /// <summary>
        /// Shared by both remove methods. When hostFromParams is true, the host is taken from the
        /// query and normalised the same way as in AddLog4jTarget, so the host string passed
        /// matches the add step. Otherwise it uses GetHost, as AddUdpLogTarget does.
        /// </summary>
        private void RemoveLogTarget(HttpListenerContext context, NameValueCollection queryParams, int defaultPort, bool hostFromParams = false)
        {
            string host = null;
            try
            {
                // a UDP target was added for the caller's address, a log4j target for its host parameter (AddLog4jTarget)
                host = hostFromParams ? HttpHandler.GetSingleVal(queryParams, "host") : GetHost(context);
                if (hostFromParams && String.IsNullOrEmpty(host))
                    host = "localhost";
                else if (hostFromParams && Uri.CheckHostName(host) != UriHostNameType.IPv4)
                    host = Dns.GetHostEntry(host).AddressList[0].ToString();
            }
            catch (Exception ex)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlTordalorRespErrors.IvalidHostAddUdpLogTarget, ex, "Error resolving host '{0}'", host);
                return;
            }

            // The default port must match the one the matching add method used. Each caller passes
            // its own default.
            int port = defaultPort;
            string portStr = HttpHandler.GetSingleVal(queryParams, "port");
            if (!String.IsNullOrEmpty(portStr))
            {
                try
                {
                    port = Int32.Parse(portStr);
                }
                catch (Exception ex)
                {
                    XmlResponder.SendErrResponseFormatEx(context, XmlTordalorRespErrors.InvalidPortRemoveTarget, ex, "Invalid port '{0}'", portStr);
                    return;
                }
            }

            try
            {
                // Both UDP and log4j removal end in this same NlogUtils call, with only host and
                // port telling the targets apart.
                NlogUtils.NlogUtils.RemoveUdpNetworkTarget(host, port);
                XmlResponder.SendEmptySuccessResponse(context);
            }
            catch (Exception ex)
            {
                XmlResponder.SendErrResponseFormatEx(context, XmlTordalorRespErrors.FailOnRemoveTargetRemoveLogTarget, ex, "Error removing udp network target");
            }
        }

        /// <summary>
        /// Reads the host from the query parameter, because AddLog4jTarget took its host from there
        /// and not from the caller.
        /// </summary>
        private void RemoveLog4jTarget(HttpListenerContext context, NameValueCollection queryParams)
        {
            RemoveLogTarget(context, queryParams, 4445, true);
        }

        /// <summary>
        /// Returns the two counter objects held by the call tracker singleton, one for calls from
        /// OCS and one for calls to OCS.
        /// </summary>
        public HttpUtils.Response GetTotalCallCounters(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            allResponse.AllCallCounters = new AllCallCounters();
            allResponse.AllCallCounters.FromOcsCounters = TordalorCallTracker.Instance.CallCntFromOcs;
            allResponse.AllCallCounters.ToOcsCounters = TordalorCallTracker.Instance.CallCntToOcs;

            return allResponse;
        }

        /// <summary>
        /// Lists users from TordalorUserEndpointDict. Repeated "user" parameters select specific
        /// users, and without any, all keys are used. Unknown names are skipped silently. Repeated
        /// "attr" parameters limit which fields are filled, and SipUri is always set.
        /// </summary>
        public HttpUtils.Response GetTordalorUsers(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            // Optional user arg - string of target users
            string[] users = queryParams.GetValues("user");
            if (users == null)
            {
                // Get all users
                users = TordalorUserEndpointDict.Instance.Keys.ToArray();
            }

            // Optional return attributes - default to return all
            string[] requestedAttrs = queryParams.GetValues("attr");

            // Any missing or unparseable value counts as false. For example,
            // "getNonEstablished=yes" fails bool.TryParse, so only users whose endpoint state is
            // Established are returned.
            string cmdGetNonEstablished = HttpUtils.HttpHandler.GetSingleVal(queryParams, "getNonEstablished");
            bool getNonEstablished;

            if (string.IsNullOrEmpty(cmdGetNonEstablished) || !bool.TryParse(cmdGetNonEstablished, out getNonEstablished))
            {
                // by default will report only TORDALOR users than in established mode:
                getNonEstablished = false;
            }

            List<TordalorUserItemResp> userList = new List<TordalorUserItemResp>();

            foreach (string target in users)
            {
                TordalorUserEndpoint tordalorUserEndpoint;
                if (TordalorUserEndpointDict.Instance.TryGetValue(target, out tordalorUserEndpoint))
                {
                    if ((getNonEstablished == false) && (tordalorUserEndpoint.UserEndpoint.State != LocalEndpointState.Established))
                    {
                        log.Info("GetTordalorUsers - Not reporting user endpoint '{0}' in state '{1}'",
                            tordalorUserEndpoint.UserEndpoint.OwnerUri,
                            tordalorUserEndpoint.UserEndpoint.State);
                        continue;
                    }

                    // Only return requested attributes
                    //
                    TordalorUserItemResp userResp = new TordalorUserItemResp();
                    userResp.SipUri = target;

                    if (requestedAttrs == null || requestedAttrs.Contains("displayName"))
                    {
                        userResp.DisplayName = tordalorUserEndpoint.UserEndpoint.OwnerDisplayName;
                    }

                    if (requestedAttrs == null || requestedAttrs.Contains("telUri"))
                    {
                        userResp.TelUri = tordalorUserEndpoint.UserEndpoint.OwnerPhoneUri;
                    }

                    // Keys are copied to an array first, and each is then looked up with
                    // TryGetValue. A phone removed between the copy and the lookup is simply left
                    // out instead of causing an error.
                    if (requestedAttrs == null || requestedAttrs.Contains("userPhones"))
                    {
                        string[] uris = tordalorUserEndpoint.PhonesDict.Keys.ToArray();
                        List<TordalorPhoneItemResp> contactList = new List<TordalorPhoneItemResp>();

                        foreach (string phoneUri in uris)
                        {
                            DbUserData userData;
                            if (tordalorUserEndpoint.PhonesDict.TryGetValue(phoneUri, out userData))
                            {
                                TordalorPhoneItemResp phone = new TordalorPhoneItemResp();
                                phone.Ip = userData.IpAddr;
                                phone.Port = userData.Port;
                                phone.Contact = userData.Contact;
                                // The "u" format yields a universal sortable date-time string
                                // ending in "Z".
                                phone.ExpireUtc = userData.ExpiryUtc.ToString("u");
                                phone.Ua = userData.UserAgent;
                                phone.CustomHeaders = userData.CustomHeaders;
                                contactList.Add(phone);
                            }
                        }

                        userResp.TordalorUserContactsList = contactList.ToArray();
                    }

                    if (requestedAttrs == null || requestedAttrs.Contains("userState"))
                    {
                        userResp.UserState = tordalorUserEndpoint.UserEndpoint.State.ToString();
                    }

                    if (requestedAttrs == null || requestedAttrs.Contains("userError"))
                    {
                        userResp.UserError = tordalorUserEndpoint.LastExceptionStr;
                    }

                    if (requestedAttrs == null || requestedAttrs.Contains("userLocked"))
                    {
                        userResp.UserLocked = tordalorUserEndpoint.IsLocked;
                    }

                    userList.Add(userResp);
                }
            }

            allResponse.TordalorUserList = userList.ToArray();

            return allResponse;
        }

        /// <summary>
        /// Reports only the number of entries in the user endpoint dictionary, whatever state each
        /// endpoint is in.
        /// </summary>
        public HttpUtils.Response GetTordalorUsersCount(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse() { Status = ResponseStatus.OK };
            TordalorUsersCount counters = new TordalorUsersCount();
            allResponse.TordalorUsersCount = counters;

            counters.TotalUsers = TordalorUserEndpointDict.Instance.Count;

            return allResponse;
        }

        public HttpUtils.Response GetCurrentCalls(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse() { Status = ResponseStatus.OK };
            allResponse.CurrentCalls = new CurrentCallsResp();

            return allResponse;
        }

        /// <summary>
        /// Returns the same counters as GetTotalCallCounters, plus a CurrentCallsResp object
        /// created with no fields set here.
        /// </summary>
        public HttpUtils.Response GetAllCallCounters(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            allResponse.CurrentCalls = new CurrentCallsResp();

            allResponse.AllCallCounters = new AllCallCounters();
            allResponse.AllCallCounters.FromOcsCounters = TordalorCallTracker.Instance.CallCntFromOcs;
            allResponse.AllCallCounters.ToOcsCounters = TordalorCallTracker.Instance.CallCntToOcs;

            return allResponse;
        }

        /// <summary>
        /// Reads the product name, description and version from the executing assembly's
        /// attributes. If either attribute is missing, dereferencing it throws, and the whole
        /// request returns the application-details error.
        /// </summary>
        public HttpUtils.Response GetAppDetails(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            AppDetails appDetails = new AppDetails();
            allResponse.AppDetails = appDetails;

            try
            {
                var assmblProduct = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
                var assmblDescription = (AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyDescriptionAttribute));
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                appDetails.Name = assmblProduct.Product; 
                appDetails.Description = assmblDescription.Description;
                appDetails.Version = version;
                appDetails.TordalorSystemType = TordalorSystemType.velviVio;

                // When the platform has no UCMA version information, the text "unknown" is
                // returned instead of an empty field.
                if (LyncPlatform.Instance.UcmaVersion != null)
                {
                    appDetails.UcmaVersion = LyncPlatform.Instance.UcmaVersion.ProductVersion;
                }
                else
                {
                    appDetails.UcmaVersion = "unknown";
                }

                
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnGetApplicaionDetailsGetAppDetails, ex, "Error getting application details");
            }

            return allResponse;
        }

        /// <summary>
        /// Flattens every configuration section except "nlog" into name/type/value items. The value
        /// is sent as its ToString text, and the type as its .NET type name.
        /// </summary>
        public HttpUtils.Response GetAllConfigData(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            ConfigData configData = new ConfigData();
            try
            {
                IEnumerable<SectionConfigItems> configItemsEnum = ConfigHelper.GetAllConfigData();

                List<ConfigSection> configSectionList = new List<ConfigSection>(configItemsEnum.Count());
                foreach (SectionConfigItems sectionConfigItems in configItemsEnum)
                {
                    if (string.Compare(sectionConfigItems.SectionName, "nlog") == 0)  //Nlog section isn't included in normal config
                    {
                        continue;
                    }
                    ConfigSection configSection = new ConfigSection();
                    configSection.Name = sectionConfigItems.SectionName;
                    configSectionList.Add(configSection);

                    List<ConfigItem> configItemList = new List<ConfigItem>(sectionConfigItems.PropVals.Count());
                    foreach (PropVal propVal in sectionConfigItems.PropVals)
                    {
                        ConfigItem item = new ConfigItem();
                        item.Name = propVal.Property;
                        configItemList.Add(item);
                        // Enum types list their allowed names, so a client can offer a choice. For
                        // example, an enum with members A and B gives the type "Enum:A|B". A null
                        // value would throw on GetType and fail the whole request.
                        if (propVal.Value.GetType().IsEnum) 
                        {
                            item.Type = "Enum:" + string.Join("|", Enum.GetNames(propVal.Value.GetType()));
                        }
                        else {
                            item.Type = propVal.Value.GetType().Name;
                        }
                        item.Value = propVal.Value.ToString();
                    }
                    configSection.ConfigItems = configItemList.ToArray();
                }
                configData.ConfigSections = configSectionList.ToArray();
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnGetConfigurationGetAllConfigData, ex, "Error getting configuration data");
            }

            allResponse.ConfigData = configData;

            return allResponse;
        }

        /// <summary>
        /// Applies one or more section/property/value triples read from numbered parameters
        /// section0, property0, value0, then section1 and so on. It then saves the configuration
        /// file once. The counting rules are checked in the steps below.
        /// </summary>
        public HttpUtils.Response SetConfigData(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            List<string> sectionList = new List<string>();
            List<string> propertyList = new List<string>();
            List<string> valueList = new List<string>();

            try
            {
                // The loop stops at the first missing piece. A value may be empty but not absent,
                // while sections and properties must be non-empty.
                int maxSectionPropValCount = 100;     // protect against attack or programming error
                int i;
                for (i = 0; i < maxSectionPropValCount; i++)
                {
                    string section = HttpHandler.GetSingleVal(queryParams, "section" + i.ToString());
                    if (String.IsNullOrEmpty(section))
                        break;
                    sectionList.Add(section);

                    string property = HttpHandler.GetSingleVal(queryParams, "property" + i.ToString());
                    if (String.IsNullOrEmpty(property))
                        break;

                    propertyList.Add(property);

                    string val = HttpHandler.GetSingleVal(queryParams, "value" + i.ToString());
                    if (val == null)
                        break;
                    valueList.Add(val);
                }

                // Sanity checks
                if (sectionList.Count != propertyList.Count || sectionList.Count != valueList.Count)
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.MissingNumberSetConfigData, "number of section#/property#/value# mismatch"); 
                }
                if (i == 0)
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.MissingSectionSetConfigData, "missing mandatory section0/property0/value0 args");
                }
                // The counter reaches 100 only when no break happened, that is when section0 to
                // section99 were all complete. So at most 99 triples are accepted in one request.
                if (i == maxSectionPropValCount)
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.TooManySectionsSetConfigData, "too many section/property/value args");
                }

                // Triples are applied in order, and the file is saved only after every one
                // succeeds. An exception from any triple skips the save and returns its message
                // under the invalid-section code.
                try
                {
                    for (int j = 0; j < sectionList.Count; j++)
                    {
                        ConfigHelper.SetSingleConfigData(sectionList[j], propertyList[j], valueList[j]);
                    }

                    AppConfig.Instance.Configuration.Save(ConfigurationSaveMode.Modified);
                    log.Info("Successfully saved configuration file");
                }
                catch (Exception ex)
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.InvalidSectionSetConfigData, ex.Message);
                }
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnSetConfigData, ex, "Error setting configuration data");
            }

            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// Requires a loaded license with parameters. Otherwise it returns an error that includes
        /// the license manager's last error text.
        /// </summary>
        public HttpUtils.Response GetTordalorLicenseInfo(NameValueCollection queryParams)
        {
            if ((TordalorLicenseMgr.Instance.TordalorLicenseInfo == null) || (TordalorLicenseMgr.Instance.TordalorLicenseInfo.LicenseParams == null))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.InvalidLicenseGetTordalorLicenseInfo, "No valid license installed ({0})", TordalorLicenseMgr.Instance.LastLicenseError);
            }
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            TordalorLicenseInfo licenseInfo = new TordalorLicenseInfo();
            allResponse.TordalorLicenseInfo = licenseInfo;

            // Copies each license parameter's name, description and value into response items. The
            // raw license XML is sent alongside them.
            TordalorLicense.TordalorLicenseInfo.LicenseParam[] licenseParams = TordalorLicenseMgr.Instance.TordalorLicenseInfo.LicenseParams;
            List<LicenseParam> list = new List<LicenseParam>();
            foreach (TordalorLicense.TordalorLicenseInfo.LicenseParam lic in licenseParams)
            {
                LicenseParam item = new LicenseParam();
                item.Name = lic.Name;
                item.Description = lic.Description;
                item.Value = lic.Value;
                list.Add(item);
            }

            licenseInfo.TordalorLicenseParams = list.ToArray();
            licenseInfo.RawXml = TordalorLicenseMgr.Instance.LicenseXml;

            return allResponse;
        }

        /// <summary>
        /// Pairs the licensed maximum with the current count of user endpoints, so the client can
        /// compare usage against the limit.
        /// </summary>
        public HttpUtils.Response GetTordalorLicenseUsage(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse() { Status = ResponseStatus.OK };
            LicenseUsage licenseUsage = new LicenseUsage();
            allResponse.LicenseUsage = licenseUsage;

            licenseUsage.MaxUsers = TordalorLicenseMgr.Instance.MaxUsers;
            licenseUsage.CurrentServerUsers = TordalorUserEndpointDict.Instance.Count;

            return allResponse;
        }

        /// <summary>
        /// Collects key and session information from the license manager. Update information is
        /// added only on request, and any exception returns an error that includes the remaining
        /// run time text.
        /// </summary>
        public HttpUtils.Response GetLicenseSessionInfo(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            LicenseSessionInfo licenseSessionInfo = new LicenseSessionInfo();
            allResponse.LicenseSessionInfo = licenseSessionInfo;
            try
            {
                // Key will be included only if valid license is installed, no need to check for not-valid
                licenseSessionInfo.KeyInfo = TordalorLicenseMgr.Instance.GetLicenseSessionKeyInfo();

                licenseSessionInfo.SessionInfo = TordalorLicenseMgr.Instance.GetLicenseSessionSessionInfo();

                // Update only if client requested
                string[] inclUpdateInfo = queryParams.GetValues("includeUpdateInfo");
                if (inclUpdateInfo != null && inclUpdateInfo.Length > 0)
                {
                    licenseSessionInfo.UpdateInfo = TordalorLicenseMgr.Instance.GetLicenseSessionUpdateInfo();
                }
                else
                {
                    licenseSessionInfo.UpdateInfo = null;
                }
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnGetLicenseInfoGetLicenseSessionInfoWithRemainTime, ex, "Error getting license session info " + TordalorLicenseMgr.Instance.RemainRunTimeStr);
            }
            return allResponse;
        }

        /// <summary>
        /// Collects the IPv4 unicast addresses of every network interface that is up, supports IPv4
        /// and is not loopback. SetBindAddress uses the same list to decide which bind addresses
        /// are allowed.
        /// </summary>
        public static string[] GetServerIp4Array()
        {
            List<string> ip4List = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up && nic.Supports(NetworkInterfaceComponent.IPv4) && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ipProperties in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ipProperties.Address.AddressFamily == AddressFamily.InterNetwork)  // ignore IP6 for now
                        {
                            ip4List.Add(ipProperties.Address.ToString());
                        }
                    }
                }
            }
            return ip4List.ToArray();
        }

        /// <summary>
        /// Wraps each address from GetServerIp4Array in a response item. A failure while listing
        /// interfaces becomes an error response.
        /// </summary>
        public HttpUtils.Response GetServerIp4List(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            string[] ip4Array;
            try
            {
                ip4Array = GetServerIp4Array();
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnGetIPAddressesGetServerIp4List, ex, "Error getting IP addresses");
            }

            List<ServerIp4Addr> list = new List<ServerIp4Addr>();
            foreach (string ip in ip4Array)
            {
                ServerIp4Addr item = new ServerIp4Addr();
                item.Ip4Addr = ip;
                list.Add(item);
            }
            allResponse.ServerIp4Addrs = list.ToArray();

            return allResponse;
        }

        /// <summary>
        /// Returns the marker value DefaultBindAddress when the FS endpoint uses its default host,
        /// and the configured host string otherwise. SetBindAddress accepts the same marker back.
        /// </summary>
        public HttpUtils.Response GetBindAddress(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse() { Status = ResponseStatus.OK };
            ServerBindAddr serverBindAddr = new ServerBindAddr();
            allResponse.ServerBindAddr = serverBindAddr;

            bool defaultHost = AppConfig.Instance.FsEndpointConfig.IsDefaultHost();
            if (defaultHost)
            {
                serverBindAddr.BindAddr = DefaultBindAddress;
            }
            else
            {
                serverBindAddr.BindAddr = AppConfig.Instance.FsEndpointConfig.host;
            }

            return allResponse;
        }

        /// <summary>
        /// Changes the bind address in two places, in this order: FreeSWITCH's conf/vars.xml under
        /// the install directory, and then the FS endpoint host in the application configuration.
        /// If the XML step fails, the configuration is not touched. If the configuration step
        /// fails, the XML edit has already been saved.
        /// </summary>
        public HttpUtils.Response SetBindAddress(NameValueCollection queryParams)
        {
            string bindAddr = HttpHandler.GetSingleVal(queryParams, "bindAddr");
            if (String.IsNullOrEmpty(bindAddr))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.MissingParamBindAddrSetBindAddress, "missing mandatory bindAddr arg");
            }

            // Any other value must exactly match one of the machine's current IPv4 addresses. Host
            // names, and addresses of interfaces that are down, are rejected.
            bool useDefaultBindAddress = bindAddr == DefaultBindAddress;

            // Validate new address
            if (!useDefaultBindAddress)
            {
                string[] ip4Array;
                try
                {
                    ip4Array = GetServerIp4Array();
                }
                catch (Exception ex)
                {
                    return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnGetIPAddressesSetBindAddress, ex, "Error getting IP addresses");
                }
                bool validIp = false;
                foreach (string ip in ip4Array)
                {
                    if (ip == bindAddr)
                    {
                        validIp = true;
                        break;
                    }
                }
                if (!validIp)
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.IllegalBindAddressesSetBindAddress, "'{0}' is not a valid bind address", bindAddr);
                }
            }

            log.Info("setBindAddress request to '{0}'", bindAddr);

            try
            {
                // Edit vars.xml
                string fsConfDir = TordalorHttpCfg.FsAdmin.GetInstallDir();

                char slash = Path.DirectorySeparatorChar;
                string confDir = "conf";
                string varFileFPath = Path.Combine(fsConfDir, confDir + slash + "vars.xml");
                // open vars.xml file
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(varFileFPath);
                XPathNavigator nav = xDoc.CreateNavigator();

                // Looks at each X-PRE-PROCESS element with cmd="set" and data beginning
                // "localIp_v4=". Only the first such element is edited or deleted, because every
                // branch breaks out of the loop.
                XPathNodeIterator it = nav.Select("/include/X-PRE-PROCESS");

                string nodeData = "localIp_v4=" + bindAddr;

                bool modified = false;
                bool confBindAddrExist = false;
                while (it.MoveNext())
                {
                    var navNode = it.Current;
                    if (navNode.GetAttribute("cmd", String.Empty) == "set")
                    {
                        string data = navNode.GetAttribute("data", String.Empty);
                        if (!String.IsNullOrEmpty(data) && data.StartsWith("localIp_v4="))
                        {
                            confBindAddrExist = true;
                            if (!useDefaultBindAddress)
                            {
                                // Edit
                                if (data == nodeData)
                                {
                                    log.Info("FS bind address already set to '{0}'", bindAddr);
                                    break;
                                }
                                log.Info("Modifying FS bind address from '{0}' to '{1}'", navNode.Value, nodeData);
                                navNode.MoveToAttribute("data", String.Empty);
                                navNode.SetValue(nodeData);
                                modified = true;
                                break;
                            }
                            else
                            {
                                // Remove bind address and revert to default
                                navNode.DeleteSelf();
                                modified = true;
                                log.Info("Deleted existing FS bind address");
                                break;
                            }
                        }
                    }
                }
                // Add
                if (!confBindAddrExist && !useDefaultBindAddress)
                {
                    XPathNavigator vars = nav.SelectSingleNode("/include");
                    if (vars == null)
                    {
                        return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.FailOnFindNodeSetBindAddress, "Cannot find node to set bind address");
                    }

                    vars.PrependChild("<X-PRE-PROCESS cmd=\"set\" data=\"localIp_v4=" + bindAddr + "\"/>");
                    modified = true;
                }

                if (modified)
                {
                    xDoc.Save(varFileFPath);
                }
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnSetBindAddressSetBindAddress, ex, "Error setting FS bind address");
            }

            try
            {
                // Edit tordalor config
                string fsHost = AppConfig.Instance.FsEndpointConfig.host;
                // There are four cases. Default host asked for default: no change. Default host
                // given an address: host is set. Custom host asked for default: host is cleared to
                // empty. Custom host given an address: host is saved only if it differs.
                if (AppConfig.Instance.FsEndpointConfig.IsDefaultHost())
                {
                    if (useDefaultBindAddress)
                    {
                        log.Info("TORDALOR bind address already set to '{0}'", bindAddr);
                    }
                    else
                    {
                        log.Info("Changing TORDALOR bind host configuration from '{0}' to '{1}'", fsHost, bindAddr);
                        AppConfig.Instance.FsEndpointConfig.host = bindAddr;
                        AppConfig.Instance.Save();
                    }
                }
                else
                {
                    if (useDefaultBindAddress)
                    {
                        log.Info("Changing TORDALOR bind host configuration from '{0}' to '{1}'", fsHost, bindAddr);
                        AppConfig.Instance.FsEndpointConfig.host = String.Empty;
                        AppConfig.Instance.Save();
                    }
                    else
                    {
                        if (bindAddr != fsHost)
                        {
                            AppConfig.Instance.FsEndpointConfig.host = bindAddr;
                            AppConfig.Instance.Save();
                        }
                        else
                        {
                            log.Info("TORDALOR bind host already set to '{0}'", bindAddr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnSavingConfigurationSetBindAddress, ex, "Error saving TORDALOR bind address configuration");
            }

            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// BlockIncomingCalls is reported as true only when both the FS endpoint and the OCS
        /// endpoints manager block incoming calls.
        /// </summary>
        public HttpUtils.Response GetStopParams(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse() { Status = ResponseStatus.OK };

            TordalorStopParams stopParams = new TordalorStopParams();

            stopParams.StopWaitSecs = _ocs2Fs.GraceWaitSecs.ToString();
            stopParams.BlockIncomingCalls = _ocs2Fs.FsEndpoint.BlockIncomingCalls && _ocs2Fs.OcsEndpointsMgr.BlockIncomingCalls;
            allResponse.TordalorStopParams = stopParams;

            return allResponse;
        }

        /// <summary>
        /// Both parameters are optional and both are validated before either is applied. An invalid
        /// blockIncomingCalls value therefore leaves the wait seconds unchanged too.
        /// </summary>
        public HttpUtils.Response SetStopParams(NameValueCollection queryParams)
        {
            string stopWaitSecsStr = HttpHandler.GetSingleVal(queryParams, "stopWaitSecs");
            int? stopWaitSecs = null;
            if (!String.IsNullOrEmpty(stopWaitSecsStr))
            {
                int w;
                if (!Int32.TryParse(stopWaitSecsStr, out w))
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.InvalidParamStopWaitSecsSetStopParams, "Invalid param: '{0}'", stopWaitSecsStr);
                }
                stopWaitSecs = w;
            }

            string blockIncomingCallsStr = HttpHandler.GetSingleVal(queryParams, "blockIncomingCalls");
            bool? blockIncomingCalls = null;
            if (!String.IsNullOrEmpty(blockIncomingCallsStr))
            {
                bool w;
                if (!Boolean.TryParse(blockIncomingCallsStr, out w))
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.InvalidParamBlockIncomingCallsSetStopParams, "Invalid param: '{0}'", blockIncomingCallsStr);
                }
                blockIncomingCalls = w;
            }

            if (stopWaitSecs.HasValue)
                _ocs2Fs.GraceWaitSecs = stopWaitSecs.Value;

            // The flag is written to both endpoints together, so that GetStopParams, which
            // combines them with AND, reports the new value.
            if (blockIncomingCalls.HasValue)
            {
                _ocs2Fs.FsEndpoint.BlockIncomingCalls = blockIncomingCalls.Value;
                _ocs2Fs.OcsEndpointsMgr.BlockIncomingCalls = blockIncomingCalls.Value;
            }

            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// Starts an asynchronous termination of a tracked call and replies with success at once.
        /// The result of EndTerminate is only logged by CallTerminateEnd, so a termination that
        /// fails later is not reported to the client.
        /// </summary>
        public HttpUtils.Response TerminateCall(NameValueCollection queryParams)
        {
            string idStr = HttpHandler.GetSingleVal(queryParams, "id");
            if (String.IsNullOrEmpty(idStr))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.MissingParamIDTerminateCall, "missing mandatory id arg");
            }

            int id;
            if (!Int32.TryParse(idStr, out id))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.InvalidParamIDTerminateCall, "invalid id arg: '{0}'", idStr);
            }

            TordalorCallInfo callInfo;
            if (TordalorCallTracker.Instance.TordalorCurrentCalls.TryGetValue(id, out callInfo))
            {
                try
                {
                    callInfo.TordalorCall.BeginTerminate(new AsyncCallback(CallTerminateEnd), callInfo);

                    log.Info("Start terminating call ID {0} by http API", id);
                }
                catch (Exception ex)
                {
                    return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailOnTerminatingByHTTPTerminateCall, ex, "Error terminating call by http API");
                }
            }
            else
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.CallNotFoundTerminateCall, "Cannot find call ID {0}", id);
            }

            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// Receives the call info passed as async state to BeginTerminate. Any exception from
        /// EndTerminate is logged as a warning and goes no further.
        /// </summary>
        private void CallTerminateEnd(IAsyncResult ar)
        {
            TordalorCallInfo callInfo = ar.AsyncState as TordalorCallInfo;
            try
            {
                callInfo.TordalorCall.EndTerminate(ar);
                log.Info("End terminating call by http API");
            }
            catch (Exception ex)
            {
                log.WarnException("EndTerminate call by http API error", ex);
            }
        }

        /// <summary>
        /// Resets both counter sets of the call tracker at once. It cannot fail from here and
        /// always returns success.
        /// </summary>
        public HttpUtils.Response ResetCallCounters(NameValueCollection queryParams)
        {
            TordalorCallTracker.Instance.CallCntFromOcs.ResetAll();
            TordalorCallTracker.Instance.CallCntToOcs.ResetAll();

            log.Info("Reset all call counters");

            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// Terminates every registered phone device of one user through the OCS endpoints manager.
        /// Only a missing "user" parameter is rejected up front. An empty string is looked up and
        /// gives "not found".
        /// </summary>
        public HttpUtils.Response TerminateTordalorUser(NameValueCollection queryParams)
        {
            string sipUri = HttpHandler.GetSingleVal(queryParams, "user");

            if (sipUri == null)
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.MissingParamUserTerminateTordalorUser, "Missing mandatory param");
            }

            TordalorUserEndpoint tordalorUserEndpoint;
            if (!TordalorUserEndpointDict.Instance.TryGetValue(sipUri, out tordalorUserEndpoint))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.UserNotFoundTerminateTordalorUser, "User '{0}' not found", sipUri);
            }

            log.Info("Request to terminate TORDALOR user '{0}' from http API", sipUri);

            foreach (DbUserData userData in tordalorUserEndpoint.PhonesDict.Values)
            {
                _ocs2Fs.OcsEndpointsMgr.TerminateTordalorDevice(userData);
            }

            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// An absent stopWaitSecs gives the missing-param error, while an empty or non-numeric one
        /// gives the invalid-argument error. The shutdown itself runs on a thread pool thread, so
        /// the reply is sent before it finishes.
        /// </summary>
        public HttpUtils.Response GracefulShutdown(NameValueCollection queryParams)
        {
            string stopWaitSecsStr = HttpHandler.GetSingleVal(queryParams, "stopWaitSecs");
            if (stopWaitSecsStr == null)
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.MissingParams, "Missing mandatory param");
            }
            int stopWaitSecs;
            if (!Int32.TryParse(stopWaitSecsStr, out stopWaitSecs))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.InvalidArgumentStopWaitSecsGracefulShutdown, "Invalid argument: '{0}'", stopWaitSecsStr);
            }

            log.Warn("Graceful shutdown request received with {0} seconds", stopWaitSecs);
            // InitGracefulShutdown returning false means a shutdown has already started. A second
            // request is rejected before anything is queued.
            if (!_ocs2Fs.InitGracefulShutdown())
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.FailOnAlreadyInProgressGracefulShutdown, "Graceful shutdown already in progress");
            }
            ThreadPool.QueueUserWorkItem(_ocs2Fs.GracefulShutdown, stopWaitSecs);

            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// Asks the user's endpoint for its contact list, with results delivered to notifUrl. The
        /// user and a valid notifUrl are required. changesOnly may be omitted, but if given it must
        /// parse as a bool.
        /// </summary>
        public HttpUtils.Response GetContactList(NameValueCollection queryParams)
        {
            string sipUri = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqIdParam = HttpHandler.GetSingleVal(queryParams, "reqId");
            string methodParam = HttpHandler.GetSingleVal(queryParams, "method");
            string changesOnlyStr = HttpHandler.GetSingleVal(queryParams, "changesOnly");
            // Stays -1 unless the responder helper assigns a parsed "serialNum". It is passed on
            // unchecked as the contact list serial number.
            int serialNum = -1;
            HttpHandler.TryGetSingleInt(queryParams, "serialNum", out serialNum);
            bool changesOnly = false;
            if (sipUri == null || !CommonNoticications.IsValidNotifUrl(notifUrl) ||
                (!string.IsNullOrEmpty(changesOnlyStr) && !Boolean.TryParse(changesOnlyStr,out changesOnly)))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.MissingParamsGetContactList, "Missing/invalid mandatory params");

            }
            try
            {
                UserRequest notBufItem = new UserRequest(sipUri, notifUrl, 0, methodParam, reqIdParam);
                notBufItem.ContactListChangesOnly = changesOnly;
                notBufItem.ContactListSerialNum = serialNum;

                TordalorUserEndpoint tordalorUserEndpoint;
                if (!TordalorUserEndpointDict.Instance.TryGetValue(sipUri, out tordalorUserEndpoint))
                {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.UserNotFoundGetContactList, "User '{0}' not found", sipUri);
                }

                GetContactList getContactList = new GetContactList();

                // A true result means the client's copy is current. Otherwise the reply says that
                // notifications with the list will follow to notifUrl.
                if (tordalorUserEndpoint.GetContactList(notBufItem))
                {
                    getContactList.Result = "Contact list is up to date";
                } else {
                    getContactList.Result = "Contact list is not up to date. Notifications will return.";
                }
                CommonPresenceApiResponse resp = new CommonPresenceApiResponse();
                resp.Status = ResponseStatus.OK;
                resp.GetContactList = getContactList;

                return resp;
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailGetContactList, ex, "User '{0}' error getting contact list", sipUri);
            }
        }

        /// <summary>
        /// Starts a presence query for each "target" parameter through a new PresenceNotifier and
        /// replies with success at once. Results go to notifUrl. The request object carries an
        /// empty user string, since no user endpoint is involved.
        /// </summary>
        public HttpUtils.Response GetPresenceHandler(NameValueCollection queryParams)
        {
            string[] targetUris = queryParams.GetValues("target");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string reqIdParam = HttpHandler.GetSingleVal(queryParams, "reqId");
            string methodParam = HttpHandler.GetSingleVal(queryParams, "method");
            if (targetUris == null || !CommonNoticications.IsValidNotifUrl(notifUrl))
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.MissingParamsGetPresenceHandler, "Missing/invalid mandatory params");
            }

            string contextTag = HttpHandler.GetSingleVal(queryParams, "contextTag");

            UserRequest notBufItem = new UserRequest("", notifUrl, 0, methodParam, reqIdParam);
            notBufItem.ContextTag = contextTag;
            try
            {
                // Reading ApplicationEndpoint throws while the endpoint is not ready yet. That
                // exception is caught below and returned as the presence-query error.
                PresenceNotifier curNotifier = new PresenceNotifier(ApplicationEndpoint, new string[] { notifUrl });
                curNotifier.StartGetPresenceRequest(targetUris, notBufItem);
                return XmlResponder.GetEmptySuccessResponse();
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailGetPresenceHandle, ex, "Error query presence of targets");
            }
        }

        /// <summary>
        /// Must be called before GetTordalorXmppUsers can report anything. Until then that handler
        /// returns the invalid-presence-object error.
        /// </summary>
        public void SetPresenceApi(Tordalor.PresenceApi.PresenceApi presenceApi)
        {
            _presenceApi = presenceApi;
        }

        /// <summary>
        /// Lists XMPP users from the presence API's user dictionary, with the same "user" and
        /// "attr" filtering as GetTordalorUsers. ProvideIM is always included. Unknown targets are
        /// left out and logged together in a single line.
        /// </summary>
        public HttpUtils.Response GetTordalorXmppUsers(NameValueCollection queryParams)
        {
            if (_presenceApi != null && _presenceApi.UsersData != null && _presenceApi.UsersData.UsersDict != null)
            {
                Dictionary<string, Tordalor.PresenceApi.UserInfoItem> dictUsers = _presenceApi.UsersData.UsersDict;
                TordalorResponse allResponse = new TordalorResponse();
                allResponse.Status = ResponseStatus.OK;

                // Optional user arg - string of target users
                string[] users = queryParams.GetValues("user");
                if (users == null)
                {
                    // Get all users
                    users = dictUsers.Keys.ToArray();
                }

                // Optional return attributes - default to return all
                string[] requestedAttrs = queryParams.GetValues("attr");

                List<string> illegalTargets = new List<string>();

                List<TordalorXmppUserItemResp> xmppUserList = new List<TordalorXmppUserItemResp>(users.Length);

                foreach (string target in users)
                {
                    Tordalor.PresenceApi.UserInfoItem userInfoItem;
                    if (dictUsers.TryGetValue(target, out userInfoItem))
                    {
                        // Only return requested attributes
                        //
                        TordalorXmppUserItemResp userResp = new TordalorXmppUserItemResp();
                        userResp.SipUri = target;

                        userResp.ProvideIM = userInfoItem.ImEnableUserpoint;

                        if (requestedAttrs == null || requestedAttrs.Contains("userState"))
                        {
                            userResp.UserState = userInfoItem.UserEndpoint.State.ToString();
                        }
                        if (requestedAttrs == null || requestedAttrs.Contains("notifServers"))
                        {
                            string[] servers = userInfoItem.NotifServers.GetServers();
                            List<TordalorXmppUserNotifierItemResp> notifList = new List<TordalorXmppUserNotifierItemResp>();

                            foreach (string notifServer in servers)
                            {
                                // Each notification server's expiry is looked up by name from the
                                // same collection that listed it, and formatted with "u" as a
                                // universal timestamp.
                                DateTime expireUtc = userInfoItem.NotifServers.GetServerExpireTimeUtc(notifServer);

                                TordalorXmppUserNotifierItemResp notifItem = new TordalorXmppUserNotifierItemResp();
                                notifItem.NotifyServerName = notifServer;
                                notifItem.ExpireUtc = expireUtc.ToString("u");

                                notifList.Add(notifItem);
                            }

                            userResp.TordalorXmppUserNotifiersList = notifList.ToArray();
                        }

                        xmppUserList.Add(userResp);
                    }
                    else
                    {
                        illegalTargets.Add(target);
                    }
                }
                if (illegalTargets.Count > 0)
                {
                    string logStr = "GetTordalorXmppUsers - Xmpp User illegal or do not exist:";
                    foreach (string target in illegalTargets)
                    {
                        logStr += " '" + target + "'";
                    }

                    log.Info(logStr);
                }
                allResponse.TordalorXmppUserList = xmppUserList.ToArray();

                return allResponse;
            }
                string errorStr = "GetTordalorXmppUsers - can not report Xmpp Users, object PresenceApi is nll";
                log.Warn(errorStr);
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.InvalidPresenceObject, errorStr);
        }

        /// <summary>
        /// Verifies a user's PIN through the application endpoint's PIN services. It blocks the
        /// request thread for up to 5000 ms, and the waiting-request counter limits how many
        /// threads can block this way.
        /// </summary>
        public HttpUtils.Response VerifyPin(NameValueCollection queryParams)
        {
            string sipUri = HttpHandler.GetSingleVal(queryParams, "user");
            string pin = HttpHandler.GetSingleVal(queryParams, "pin");
            if (sipUri == null || pin == null)
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.MissingParamUserTerminateTordalorUser, "Missing mandatory param");
            }
            string failWhenStr = "Verify PIN of '" + sipUri + "'";
            if (_appEndpointInternalDontUse != null)
            {
                try
                {
                    // The counter is incremented before the check, and the finally block
                    // decrements it on every path, including this rejection. A rejected request
                    // therefore does not keep a slot.
                    if (Interlocked.Increment(ref _numOfWaitingRequests) >= _maxNumOfWaitingRequests)
                    {
                        return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.RejectVerifyPinOverMaxNumber, "Verify Pin for User '{0}' is rejected due limitation. There are '{1}' blocked requests waiting now.", sipUri, _numOfWaitingRequests);
                    }
                    IAsyncResult result = ApplicationEndpoint.PinServices.BeginVerifyPin(sipUri, pin, new VerifyPinOptions(), null, null);
                    // WaitOne returns false after 5000 ms. The request then answers with a timeout
                    // error, and EndVerifyPin is not called on that path.
                    if (result.AsyncWaitHandle.WaitOne(5000))
                    {
                        try
                        {
                            ApplicationEndpoint.PinServices.EndVerifyPin(result);
                            return XmlResponder.GetEmptySuccessResponse();
                        }
                        catch (PinFailureException ex)
                        {
                            int statusCode = 0;
                            try
                            {
                                // The error code is IncorrectPin plus the numeric failure reason,
                                // so each PIN failure reason maps to its own code. If reading the
                                // reason throws, the offset is 0.
                                statusCode = (int)ex.Reason;
                            }
                            catch
                            {
                                statusCode = 0;
                            }
                                
                            string failStr = ("Fail on " + failWhenStr + " " + ex.GeneralReason + " details: " + ex.DetailedReason);
                            return XmlResponder.GetErrResponseFormat((int)(XmlTordalorRespErrors.IncorrectPin + statusCode), failStr);
                        }
                        catch (Exception ex)
                        {
                            string failStr = "Fail on EndVerifyPin at " + failWhenStr;
                            return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailEndVerifyPinLyncQuery, ex, failStr);
                        }
                    }
                    string logString = "Fail on timeout " + failWhenStr;
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.FailTimeoutVerifyPinLyncQuery, logString);
                }
                catch (Exception ex)
                {
                    string failStr = "Fail on BeginVerifyPin at " + failWhenStr;
                    return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailBeginVerifyPinLyncQuery, ex, failStr);
                }
                finally
                {
                    Interlocked.Decrement(ref _numOfWaitingRequests);
                }
            }
            else
            {
                string failStr = "Fail "+ failWhenStr + " - ApplicationEndpoint not init jet";
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.ApplicationEndpointNotInitJet, failStr);
            }
        }
        
        /// <summary>
        /// Sets the lock flag on the user endpoint and on each of its phone records, and pushes
        /// each record to the OCS endpoints manager. A lock value that does not parse counts as
        /// false, which unlocks.
        /// </summary>
        public HttpUtils.Response SetLock(NameValueCollection queryParams)
        {
            string sipUri = HttpHandler.GetSingleVal(queryParams, "user"); 
            string stringValLock = HttpHandler.GetSingleVal(queryParams, "lock");
            if (sipUri == null || string.IsNullOrEmpty(stringValLock))
            {
                return XmlResponder.GetErrResponse(XmlTordalorRespErrors.MissingParamUserSetLock, "Missing mandatory param");
            }
            bool lockFlagVal = false;
            if (!Boolean.TryParse(stringValLock, out lockFlagVal))
            {
                lockFlagVal = false;
            }

            TordalorUserEndpoint tordalorUserEndpoint;
            if (TordalorUserEndpointDict.Instance.TryGetValue(sipUri, out tordalorUserEndpoint))
            {
                tordalorUserEndpoint.IsLocked = lockFlagVal;
                string[] uris = tordalorUserEndpoint.PhonesDict.Keys.ToArray();

                foreach (string phoneUri in uris)
                {
                    tordalorUserEndpoint.PhonesDict[phoneUri].IsLocked = lockFlagVal;
                    _ocs2Fs.OcsEndpointsMgr.UpdateUserIsLockedOnly(tordalorUserEndpoint.PhonesDict[phoneUri]);
                }
                string logString = "Received 'SetLock' to '" + lockFlagVal + "' for user '" + sipUri + "'";

                log.Info(logString);
            }
            else
            {
                string logString = "Fail: try 'SetLock' to non-registered user '" + sipUri + "'";

                log.Warn(logString);
            }
            return XmlResponder.GetEmptySuccessResponse();
        }

        /// <summary>
        /// Sends a contact card request for the listed "target" URIs through the user's endpoint,
        /// with results delivered to notifUrl. Success only means the request was handed over.
        /// </summary>
        public HttpUtils.Response GetContactInfo(NameValueCollection queryParams)
        {
            string sipUri = HttpHandler.GetSingleVal(queryParams, "user");
            string notifUrl = HttpHandler.GetSingleVal(queryParams, "notifUrl");
            string methodParam = HttpHandler.GetSingleVal(queryParams, "method");
            string[] contactUris = queryParams.GetValues("target");
            string contextTag = HttpHandler.GetSingleVal(queryParams, "contextTag");
            string reqIdParam = HttpHandler.GetSingleVal(queryParams, "reqId");

            if (sipUri == null || !CommonNoticications.IsValidNotifUrl(notifUrl) || contactUris == null)
            {
                return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.MissingParamsGetContactInfo, "Missing/invalid mandatory params");
            }

            try
            {
                UserRequest notBufItem = new UserRequest(sipUri, notifUrl, 0, methodParam, reqIdParam);
                notBufItem.ContactUris = contactUris;
                notBufItem.ContextTag = contextTag;

                TordalorUserEndpoint tordalorUserEndpoint;
                if (TordalorUserEndpointDict.Instance.TryGetValue(sipUri, out tordalorUserEndpoint))
                {
                    tordalorUserEndpoint.GetContactInfo(notBufItem);
                } else {
                    return XmlResponder.GetErrResponseFormat(XmlTordalorRespErrors.UserNotFoundTerminateTordalorUser, "User '{0}' not found", sipUri);
                }

                return XmlResponder.GetEmptySuccessResponse();
            }
            catch (Exception ex)
            {
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.FailGetContactInfo, ex, "User '{0}' error getting contact cards", sipUri);
            }
        }

        /// <summary>
        /// Reports recovery details for each selected user endpoint that exists: current registrar
        /// server, whether it is connected to the primary server, and user service state. Unlike
        /// GetTordalorUsers, it does not filter by endpoint state or by attributes.
        /// </summary>
        public HttpUtils.Response GetUsersRecovery(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            // Optional user arg - string of target users
            string[] users = queryParams.GetValues("user");
            if (users == null)
            {
                // Get all users
                users = TordalorUserEndpointDict.Instance.Keys.ToArray();
            }

            List<TordalorUserRecoveryItemResp> userList = new List<TordalorUserRecoveryItemResp>(users.Length);

            foreach (string target in users)
            {
                TordalorUserEndpoint tordalorUserEndpoint;
                if (TordalorUserEndpointDict.Instance.TryGetValue(target, out tordalorUserEndpoint))
                {
                    TordalorUserRecoveryItemResp userResp = new TordalorUserRecoveryItemResp();
                    userResp.SipUri = target;

                    userResp.UserState = tordalorUserEndpoint.UserEndpoint.State.ToString();
                    userResp.UserError = tordalorUserEndpoint.LastExceptionStr;

                    Recovery.RecoveringUserEndpoint rue = tordalorUserEndpoint.RecoveringUserEndpoint;
                    userResp.registrar = rue.CurrentServer;
                    userResp.isPrimary = rue.IsConnectedToPrimary;
                    userResp.userServices = rue.UserServiceState.ToString();

                    userList.Add(userResp);
                }
            }

            allResponse.TordalorUserRecoveryList = userList.ToArray();

            return allResponse;
        }
        /// <summary>
        /// Returns the current autonomic license expiry minutes and check period seconds held by
        /// Ocs2Fs, which SetDbgLicenseParams changes.
        /// </summary>
        public HttpUtils.Response GetDbgLicenseParams(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse() { Status = ResponseStatus.OK };
            DbgLicenseParams DbgParams = new DbgLicenseParams();
            allResponse.DbgLicenseParams = DbgParams;
            DbgParams.Title = "Get Test License Params";
            DbgParams.AddExpireMinutes= _ocs2Fs.AutonomicLicenseTimeInMinutes;
            DbgParams.ExpireTimerSeconds = _ocs2Fs.LicenseCheckPeriodInSeconds;
            return allResponse;
        }

        /// <summary>
        /// Test handler that allocates "mb" megabytes and keeps each buffer. A positive value adds
        /// a buffer, 0 frees them all and forces a collection, and negative values are refused.
        /// Problems are reported in the result text with an OK status.
        /// </summary>
        public HttpUtils.Response DbgTestMemAlloc(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            DbgResult dbgResult = new DbgResult();
            allResponse.DbgResult = dbgResult;
            dbgResult.Title = "Mem alloc *** DANGER !! FOR TEST PUPOSES ONLY !! ***";

            string mbStr = HttpHandler.GetSingleVal(queryParams, "mb");
            if (String.IsNullOrEmpty(mbStr))
            {
                dbgResult.Result = "Missing MB parameter";
                return allResponse;
            }

            int mb;
            if (!Int32.TryParse(mbStr, out mb))
            {
                dbgResult.Result = "Invalid MB parameter";
                return allResponse;
            }

            if (_dbgTestMemAllocList == null)
            {
                _dbgTestMemAllocList = new List<byte[]>();
            }

            if (mb > 0)
            {
                try
                {
                    // The size is computed as an int. From 2048 MB upward the product wraps to a
                    // negative number, so the allocation throws OverflowException, which is caught
                    // and reported like an out-of-memory failure.
                    byte[] buf = new byte[mb * 1024 * 1024];
                    _dbgTestMemAllocList.Add(buf);

                    // The total is recomputed from every kept buffer. For example, after requests
                    // of 10 and 5 the reply reads "Allocated 5 MB. Total allocated: 15 MB".
                    int totalMB = 0;
                    foreach (byte[] buf2 in _dbgTestMemAllocList)
                    {
                        totalMB += buf2.Length / (1024 * 1024);
                    }
                    dbgResult.Result = String.Format("Allocated {0} MB. Total allocated: {1} MB", mb, totalMB);
                }
                catch (Exception ex)
                {
                    dbgResult.Result = String.Format("Error allocating {0} MB memory: {1}", mb, ex.Message);
                    log.WarnException("Error allocating memory", ex);
                }
            }
            else if (mb == 0)
            {
                // Dropping every reference before GC.Collect allows the collector to reclaim the
                // buffers. The list is created again on the next positive request.
                _dbgTestMemAllocList.Clear();
                _dbgTestMemAllocList = null;
                GC.Collect();
                dbgResult.Result = String.Format("Freed all allocated memory");
            }
            else
            {
                dbgResult.Result = String.Format("Please type non negative number");
            }

            return allResponse;
        }

        /// <summary>
        /// Both values must be greater than zero, and both are checked before either is stored. A
        /// bad check period therefore leaves the expiry minutes unchanged as well.
        /// </summary>
        public HttpUtils.Response SetDbgLicenseParams(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;
            int expireMinutes = -1;
            int checkSeconds = -1;
            HttpHandler.TryGetSingleInt(queryParams, Autonomic_License_Expire_Time_in_Minutes, out expireMinutes);
            HttpHandler.TryGetSingleInt(queryParams, Expire_Check_Timer_Period_in_Seconds, out checkSeconds);
            try {
                if (expireMinutes <= 0)
                {
                    throw new ArgumentException("illegal argument for Autonomic License Expire Time");
                }
                if (checkSeconds <= 0)
                {
                    throw new ArgumentException("illegal argument for Expire Check Period");
                }
                _ocs2Fs.AutonomicLicenseTimeInMinutes = expireMinutes;
                log.Info("Set Test License Parametr '{0}' = '{1}'", Autonomic_License_Expire_Time_in_Minutes, expireMinutes);

                _ocs2Fs.LicenseCheckPeriodInSeconds = checkSeconds;
                log.Info("Set Test License Parametr '{0}' = '{1}'", Expire_Check_Timer_Period_in_Seconds, checkSeconds);
            }
            catch (Exception ex)
            {
                string logString = "Can not set license params";
                log.WarnException(logString, ex);
                return XmlResponder.GetErrResponseFormatEx(XmlTordalorRespErrors.InvalidTestLicenseParametr, ex, logString);
            }

            return allResponse;
        }

        /// <summary>
        /// Returns a copy of the debug method descriptions gathered during Start. Before Start it
        /// returns an empty array.
        /// </summary>
        public HttpUtils.Response GetDbgMethods(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse() { Status = ResponseStatus.OK };

            allResponse.DbgHandlerInfoList = _dbgHandlerInfoList.ToArray();

            return allResponse;
        }

        /// <summary>
        /// Writes a test entry through TordalorEventLogger. Level must be info, warn, error or
        /// fatal, in any letter case, and eventId must convert to an int. Invalid input sets status
        /// Failed in the result instead of returning an error response.
        /// </summary>
        public Response EventLog(NameValueCollection queryParams)
        {
            TordalorResponse allResponse = new TordalorResponse();
            EventLogResult eventLogResult = new EventLogResult();
            string level_parameterParam = HttpHandler.GetSingleVal(queryParams, "level");
            string eventIdParam = HttpHandler.GetSingleVal(queryParams, "eventId");
            string msgParam = HttpHandler.GetSingleVal(queryParams, "msg");
            if (String.IsNullOrEmpty(level_parameterParam) || (string.Compare(level_parameterParam.ToLower(), "info") != 0 && string.Compare(level_parameterParam.ToLower(), "warn") != 0
                && string.Compare(level_parameterParam.ToLower(), "error") != 0 && string.Compare(level_parameterParam.ToLower(), "fatal") != 0))
            {
                eventLogResult.Result = "Invalid level parameter";
                allResponse.Status = ResponseStatus.Failed;
                allResponse.eventLogResult = eventLogResult;
                return allResponse;
            }
            int intEventId = 0;
            try
            {
                if (!String.IsNullOrEmpty(eventIdParam))
                {
                    // Convert.ToInt32 throws on text that is not a number and on values outside
                    // the int range. An empty eventId throws on purpose. All of these end in the
                    // same invalid-eventId result.
                    intEventId = Convert.ToInt32(eventIdParam);
                }
                else
                    throw new Exception();
            }
            catch
            {
                eventLogResult.Result = String.Format("Invalid eventId parameter");
                allResponse.Status = ResponseStatus.Failed;
                allResponse.eventLogResult = eventLogResult;
                return allResponse;
            }
            if (string.IsNullOrEmpty(msgParam))
                msgParam = "";
            
                // The level was already checked above, so exactly one of these branches runs.
                if (string.Compare(level_parameterParam.ToLower(), "info") == 0)
                {
                    TordalorEventLogger.Instance.Info(intEventId, msgParam);
                }
                else if (string.Compare(level_parameterParam.ToLower(), "warn") == 0)
                {
                    TordalorEventLogger.Instance.Warn(intEventId, msgParam);
                }
                else  if (string.Compare(level_parameterParam.ToLower(), "error") == 0)
                {
                    TordalorEventLogger.Instance.Error(intEventId, msgParam);
                }
                else  if (string.Compare(level_parameterParam.ToLower(), "fatal") == 0)
                {
                    TordalorEventLogger.Instance.Fatal(intEventId, msgParam);
                }            
            eventLogResult.Result = "Success";
            allResponse.eventLogResult = eventLogResult;
            allResponse.Status = ResponseStatus.OK;
            return allResponse;
        }

        /// <summary>
        /// Handles both the first ready event and every restart. The new endpoint replaces the old
        /// one, so later requests use the current endpoint.
        /// </summary>
        private void AppEndpointReady(object sender, AppEndpointReadyOrRestartedArgs e)
        {
            _appEndpointInternalDontUse = e.ApplicationEndpoint;
        }


        /// <summary>
        /// Asks the platform to restart the application endpoint and reports only that it tried.
        /// The stored endpoint changes only when AppEndpointReadyOrRestarted is raised and
        /// AppEndpointReady runs.
        /// </summary>
        private Response DbgRestartAppEndpoint(NameValueCollection arg)
        {
            TordalorResponse allResponse = new TordalorResponse();
            allResponse.Status = ResponseStatus.OK;

            DbgResult dbgResult = new DbgResult();
            allResponse.DbgResult = dbgResult;
            dbgResult.Title = "Restart Application Endpoint";
            try
            {
                LyncPlatform.Instance.RestartAppEndpoint();
                dbgResult.Result = String.Format("Try to restart Application Endpoint");
            }
            catch (Exception ex)
            {
                dbgResult.Result = String.Format("Error restarting Application Endpoint");
                log.WarnException("Error restarting Application Endpoint", ex);
            }

            return allResponse;
        }
    }

}
