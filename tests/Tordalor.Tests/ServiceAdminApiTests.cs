using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>The admin API (listenApiUrl, /spsapi/) of the running service.</summary>
    [Collection("service")]
    public class ServiceAdminApiTests
    {
        private readonly ServiceFixture _service;

        public ServiceAdminApiTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void PingDetailsAddressesAndDebugMethodsAnswerOnlyWithThePasswordAndTheLicenceInfoIsTheLicenceError()
        {
            Assert.Contains("TORDALOR is alive", _service.Api("method=ping").Body);
            Assert.Equal(401, ServiceFixture.Get(_service.ApiUrl + "?method=ping", _service.ApiUser, "wrong").Status);
            Assert.Equal(401, ServiceFixture.Get(_service.ApiUrl + "?method=ping").Status);

            Assert.Contains("<appDetails name=\"TORDALOR\" description=\"Dorbevio TORDALOR", _service.Api("method=getAppDetails").Body);
            Assert.Contains("<ServerIp4Addr ip4Addr=", _service.Api("method=getServerIp4List").Body);
            Assert.Contains("<dbgHandler method=\"logEventTest\"", _service.Api("method=getDbgMethods").Body);

            // no dongle and no licence cache: the licence manager can't be made, and the call fails
            Assert.Equal(400, _service.Api("method=getTordalorLicenseInfo").Status);
            Assert.Contains(_service.Log.Logs, l => l.StartsWith("Fatal|TordalorEventLog|Error reading TORDALOR license from file"));
        }

        [Fact]
        public void UsersCallCountersStopParamsAndLocksOfUnknownUsers()
        {
            // other tests of the service may have left users signed in and calls counted
            int users = TordalorUserEndpointDict.Instance.Count;
            Assert.Contains(users == 0 ? "<tordalorUsers />" : "<tordalorUser ", _service.Api("method=getTordalorUsers").Body);
            Assert.Contains("<tordalorUsersCount totalUsers=\"" + users + "\" />", _service.Api("method=getTordalorUsersCount").Body);
            Assert.Contains("<err code=\"432\" msg=\"User 'sip:nobody@tordalor.test' not found\"",
                _service.Api("method=terminateTordalorUser&user=sip:nobody@tordalor.test").Body);
            Assert.Contains("stat=\"ok\"", _service.Api("method=setLock&user=sip:nobody@tordalor.test&lock=true").Body);
            Assert.Contains(_service.Log.Logs, l => l.Contains("'SetLock' to non-registered user 'sip:nobody@tordalor.test'"));
            Assert.Contains("stat=\"fail\"", _service.Api("method=setLock&user=sip:nobody@tordalor.test").Body);

            Assert.Contains("stat=\"ok\"", _service.Api("method=resetCallCounters").Body);
            Assert.Contains("<fromOcsCounters totalCalls=\"0\"", _service.Api("method=getTotalCallCounters").Body);
            string all = _service.Api("method=getAllCallCounters").Body;
            Assert.Contains("<toOcsCounters totalCalls=\"0\"", all);
            Assert.Contains("<currentCalls />", all);

            try
            {
                Assert.Contains("stat=\"ok\"", _service.Api("method=setStopParams&stopWaitSecs=5&blockIncomingCalls=true").Body);
                Assert.Contains("<tordalorStopParams stopWaitSecs=\"5\" blockIncomingCalls=\"true\" />", _service.Api("method=getStopParams").Body);
                Assert.True(_service.FsEndpoint.BlockIncomingCalls && _service.OcsEndpointsMgr.BlockIncomingCalls);
            }
            finally
            {
                _service.Api("method=setStopParams&stopWaitSecs=0&blockIncomingCalls=false");
            }
            Assert.Contains("<tordalorStopParams stopWaitSecs=\"0\" blockIncomingCalls=\"false\" />", _service.Api("method=getStopParams").Body);
        }

        [Fact]
        public void ConfigurationIsListedSavedToItsFileAndTakenFromTheWebAdminWhereStillTheDefault()
        {
            string all = _service.Api("method=getAllConfigData").Body;
            foreach (string section in new[] { "OcsEndpoint", "FreeSwitchEndpoint", "General" })
            {
                Assert.Contains("<configSection name=\"" + section + "\">", all);
            }
            Assert.Contains("<configItem name=\"eventSocketPassword\" type=\"String\" value=\"ClueCon\" />", all);

            Assert.Contains("stat=\"ok\"", _service.Api("method=setConfigData&section0=General&property0=callParkNumber&value0=*78").Body);
            Assert.Equal("*78", AppConfig.Instance.GeneralConfig.callParkNumber);
            Assert.Contains("callParkNumber=\"*78\"", File.ReadAllText(_service.ConfigFile));
            Assert.Contains("fail", _service.Api("method=setConfigData&section0=General&property0=noSuchThing&value0=1").Body);

            // remote configuration at start: the default 60 is replaced, the local listenApiUrl kept
            Assert.Equal(90, AppConfig.Instance.GeneralConfig.recoveryMaxTryMinutes);
            Assert.Equal(_service.ApiUrl, AppConfig.Instance.GeneralConfig.listenApiUrl);
        }

        /// <summary>008 (LogMonitor) registers at 007 and receives its log lines on its UDP port.</summary>
        [Fact]
        public void LogMonitorReceivesTheServiceLogUntilItUnsubscribesAndLog4jTargetsComeAndGo()
        {
            int port = ServiceFixture.FreePort();
            var lines = new BlockingCollection<string>();
            var udp = new LogMonitor.UDPReceive(port);
            udp.UdpBytesReceived += (sender, e) => lines.Add(Encoding.UTF8.GetString(e.Bytes));
            udp.Start();
            try
            {
                var monitor = new LogMonitor.Logger(_service.ApiUrl, port);
                monitor.RenewSubscribe();
                Assert.Contains("<logEvent result=\"Success\" />", _service.Api("method=logEventTest&level=Warn&eventId=7&msg=first+line").Body);
                Assert.True(WaitForLine(lines, "Warn TordalorEventLog first line"));

                monitor.UnSubscribe();
                _service.Api("method=logEventTest&level=Warn&eventId=7&msg=second+line");
                Assert.False(WaitForLine(lines, "second line"));
            }
            finally
            {
                udp.End();
            }

            Assert.Contains("stat=\"ok\"", _service.Api("method=addLog4jTarget&port=" + port).Body);
            Assert.NotNull(LogManager.Configuration.FindTargetByName("log4j:localhost:" + port));
            Assert.Contains("stat=\"ok\"", _service.Api("method=removeLog4jTarget&port=" + port).Body);
            Assert.Null(LogManager.Configuration.FindTargetByName("log4j:localhost:" + port));
            // one added for a host is removed for that host
            _service.Api("method=addLog4jTarget&host=127.0.0.1&port=" + port);
            Assert.Contains("stat=\"ok\"", _service.Api("method=removeLog4jTarget&host=127.0.0.1&port=" + port).Body);
            Assert.Null(LogManager.Configuration.FindTargetByName("log4j:127.0.0.1:" + port));
        }

        private static bool WaitForLine(BlockingCollection<string> lines, string text)
        {
            string line;
            while (lines.TryTake(out line, 3000))
            {
                if (line.Contains(text))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
