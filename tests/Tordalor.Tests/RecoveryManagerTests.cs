using System;
using System.Linq;
using Tordalor.Recovery;
using Xunit;

namespace Tordalor.Tests
{
    [Collection("current directory")]
    public class RecoveryManagerTests : DbFolder
    {
        [Fact]
        public void RegistrarsComePreferredThenStoredNewestFirstThenDefaultThenSrvWithTheFailedOneLast()
        {
            var config = TestConfig.Use();
            config.OcsEndpointConfig.lyncServer = "pool.x.test";
            using (var dns = RecoveryTests.Dns())
            {
                dns.Records["_sipinternaltls._tcp.x.test"] = new[] { RecoveryTests.Srv(10, 0, 5061, "fe2.x.test", 300), RecoveryTests.Srv(0, 0, 5061, "fe1.x.test", 300), RecoveryTests.Srv(0, 10, 5061, "fe3.x.test", 300) };
                var manager = new RecoveryManager();
                manager.Init();
                var time = new DateTime(2020, 1, 1);
                manager.RecoveryDb.SetUserRegistrar(new RecoveryDbRegistrarEntry("sip:ann@x.test", "old.x.test", 5061, false, time));
                manager.RecoveryDb.SetUserRegistrar(new RecoveryDbRegistrarEntry("sip:ann@x.test", "FE2.x.test", 5061, true, time.AddHours(1)));

                var order = manager.GetUserSortedRegistrars("sip:ann@x.test", "pref.x.test", "fe1.x.test", 5061).Select(r => r.ToString());
                Assert.Equal(new[] { "pref.x.test:5061", "FE2.x.test:5061", "old.x.test:5061", "pool.x.test:5061", "fe3.x.test:5061", "fe1.x.test:5061" }, order);

                config.GeneralConfig.forceDnsSrvQuery = true;
                order = manager.GetUserSortedRegistrars("sip:ann@x.test", null, null, 0).Select(r => r.ToString());
                Assert.Equal(new[] { "pool.x.test:5061", "FE2.x.test:5061", "old.x.test:5061", "fe3.x.test:5061", "fe1.x.test:5061" }, order);
                Assert.Equal(1, dns.Queries);
                manager.Terminate();
            }
        }
    }
}
