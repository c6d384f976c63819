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

        /// <summary>The next of this test's lines; other tests' late lines, sent to every target, are passed over.</summary>
        static string Receive(UdpClient udp, int timeoutMs)
        {
            udp.Client.ReceiveTimeout = timeoutMs;
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    string line = Encoding.UTF8.GetString(udp.Receive(ref from));
                    if (line.Contains("NlogUtilsTests"))
                        return line;
                }
            }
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
                log.Debug("NlogUtilsTests: below the level");
                log.Info("NlogUtilsTests: first line");
                Assert.Equal("Info|NlogUtilsTests: first line", Receive(udp, 5000));
                Assert.Null(Receive(udp, 500));

                NlogUtils.NlogUtils.RemoveUdpNetworkTarget("127.0.0.1", port);
                log.Info("NlogUtilsTests: after remove");
                Assert.Null(Receive(udp, 500));

                NlogUtils.NlogUtils.AddLog4jTarget("127.0.0.1", port, LogLevel.Info);
                log.Info("NlogUtilsTests: to log4j");
                Assert.Contains("to log4j</log4j:message>", Receive(udp, 5000));
                NlogUtils.NlogUtils.RemoveUdpNetworkTarget("127.0.0.1", port);
                log.Info("NlogUtilsTests: after log4j remove");
                Assert.Null(Receive(udp, 500));
            }
        }
    }
}
