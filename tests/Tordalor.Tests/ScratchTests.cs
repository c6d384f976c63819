using Xunit;
using Xunit.Abstractions;
namespace Tordalor.Tests
{
    [Collection("service")]
    public class ScratchTests
    {
        ServiceFixture f; ITestOutputHelper o;
        public ScratchTests(ServiceFixture f, ITestOutputHelper o) { this.f = f; this.o = o; }
        [Fact]
        public void Smoke()
        {
            foreach (var q in new[] { "method=ping", "method=getAppDetails", "method=getTordalorLicenseInfo", "method=getTordalorUsersCount" })
            { var r = f.Api(q); o.WriteLine(q + " => " + r.Status + " " + r.Body); }
            var p = ServiceFixture.Get(f.PresenceApiUrl + "?method=ping"); o.WriteLine("presence " + p.Status + " " + p.Body);
            Assert.True(false);
        }
    }
}
