using System;
using System.Linq;
using TordalorLicense;
using Xunit;

namespace TordalorLicense.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void EveryKeyCallIsRefusedWithTheStatusNamed()
        {
            var license = new License();
            Assert.Equal("HASP login failed: HaspNotFound", Assert.Throws<TordalorLicenseException>(() => license.Login()).Message);
            Assert.Throws<TordalorLicenseException>(() => license.ReLogin());
            Assert.Contains("HaspNotFound", Assert.Throws<TordalorLicenseException>(() => license.GetLicenseXml()).Message);
            Assert.Throws<TordalorLicenseException>(() => license.GetLicenseSessionKeyInfo());

            // without a session there is nothing to close
            license.Logout();
            license.CleanLicense();
        }

        [Fact]
        public void LicenseInfoReadsEachLicenseParam()
        {
            var info = new TordalorLicenseInfo("<license><licenseParams>" +
                "<licenseParam name=\"maxUsers\" description=\"Maximum users\" value=\"25\" />" +
                "<licenseParam name=\"expire\" value=\"2030-01-01\" /></licenseParams></license>");

            Assert.Equal(new[] { "maxUsers|Maximum users|25", "expire||2030-01-01" },
                info.LicenseParams.Select(p => p.Name + "|" + p.Description + "|" + p.Value));
        }
    }
}
