using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using FreeSwitchSocket;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Tordalor.Watchdog;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>
    /// The service's own upkeep on the running service: the switch's watchdog, its own watchdog,
    /// the graceful shutdown and the notification servers.
    /// </summary>
    [Collection("service")]
    public class UpkeepTests
    {
        readonly ServiceFixture _service;

        public UpkeepTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The watchdog's check every 60 s (FsCheck) first asks the Windows service manager and
        /// WMI for the switch's process, which Mono hasn't: its event-socket probe runs here on
        /// its own, against the switch stand-in started as a process, each tick a minute apart.
        /// </summary>
        [Fact]
        public void TheSwitchWatchdogProbesTheEventSocketAndKillsASwitchThatStopsAnswering()
        {
            int port = ServiceFixture.FreePort(), log = _service.Log.Logs.Count;
            var output = new StringWriter();
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeSwitch.exe") + "\" " + port + " ClueCon")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (var freeSwitch = Process.Start(info))
            {
                freeSwitch.OutputDataReceived += (s, e) => { lock (output) output.WriteLine(e.Data); };
                freeSwitch.BeginOutputReadLine();
                var socket = new FreeSwitchSocketManager("127.0.0.1", port, "ClueCon");
                var ready = new ManualResetEvent(false);
                socket.FreeSwitchSocketReadyHandler += (s, e) => ready.Set();
                socket.Start();
                try
                {
                    Assert.True(ready.WaitOne(TimeSpan.FromSeconds(20)), "connected to the switch");
                    var watchdog = new FsWatchdog(_service.FsEndpoint.FsAppEndpoint, socket);
                    var sent = typeof(FsWatchdog).GetField("_lastSentFsCmdTime", BindingFlags.NonPublic | BindingFlags.Instance);
                    Action tick = () => PhoneSteps.Call(watchdog, "TestFsSocketManager", freeSwitch.Id);

                    tick();
                    PhoneSteps.Until(() => (DateTime)sent.GetValue(watchdog) == DateTime.MinValue, "answered");
                    lock (output)
                        Assert.Contains("api version", output.ToString());

                    // the switch hangs: no more answers
                    Process.Start("kill", "-STOP " + freeSwitch.Id).WaitForExit();
                    tick();
                    for (int failures = 1; failures <= AppConfig.Instance.GeneralConfig.fsWdMaxSocketFailures; failures++)
                    {
                        sent.SetValue(watchdog, DateTime.Now.AddSeconds(-6));
                        tick();
                    }
                    Assert.True(freeSwitch.WaitForExit(10000), "the switch killed");
                    Assert.Contains(PhoneSteps.Logs(_service, log), l => l.Contains("FS WD socket errors reached maximum value: 3"));
                }
                finally
                {
                    socket.Stop();
                    if (!freeSwitch.HasExited)
                        freeSwitch.Kill();
                }
            }
        }

        [Fact]
        public void TheSelfWatchdogStopsTheServiceOverItsMemoryLimitOnly()
        {
            var watchdog = new SelfWatchdog();
            var limit = typeof(SelfWatchdog).GetField("_maxPrivateBytes", BindingFlags.NonPublic | BindingFlags.Static);
            long configured = (long)limit.GetValue(null);
            watchdog.Start();
            try
            {
                // a minute's check (its timer ran out) under the limit (selfWdMaxPrivateMemMB) passes and comes again
                PhoneSteps.Field<TimerItem>(watchdog, "_timer").Stop();
                PhoneSteps.Call(watchdog, "SelfWatchdogCheck", null, EventArgs.Empty);
                Assert.True(PhoneSteps.Field<TimerItem>(watchdog, "_timer").IsStarted);

                limit.SetValue(null, 1024L * 1024);
                var e = Assert.Throws<TargetInvocationException>(() => PhoneSteps.Call(watchdog, "SelfWatchdogCheck", null, EventArgs.Empty));
                Assert.IsType<SelfWatchdogException>(e.InnerException);
                // thrown on the platform's thread, it isn't ignored: the process ends
                Assert.False((bool)PhoneSteps.Call(_service.Ocs2Fs, "UcmaUnhandledExceptionHandler", e.InnerException, null, null));
            }
            finally
            {
                limit.SetValue(null, configured);
                watchdog.Stop();
            }
        }

        /// <summary>
        /// The admin API's gracefulShutdown hands Ocs2Fs.GracefulShutdown to the thread pool; it
        /// blocks new calls, waits for the calls up, then asks WMI whether it runs as a service
        /// (to stop it, or else to stop and exit). Mono has no WMI: run here on a thread of the
        /// test, it ends there, once the last call is over.
        /// </summary>
        [Fact]
        public void AGracefulShutdownBlocksNewCallsAndWaitsForTheLastCallToEnd()
        {
            var ocs2Fs = _service.Ocs2Fs;
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            PhoneSteps.Until(() => TordalorCallTracker.Instance.ActiveCallsCount == 0, "no calls up");
            var call = FarEnd.OfferCall("sip:ivy@" + ServiceFixture.Domain, endpoint.UserEndpoint.OwnerUri);
            Assert.True(call.WaitForAnswer(PhoneSteps.Timeout) && call.Answered, "a call up");

            Assert.Contains("stat=\"fail\"", _service.Api("method=gracefulShutdown").Body);
            Assert.True(ocs2Fs.InitGracefulShutdown());
            Assert.Contains("already in progress", _service.Api("method=gracefulShutdown&stopWaitSecs=60").Body);
            Exception end = null;
            var shutdown = new Thread(() =>
            {
                try { ocs2Fs.GracefulShutdown(60); }
                catch (Exception e) { end = e; }
            });
            try
            {
                shutdown.Start();
                PhoneSteps.Until(() => ocs2Fs.FsEndpoint.BlockIncomingCalls && ocs2Fs.OcsEndpointsMgr.BlockIncomingCalls, "new calls blocked");
                var refused = FarEnd.OfferCall("sip:jo@" + ServiceFixture.Domain, endpoint.UserEndpoint.OwnerUri);
                Assert.True(refused.WaitForAnswer(PhoneSteps.Timeout));
                Assert.Equal(503, refused.RefusedWith);
                Assert.True(shutdown.IsAlive, "waiting for the call");

                call.Hangup();
                Assert.True(shutdown.Join(PhoneSteps.Timeout), "done waiting");
                Assert.IsType<NotImplementedException>(end);
                Assert.Contains(PhoneSteps.Logs(_service, 0), l => l.EndsWith("|Last call ended"));
            }
            finally
            {
                ocs2Fs.FsEndpoint.BlockIncomingCalls = ocs2Fs.OcsEndpointsMgr.BlockIncomingCalls = false;
                typeof(Ocs2Fs).GetField("_gracefulShutdownStarted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ocs2Fs, 0);
            }
        }

        [Fact]
        public void NotificationsGoToEachServerAUserIsRegisteredAtUntilItsRegistrationRunsOut()
        {
            string kim = "sip:kim@" + ServiceFixture.Domain, bob = "sip:bob@" + ServiceFixture.Domain;
            using (var first = new NotifReceiver())
            using (var second = new NotifReceiver())
            {
                foreach (var notif in new[] { first, second })
                    Assert.Equal(200, ServiceFixture.Get(_service.PresenceApiUrl + "?method=register&expires=60&sync=true&user=" + kim + "&notifUrl=" + Uri.EscapeDataString(notif.Url)).Status);
                PhoneSteps.Until(() => FarEnd.OfferIm(bob, kim, "one").RefusedWith == 0, "an IM taken");
                Assert.NotNull(first.WaitFor("text=\"one\""));
                Assert.NotNull(second.WaitFor("text=\"one\""));

                // the first registration runs out: the next expiry check (every 60 s) drops that server only
                var users = _service.PresenceApi.UsersData;
                users.UsersDict[kim].NotifServers.AddOrUpdateServer(first.Url, -1);
                users._expiryTimer_Expired(PhoneSteps.Field<TimerItem>(users, "_expiryTimer"), EventArgs.Empty);
                Assert.Contains(kim, first.WaitFor("notifType=\"userExpired\""));
                Assert.Equal(LocalEndpointState.Established, users.UsersDict[kim].UserEndpoint.State);

                FarEnd.OfferIm(bob, kim, "two");
                Assert.NotNull(second.WaitFor("text=\"two\""));
                lock (first.Received)
                    Assert.DoesNotContain(first.Received, b => b.Contains("text=\"two\""));
                lock (second.Received)
                    Assert.DoesNotContain(second.Received, b => b.Contains("userExpired"));
            }
        }
    }
}