using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using FreeSwitchSocket;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Tordalor.Blf;
using Tordalor.Recovery;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>
    /// The steps the registration, presence and upkeep tests take on the running service
    /// (ServiceFixture): events from the switch, phone users signed in behind the licence check,
    /// what the switch is sent, the service's log.
    /// </summary>
    static class PhoneSteps
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        static int _nextUser = 1100;

        public static string NewUser() => Interlocked.Increment(ref _nextUser).ToString();

        public static string Contact(string user, int port) => "\"" + user + "\" <sip:" + user + "@127.0.0.1:" + port + ">";

        public static void Until(Func<bool> condition, string what)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout), what);
        }

        /// <summary>An event from the switch, as "Name", "value" pairs.</summary>
        public static void Fire(ServiceFixture service, params string[] nameValues)
        {
            var headers = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < nameValues.Length; i += 2)
                headers.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
            service.FreeSwitch.FireEvent(headers, null);
        }

        public static void Register(ServiceFixture service, string user, int port, int expires = 3600)
        {
            Fire(service, "Event-Name", "CUSTOM", "Event-Subclass", "sofia::register", "from-user", user, "from-host", "127.0.0.1",
                "contact", Contact(user, port), "expires", expires.ToString(), "network-ip", "127.0.0.1", "network-port", port.ToString(), "user-agent", "Phone 1.0");
        }

        static DnsSrvResponder _dns;

        /// <summary>The loopback DNS server sign-ins ask for their domain's SRV records (none unless a test adds them).</summary>
        public static DnsSrvResponder Dns()
        {
            if (_dns == null)
                _dns = RecoveryTests.Dns();
            ARSoft.Tools.Net.Dns.DnsClient.Port = _dns.Port;
            return _dns;
        }

        /// <summary>
        /// A phone user (sip:N@127.0.0.1 on the switch) signed in to Lync as sip:N@domain, as
        /// OcsEndpointsMgr.InitUserEndpoint signs one in once the licence check lets it (the
        /// check itself refuses here).
        /// </summary>
        public static TordalorUserEndpoint SignIn(ServiceFixture service, string user, int port = 5062, string domain = ServiceFixture.Domain)
        {
            var phone = new DbUserData(false, "sip:" + user + "@" + domain, "sip:" + user + "@127.0.0.1", Contact(user, port),
                DateTime.UtcNow.AddHours(1), "127.0.0.1", port, "Phone 1.0", false, false, null);
            var manager = service.Ocs2Fs.OcsEndpointsMgr;
            var recovering = new RecoveringUserEndpoint(service.Ocs2Fs.RecoveryManager, LyncPlatform.Instance.CollabPlatform, phone.OcsSipUri, AppConfig.Instance.OcsEndpointConfig.lyncServer);
            Call(manager, "HookRecoveringEndpointEvents", recovering, true);
            var endpoint = new TordalorUserEndpoint(recovering, phone, manager);
            Dns();
            recovering.StartInit();
            return endpoint;
        }

        /// <summary>Waits until the user's endpoint is signed in and has published its presence.</summary>
        public static TordalorUserEndpoint Ready(TordalorUserEndpoint endpoint)
        {
            Until(() => endpoint.PresencePublisher != null && endpoint.PresencePublisher.CurrentPresenceAvailabilityValue == 3500, "signed in and online");
            return endpoint;
        }

        /// <summary>The application endpoint's restart waits this long (recoveryAppEndpointRetryIntervalSecs, read at start).</summary>
        public static void RestartWaits(TimeSpan wait) =>
            typeof(PlatformCommon).GetField("_appEndpointRetryIntervalSecs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, wait);

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>The service's log lines ("level|logger|message") from the given line on.</summary>
        public static string[] Logs(ServiceFixture service, int from)
        {
            while (true)
            {
                try
                {
                    return service.Log.Logs.Skip(from).ToArray();
                }
                catch (Exception e) when (e is InvalidOperationException || e is ArgumentException)
                {
                    // written to meanwhile: read again
                }
            }
        }

        public static void Logged(ServiceFixture service, int from, string text) =>
            Until(() => Logs(service, from).Any(l => l.Contains(text)), "logged: " + text);
    }

    /// <summary>
    /// Another client of the switch's event socket, subscribed to the given events: what the
    /// service sends (sendevent) reaches it, values URL-decoded.
    /// </summary>
    sealed class SwitchEvents : IDisposable
    {
        readonly BlockingCollection<Dictionary<string, string>> _received = new BlockingCollection<Dictionary<string, string>>();
        readonly FreeSwitchSocketManager _client = new FreeSwitchSocketManager("127.0.0.1", AppConfig.Instance.FsEndpointConfig.eventSocketPort, "ClueCon");

        public SwitchEvents(params string[] events)
        {
            var ready = new ManualResetEvent(false);
            foreach (var name in events)
            {
                _client.RegisterForFsEvent(name, e => _received.Add(e.ToDictionary(p => p.Key, p => HttpUtility.UrlDecode(p.Value))));
                _client.AddListenEvent(name, false);
            }
            _client.FreeSwitchSocketReadyHandler += (s, e) =>
            {
                _client.ListenToEvents();
                _client.SendCommand(new FreeSwitchCommand("api version\n\n", (c, u) => ready.Set(), null));
            };
            _client.Start();
            Assert.True(ready.WaitOne(PhoneSteps.Timeout), "watching the switch");
        }

        /// <summary>The next event sent that matches.</summary>
        public Dictionary<string, string> Next(Func<Dictionary<string, string>, bool> match)
        {
            Dictionary<string, string> e;
            while (_received.TryTake(out e, PhoneSteps.Timeout))
                if (match(e))
                    return e;
            throw new Xunit.Sdk.XunitException("no such event from the service");
        }

        public void Dispose()
        {
            _client.Stop();
        }
    }

    /// <summary>
    /// Phone registration, registrar recovery, the application endpoint's restart, presence from
    /// the phone's state, BLF, the phone's own presence and MWI, on the running service.
    /// </summary>
    [Collection("service")]
    public class RegistrationPresenceTests
    {
        readonly ServiceFixture _service;

        public RegistrationPresenceTests(ServiceFixture service)
        {
            _service = service;
        }

        SipRegisterDB Registrations => PhoneSteps.Field<SipRegisterDB>(_service.Ocs2Fs.OcsEndpointsMgr, "_sipRegisterDb");

        string[] Stored(string user) =>
            Registrations.GetUsers().Where(u => u.OcsSipUri == "sip:" + user + "@" + ServiceFixture.Domain).Select(u => u.Contact).OrderBy(c => c).ToArray();

        [Fact]
        public void APhoneRegistrationStopsAtTheLicenceAndBehindItSignsInStoresPhonesAndLetsThemGo()
        {
            int log = _service.Log.Logs.Count;
            string user = PhoneSteps.NewUser(), uri = "sip:" + user + "@" + ServiceFixture.Domain;
            PhoneSteps.Register(_service, user, 5062);
            PhoneSteps.Logged(_service, log, "|Tordalor.OcsEndpointsMgr|Exception on HandleFsRegister");
            Assert.Contains(PhoneSteps.Logs(_service, log), l => l.Contains("|TordalorEventLog|Error reading TORDALOR license"));
            Assert.False(TordalorUserEndpointDict.Instance.ContainsKey(uri));

            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, user, 5062));
            Assert.Equal(LocalEndpointState.Established, endpoint.UserEndpoint.State);
            PhoneSteps.Until(() => Stored(user).Length == 1, "the phone stored");

            // more phones join the user, up to eight
            for (int port = 5063; port <= 5071; port++)
                PhoneSteps.Register(_service, user, port);
            PhoneSteps.Logged(_service, log, "maximum phone devices (8) reached");
            PhoneSteps.Until(() => Stored(user).Length == 8, "eight phones stored");
            Assert.Equal(8, endpoint.PhonesDict.Count);

            PhoneSteps.Fire(_service, "Event-Name", "CUSTOM", "Event-Subclass", "sofia::unregister", "from-user", user, "from-host", "127.0.0.1", "contact", PhoneSteps.Contact(user, 5063));
            PhoneSteps.Fire(_service, "Event-Name", "CUSTOM", "Event-Subclass", "sofia::expire", "user", user, "host", "127.0.0.1", "contact", PhoneSteps.Contact(user, 5064));
            PhoneSteps.Until(() => Stored(user).Length == 6 && endpoint.PhonesDict.Count == 6, "two phones gone");
            Assert.DoesNotContain(PhoneSteps.Contact(user, 5063), Stored(user));

            // the 60 s sweep: phones that stopped refreshing a minute ago go
            foreach (var contact in Stored(user).Skip(1))
                Registrations.UpdateUserExpiryOnly(new DbUserData(true, uri, null, contact, DateTime.UtcNow.AddMinutes(-2), null, 0, null, false, false, null));
            Registrations.ExpireDbUserData();
            Assert.Single(Stored(user));
            Assert.Single(endpoint.PhonesDict.Keys);
            Assert.Equal(LocalEndpointState.Established, endpoint.UserEndpoint.State);

            // the last one takes the user off Lync
            Registrations.UpdateUserExpiryOnly(new DbUserData(true, uri, null, Stored(user)[0], DateTime.UtcNow.AddMinutes(-2), null, 0, null, false, false, null));
            Registrations.ExpireDbUserData();
            PhoneSteps.Until(() => endpoint.UserEndpoint.State == LocalEndpointState.Terminated && !TordalorUserEndpointDict.Instance.ContainsKey(uri), "signed out");
            Assert.Empty(Stored(user));
        }

        [Fact]
        public void AFailedSignInMovesOnToTheNextRegistrarPreferredThenStoredThenSrv()
        {
            int log = _service.Log.Logs.Count;
            // a domain of its own: its DNS SRV answer isn't cached yet
            const string domain = "recovery.test";
            string user = PhoneSteps.NewUser(), uri = "sip:" + user + "@" + domain;
            string preferred = AppConfig.Instance.OcsEndpointConfig.lyncServer;
            PhoneSteps.Dns().Records["_sipinternaltls._tcp." + domain] = new[] { RecoveryTests.Srv(0, 0, 5061, "fe3." + domain, 300) };
            _service.Ocs2Fs.RecoveryManager.RecoveryDb.SetUserRegistrar(new RecoveryDbRegistrarEntry(uri, "fe2." + domain, 5061, true, DateTime.Now));
            FarEnd.SetRegistrarDown(preferred, true);
            FarEnd.SetRegistrarDown("fe2." + domain, true);
            try
            {
                var endpoint = PhoneSteps.SignIn(_service, user, domain: domain);
                var recovering = endpoint.RecoveringUserEndpoint;
                // each failure waits a while before the next try: its timer is let expire now
                TimerItem wait = null;
                for (int tries = 0; tries < 3; tries++)
                {
                    var previous = wait;
                    PhoneSteps.Until(() => (wait = PhoneSteps.Field<TimerItem>(recovering, "_recoveryTimer")) != null && wait != previous && wait.IsStarted, "waiting to recover");
                    wait.Reset(TimeSpan.Zero);
                }
                PhoneSteps.Ready(endpoint);
                var tried = PhoneSteps.Logs(_service, log).Where(l => l.Contains("Trying to initialize '" + uri + "'")).Select(l => l.Substring(l.LastIndexOf(" on ") + 4)).ToArray();
                Assert.Equal(new[] { "'" + preferred + ":5061'", "'" + preferred + ":5061'", "'fe2." + domain + ":5061'", "'fe3." + domain + ":5061'" }, tried);
                Assert.Equal("fe3." + domain, recovering.CurrentServer);
                Assert.Equal("fe3." + domain, _service.Ocs2Fs.RecoveryManager.RecoveryDb.GetUserRegistrars(uri).First().Host);
            }
            finally
            {
                FarEnd.SetRegistrarDown(preferred, false);
                FarEnd.SetRegistrarDown("fe2." + domain, false);
            }
        }

        [Fact]
        public void TheApplicationEndpointStartsAgainAfterItTerminatesAndBlfCarriesOn()
        {
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            string phone = new SipUriParser(endpoint.FsSipUri).UserAtHost, target = "cy." + phone.Split('@')[0] + "@" + ServiceFixture.Domain;
            var ready = new BlockingCollection<AppEndpointReadyOrRestartedArgs>();
            EventHandler<AppEndpointReadyOrRestartedArgs> handler = (s, e) => ready.Add(e);
            LyncPlatform.Instance.AppEndpointReadyOrRestarted += handler;
            using (var sent = new SwitchEvents("PRESENCE_IN"))
            {
                try
                {
                    PhoneSteps.Fire(_service, "Event-Name", "PRESENCE_PROBE", "from", phone, "to", target, "expires", "600", "event_type", "presence");
                    FarEnd.PublishPresence("sip:" + target, 6500, "on-the-phone");
                    sent.Next(e => e.ContainsKey("from") && e["from"] == target && e["astate"] == "confirmed");

                    AppEndpointReadyOrRestartedArgs first;
                    Assert.True(ready.TryTake(out first, PhoneSteps.Timeout));
                    PhoneSteps.RestartWaits(TimeSpan.FromSeconds(1));
                    FarEnd.Drop("sip:tordalor@" + ServiceFixture.Domain);
                    PhoneSteps.Until(() => first.ApplicationEndpoint.State == LocalEndpointState.Terminated, "the endpoint lost");

                    AppEndpointReadyOrRestartedArgs again;
                    Assert.True(ready.TryTake(out again, PhoneSteps.Timeout), "restarted");
                    Assert.True(again.IsRestart);
                    Assert.NotSame(first.ApplicationEndpoint, again.ApplicationEndpoint);
                    Assert.Equal(LocalEndpointState.Established, again.ApplicationEndpoint.State);

                    // the phone's subscription, taken again from fs_subscription.s3db on the new endpoint
                    FarEnd.PublishPresence("sip:" + target, 3500);
                    sent.Next(e => e.ContainsKey("from") && e["from"] == target && e["astate"] == "terminated");
                }
                finally
                {
                    LyncPlatform.Instance.AppEndpointReadyOrRestarted -= handler;
                }
            }
        }

        [Fact]
        public void ACallPublishesOnThePhoneAndBackAndTheInactiveAndAwayTimersTheirStates()
        {
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            var publisher = endpoint.PresencePublisher;
            var far = FarEnd.OfferCall("sip:ann@" + ServiceFixture.Domain, endpoint.UserEndpoint.OwnerUri);
            Assert.True(far.WaitForAnswer(PhoneSteps.Timeout) && far.Answered, "the call answered");
            PhoneSteps.Until(() => publisher.CurrentPresenceAvailabilityValue == 6500 && publisher.CurrentPresenceActivity == "on-the-phone", "on the phone");

            far.Hangup();
            PhoneSteps.Until(() => publisher.CurrentPresenceAvailabilityValue == 3500, "back online");

            // the inactive timer (showInactiveAfterMinutes), then the away one (showAwayAfterInactiveMinutes), run out now
            PhoneSteps.Until(() => publisher.TmrItem != null && publisher.TmrItem.IsStarted && publisher.TmrItem.Span == TimeSpan.FromMinutes(AppConfig.Instance.OcsEndpointConfig.showInactiveAfterMinutes), "inactive timer");
            publisher.TmrItem.Reset(TimeSpan.Zero);
            PhoneSteps.Until(() => publisher.CurrentPresenceAvailabilityValue == 4500, "inactive");
            PhoneSteps.Until(() => publisher.TmrItem.IsStarted && publisher.TmrItem.Span == TimeSpan.FromMinutes(AppConfig.Instance.OcsEndpointConfig.showAwayAfterInactiveMinutes), "away timer");
            publisher.TmrItem.Reset(TimeSpan.Zero);
            PhoneSteps.Until(() => publisher.CurrentPresenceAvailabilityValue == 15500, "away");
        }

        [Fact]
        public void APresenceProbeSubscribesToTheLyncTargetAndItsPresenceGoesBackToTheSwitch()
        {
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            string phone = new SipUriParser(endpoint.FsSipUri).UserAtHost, target = "bob." + phone.Split('@')[0] + "@" + ServiceFixture.Domain;
            using (var sent = new SwitchEvents("PRESENCE_IN"))
            {
                PhoneSteps.Fire(_service, "Event-Name", "PRESENCE_PROBE", "from", phone, "to", target, "expires", "600", "event_type", "presence", "sub-call-id", "sub-1");
                var subscriptions = PhoneSteps.Field<SipSubscribeDB>(_service.Ocs2Fs.OcsEndpointsMgr.RemotePresenceManager, "_subscribeDb");
                PhoneSteps.Until(() => subscriptions.GetSubscriptions().Any(d => d.RawTarget == target && d.OwnerUri == endpoint.UserEndpoint.OwnerUri), "stored in fs_subscription.s3db");

                FarEnd.PublishPresence("sip:" + target, 6500, "on-the-phone");
                var notify = sent.Next(e => e.ContainsKey("from") && e["from"] == target && e["astate"] == "confirmed");
                Assert.Equal("presence", notify["event_type"]);
                FarEnd.PublishPresence("sip:" + target, 3500);
                sent.Next(e => e.ContainsKey("from") && e["from"] == target && e["astate"] == "terminated");
            }
        }

        [Fact]
        public void APhonesOwnPresenceIsMappedToItsUsersLyncPresenceAndResetGoesBackToAutomatic()
        {
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            var publisher = endpoint.PresencePublisher;
            AppConfig.Instance.FsEndpointConfig.rpidToMsAvailability = "dnd:DoNotDisturb, meeting:Busy";
            PhoneSteps.Call(_service.Ocs2Fs.OcsEndpointsMgr.RemotePresenceManager, "InitRpidToMsPresenceDict");
            string phone = new SipUriParser(endpoint.FsSipUri).UserAtHost;

            foreach (var rpidAndValue in new[] { Tuple.Create("dnd", 9500L), Tuple.Create("away", 15500L), Tuple.Create("reset", 3500L) })
            {
                PhoneSteps.Fire(_service, "Event-Name", "PRESENCE_IN", "tordalor-reason", "sip-publish", "proto", "sip", "from", phone, "rpid", rpidAndValue.Item1, "status", "x");
                PhoneSteps.Until(() => publisher.CurrentPresenceAvailabilityValue == rpidAndValue.Item2, rpidAndValue.Item1);
            }
        }

        [Fact]
        public void TheUsersLyncMwiBecomesMessageWaitingOnTheSwitch()
        {
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            string phone = new SipUriParser(endpoint.FsSipUri).UserAtHost;
            using (var sent = new SwitchEvents("MESSAGE_WAITING"))
            {
                FarEnd.PublishCategory(endpoint.UserEndpoint.OwnerUri, "mwi", "<mwi xmlns=\"http://schemas.microsoft.com/2006/09/sip/mwi\" messageWaiting=\"true\" unreadVoiceMailCount=\"3\" readVoiceMailCount=\"5\" />");
                var mwi = sent.Next(e => e.ContainsKey("MWI-Message-Account") && e["MWI-Message-Account"] == endpoint.FsSipUri);
                Assert.Equal("yes", mwi["MWI-Messages-Waiting"]);
                Assert.Equal("3/5 (0/0)", mwi["MWI-Voice-Message"]);

                // the phone subscribing to its message summary gets it again
                PhoneSteps.Fire(_service, "Event-Name", "PRESENCE_PROBE", "from", phone, "to", phone, "expires", "600", "event_type", "message-summary");
                sent.Next(e => e.ContainsKey("MWI-Message-Account") && e["MWI-Message-Account"] == endpoint.FsSipUri);
            }
        }
    }
}