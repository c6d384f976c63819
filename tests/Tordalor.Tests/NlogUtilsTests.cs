using System.Net;
using System.Net.Sockets;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Tordalor.Tests
{
    public class NlogUtilsTests
    {
        static readonly Logger log = LogManager.GetLogger("NlogUtilsTests");

        static string Receive(UdpClient udp, int timeoutMs)
        {
            udp.Client.ReceiveTimeout = timeoutMs;
            var from = new IPEndPoint(IPAddress.Any, 0);
            try { return Encoding.UTF8.GetString(udp.Receive(ref from)); }
            catch (SocketException) { return null; }
        }

        [Fact]
        public void UdpTargetSendsInTheCopiedLayoutOnceAndStopsWhenRemoved()
        {
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new MemoryTarget { Name = "console", Layout = "${level}|${message}" });
            LogManager.Configuration = config;
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                NlogUtils.NlogUtils.AddUdpNetworkTarget("127.0.0.1", port, LogLevel.Info, "CopyFromTarget:console");
                NlogUtils.NlogUtils.AddUdpNetworkTarget("127.0.0.1", port, LogLevel.Info, "CopyFromTarget:console");
                log.Debug("below the level");
                log.Info("first line");
                Assert.Equal("Info|first line", Receive(udp, 5000));
                Assert.Null(Receive(udp, 500));

                NlogUtils.NlogUtils.RemoveUdpNetworkTarget("127.0.0.1", port);
                log.Info("after remove");
                Assert.Null(Receive(udp, 500));

                NlogUtils.NlogUtils.AddLog4jTarget("127.0.0.1", port, LogLevel.Info);
                log.Info("to log4j");
                Assert.Contains("to log4j</log4j:message>", Receive(udp, 5000));
                NlogUtils.NlogUtils.RemoveUdpNetworkTarget("127.0.0.1", port);
                log.Info("after log4j remove");
                Assert.Null(Receive(udp, 500));
            }
        }
    }
}
