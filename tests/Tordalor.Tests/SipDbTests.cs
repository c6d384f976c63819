using System;
using System.Linq;
using Tordalor.Blf;
using Tordalor.PresenceApi;
using Xunit;

namespace Tordalor.Tests
{
    [Collection("current directory")]
    public class SipDbTests : DbFolder
    {
        private const string Registration = "fs_registration.s3db";

        [Fact]
        public void EachDatabaseIsCreatedWithItsTablesAndVersionAndKeepsItsRowsOnReopen()
        {
            var expiry = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            new SipRegisterDB().AddUser(new DbUserData(false, "sip:ann@x.test", "sip:1001@fs.test", "sip:1001@10.0.0.5:5060", expiry, "10.0.0.5", 5060, "phone/1.0", true, false, "X-A: 1"));
            new SipSubscribeDB();
            new SipPR_UserDataDB();
            new SipPR_TargetDataDB();

            Assert.Equal(9, Version(Registration));
            Assert.Equal(new[] { "contact", "ocs_sip_uri", "fs_sip_uri", "expiry", "ip_addr", "port", "user_agent", "is_locked", "is_bypass_media", "custom_headers", "spare" }, Columns(Registration, "registration"));
            Assert.Equal(4, Version("fs_subscription.s3db"));
            Assert.Equal(new[] { "raw_target", "fs_user", "expiry", "resolved_uri", "owner_uri", "spare" }, Columns("fs_subscription.s3db", "subscription"));
            Assert.Equal(3, Version("papi_user_data_registration.s3db"));
            Assert.Equal(new[] { "user", "server", "expiry", "provide_IM", "spare" }, Columns("papi_user_data_registration.s3db", "registration"));
            Assert.Equal(1, Version("papi_target_data_subscription.s3db"));
            Assert.Equal(new[] { "target", "server", "expiry", "spare" }, Columns("papi_target_data_subscription.s3db", "subscription"));

            var user = new SipRegisterDB().GetUsers().Single();
            Assert.Equal("sip:1001@10.0.0.5:5060", user.Contact);
            Assert.Equal(expiry, user.ExpiryUtc);
            Assert.True(user.IsLocked);
            Assert.Equal("X-A: 1", user.CustomHeaders);
        }

        [Fact]
        public void ARegistrationFileFrom6To8IsUpgradedAndAnOlderOrNewerOneIsRebuilt()
        {
            Sql(Registration, "CREATE TABLE version (ver INTEGER PRIMARY KEY); INSERT INTO version (ver) VALUES(6);"
                + "CREATE TABLE registration (contact VARCHAR(256) UNIQUE NOT NULL PRIMARY KEY, ocs_sip_uri VARCHAR(200) NOT NULL, fs_sip_uri VARCHAR(200) NOT NULL, expiry INTEGER NOT NULL, ip_addr VARCHAR[64], port INTEGER NOT NULL, user_agent VARCHAR[128], spare VARCHAR(200));"
                + "INSERT INTO registration (contact, ocs_sip_uri, fs_sip_uri, expiry, port) VALUES(@p0, @p1, @p2, @p3, 5060);",
                "sip:1001@10.0.0.5", "sip:ann@x.test", "sip:1001@fs.test", DateTime.UtcNow.Ticks);

            var user = new SipRegisterDB().GetUsers().Single();
            Assert.Equal(9, Version(Registration));
            Assert.Equal("sip:ann@x.test", user.OcsSipUri);
            Assert.False(user.IsLocked);
            Assert.Null(user.CustomHeaders);

            foreach (int version in new[] { 5, 10 })
            {
                Sql(Registration, "UPDATE version SET ver=@p0", version);
                Assert.Empty(new SipRegisterDB().GetUsers());
                Assert.Equal(9, Version(Registration));
                new SipRegisterDB().AddUser(new DbUserData(false, "sip:ann@x.test", "sip:1001@fs.test", "sip:1001@10.0.0.5", DateTime.UtcNow, "10.0.0.5", 5060, null, false, false, null));
            }
        }

        [Fact]
        public void TheOtherDatabasesKeepAFileOfAnotherVersion()
        {
            new SipSubscribeDB();
            new SipPR_UserDataDB();
            new SipPR_TargetDataDB();
            long expiry = DateTime.UtcNow.AddHours(1).Ticks;
            Sql("fs_subscription.s3db", "INSERT INTO subscription (raw_target, fs_user, expiry, owner_uri) VALUES(@p0, @p1, @p2, @p3); UPDATE version SET ver=3", "sip:bob@x.test", "1001", expiry, "sip:ann@x.test");
            Sql("papi_user_data_registration.s3db", "INSERT INTO registration (user, server, expiry, provide_IM) VALUES(@p0, @p1, @p2, 0); UPDATE version SET ver=4", "sip:ann@x.test", "http://127.0.0.1/", expiry);
            Sql("papi_target_data_subscription.s3db", "INSERT INTO subscription (target, server, expiry) VALUES(@p0, @p1, @p2); UPDATE version SET ver=2", "sip:bob@x.test", "http://127.0.0.1/", expiry);

            Assert.Single(new SipSubscribeDB().GetSubscriptions());
            Assert.Single(new SipPR_UserDataDB().GetUsers());
            Assert.Single(new SipPR_TargetDataDB().GetSubscriptions());
            Assert.Equal(3, Version("fs_subscription.s3db"));
            Assert.Equal(4, Version("papi_user_data_registration.s3db"));
            Assert.Equal(2, Version("papi_target_data_subscription.s3db"));
        }
    }
}
