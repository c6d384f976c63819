using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using AdminApi;
using FreeSwitch;
using Microsoft.Rtc.Collaboration;
using NLog;
using NLog.Config;
using NLog.Targets;
using Tordalor.Recovery;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>Tests of the running service share one ServiceFixture: [Collection("service")].</summary>
    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// What Ocs2Fs.Start builds once the licence check is passed, built here through the program's
    /// own classes (the check itself can't be passed: tests begin behind it), on loopback ports:
    /// a copy of Tordalor.exe.config as AppConfig, remote configuration from the web admin API
    /// stand-in, RecoveryManager, FreeSwitchEndpoint, OcsEndpointsMgr on the FreeSWITCH stand-in,
    /// MohManager, PresenceApi and HttpApi, handed to an Ocs2Fs as Start hands them. The UCMA
    /// stand-in's server has the application "tordalor" provisioned as sip:tordalor@Domain.
    /// The current directory is a fresh folder with the databases, the config copy and the admin data.
    /// Logging is 007's NLog.config, with Log (a memory target) taking every line from Info up.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string Domain = "tordalor.test";
        /// <summary>The admin API's Basic auth, as Tordalor.exe.config ships it.</summary>
        public string ApiUser { get; }
        public string ApiPassword { get; }
        /// <summary>Web admin data: phone user 1001 (password 1234) and a remote General section.</summary>
        public const string AdminData =
            "<adminApi user='Admin' password='Admin'><user name='1001' password='1234' max-extensions='2' />" +
            "<configuration><General recoveryMaxTryMinutes='90' listenApiUrl='http://127.0.0.1:1/spsapi/' /></configuration></adminApi>";

        private readonly string _previousDirectory = Environment.CurrentDirectory;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "tordalor-service-" + Guid.NewGuid().ToString("N"));
        public string ConfigFile { get; }
        public string ApiUrl { get; }
        public string PresenceApiUrl { get; }
        public string FsHttpUrl { get; }
        public string DialUrl { get; }
        public string AdminApiUrl { get; }
        public EventSocketServer FreeSwitch { get; }
        public AdminApiServer AdminApi { get; }
        public MemoryTarget Log { get; } = new MemoryTarget { Layout = "${level}|${logger}|${message}" };
        public Ocs2Fs Ocs2Fs { get; } = new Ocs2Fs();
        public RecoveryManager RecoveryManager { get; } = new RecoveryManager();
        public FreeSwitchEndpoint FsEndpoint { get; }
        public OcsEndpointsMgr OcsEndpointsMgr { get; }
        public MusicOnHold.MohManager MohManager { get; }
        internal global::Tordalor.PresenceApi.PresenceApi PresenceApi { get; }
        internal global::Tordalor.HttpApi.HttpApi HttpApi { get; }

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            // its stores open in the current directory
            PresenceApi = new global::Tordalor.PresenceApi.PresenceApi();
            var logging = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tordalor.NLog.config"));
            logging.LoggingRules.Insert(0, new LoggingRule("*", LogLevel.Info, Log));
            LogManager.Configuration = logging;
            int port = FreePort();
            ApiUrl = string.Format("http://127.0.0.1:{0}/spsapi/", port);
            PresenceApiUrl = string.Format("http://127.0.0.1:{0}/presence-api/", port);
            FsHttpUrl = string.Format("http://127.0.0.1:{0}/fs-handler/", port);
            DialUrl = string.Format("http://127.0.0.1:{0}/tordalor-call/", FreePort());
            AdminApiUrl = string.Format("http://127.0.0.1:{0}/tordalor-admin-api/", FreePort());

            int fsPort = FreePort();
            FreeSwitch = new EventSocketServer(fsPort, "ClueCon");
            FreeSwitch.Start();
            File.WriteAllText("AdminApi.xml", AdminData);
            AdminApi = new AdminApiServer(AdminApiUrl, "AdminApi.xml");
            AdminApi.Start();

            ConfigFile = Path.Combine(Folder, "Tordalor.exe.config");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tordalor.exe.config"), ConfigFile);
            var config = TestConfig.Open(ConfigFile);
            config.GeneralConfig.listenApiUrl = ApiUrl;
            ApiUser = config.GeneralConfig.listenApiUser;
            ApiPassword = config.GeneralConfig.listenApiPassword;
            config.GeneralConfig.presenceApiUrl = PresenceApiUrl;
            config.GeneralConfig.fsHttpUrl = FsHttpUrl;
            config.GeneralConfig.adminApiUrl = AdminApiUrl;
            config.OcsEndpointConfig.mocCustomCmdUrl = DialUrl;
            config.FsEndpointConfig.eventSocketPort = fsPort;
            config.Configuration.Save(System.Configuration.ConfigurationSaveMode.Modified);
            TestConfig.Open(ConfigFile);

            FarEnd.Reset();
            FarEnd.ProvisionApplication("tordalor", "sip:tordalor@" + Domain);

            // Ocs2Fs.Start, from the licence check on
            AppConfig.Instance.GetRemoteConfigInfo();
            RecoveryManager.Init();
            Hand("_recoveryManager", RecoveryManager);
            Hand("_fsEndpoint", FsEndpoint = new FreeSwitchEndpoint(Ocs2Fs));
            Hand("_ocsEndPointsMgr", OcsEndpointsMgr = new OcsEndpointsMgr(Ocs2Fs));
            FsEndpoint.Initialize();
            OcsEndpointsMgr.Initialize();
            OcsEndpointsMgr.SetOutEndpoint(FsEndpoint.FsAppEndpoint);
            Hand("_mohManager", MohManager = new MusicOnHold.MohManager(FsEndpoint.FsAppEndpoint));
            MohManager.Init();
            FsEndpoint.AcceptIncomingCalls();
            PresenceApi.Start();
            Hand("_presenceApi", PresenceApi);
            Hand("_imFsSender", new global::Tordalor.PresenceApi.ImFsSender(PresenceApi, OcsEndpointsMgr.FsSocketManager));
            Hand("_httpApi", HttpApi = new global::Tordalor.HttpApi.HttpApi(Ocs2Fs));
            HttpApi.SetPresenceApi(PresenceApi);
            HttpApi.Start();

            // the presence API starts once the application endpoint is ready
            for (int i = 0; i < 100 && Get(PresenceApiUrl + "?method=ping").Status != 200; i++)
            {
                Thread.Sleep(100);
            }
        }

        private void Hand(string field, object value)
        {
            typeof(Ocs2Fs).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Ocs2Fs, value);
        }

        public void Dispose()
        {
            Ocs2Fs.Stop();
            AdminApi.Stop();
            FreeSwitch.Stop();
            Environment.CurrentDirectory = _previousDirectory;
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The admin API (listenApiUrl) with its credentials: "method=…&amp;…".</summary>
        public (int Status, string Body) Api(string query)
        {
            return Get(ApiUrl + "?" + query, ApiUser, ApiPassword);
        }

        /// <summary>A GET on its own connection (Mono pairs kept-alive replies wrongly), Basic auth when a user is given.</summary>
        public static (int Status, string Body) Get(string url, string user = null, string password = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.KeepAlive = false;
            request.Timeout = 10000;
            if (user != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            catch (WebException)
            {
                return (0, null);
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return ((int)response.StatusCode, reader.ReadToEnd());
            }
        }
    }

    /// <summary>
    /// An HTTP server on a loopback port (Url) taking what the service posts to a notifUrl: each
    /// body is kept in Received and answered &lt;rsp stat="ok"/&gt;.
    /// </summary>
    public sealed class NotifReceiver : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; } = string.Format("http://127.0.0.1:{0}/notif/", ServiceFixture.FreePort());
        public List<string> Received { get; } = new List<string>();

        public NotifReceiver()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(Accept, null);
        }

        private void Accept(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(ar);
                _listener.BeginGetContext(Accept, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                string body = reader.ReadToEnd();
                lock (Received)
                {
                    Received.Add(body);
                    Monitor.PulseAll(Received);
                }
            }
            byte[] ok = Encoding.UTF8.GetBytes("<rsp stat=\"ok\"/>");
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(ok, 0, ok.Length);
            context.Response.Close();
        }

        /// <summary>The first body received (so far or within 10 s) that contains the text, else null.</summary>
        public string WaitFor(string text)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            lock (Received)
            {
                string body;
                while ((body = Received.FirstOrDefault(b => b.Contains(text))) == null && DateTime.Now < end)
                {
                    Monitor.Wait(Received, end - DateTime.Now);
                }
                return body;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
