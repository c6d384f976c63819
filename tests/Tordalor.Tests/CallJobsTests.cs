using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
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
        readonly ServiceFixture _service;

        public CallJobsTests(ServiceFixture service)
        {
            _service = service;
            FarEnd.AutoAnswer = false;
            // a relayed call holds two pool threads (MediaRelay's copy workers): room for the calls of a test
            ThreadPool.SetMinThreads(64, 64);
            // what Lync hands every endpoint: voicemail, the test-call bot, the emergency number
            FarEnd.SetProvisioning(VoicemailUri, new Dictionary<string, string> { { "botSipUriForTestCall", TestBotUri } }, null,
                "<property name=\"EmergencyDialString\" xmlns=\"http://schemas.microsoft.com/2006/09/sip/provisiongrouplist-notification\">911</property>");
        }

        public void Dispose()
        {
            TordalorCallTracker.Instance.StartTerminateAllCalls();
            FarEnd.AutoAnswer = true;
            FarEnd.MessageAnswer = null;
        }

        static string Domain => ServiceFixture.Domain;
        static string VoicemailUri => "sip:vm@" + Domain + ";opaque=app:voicemail";
        static string TestBotUri => "sip:testbot@" + Domain;

        /// <summary>A call from the switch: to the FS platform's listening port.</summary>
        static string ToSwitchPlatform(string dialed) => "sip:" + dialed + "@127.0.0.1:" + AppConfig.Instance.FsEndpointConfig.listenPort;

        /// <summary>A new phone user (sip:N@127.0.0.1 on the switch, N a number after the prefix), signed in to Lync as sip:N@Domain.</summary>
        TordalorUserEndpoint SignIn(string prefix = "")
        {
            var endpoint = PhoneSteps.SignIn(_service, prefix + PhoneSteps.NewUser());
            // signed in once the endpoint takes calls (OcsEndpointsMgr registers for them last)
            var takesCalls = typeof(LocalEndpoint).GetMethod("HasCallHandler", BindingFlags.NonPublic | BindingFlags.Instance);
            PhoneSteps.Until(() => endpoint.UserEndpoint != null && endpoint.PresencePublisher != null
                && (bool)takesCalls.Invoke(endpoint.UserEndpoint, new object[] { typeof(AudioVideoCall) }), "signed in");
            return endpoint;
        }

        static string User(TordalorUserEndpoint endpoint) => new SipUriParser(endpoint.FsSipUri).User;

        static FarCall NextCall(string toUri = null)
        {
            var call = FarEnd.WaitForCall(toUri, Timeout);
            Assert.NotNull(call);
            return call;
        }

        /// <summary>The call is over, whichever side ended it.</summary>
        static bool Ends(FarCall call) => SpinWait.SpinUntil(() => call.Ended || call.Call?.State == CallState.Terminated, Timeout);

        /// <summary>A number as the service dials it on Lync.</summary>
        static string LyncNumber(string number) => "sip:" + number + ";phone-context=" + Domain + "@" + Domain + ";user=phone";

        static string Header(FarCall call, string name) => call.FindHeader(name)?.GetValue();

        /// <summary>Runs one of FreeSwitchEndpoint's (or another part's) start-up readings of the configuration again.</summary>
        void Reread(string initMethod, object part = null)
        {
            part = part ?? _service.Ocs2Fs.FsEndpoint;
            part.GetType().GetMethod(initMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(part, null);
        }

        /// <summary>Runs the test with calls bridged without the media relay (to Lync; from Lync too when asked), as if so configured at start.</summary>
        void WithoutMediaRelay(Action test, bool fromLync = false)
        {
            var config = AppConfig.Instance.GeneralConfig;
            Action reread = () =>
            {
                Reread("InitCachedConfigValues");
                Reread("InitCachedConfigValues", _service.Ocs2Fs.OcsEndpointsMgr);
            };
            config.mediaRelayOutgoingAlways = false;
            config.mediaRelayMode = fromLync ? MediaRelaying.MediaRelayConfig.MediaRelayDisabled : config.mediaRelayMode;
            reread();
            try
            {
                test();
            }
            finally
            {
                config.mediaRelayOutgoingAlways = true;
                config.mediaRelayMode = MediaRelaying.MediaRelayConfig.MediaRelayAlwaysFromOcs;
                reread();
            }
        }

        [Fact]
        public void AnFsCallFromARegisteredUserIsBridgedToLyncAndUnknownCallersOrBadNumbersAreRefused()
        {
            WithoutMediaRelay(() =>
            {
                var alice = SignIn();
                var fromPhone = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform("5551234"));
                var toLync = NextCall(LyncNumber("5551234"));
                Assert.Equal(alice.UserEndpoint.OwnerUri, toLync.FromUri);
                Assert.Equal(fromPhone.Call.CallId, Header(toLync, "X-TORDALOR-CORRID"));
                var b2b = Assert.IsType<BackToBack.BackToBackUserAgent>(toLync.Call.ApplicationContext);
                int ringing = 0;
                b2b.ProvisionalResponsePreRelay += (s, e) => ringing = b2b.State == BackToBack.BackToBackState.Connecting ? e.ResponseData.ResponseCode : -1;
                toLync.Ring();
                Assert.True(SpinWait.SpinUntil(() => ringing != 0, Timeout));
                Assert.Equal(180, ringing);
                toLync.Answer(null, new[] { new SignalingHeader("User-Agent", "UCCAPI/16.0") });
                Assert.True(fromPhone.WaitForAnswer(Timeout));
                Assert.True(fromPhone.Answered);
                Assert.Contains("m=audio", fromPhone.AnswerSdp);
                Assert.True(SpinWait.SpinUntil(() => b2b.State == BackToBack.BackToBackState.Connected, Timeout));
                Assert.Equal("UCCAPI/16.0", b2b.EstablishedCallRemoteUserAgent);
                fromPhone.Hangup(new[] { new SignalingHeader("Reason", "Q.850;cause=16") });
                Assert.True(toLync.WaitForEnd(Timeout));
                Assert.Equal("Q.850;cause=16", toLync.EndHeaders.Single(h => h.Name == "Reason").GetValue());

                var unknown = FarEnd.OfferCall("sip:2999@127.0.0.1", ToSwitchPlatform("5551234"));
                Assert.True(unknown.WaitForAnswer(Timeout));
                Assert.Equal(404, unknown.RefusedWith);
                var noNumber = FarEnd.OfferCall(alice.FsSipUri, "sip:127.0.0.1:" + AppConfig.Instance.FsEndpointConfig.listenPort);
                Assert.True(noNumber.WaitForAnswer(Timeout));
                Assert.Equal(484, noNumber.RefusedWith);
            });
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

        [Fact]
        public void ClickToCallRingsTheUsersPhoneThenCallsTheTargetAndTransfersThePhoneToIt()
        {
            var alice = SignIn();
            var response = ServiceFixture.Get(_service.DialUrl + "?userid=" + alice.UserEndpoint.OwnerUri + "&contactid=sip:bob@example.org");
            Assert.Equal(200, response.Status);
            var phone = NextCall(alice.FsSipUri);
            Assert.Equal(alice.UserEndpoint.OwnerUri, phone.FromUri);
            phone.Answer();
            var target = NextCall("sip:bob@example.org");
            Assert.Equal(alice.UserEndpoint.OwnerUri, target.FromUri);
            target.Answer();
            // the phone is referred back to the user, and its new call replaces the one to the target
            var transferred = NextCall("sip:bob@example.org");
            Assert.Equal(alice.UserEndpoint.OwnerUri, phone.TransferredTo);
            transferred.Answer();
            Assert.True(Ends(target));
            Assert.True(Ends(phone));
        }

        /// <summary>A Lync caller (bob) talking to the user's phone through the service; returns the phone's leg.</summary>
        FarCall Talk(TordalorUserEndpoint user, out FarCall lync)
        {
            lync = FarEnd.OfferCall("sip:bob@example.org", user.UserEndpoint.OwnerUri);
            var phone = NextCall(user.FsSipUri);
            phone.Answer();
            Assert.True(lync.WaitForAnswer(Timeout));
            return phone;
        }

        [Fact]
        public void HoldFromTheSwitchPutsTheLyncPartyOnMusicAndUnholdBringsItBackInPlaceOfThePhonesCall()
        {
            var alice = SignIn();
            FarCall bob;
            var phone = Talk(alice, out bob);
            PhoneSteps.Fire(_service, "Event-Name", "CUSTOM", "Event-Subclass", "TORDALOR-HOLD", "channel-call-id", "phone-leg", "other-channel-call-id", phone.Call.CallId);
            Func<Call> music = () => alice.UserEndpoint.GetConversations().SelectMany(c => c.Calls)
                .FirstOrDefault(c => c.State == CallState.Established && c.OriginalDestinationUri.Contains("X-TORDALOR-MOH-ID"));
            Assert.True(SpinWait.SpinUntil(() => music() != null, Timeout));
            Assert.StartsWith(alice.UserEndpoint.EndpointUri, bob.TransferredTo);
            Assert.True(Ends(bob));
            Assert.False(phone.Ended);

            var mohCall = music();
            PhoneSteps.Fire(_service, "Event-Name", "CUSTOM", "Event-Subclass", "TORDALOR-UNHOLD", "channel-call-id", "phone-leg", "other-channel-call-id", phone.Call.CallId);
            var back = NextCall(alice.FsSipUri);
            Assert.StartsWith(phone.Call.CallId + ";", Header(back, "REPLACES"));
            back.Answer();
            Assert.True(SpinWait.SpinUntil(() => mohCall.State == CallState.Terminated, Timeout));
        }

        [Fact]
        public void TheParkCodeParksTheUsersCallAndSpeaksTheOrbitBeforeHangingUp()
        {
            var alice = SignIn();
            FarCall bob;
            var phone = Talk(alice, out bob);
            int log = _service.Log.Logs.Count;
            var parkCall = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform(AppConfig.Instance.GeneralConfig.callParkNumber));
            Assert.True(parkCall.WaitForAnswer(Timeout));
            Assert.True(parkCall.Answered);
            Assert.True(Ends(bob));
            Assert.True(Ends(phone));
            Assert.True(parkCall.WaitForEnd(Timeout));
            // the park call ends once the orbit number is spoken, not on a failed announcement
            Assert.Contains(_service.Log.Logs.Skip(log), l => l.Contains("TTS park speak completed successfully"));
        }

        /// <summary>The phone dials: the call the service places to Lync for it, or null when it answers the phone itself.</summary>
        FarCall Dial(TordalorUserEndpoint user, string dialed, out FarCall phone)
        {
            var call = phone = FarEnd.OfferCall(user.FsSipUri, ToSwitchPlatform(dialed));
            FarCall placed = null;
            SpinWait.SpinUntil(() => call.Answered || call.Ended || (placed = FarEnd.WaitForCall(null, TimeSpan.Zero)) != null, Timeout);
            return placed;
        }

        [Fact]
        public void TheDialCodesReachVoicemailTheTestCallAndADepositSetPresenceAndAskForAutoAnswer()
        {
            var config = AppConfig.Instance.GeneralConfig;
            var alice = SignIn();
            FarCall phone;
            Assert.Equal(VoicemailUri, Dial(alice, AppConfig.Instance.OcsEndpointConfig.voicemailNumber, out phone).ToUri);
            Assert.Equal(TestBotUri, Dial(alice, AppConfig.Instance.OcsEndpointConfig.testCallNumber, out phone).ToUri);
            Assert.Equal("sip:bob@" + Domain + ";opaque=app:voicemail;local-resource-path=voicememo",
                Dial(alice, AppConfig.Instance.OcsEndpointConfig.voicemailDepositPrefix + "bob", out phone).ToUri);

            // **1: Busy, answered with a prompt and placed nowhere
            Assert.Null(Dial(alice, AppConfig.Instance.OcsEndpointConfig.presenceBusyDial, out phone));
            Assert.True(phone.Answered);
            Func<long> availability = () => alice.PresencePublisher.CurrentPresenceAvailabilityValue;
            Assert.True(SpinWait.SpinUntil(() => availability() >= (long)PresenceAvailability.Busy && availability() < (long)PresenceAvailability.IdleBusy, Timeout));

            config.autoAnswerPrefix = "#7";
            Reread("InitCustomDestList");
            try
            {
                var toLync = Dial(alice, "#75551234", out phone);
                Assert.Equal(LyncNumber("5551234"), toLync.ToUri);
                Assert.Equal("true", Header(toLync, "X-TORDALOR-AUTO-ANSWER"));
            }
            finally
            {
                config.autoAnswerPrefix = "";
                Reread("InitCustomDestList");
            }
        }

        [Fact]
        public void ALockedPhoneReachesOnlyTheEmergencyNumber()
        {
            var locked = SignIn();
            // locked as the web admin locks a phone: the admin API's setLock
            Assert.Contains("stat=\"ok\"", _service.Api("method=setLock&user=" + locked.UserEndpoint.OwnerUri + "&lock=true").Body);
            FarCall phone;
            Assert.Null(Dial(locked, "5551234", out phone));
            Assert.True(phone.Answered);
            Assert.Equal(LyncNumber("911"), Dial(locked, "911", out phone).ToUri);
        }

        [Fact]
        public void ATransferFromTheSwitchTransfersTheLyncParty()
        {
            FarCall bob;
            var phone = Talk(SignIn(), out bob);
            phone.Transfer("sip:5559999@127.0.0.1");
            Assert.True(SpinWait.SpinUntil(() => phone.TransferResult == 200, Timeout));
            Assert.Equal(LyncNumber("5559999"), bob.TransferredTo);
            Assert.True(Ends(bob));
        }

        [Fact]
        public void ATransferFromLyncIsReferredToTheSwitchWhichCallsBackToReachTheTarget()
        {
            var alice = SignIn();
            FarCall bob;
            var phone = Talk(alice, out bob);
            bob.Transfer("sip:carol@example.org");
            var carol = NextCall("sip:carol@example.org");
            Assert.Equal(alice.UserEndpoint.OwnerUri, phone.TransferredTo);
            carol.Answer();
            Assert.True(SpinWait.SpinUntil(() => bob.TransferResult == 200, Timeout));
            Assert.True(Ends(phone));
        }

        [Fact]
        public void ARedirectFromTheSwitchForwardsTheLyncCaller()
        {
            var alice = SignIn();
            var bob = FarEnd.OfferCall("sip:bob@example.org", alice.UserEndpoint.OwnerUri);
            NextCall(alice.FsSipUri).Forward("sip:5557777@127.0.0.1");
            Assert.True(bob.WaitForEnd(Timeout));
            Assert.Equal(LyncNumber("5557777"), bob.ForwardedTo);
            NextCall("sip:5557777@127.0.0.1").Hangup();
        }

        [Fact]
        public void TerminateCallOfTheAdminApiEndsABridgedCall()
        {
            FarCall bob;
            var phone = Talk(SignIn(), out bob);
            var calls = _service.Api("method=getCurrentCalls").Body;
            var id = System.Text.RegularExpressions.Regex.Match(calls, "id=\"(\\d+)\" corrId=\"" + bob.Call.CallId + "\"").Groups[1].Value;
            Assert.Contains("<rsp stat=\"ok\"", _service.Api("method=terminateCall&id=" + id).Body);
            Assert.True(phone.WaitForEnd(Timeout));
            Assert.True(bob.WaitForEnd(Timeout));
            Assert.Contains("code=", _service.Api("method=terminateCall&id=" + id).Body);
        }

        /// <summary>The XML answer ResponseMessage sends to a query: OK with an intercept or a handover destination.</summary>
        static string QueryAnswer(string dest, string replaces = null) => HttpUtils.XmlSerializerCache.Instance.SerializeToString(new Intercept.ResponseContent
        {
            Status = HttpUtils.ResponseStatus.OK,
            interceptResponseContent = replaces == null ? new Intercept.InterceptResponseContent { Dest = dest } : null,
            handOverResponseContent = replaces == null ? null : new Intercept.HandOverResponseContent { Dest = dest, Replace = replaces }
        }, false, false);

        [Fact]
        public void InterceptAsksTheUsersOtherInstanceAndTakesARingingCallThatOneAsksForHere()
        {
            AppConfig.Instance.GeneralConfig.generalInterceptTeamMemberIgnore = true;
            try
            {
                var carol = SignIn();
                string intercept = AppConfig.Instance.OcsEndpointConfig.callInterceptNumber;
                // nothing rings here: the query goes to carol's other instance, whose answer says where to call
                string otherInstance = carol.UserEndpoint.OwnerUri + ";opaque=user:epid:other;gruu";
                FarEnd.MessageAnswer = m => m.Body == "Query=InterceptCall&Uri=" ? FarEnd.Response(200, "X-TORDALOR/Query", QueryAnswer(otherInstance)) : null;
                FarCall phone;
                var interceptorCall = Dial(carol, intercept, out phone);
                Assert.Equal(otherInstance, interceptorCall.ToUri);
                Assert.Equal("sip:" + intercept + "@127.0.0.1:" + AppConfig.Instance.FsEndpointConfig.listenPort, Header(interceptorCall, "X-TORDALOR-INTERCEPT-DIALED"));

                // alice's phone rings here: carol's other instance asks, then calls where told, and takes the call
                var alice = SignIn();
                var bob = FarEnd.OfferCall("sip:bob@example.org", alice.UserEndpoint.OwnerUri);
                var ringing = NextCall(alice.FsSipUri);
                var answer = FarEnd.SendMessage(carol.UserEndpoint.OwnerUri, carol.UserEndpoint.OwnerUri, "X-TORDALOR/Query", "Query=InterceptCall&Uri=");
                Assert.Equal(200, answer.ResponseCode);
                var dest = HttpUtils.XmlSerializerCache.Instance.DeserializeFromString<Intercept.ResponseContent>(answer.GetMessageBodyString()).interceptResponseContent.Dest;
                Assert.Equal(carol.UserEndpoint.EndpointUri, dest);
                var interceptor = FarEnd.OfferCall(carol.UserEndpoint.OwnerUri, dest, new[] { new SignalingHeader("X-TORDALOR-INTERCEPT-DIALED", "sip:" + intercept + "@127.0.0.1") });
                Assert.True(interceptor.WaitForAnswer(Timeout));
                Assert.True(interceptor.Answered);
                Assert.True(bob.WaitForEnd(Timeout));
                Assert.Equal(carol.UserEndpoint.EndpointUri, bob.ForwardedTo);
                Assert.True(Ends(ringing));
            }
            finally
            {
                AppConfig.Instance.GeneralConfig.generalInterceptTeamMemberIgnore = false;
            }
        }

        [Fact]
        public void AnInterceptedCallThatEndsEndsTheInterceptorCallStillBeingSetUp()
        {
            var carol = SignIn();
            Func<string, AudioVideoCall> place = to =>
            {
                var call = new AudioVideoCall(new Conversation(carol.UserEndpoint));
                call.BeginEstablish(to, null, null, null);
                return call;
            };
            var forwarded = place("sip:forwarded@example.org");
            var interceptor = place("sip:interceptor@example.org");
            var intercepted = place("sip:intercepted@example.org");
            var farForwarded = NextCall("sip:forwarded@example.org");
            var farInterceptor = NextCall("sip:interceptor@example.org");
            var farIntercepted = NextCall("sip:intercepted@example.org");
            farIntercepted.Answer();
            Assert.True(SpinWait.SpinUntil(() => intercepted.State == CallState.Established, Timeout));

            var state = new Intercept.InterceptState(forwarded, interceptor);
            state.SetCallToIntercept(intercepted);
            farIntercepted.Hangup();
            Assert.True(farInterceptor.WaitForEnd(Timeout));
            farForwarded.Decline();
        }

        [Fact]
        public void HandoverReplacesTheUsersActiveCallFromAnotherPhoneHereOrOnTheUsersOtherInstance()
        {
            var alice = SignIn();
            string handover = AppConfig.Instance.GeneralConfig.callHandOver;
            // no call here: the user's other instance is asked, and answers with its call
            FarEnd.MessageAnswer = m => m.Body == "Query=HandOverCall" ? FarEnd.Response(200, "X-TORDALOR/Query", QueryAnswer("sip:dave@example.org", "c1;from-tag=f1;to-tag=t1")) : null;
            FarCall phone;
            var toDave = Dial(alice, handover, out phone);
            Assert.Equal("sip:dave@example.org", toDave.ToUri);
            Assert.Equal("c1;from-tag=f1;to-tag=t1", Header(toDave, "REPLACES"));

            FarCall bob;
            Talk(alice, out bob);
            string replaces = bob.Call.CallId + ";from-tag=" + bob.Call.LocalTag + ";to-tag=" + bob.Call.RemoteTag;
            var answer = FarEnd.SendMessage(alice.UserEndpoint.OwnerUri, alice.UserEndpoint.OwnerUri, "X-TORDALOR/Query", "Query=HandOverCall");
            var content = HttpUtils.XmlSerializerCache.Instance.DeserializeFromString<Intercept.ResponseContent>(answer.GetMessageBodyString()).handOverResponseContent;
            Assert.Equal("sip:bob@example.org", content.Dest);
            Assert.Equal(replaces, content.Replace);
            var toBob = Dial(alice, handover, out phone);
            Assert.Equal("sip:bob@example.org", toBob.ToUri);
            Assert.Equal(replaces, Header(toBob, "Replaces"));
        }

        [Fact]
        public void AnEscalationToAConferenceMovesThePhoneOntoTheConferenceInPlaceOfItsCall()
        {
            var alice = SignIn();
            FarCall bob;
            var phone = Talk(alice, out bob);
            bob.Escalate();
            var conference = NextCall(alice.FsSipUri);
            Assert.StartsWith(phone.Call.CallId + ";", Header(conference, "REPLACES"));
        }

        [Fact]
        public void AConferenceInvitationRingsThePhoneAsTheInviterThenBringsItIntoTheConference()
        {
            var alice = SignIn();
            Assert.NotNull(FarEnd.InviteToConference("sip:bob@example.org", alice.UserEndpoint.OwnerUri));
            var helper = NextCall(alice.FsSipUri);
            Assert.Equal("sip:bob@example.org", helper.FromUri);
            helper.Answer();
            var conference = NextCall(alice.FsSipUri);
            Assert.Equal("sip:bob@example.org", conference.FromUri);
            Assert.StartsWith(helper.Call.CallId + ";", Header(conference, "REPLACES"));
        }

        [Fact]
        public void ABridgedCallAnsweredOverTheEdgeMovesToTheMediaRelay()
        {
            WithoutMediaRelay(() =>
            {
                var alice = SignIn();
                var phone = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform("5551234"));
                var bob = NextCall(LyncNumber("5551234"));
                bob.Answer(null, new[] { new SignalingHeader("ms-edge-proxy-message-trust", "ms-source-type=EdgeProxyGateway") });
                // the phone is referred back through the switch to a relayed call that replaces bob's
                var relayed = NextCall(LyncNumber("5551234"));
                Assert.Equal(alice.UserEndpoint.OwnerUri, phone.TransferredTo);
                Assert.StartsWith(bob.Call.CallId + ";", Header(relayed, "Replaces"));
                Assert.IsType<MediaRelaying.MediaRelay>(relayed.Call.ApplicationContext);
                relayed.Answer();
                Assert.True(Ends(bob));
            });
        }

        [Fact]
        public void TwoLegsOfOneDirectMediaCallAreBridgedAsOneAndOfferThePhonesOwnMediaToTheCalledPhone()
        {
            WithoutMediaRelay(() =>
            {
                var alice = SignIn();
                var bob = SignIn(prefix: "bob");
                string direct = "v=0\r\no=- 1 0 IN IP4 127.0.0.9\r\ns=phone\r\nc=IN IP4 127.0.0.9\r\nt=0 0\r\nm=audio 40000 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";
                var uuid = new SignalingHeader("X-TORDALOR-EP-UUID", "ep-1");
                // a leg that asks for direct media from a phone not allowed it is refused
                var denied = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform(User(bob)), new[] { new SignalingHeader("X-TORDALOR-EP-UUID", "ep-0"), new SignalingHeader("X-TORDALOR-DIRECT-MEDIA", "true") });
                Assert.True(denied.WaitForAnswer(Timeout));
                Assert.Equal(488, denied.RefusedWith);

                var directLeg = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform(User(bob)),
                    new[] { uuid, new SignalingHeader("X-TORDALOR-EP-UA", "Phone 1.0"), new SignalingHeader("X-TORDALOR-DIRECT-MEDIA", "true") }, direct);
                // the switch sends the second leg once the first is in (FreeSwitchEndpoint keeps it waiting for its pair)
                var pending = typeof(FreeSwitchEndpoint).GetField("_directMediaDict", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_service.Ocs2Fs.FsEndpoint);
                var pairs = (System.Collections.IDictionary)pending.GetType().GetField("_pendingDict", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pending);
                var pairsLock = pending.GetType().GetField("_syncRoot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pending);
                PhoneSteps.Until(() => { lock (pairsLock) return pairs.Contains("ep-1"); }, "first leg waiting");
                var relayedLeg = FarEnd.OfferCall(alice.FsSipUri, ToSwitchPlatform(User(bob)), new[] { uuid });
                var bobsPhone = NextCall(bob.FsSipUri);
                Assert.Equal(direct, bobsPhone.Offer);
                Assert.Equal("true", Header(bobsPhone, "X-TORDALOR-DIRECT-MEDIA"));
                // bob's phone takes the direct media (the switch's 200 OK says so): the call goes over to the direct leg, the relayed one is let go
                bobsPhone.Answer(null, new[] { new SignalingHeader("X-TORDALOR-DIRECT-MEDIA", "true") });
                Assert.True(directLeg.WaitForAnswer(Timeout));
                Assert.True(directLeg.Answered);
                Assert.Equal(bobsPhone.AnswerSdp, directLeg.AnswerSdp);
                var b2bua = Assert.IsType<DirectMedia.DirectMediaB2bua>(directLeg.Call.ApplicationContext);
                Assert.True(b2bua.DirectMediaMode);
                Assert.Same(directLeg.Call, b2bua.IncomingCall);
                Assert.True(Ends(relayedLeg));
                Assert.False(relayedLeg.Answered);
            }, fromLync: true);
        }
    }
}