using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using Tordalor.Recovery;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>
    /// 007's call jobs on the running service (ServiceFixture): the UCMA stand-in plays Lync and the
    /// far ends, the FreeSWITCH stand-in's event socket and its calls (far ends addressed to the FS
    /// platform's listening port) play the switch. Each phone user is signed in as
    /// OcsEndpointsMgr.InitUserEndpoint signs one in once the licence check lets it.
    /// </summary>
    [Collection("service")]
    public class CallJobsTests : IDisposable
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        static int _nextUser = 3000;
        readonly ServiceFixture _service;

        public CallJobsTests(ServiceFixture service)
        {
            _service = service;
            FarEnd.AutoAnswer = false;
            // the media configuration Lync hands every endpoint (the bypass settings)
            FarEnd.SetProvisioning(mediaProperties: new Dictionary<string, string> { { "propertyEntryList",
                "<property name=\"bypassEnabled\" xmlns=\"http://schemas.microsoft.com/2006/09/sip/provisiongrouplist-notification\">false</property>" } });
        }

        public void Dispose()
        {
            FarEnd.AutoAnswer = true;
            FarEnd.MessageAnswer = null;
        }

        static string Domain => ServiceFixture.Domain;

        /// <summary>A call from the switch: to the FS platform's listening port.</summary>
        static string ToSwitchPlatform(string dialed) => "sip:" + dialed + "@127.0.0.1:" + AppConfig.Instance.FsEndpointConfig.listenPort;

        /// <summary>A new phone user on the switch (sip:N@127.0.0.1), signed in to Lync as sip:N@Domain.</summary>
        TordalorUserEndpoint SignIn(bool locked = false)
        {
            string user = Interlocked.Increment(ref _nextUser).ToString();
            var phone = new DbUserData(false, "sip:" + user + "@" + Domain, "sip:" + user + "@127.0.0.1", "<sip:" + user + "@127.0.0.1:5062>",
                DateTime.UtcNow.AddHours(1), "127.0.0.1", 5062, "Phone 1.0", locked, false, null);
            var manager = _service.Ocs2Fs.OcsEndpointsMgr;
            var recovering = new RecoveringUserEndpoint(_service.Ocs2Fs.RecoveryManager, LyncPlatform.Instance.CollabPlatform, phone.OcsSipUri, AppConfig.Instance.OcsEndpointConfig.lyncServer);
            typeof(OcsEndpointsMgr).GetMethod("HookRecoveringEndpointEvents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { recovering, true });
            var endpoint = new TordalorUserEndpoint(recovering, phone, manager);
            recovering.StartInit();
            // signed in once the endpoint takes calls (OcsEndpointsMgr registers for them last)
            var takesCalls = typeof(LocalEndpoint).GetMethod("HasCallHandler", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(SpinWait.SpinUntil(() => endpoint.UserEndpoint != null && (bool)takesCalls.Invoke(endpoint.UserEndpoint, new object[] { typeof(AudioVideoCall) }), Timeout));
            return endpoint;
        }


        static string User(TordalorUserEndpoint endpoint) => new SipUriParser(endpoint.FsSipUri).User;

        static FarCall NextCall(string toUri = null)
        {
            var call = FarEnd.WaitForCall(toUri, Timeout);
            Assert.NotNull(call);
            return call;
        }

        static string Header(FarCall call, string name) => call.FindHeader(name)?.GetValue();

        /// <summary>Runs one of FreeSwitchEndpoint's start-up readings of the configuration again.</summary>
        void Reread(string initMethod)
        {
            typeof(FreeSwitchEndpoint).GetMethod(initMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service.Ocs2Fs.FsEndpoint, null);
        }

        [Fact]
        public void AnFsCallFromARegisteredUserIsBridgedToLyncAndUnknownCallersOrBadNumbersAreRefused()
        {
            var config = AppConfig.Instance.GeneralConfig;
            config.mediaRelayOutgoingAlways = false;
            Reread("InitCachedConfigValues");
            try
            {
                var alice = SignIn();
                var fromPhone = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform("5551234"));
                var toLync = NextCall();
                Assert.Equal("sip:5551234;phone-context=" + Domain + "@" + Domain + ";user=phone", toLync.ToUri);
                Assert.Equal(alice.UserEndpoint.OwnerUri, toLync.FromUri);
                Assert.Equal(fromPhone.Call.CallId, Header(toLync, "X-TORDALOR-CORRID"));
                Assert.IsType<BackToBack.BackToBackUserAgent>(toLync.Call.ApplicationContext);
                toLync.Answer();
                Assert.True(fromPhone.WaitForAnswer(Timeout));
                Assert.True(fromPhone.Answered);
                fromPhone.Hangup();
                Assert.True(toLync.WaitForEnd(Timeout));

                var unknown = FarEnd.OfferCall("sip:2999@127.0.0.1", ToSwitchPlatform("5551234"));
                Assert.True(unknown.WaitForAnswer(Timeout));
                Assert.Equal(404, unknown.RefusedWith);
                var noNumber = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform("").Replace("sip:@", "sip:"));
                Assert.True(noNumber.WaitForAnswer(Timeout));
                Assert.Equal(484, noNumber.RefusedWith);
            }
            finally
            {
                config.mediaRelayOutgoingAlways = true;
                Reread("InitCachedConfigValues");
            }
        }

        [Fact]
        public void ALyncCallToAUserGoesOutToItsPhoneAsTheCallerWithTheDiversion()
        {
            var alice = SignIn();
            var fromLync = FarEnd.OfferCall("sip:bob@example.org", alice.UserEndpoint.OwnerUri, new[] { new SignalingHeader("Diversion", "<sip:carol@" + Domain + ">;reason=no-answer") });
            var toPhone = NextCall(alice.FsSipUri);
            Assert.Equal("sip:bob@example.org", toPhone.FromUri);
            Assert.Equal("\"carol\"<sip:carol@" + Domain + ">", Header(toPhone, "Diversion"));
            toPhone.Answer();
            Assert.True(fromLync.WaitForAnswer(Timeout));
            Assert.True(fromLync.Answered);
            fromLync.Hangup();
            Assert.True(toPhone.WaitForEnd(Timeout));
        }
    }
}
