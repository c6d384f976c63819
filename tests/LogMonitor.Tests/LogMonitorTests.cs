using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HttpUtils;
using LogMonitor;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace LogMonitor.Tests
{
    public class LogMonitorTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static MemoryTarget Capture()
        {
            var memory = new MemoryTarget { Layout = "${level}|${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(memory);
            LogManager.Configuration = config;
            return memory;
        }

        [Fact]
        public void RegistersAndPrintsEachUdpLineAtItsLevel()
        {
            var memory = Capture();
            string url = string.Format("http://127.0.0.1:{0}/spsapi/", FreePort());
            NameValueCollection received = null;
            var server = new XmlResponder(url, null, null, "method");
            server.AddApiHandler("addUdpLogTarget", p => { received = p; return XmlResponder.GetEmptySuccessResponse(); });
            server.Start();
            int udpPort = FreePort();
            var udp = new UDPReceive(udpPort);
            try
            {
                var logger = new Logger(url, udpPort);
                logger.RenewSubscribe();
                Assert.NotNull(received);
                Assert.Equal(udpPort.ToString(), received["Port"]);
                Assert.Equal("CopyFromTarget:console", received["Layout"]);
                Assert.Equal("Debug", received["level"]);

                udp.UdpBytesReceived += logger.udpReceive_UdpBytesReceived;
                udp.Start();
                using (var sender = new UdpClient())
                {
                    byte[] line = Encoding.ASCII.GetBytes("2011 Warn something odd");
                    sender.Send(line, line.Length, "127.0.0.1", udpPort);
                }
                for (int i = 0; i < 50 && !memory.Logs.Any(l => l.Contains("something odd")); i++)
                    Thread.Sleep(100);
                Assert.Contains("Warn|2011 Warn something odd", memory.Logs);
            }
            finally
            {
                udp.End();
                server.Stop();
            }
        }

        [Fact]
        public void AReplyThatIsNotOkIsAFailedRegistration()
        {
            var memory = Capture();
            string url = string.Format("http://127.0.0.1:{0}/spsapi/", FreePort());
            var server = new XmlResponder(url, null, null, "method");
            server.AddApiHandler("addUdpLogTarget", p => XmlResponder.GetErrResponse(7, "bad port"));
            server.Start();
            try
            {
                new Logger(url, FreePort()).RenewSubscribe();
                Assert.Contains("Warn|Got error response", memory.Logs);
                Assert.Contains("Warn|bad port", memory.Logs);
                Assert.False(new HttpPost(url, 1).VerifyXmlResponse("<rsp stat=\"fail\"/>"));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
