using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace TordalorHttpCfg.Tests
{
    public class TordalorHttpHandlerTests : IClassFixture<TordalorHttpHandlerTests.Service>
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "httpcfg-" + Guid.NewGuid().ToString("N"));

        static TordalorHttpHandlerTests()
        {
            // Mono keeps its registry in files; this process gets its own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
        }

        /// <summary>
        /// The service as Program -c starts it, in an application domain of its own whose
        /// configuration sets ListenUrl to a free loopback port, with two scripts in the
        /// admin-scripts folder beside its assembly.
        /// </summary>
        public class Service : IDisposable
        {
            public readonly string Url;
            readonly AppDomain _domain;
            static TordalorHttpHandler _handler;

            public Service()
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Url = string.Format("http://127.0.0.1:{0}/spscfg/", ((IPEndPoint)l.LocalEndpoint).Port);
                l.Stop();

                string bin = AppDomain.CurrentDomain.BaseDirectory;
                string config = Path.Combine(Dir, "TordalorHttpCfg.exe.config");
                Directory.CreateDirectory(Dir);
                File.WriteAllText(config, "<configuration><appSettings><add key=\"ListenUrl\" value=\"" + Url + "\" /></appSettings></configuration>");

                string scripts = Path.Combine(bin, "admin-scripts");
                Directory.CreateDirectory(scripts);
                WriteScript(Path.Combine(scripts, "hello.sh"), "echo \"hello $1\"\necho oops >&2\nexit 3\n");
                WriteScript(Path.Combine(scripts, "wait.sh"), "echo started\nexec sleep 60\n");

                _domain = AppDomain.CreateDomain("TordalorHttpCfg", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config });
                _domain.DoCallBack(Start);
            }

            static void Start()
            {
                _handler = new TordalorHttpHandler();
                _handler.Start();
            }

            static void Stop()
            {
                _handler.Stop();
            }

            static void WriteScript(string path, string body)
            {
                File.WriteAllText(path, "#!/bin/sh\n" + body);
                Process.Start("chmod", "+x " + path).WaitForExit();
            }

            public void Dispose()
            {
                _domain.DoCallBack(Stop);
                AppDomain.Unload(_domain);
                Directory.Delete(Dir, true);
            }
        }

        readonly string _url;

        public TordalorHttpHandlerTests(Service service)
        {
            _url = service.Url;
        }

        XElement Call(string query)
        {
            using (var client = new HttpClient())
            {
                return XElement.Parse(client.GetStringAsync(_url + "?method=" + query).Result);
            }
        }

        static void AssertError(XElement rsp, int code, string message)
        {
            Assert.Equal("fail", (string)rsp.Attribute("stat"));
            Assert.Equal(code, (int)rsp.Element("err").Attribute("code"));
            Assert.Contains(message, (string)rsp.Element("err").Attribute("msg"));
        }

        [Fact]
        public void PingAnswersAlive()
        {
            Assert.Equal("I'm alive", (string)Call("ping").Element("ping").Attribute("result"));
        }

        [Fact]
        public void RunFileWaitsForTheScriptAndReturnsItsOutputAndExitCode()
        {
            XElement runFile = Call("runFile&name=hello.sh&args=world&maxWaitSecs=10").Element("runFile");
            Assert.Equal("hello world", ((string)runFile.Attribute("stdout")).Trim());
            Assert.Equal("oops", ((string)runFile.Attribute("stderr")).Trim());
            Assert.Equal(3, (int)runFile.Attribute("exitCode"));
        }

        [Fact]
        public void RunFileWithoutWaitIsStoppedWithItsIdAndKey()
        {
            XElement started = Call("runFile&name=wait.sh&maxWaitSecs=0").Element("runFile");
            int id = (int)started.Attribute("id");
            Assert.NotEqual(0, id);

            AssertError(Call("stopProcess&id=" + id + "&key=wrong"), 2, "Invalid key");

            XElement stopped = Call("stopProcess&id=" + id + "&key=" + (string)started.Attribute("key"));
            Assert.Equal("ok", (string)stopped.Attribute("stat"));
            bool exited;
            try
            {
                exited = Process.GetProcessById(id).WaitForExit(5000);
            }
            catch (ArgumentException)
            {
                exited = true; // already gone
            }
            Assert.True(exited);

            // one that has ended on its own is stopped all the same, with its output
            XElement ended = Call("runFile&name=hello.sh&args=there&maxWaitSecs=0").Element("runFile");
            try
            {
                Process.GetProcessById((int)ended.Attribute("id")).WaitForExit(5000);
            }
            catch (ArgumentException)
            {
                // already gone
            }
            Thread.Sleep(500); // its output readers finish
            XElement output = Call("stopProcess&id=" + (int)ended.Attribute("id") + "&key=" + (string)ended.Attribute("key"));
            Assert.Equal("ok", (string)output.Attribute("stat"));
            Assert.Equal("hello there", ((string)output.Element("runFile").Attribute("stdout")).Trim());
        }

        [Fact]
        public void RunFileRefusesUnlistedPathsAndMissingWait()
        {
            AssertError(Call("runFile&name=/bin/echo&maxWaitSecs=5"), 2, "not allowed to run this file");
            AssertError(Call("runFile&name=hello.sh"), 1, "maxWaitSecs");

            // a full name runs only where its marker names it: not another file of the same name
            string scripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "admin-scripts");
            File.WriteAllText(Path.Combine(scripts, "hello.sh.allowed"), Path.Combine(scripts, "hello.sh") + "\n");
            File.Copy(Path.Combine(scripts, "hello.sh"), Path.Combine(Dir, "hello.sh"), true);
            AssertError(Call("runFile&name=" + Path.Combine(Dir, "hello.sh") + "&maxWaitSecs=5"), 2, "not allowed to run this file");
            Assert.Equal("hello", ((string)Call("runFile&name=" + Path.Combine(scripts, "hello.sh") + "&maxWaitSecs=5").Element("runFile").Attribute("stdout")).Trim());
        }

        [Fact]
        public void SwitchPathsAndVersionsComeFromTheRegistry()
        {
            string root = Path.Combine(Dir, "switch");
            Directory.CreateDirectory(Path.Combine(root, "conf", "directory", "default"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dorbevio\TORDALOR\TORDALOR Switch"))
            {
                key.SetValue("InstallDir", root);
                key.SetValue("Version", "1.4.2");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dorbevio\TORDALOR\TORDALOR Core"))
            {
                key.SetValue("Version", "5.0.1");
            }

            XElement paths = Call("getTordalorSwitchPaths").Element("TordalorSwitchPaths");
            Assert.Equal(root, (string)paths.Attribute("rootDir"));
            Assert.Equal(Path.Combine(root, "conf\\directory\\default"), (string)paths.Attribute("usersDir"));

            var versions = Call("getTordalorVersionInfo").Element("systemVersionInfo").Element("componentsVersion").Elements()
                .OrderBy(v => (string)v.Attribute("name")).Select(v => (string)v.Attribute("name") + "=" + (string)v.Attribute("version"));
            // Mono keeps registry key names in lower case
            Assert.Equal(new[] { "TORDALOR Core=5.0.1", "TORDALOR Switch=1.4.2" }, versions, StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void AppDetailsNameTheAssemblysProductAndDescription()
        {
            XElement details = Call("getAppDetails").Element("appDetails");
            Assert.Equal("TordalorHttpCfg", (string)details.Attribute("name"));
            Assert.Equal("TORDALOR configuration web service", (string)details.Attribute("description"));
            Assert.Equal("TordalorLync", (string)details.Attribute("tordalorSystemType"));
        }

        [Fact]
        public void HaspLicenseInfoAnswersTheLicenseErrorWithoutADongle()
        {
            AssertError(Call("getHaspLicenseInfo"), 435, "HaspNotFound");
        }

        [Fact]
        public void StartServiceRefusesAServiceOutsideAllowedServices()
        {
            AssertError(Call("startService&service=sshd"), 2, "Invalid service name: 'sshd'");
        }
    }
}
