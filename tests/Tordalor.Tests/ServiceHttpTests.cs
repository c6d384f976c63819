using System.Linq;
using Xunit;

namespace Tordalor.Tests
{
    /// <summary>The FreeSWITCH directory (fsHttpUrl) and click-to-call (mocCustomCmdUrl) of the running service.</summary>
    [Collection("service")]
    public class ServiceHttpTests
    {
        private const string NotFound = "<result status=\"not found\" />";
        private readonly ServiceFixture _service;

        public ServiceHttpTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void TheDirectoryAnswersNotFoundButToALookupAndALookupStopsAtTheLicenceCheck()
        {
            Assert.Contains(NotFound, ServiceFixture.Get(_service.FsHttpUrl + "?purpose=gateways").Body);
            Assert.Contains(NotFound, ServiceFixture.Get(_service.FsHttpUrl + "?key=id&user=1001").Body);
            Assert.DoesNotContain(_service.Log.Logs, l => l.Contains("Admin user info BeginQuery error"));

            var lookup = ServiceFixture.Get(_service.FsHttpUrl + "?key=id&user=1001&domain=" + ServiceFixture.Domain +
                "&action=sip_auth&sip_auth_method=REGISTER&sip_auth_username=1001&sip_auth_realm=" + ServiceFixture.Domain);
            Assert.Contains(NotFound, lookup.Body);
            Assert.Contains(_service.Log.Logs, l => l.Contains("Admin user info BeginQuery error"));
        }

        [Fact]
        public void ClickToCallRefusesAMissingOrDoubledIdAndAnUnknownCaller()
        {
            foreach (string query in new[] { "?userid=sip:ann@x.test", "?contactid=sip:bob@x.test", "?userid=a&userid=b&contactid=c",
                "?userid=a&contactid=b&contactid=c", "?userid=sip:nobody@x.test&contactid=sip:bob@x.test" })
            {
                Assert.Equal(400, ServiceFixture.Get(_service.DialUrl + query).Status);
            }
            // The refusal is logged after its reply is sent.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => _service.Log.Logs.ToArray().Any(l =>
                l.Contains("Cannot find registered TORDALOR phone for 'sip:nobody@x.test'")), 5000));
        }
    }
}
