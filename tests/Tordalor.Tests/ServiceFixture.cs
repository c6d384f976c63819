using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using AdminApi;
using FreeSwitch;
using Microsoft.Rtc.Collaboration;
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
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string Domain = "tordalor.test";
        /// <summary>The admin API's Basic auth: the credentials LogMonitor (008) sends.</summary>
        public const string ApiUser = "<username>", ApiPassword = "<password>";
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
        public Ocs2Fs Ocs2Fs { get; } = new Ocs2Fs();

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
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
            config.GeneralConfig.listenApiUser = ApiUser;
            config.GeneralConfig.listenApiPassword = ApiPassword;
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
            var recoveryManager = new RecoveryManager();
            recoveryManager.Init();
            Hand("_recoveryManager", recoveryManager);
            var fsEndpoint = new FreeSwitchEndpoint(Ocs2Fs);
            Hand("_fsEndpoint", fsEndpoint);
            var ocsEndpointsMgr = new OcsEndpointsMgr(Ocs2Fs);
            Hand("_ocsEndPointsMgr", ocsEndpointsMgr);
            fsEndpoint.Initialize();
            ocsEndpointsMgr.Initialize();
            ocsEndpointsMgr.SetOutEndpoint(fsEndpoint.FsAppEndpoint);
            var mohManager = new MusicOnHold.MohManager(fsEndpoint.FsAppEndpoint);
            mohManager.Init();
            Hand("_mohManager", mohManager);
            fsEndpoint.AcceptIncomingCalls();
            var presenceApi = new PresenceApi.PresenceApi();
            presenceApi.Start();
            Hand("_presenceApi", presenceApi);
            Hand("_imFsSender", new PresenceApi.ImFsSender(presenceApi, ocsEndpointsMgr.FsSocketManager));
            var httpApi = new HttpApi.HttpApi(Ocs2Fs);
            httpApi.SetPresenceApi(presenceApi);
            httpApi.Start();
            Hand("_httpApi", httpApi);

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
}
