using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Tordalor.Recovery;
using Xunit;

namespace Tordalor.Tests
{
    [Collection("current directory")]
    public class RecoveryTests : DbFolder
    {
        private const string File = "recovery.s3db";

        internal static object[] Srv(int priority, int weight, int port, string target, int ttl)
        {
            return new object[] { priority, weight, port, target, ttl };
        }

        /// <summary>Points CachedDnsSrvClient at a loopback responder.</summary>
        internal static DnsSrvResponder Dns()
        {
            var dns = new DnsSrvResponder();
            ARSoft.Tools.Net.Dns.DnsClient.Port = dns.Port;
            typeof(CachedDnsSrvClient).GetField("_defaultDnsServers", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new List<IPAddress> { IPAddress.Loopback });
            return dns;
        }

        [Fact]
        public void ANewStoreHasItsTablesAtVersion3AndGivesRegistrarsNewestFirst()
        {
            var db = new RecoveryDb();
            var time = new DateTime(2020, 1, 1);
            db.SetUserRegistrar(new RecoveryDbRegistrarEntry("sip:ann@x.test", "fe1.x.test", 5061, true, time));
            db.SetUserRegistrar(new RecoveryDbRegistrarEntry("sip:ann@x.test", "fe2.x.test", 5061, true, time.AddHours(1)));
            var registrars = db.GetUserRegistrars("SIP:ann@x.test").ToList();
            db.Terminate();

            Assert.Equal(new[] { "fe2.x.test", "fe1.x.test" }, registrars.Select(r => r.Host));
            Assert.Equal(new[] { true, false }, registrars.Select(r => r.IsPrimary));
            Assert.Equal(3, Version(File));
            Assert.Equal(new[] { "name", "priority", "weight", "port", "target" }, Columns(File, "dns_srv"));
            Assert.Equal(new[] { "user", "host", "port", "is_primary", "reg_time" }, Columns(File, "registrars"));
        }

        [Fact]
        public void AnOlderStoreIsUpgradedKeepingItsRecordsAndANewerOneIsRebuilt()
        {
            const string name = "_sipinternaltls._tcp.x.test";
            foreach (int version in new[] { 1, 4 })
            {
                Sql(File, "CREATE TABLE version (ver INTEGER PRIMARY KEY); INSERT INTO version (ver) VALUES(@p0);"
                    + "CREATE TABLE dns_srv (name VARCHAR(256) NOT NULL COLLATE NOCASE, priority INTEGER NOT NULL, weight INTEGER NOT NULL, port INTEGER NOT NULL, target VARCHAR(256) NOT NULL COLLATE NOCASE);"
                    + "INSERT INTO dns_srv VALUES(@p1, 0, 0, 5061, @p2);", version, name, "fe.x.test");

                var db = new RecoveryDb();
                var kept = db.GetSortedDnsSrv(name).Select(e => e.Target).ToList();
                db.SetUserRegistrar(new RecoveryDbRegistrarEntry("sip:ann@x.test", "fe.x.test", 5061, true, DateTime.Now));
                int registrars = db.GetUserRegistrars("sip:ann@x.test").Count();
                db.Terminate();

                Assert.Equal(version == 1 ? new[] { "fe.x.test" } : new string[0], kept);
                Assert.Equal(1, registrars);
                Assert.Equal(3, Version(File));
                System.IO.File.Delete(File);
            }
        }
    
        [Fact]
        public void SrvAnswersComeSortedAndAreMirroredIntoTheStore()
        {
            using (var dns = Dns())
            {
                dns.Records["_sipinternaltls._tcp.x.test"] = new[] { Srv(20, 90, 5061, "c.x.test", 300), Srv(10, 10, 5061, "b.x.test", 300), Srv(10, 50, 5062, "a.x.test", 300) };
                var db = new RecoveryDb();
                var records = new CachedDnsSrvClient(db).ResolveAndSortDnsSrv("x.test").Select(r => r.Target + ":" + r.Port).ToList();
                var stored = db.GetSortedDnsSrv("_sipinternaltls._tcp.x.test").Select(r => r.Target + ":" + r.Port).ToList();
                db.Terminate();

                Assert.Equal(new[] { "a.x.test:5062", "b.x.test:5061", "c.x.test:5061" }, records);
                Assert.Equal(records, stored);
            }
        }

        [Fact]
        public void AnswersAreCachedForTheirTtlAndFailuresAreAskedAgain()
        {
            using (var dns = Dns())
            {
                dns.Records["_sipinternaltls._tcp.x.test"] = new[] { Srv(0, 0, 5061, "a.x.test", 1) };
                dns.Records["_sipinternaltls._tcp.down.test"] = null;
                var db = new RecoveryDb();
                var client = new CachedDnsSrvClient(db);

                Assert.Single(client.ResolveAndSortDnsSrv("x.test"));
                Assert.Single(client.ResolveAndSortDnsSrv("x.test"));
                Assert.Equal(1, dns.Queries);
                Thread.Sleep(1100);
                Assert.Single(client.ResolveAndSortDnsSrv("x.test"));
                Assert.Equal(2, dns.Queries);

                Assert.Null(client.ResolveAndSortDnsSrv("down.test"));
                Assert.Null(client.ResolveAndSortDnsSrv("down.test"));
                Assert.Equal(4, dns.Queries);
                db.Terminate();
            }
        }

        [Fact]
        public void AnEmptyAnswerIsCachedAndKeepsTheStoredRecordsForFailover()
        {
            using (var dns = Dns())
            {
                const string name = "_sipinternaltls._tcp.gone.test";
                var db = new RecoveryDb();
                db.ReplaceAllDnsSrv(new[] { new RecoveryDbDnsSrvEntry(name, 0, 0, 5061, "old.gone.test") });
                var client = new CachedDnsSrvClient(db);

                Assert.Empty(client.ResolveAndSortDnsSrv("gone.test"));
                Assert.Empty(client.ResolveAndSortDnsSrv("gone.test"));
                Assert.Equal(1, dns.Queries);
                Assert.Equal(new[] { "old.gone.test" }, db.GetSortedDnsSrv(name).Select(r => r.Target));
                db.Terminate();
            }
        }
}
}
