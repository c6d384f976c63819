using System;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>
    /// The notifications the presence API and the admin API post to a notifUrl, and the admin
    /// API's jobs on Lync, on the running service.
    /// </summary>
    [Collection("service")]
    public class PresenceNotificationTests
    {
        readonly ServiceFixture _service;

        public PresenceNotificationTests(ServiceFixture service)
        {
            _service = service;
        }

        string Presence(NotifReceiver notif, string query)
        {
            var reply = ServiceFixture.Get(_service.PresenceApiUrl + "?" + query + "&notifUrl=" + Uri.EscapeDataString(notif.Url));
            Assert.Equal(200, reply.Status);
            return reply.Body;
        }

        static string Received(NotifReceiver notif, string text)
        {
            string body = notif.WaitFor(text);
            Assert.True(body != null, "notified " + text);
            return body;
        }

        [Fact]
        public void AnImWakesTheSwitchAndAUserTerminatedOrExpiredIsNotified()
        {
            string dora = "sip:dora@" + ServiceFixture.Domain, eve = "sip:eve@" + ServiceFixture.Domain;
            using (var notif = new NotifReceiver())
            using (var sent = new SwitchEvents("SEND_MESSAGE"))
            {
                Assert.Contains("stat=\"ok\"", Presence(notif, "method=register&expires=60&sync=true&user=" + dora));
                Assert.Contains("stat=\"ok\"", Presence(notif, "method=setWakeup&wakeupNotifEnable=true&user=" + dora));

                // (IM calls reach dora once her endpoint takes them)
                PhoneSteps.Until(() => FarEnd.OfferIm("sip:bob@" + ServiceFixture.Domain, dora, "wake up").RefusedWith == 0, "an IM taken");
                Received(notif, "<instantMessageReceived dest=\"" + dora + "\" sender=\"sip:bob@" + ServiceFixture.Domain + "\" text=\"wake up\"");
                var wakeup = sent.Next(e => e.ContainsKey("user") && e["user"] == "dora");
                Assert.Equal(ServiceFixture.Domain, wakeup["host"]);

                FarEnd.Drop(dora);
                Assert.Contains(dora, Received(notif, "notifType=\"userTerminated\""));

                Assert.Contains("stat=\"ok\"", Presence(notif, "method=register&expires=60&sync=true&user=" + eve));
                var users = _service.PresenceApi.UsersData;
                var endpoint = users.UsersDict[eve].UserEndpoint;
                // its registration runs out: the next expiry check (every 60 s) drops it
                users.UsersDict[eve].NotifServers.AddOrUpdateServer(notif.Url, -1);
                users._expiryTimer_Expired(PhoneSteps.Field<TimerItem>(users, "_expiryTimer"), EventArgs.Empty);
                Assert.Contains(eve, Received(notif, "notifType=\"userExpired\""));
                PhoneSteps.Until(() => endpoint.State == LocalEndpointState.Terminated, "signed out");
                Assert.False(users.UsersDict.ContainsKey(eve));
            }
        }

        string Api(NotifReceiver notif, string query) => _service.Api(query + "&notifUrl=" + Uri.EscapeDataString(notif.Url)).Body;

        [Fact]
        public void TheContactListPresenceAndContactCardsOfAUsersContactsAreNotified()
        {
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            string user = endpoint.UserEndpoint.OwnerUri, fay = "sip:fay." + new SipUriParser(user).User + "@" + ServiceFixture.Domain;
            FarEnd.AddContact(user, fay, "Friends");
            FarEnd.PublishPresence(fay, 6500, "on-the-phone");
            FarEnd.PublishContactCard(fay, "Fay Fox", "tel:+15550100");
            using (var notif = new NotifReceiver())
            {
                Assert.Contains("Notifications will return", Api(notif, "method=getContactList&serialNum=-1&user=" + user));
                Assert.Contains(fay, Received(notif, "notifType=\"contactList\""));

                Assert.Contains("stat=\"ok\"", Api(notif, "method=getPresence&target=" + fay));
                Assert.Contains("availability=\"Busy\"", Received(notif, "<presence target=\"" + fay + "\""));

                Assert.Contains("stat=\"ok\"", Api(notif, "method=getContactInfo&target=" + fay + "&user=" + user));
                Assert.Contains("Fay Fox", Received(notif, "notifType=\"contactInfo\""));
            }
        }

        [Fact]
        public void APinIsVerifiedRegistrarsListedAndTheApplicationEndpointRestartedOnRequest()
        {
            var endpoint = PhoneSteps.Ready(PhoneSteps.SignIn(_service, PhoneSteps.NewUser()));
            string user = endpoint.UserEndpoint.OwnerUri;
            FarEnd.SetPin(user, "2468");
            Assert.Contains("stat=\"ok\"", _service.Api("method=verifyPin&pin=2468&user=" + user).Body);
            Assert.Contains("stat=\"fail\"", _service.Api("method=verifyPin&pin=1111&user=" + user).Body);

            string recovery = _service.Api("method=getUsersRecovery&user=" + user).Body;
            Assert.Contains("registrar=\"" + AppConfig.Instance.OcsEndpointConfig.lyncServer + "\"", recovery);
            Assert.Contains("userServices=\"Available\"", recovery);

            var application = _service.HttpApi.ApplicationEndpoint;
            PhoneSteps.RestartWaits(TimeSpan.FromSeconds(1));
            Assert.Contains("Try to restart", _service.Api("method=restartAppEndpoint").Body);
            PhoneSteps.Until(() => _service.HttpApi.ApplicationEndpoint != application && _service.HttpApi.ApplicationEndpoint.State == LocalEndpointState.Established, "restarted");
            Assert.Equal(LocalEndpointState.Terminated, application.State);
        }

        [Fact]
        public void ALyncUserIsTestedSigningInTakingACallAndPlacingOne()
        {
            string user = "sip:gus@" + ServiceFixture.Domain;
            Assert.Contains("terminated OK", _service.Api("method=testLyncUser&user=" + user).Body);

            var incoming = Task.Run(() => _service.Api("method=testLyncUserIncomingCall&user=" + user).Body);
            FarCall far = null;
            // (calls reach the user once the test takes them)
            PhoneSteps.Until(() => (far = FarEnd.OfferCall("sip:hal@" + ServiceFixture.Domain, user)).RefusedWith == 0, "taking calls");
            Assert.True(incoming.Wait(PhoneSteps.Timeout));
            Assert.Contains("Call received successfully", incoming.Result);
            Assert.True(far.Answered);

            FarEnd.AutoAnswer = false;
            try
            {
                var outgoing = Task.Run(() => _service.Api("method=testLyncUserOutgoingCall&call_to=%2B15550111&user=" + user).Body);
                far = FarEnd.WaitForCall("tel:+15550111", PhoneSteps.Timeout);
                Assert.NotNull(far);
                far.Answer();
                PhoneSteps.Until(() => far.Call.State == CallState.Established, "answered");
                far.Hangup();
                Assert.True(outgoing.Wait(PhoneSteps.Timeout));
                Assert.Contains("Call established successfully, UserEndpoint '" + user + "' and inner calls terminated OK", outgoing.Result);
            }
            finally
            {
                FarEnd.AutoAnswer = true;
            }
        }
    }
}