using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>The presence API (presenceApiUrl, /presence-api/) of the running service, with a loopback notifUrl.</summary>
    [Collection("service")]
    public class ServicePresenceApiTests
    {
        private const string Bob = "sip:bob@" + ServiceFixture.Domain;
        private readonly ServiceFixture _service;

        public ServicePresenceApiTests(ServiceFixture service)
        {
            _service = service;
        }

        private string Call(NotifReceiver notif, string query)
        {
            var reply = ServiceFixture.Get(_service.PresenceApiUrl + "?" + query + "&notifUrl=" + Uri.EscapeDataString(notif.Url));
            Assert.Equal(200, reply.Status);
            return reply.Body;
        }

        [Fact]
        public void AUserRegistersSubscribesPublishesSendsAnImAndKeepsANoteEachResultNotified()
        {
            const string ann = "sip:ann@" + ServiceFixture.Domain;
            var imCalls = new List<FarCall>();
            EventHandler<FarCallEventArgs> placed = (sender, e) => imCalls.Add(e.Call);
            FarEnd.CallPlaced += placed;
            using (var notif = new NotifReceiver())
            {
                try
                {
                    Assert.Contains("Presence API is alive", Call(notif, "method=ping"));
                    Assert.Contains("<registeredUser user=\"" + ann + "\" />", Call(notif, "method=register&expires=60&sync=true&user=" + ann));
                    Assert.Contains("stat=\"ok\"", Call(notif, "method=subscribe&expires=60&target=" + Bob + "&target=" + ann));

                    FarEnd.PublishPresence(Bob, 3500);
                    Assert.NotNull(notif.WaitFor("<presence target=\"" + Bob + "\" availability=\"Online\" />"));

                    Assert.Contains("stat=\"ok\"", Call(notif, "method=publish&presence=Busy&user=" + ann));
                    Assert.NotNull(notif.WaitFor("<asyncResult stat=\"ok\" method=\"publish\" user=\"" + ann + "\""));
                    Assert.NotNull(notif.WaitFor("<presence target=\"" + ann + "\" availability=\"Busy\" />"));

                    Assert.Contains("stat=\"ok\"", Call(notif, "method=sendIM&destUri=" + Bob + "&messageText=hi+bob&notifyOnSuccess=true&user=" + ann));
                    Assert.NotNull(notif.WaitFor("<asyncResult stat=\"ok\" method=\"sendIM\""));
                    Assert.Contains(imCalls, c => c.ToUri == Bob && c.Messages.Contains("hi bob"));

                    Assert.Contains("stat=\"ok\"", Call(notif, "method=setPersonalNote&noteText=out&user=" + ann));
                    Assert.NotNull(notif.WaitFor("<asyncResult stat=\"ok\" method=\"setPersonalNote\""));
                    Assert.Contains("<personalNote message=\"'out'\" />", Call(notif, "method=getPersonalNote&user=" + ann));

                    Assert.Contains("stat=\"ok\"", Call(notif, "method=unregister&user=" + ann));
                    Assert.NotNull(notif.WaitFor("<asyncResult stat=\"ok\" method=\"unregister\""));
                    Assert.Contains("stat=\"fail\"", Call(notif, "method=getPersonalNote&user=" + ann));
                }
                finally
                {
                    FarEnd.CallPlaced -= placed;
                }
            }
        }

        [Fact]
        public void CallForwardingIsPublishedAndReadBackOnceTheServerHasTheUsersRouting()
        {
            const string carol = "sip:carol@" + ServiceFixture.Domain;
            using (var notif = new NotifReceiver())
            {
                Assert.Contains("<registeredUser user=\"" + carol + "\" />", Call(notif, "method=register&expires=60&sync=true&user=" + carol));
                Assert.Contains("not ready", Call(notif, "method=getCallForwardingInfo&user=" + carol));

                // the routing Lync keeps for each user (forwarding off), as her Lync client publishes it
                var presence = _service.PresenceApi.UsersData.UsersDict[carol].UserEndpoint.LocalOwnerPresence;
                presence.EndPublishPresence(presence.BeginPublishPresence(new PresenceCategory[] { new CustomPresenceCategory("routing",
                    "<routing xmlns=\"http://schemas.microsoft.com/02/2006/sip/routing\" name=\"rtcdefault\" version=\"1\" minSupportedClientVersion=\"4.0.0.0\">" +
                    "<preamble><flags name=\"clientflags\" value=\"\" /></preamble></routing>") }, null, null));

                Assert.Contains("stat=\"ok\"", Call(notif, "method=setCallForwarding&mode=ForwardToTarget&target=" + Bob + "&user=" + carol));
                Assert.NotNull(notif.WaitFor("<asyncResult stat=\"ok\" method=\"setCallForwarding\""));
                string info = Call(notif, "method=getCallForwardingInfo&user=" + carol);
                Assert.Contains("mode=\"ForwardToTarget\"", info);
                Assert.Contains("target=\"" + Bob + "\"", info);
                Call(notif, "method=unregister&user=" + carol);
            }
        }
    }
}
