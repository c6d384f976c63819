using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using HttpUtils;
using Microsoft.Rtc.Collaboration;

using Tordalor.HttpApi;
using Tordalor.Ice;
using Tordalor.Utils;

using NLog;

namespace Tordalor
{
    class FsHttpHandler
    {
        #region Fields

        private HttpHandler _fsHttpHandler;

        private static string _fsDirectoryUserTemplate;
        private static UserXmlCache _userXmlCache;

        private static XPathExpression _xpathDomainNode;
        private static XPathExpression _xpathUserNode;
        private static XPathExpression _xpathUserParamsNode;
        private static XPathExpression _xpathMaxRegistrationsNode;
        private static XPathExpression _xpathUserVarsNode;

        private static string _defaultDomain;

        private static Logger log = LogManager.GetCurrentClassLogger();

        private static string _fsNoResult =
            @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>
<document type=""freeswitch/xml"">
  <section name=""result"">
    <result status=""not found"" />
  </section>
</document>";

        private static string _fsDirectoryUserTemplateName = "DirectoryUserTemplate.xml";
        private const int _maxUserInfoRespBytes = 10 * 1024;

        #endregion

        #region Constructor and Initialization

        public FsHttpHandler()
        {
            _userXmlCache = new UserXmlCache();
        }

        public void Init()
        {
            CompileXpathElements();

            _fsDirectoryUserTemplate = GetTemplateFile(_fsDirectoryUserTemplateName);

            if (string.IsNullOrEmpty(_fsDirectoryUserTemplate))
            {
                var err = string.Format("Cannot load template file '{0}'", _fsDirectoryUserTemplateName);
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LoadingTemplateFileFailure, err);
                throw new ConfigurationErrorsException(err);
            }

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(_fsDirectoryUserTemplate);
            }
            catch (XmlException e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ParsingFailure, e,
                    "Error parsing XML template '{0}'", _fsDirectoryUserTemplate);
                throw;                
            }

            // Start FS http handler
            string httpUrl = AppConfig.Instance.GeneralConfig.fsHttpUrl;
            if (!string.IsNullOrEmpty(httpUrl))
            {
                _fsHttpHandler = new HttpHandler();
                _fsHttpHandler.AddPrefixHandler(httpUrl, FsRequestHandler);
                try
                {
                    _fsHttpHandler.Start();
                }
                catch (Exception e)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.HttpListenerFailure,
                        e, "Please restart TORDALOR-Switch process.");

                    throw;
                }
            }

            _defaultDomain = LyncPlatform.Instance.DefaultDomain;
        }

        public void Terminate()
        {
            if (_fsHttpHandler != null)
            {
                _fsHttpHandler.Stop();
            }
        }

        private void CompileXpathElements()
        {
            try
            {
                var doc = new XmlDocument();
                var n = doc.CreateNavigator();

                _xpathDomainNode = n.Compile(@"/document/section/domain");
                _xpathUserNode = n.Compile(@"/document/section/domain" + 
                                              "/groups/group/users/user");
                _xpathUserParamsNode = n.Compile(@"/document/section/domain" +
                    "/groups/group/users/user" + 
                    @"/params");
                _xpathUserVarsNode = n.Compile(@"/document/section/domain" +
                    "/groups/group/users/user" +
                    @"/variables");
                _xpathMaxRegistrationsNode = n.Compile(@"/document/section/domain" + 
                    "/groups/group/users/user" + 
                    @"/params//param[@name='max-registrations-per-extension']");
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.CompilationFailure, e,
                    "Error compiling xpath elements");
                throw;
            }
        }

        private static string GetTemplateFile(string fileName)
        {
            // build path to xml template for userdirectory
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var templatePath = Path.Combine(Path.Combine(assemblyFolder, "Templates"), fileName);

            string templateData = null;
            try
            {
                templateData = File.ReadAllText(templatePath, Encoding.UTF8);
            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Error reading template file '{0}'", templatePath), e);
                return null;
            }

            return templateData;
        }
        #endregion

        #region FreeSWITCH request handling

        /// <summary>
        /// FreeSWITCH request handler to handle incoming HTTP requests
        /// for registration information.
        /// </summary>
        private void FsRequestHandler(HttpListenerContext context, NameValueCollection queryParams)
        {
            if (IsUserDirectoryXmlRequest(queryParams))
            {
                if (!IsRegisterAuthRequest(queryParams))
                {
                    var cachedXml = GetCachedUserDirectoryXml(queryParams);
                    if (!string.IsNullOrEmpty(cachedXml))
                    {
                        _fsHttpHandler.SendResponseOk(context, "text/xml", cachedXml);
                        return;
                    }
                }

                var user = HttpHandler.GetSingleVal(queryParams, "user");
                var domain = HttpHandler.GetSingleVal(queryParams, "domain");
                var sipAuthUser = HttpHandler.GetSingleVal(queryParams, "sip_auth_username");
                var sipAuthRealm = HttpHandler.GetSingleVal(queryParams, "sip_auth_realm");

                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(domain))
                {
                    log.Warn("Missing params for admin user info");
                    SendFsNoResult(context);
                    return;
                }
                if (string.IsNullOrEmpty(sipAuthUser))
                {
                    sipAuthUser = "x";
                }
                if (string.IsNullOrEmpty(sipAuthRealm))
                {
                    sipAuthRealm = "y";
                }

                string fsDomain;
                if (Uri.CheckHostName(domain) == UriHostNameType.IPv4)
                {
                    fsDomain = _defaultDomain;
                    log.Info("Using default domain '{0}' instead of IP domain '{1}' " +
                        "for user '{2}'. Please fix phone registration",
                        _defaultDomain, domain, user);
                }
                else
                {
                    fsDomain = domain;
                }

                if (ShouldFailFsRegister("sip:" + user + "@" + fsDomain))
                {
                    SendFsNoResult(context);
                    return;
                }

                var userInfo = new AdminApiUserInfo(user, domain, fsDomain, sipAuthUser, sipAuthRealm);

                try
                {
                    var state = new AdminApiState(context, queryParams, userInfo);
                    userInfo.BeginQuery(_maxUserInfoRespBytes, UserInfoQueryCompleted, state);
                }
                catch (Exception e)
                {
                    log.WarnException("Admin user info BeginQuery error", e);
                    SendFsNoResult(context);
                }
            }
            else
            {
                var purpose = HttpHandler.GetSingleValOrDefault(queryParams, "purpose", "unknown");
                log.Info("Replying to FS with no result for request purpose '{0}'", purpose);
                SendFsNoResult(context);
            }
        }

        private static bool ShouldFailFsRegister(string sipUri)
        {
            TordalorUserEndpoint userEndpoint;
            if (TordalorUserEndpointDict.Instance.TryGetValue(sipUri, out userEndpoint))
            {
                if (userEndpoint.UserEndpoint != null &&
                    userEndpoint.UserEndpoint.State != LocalEndpointState.Established &&
                    userEndpoint.UserEndpoint.State != LocalEndpointState.Reestablishing)
                {
                    log.Warn("Failing '{0}' FS registration because UserEndpoint state is '{1}'",
                        sipUri,userEndpoint.UserEndpoint.State);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Admin API user info query BeginQuery callback
        /// </summary>
        private void UserInfoQueryCompleted(IAsyncResult ar)
        {
            AdminApiState state = ar.AsyncState as AdminApiState;
            AdminApiUserInfo info = (AdminApiUserInfo)state.AdminApi;

            try
            {
                state.AdminApi.EndQuery(ar);
            }
            catch (Exception e)
            {
                log.WarnException(
                    string.Format("Admin user info '{0}' EndQuery error", info.TordalorUserSipUri), e);
                SendFsNoResult(state.Context);
                return;
            }

            // Get EdgeServerServices
            EdgeServerServices edgeServerServices = null;
            var tordalorUser = info.TordalorUserSipUri;
            var mappedOcsUser = info.MappedOcsUserUri;
            if (!string.IsNullOrEmpty(mappedOcsUser))
            {
                TordalorUserEndpointDict.Instance.AddMapping(info.User, mappedOcsUser);
            }

            TordalorUserEndpoint userEndpoint;
            if (TordalorUserEndpointDict.Instance.TryGetValue(tordalorUser, out userEndpoint))
            {
                edgeServerServices = userEndpoint.EdgeServerServices;
                if (edgeServerServices != null)
                {
                    Pair<EdgeServerServices, AdminApiState> asyncState =
                        new Pair<EdgeServerServices,AdminApiState>(edgeServerServices, state);

                    try
                    {
                        edgeServerServices.BeginGetCredentials(
                            new AsyncCallback(EdgeCredentialsCompleted), asyncState);
                        return;
                    }
                    catch (Exception e)
                    {
                        log.WarnException("Error edge BeginGetCredentials", e);
                    }
                }
            }

            var userDirectoryXml = BuildUserDirectoryXml(_fsDirectoryUserTemplate, info);
            if (string.IsNullOrEmpty(userDirectoryXml))
            {
                log.Warn("Failed to build user XML from template for '{0}'", info.User);
                SendFsNoResult(state.Context);
                return;
            }

            if (IsRegisterAuthRequest(state.QueryParams))
            {
                _userXmlCache.UpdateUserXmlCache(info.User, info.FsDomain, userDirectoryXml);
            }

            _fsHttpHandler.SendResponseOk(state.Context, "text/xml", userDirectoryXml);
        }

        /// <summary>
        /// EdgeServerServices BeginGetCredentials callback.
        /// </summary>
        private void EdgeCredentialsCompleted(IAsyncResult ar)
        {
            var asyncState = ar.AsyncState as Pair<EdgeServerServices, AdminApiState>;
            EdgeServerServices edgeServerServices = asyncState.First;
            AdminApiState state = asyncState.Second;
            AdminApiUserInfo info = (AdminApiUserInfo)state.AdminApi;

            EdgeServerCredentials edgeCredentials = null;
            try
            {
                edgeCredentials = edgeServerServices.EndGetCredentials(ar);
            }
            catch (Exception e)
            {
                log.WarnException("Error edge EndGetCredentials", e);
            }

            if (edgeCredentials != null)
            {
                EdgeServerInfo edgeServerInfo = null;
                foreach (var es in edgeCredentials.EdgeServers)
                {
                    if (es.Location == Ice.Serialization.locationType.intranet)
                    {
                        edgeServerInfo = es;
                        break;
                    }
                }

                if (edgeServerInfo == null)
                {
                    log.Warn("No intranet edge servers found");
                }
                else
                {
                    info.FsUserExtraVars.Add("tordalor-edge-addr", edgeServerInfo.Host);
                    info.FsUserExtraVars.Add("tordalor-edge-tcp-port", edgeServerInfo.TcpPort.ToString());
                    info.FsUserExtraVars.Add("tordalor-edge-udp-port", edgeServerInfo.UdpPort.ToString());
                    info.FsUserExtraVars.Add("tordalor-edge-username", edgeCredentials.B64EdgeUsername);
                    info.FsUserExtraVars.Add("tordalor-edge-password", edgeCredentials.B64EdgePassword);
                }
            }

            var userDirectoryXml = BuildUserDirectoryXml(_fsDirectoryUserTemplate, info);
            if (string.IsNullOrEmpty(userDirectoryXml))
            {
                log.Warn("Failed to build user XML from template for '{0}'", info.User);
                SendFsNoResult(state.Context);
                return;
            }

            if (IsRegisterAuthRequest(state.QueryParams))
            {
                _userXmlCache.UpdateUserXmlCache(info.User, info.FsDomain, userDirectoryXml);
            }

            _fsHttpHandler.SendResponseOk(state.Context, "text/xml", userDirectoryXml);
        }

        private static string GetCachedUserDirectoryXml(NameValueCollection qp)
        {
            if (IsRegisterAuthRequest(qp))
            {
                return null;
            }

            string userDirectoryXml = null;

            var user = HttpHandler.GetSingleVal(qp, "user");
            var domain = HttpHandler.GetSingleVal(qp, "domain");
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(domain))
            {
                log.Warn("Missing user/domain in FS request");
                return null;
            }

            userDirectoryXml = _userXmlCache.GetUserXmlCache(user, domain);
            if (!string.IsNullOrEmpty(userDirectoryXml))
            {
                log.Debug("Got cached user XML");
                return userDirectoryXml;
            }

            return null;
        }

        private void SendFsNoResult(HttpListenerContext context)
        {
            _fsHttpHandler.SendResponseOk(context, "text/xml", _fsNoResult);
        }

        #endregion

        /// <summary>
        /// Is this an incoming FS request to get user FS/Directory info.
        /// 
        /// sip_auth_username is not available during INVITE auth, so it can't
        /// be used as the parameter to check.
        /// </summary>
        private static bool IsUserDirectoryXmlRequest(NameValueCollection qp)
        {
            if (HttpHandler.GetSingleVal(qp, "key") == "id" && 
                !string.IsNullOrEmpty(HttpHandler.GetSingleVal(qp, "user")))
            {
                return true;
            }
            return false;
        }

        private static bool IsRegisterAuthRequest(NameValueCollection qp)
        {
            var action = HttpHandler.GetSingleVal(qp, "action");
            var authMethod = HttpHandler.GetSingleVal(qp, "sip_auth_method");
            if (action == "sip_auth" && authMethod == "REGISTER")
            {
                return true;
            }
            return false;
        }

        private static bool IsDirectoryGatewaysRequest(NameValueCollection qp)
        {
            if (HttpHandler.GetSingleVal(qp, "purpose") == "gateways")
            {
                return true;
            }
            return false;
        }

        private static bool IsNetworkListRequest(NameValueCollection qp)
        {
            if (HttpHandler.GetSingleVal(qp, "purpose") == "network-list")
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Build user directory XML from the template.
        /// </summary>
        /// <param name="userDirectoryTemplate">XML template</param>
        /// <param name="userInfo">User info to fill in</param>
        private static string BuildUserDirectoryXml(
            string userDirectoryTemplate,
            AdminApiUserInfo userInfo)
        {
            var doc = new XmlDocument();

            try
            {
                doc.PreserveWhitespace = true;
                doc.LoadXml(userDirectoryTemplate);

                var n = doc.CreateNavigator();

                // Fill in the domain

                n = n.SelectSingleNode(_xpathDomainNode);
                if (n == null)
                {
                    return null;
                }

                if (!n.MoveToAttribute("name", string.Empty))
                {
                    return null;
                }
                n.SetValue(userInfo.FsDomain);

                // Fill in the user
                
                n = n.SelectSingleNode(_xpathUserNode);
                if (n == null)
                {
                    return null;
                }

                if (!n.MoveToAttribute("id", string.Empty))
                {
                    return null;
                }
                n.SetValue(userInfo.User);

                // Fill in user extra params

                n = n.SelectSingleNode(_xpathUserParamsNode);
                if (n == null)
                {
                    return null;
                }

                if (userInfo.MaxExtensions != null)
                {
                    var n2 = n.SelectSingleNode(_xpathMaxRegistrationsNode);
                    if (n2 == null)
                    {
                        // Template doesn't have max-registrations-per-extension, so append one
                        n.AppendChild(string.Format(
                            "<param name=\"max-registrations-per-extension\" value=\"{0}\"/>",
                            userInfo.MaxExtensions.Value));
                    }
                    else
                    {
                        if (!n2.MoveToAttribute("value", string.Empty))
                        {
                            log.Warn(
                                "Template contains name=\"max-registrations-per-extension\" attribute but not a \"value\" attribute");
                            n2.CreateAttribute(string.Empty, "value", string.Empty, userInfo.MaxExtensions.Value.ToString());
                        }
                        else
                        {
                            n2.SetValue(userInfo.MaxExtensions.Value.ToString());
                        }
                    }
                }

                // Add a1-hash "param" element
                // <param name="a1-hash" value="a1StringHere"/>

                n.AppendChild(string.Format("<param name=\"a1-hash\" value=\"{0}\"/>",
                    userInfo.A1Hash));

                // Fill in extra FS variables

                if (userInfo.FsUserExtraVars.Count > 0)
                {
                    n = n.SelectSingleNode(_xpathUserVarsNode);
                    if (n == null)
                    {
                        return null;
                    }
                    foreach (var v in userInfo.FsUserExtraVars)
                    {
                        n.AppendChild(string.Format(
                            "<variable name=\"{0}\" value=\"{1}\"/>", v.Key, v.Value));
                    }
                }

                return doc.InnerXml;
            }
            catch (Exception e)
            {
                log.WarnException("BuildUserDirectoryXml error", e);
                return null;
            }
        }
    }
}
