using System;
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
    }
}
