using System;
using aldebex;
using Xunit;

namespace aldebex.Tests
{
    public class ActivationTests
    {
        static Activation Configured()
        {
            var activation = new Activation();
            activation.ConfigActivationSettings("127.0.0.1", 443, 1);
            return activation;
        }

        [Fact]
        public void NoLicenseIsFoundWithoutADongle()
        {
            Activation activation = Configured();
            Assert.Equal(-1, activation.GetLicense());
            Assert.Equal("", activation.LicenseString);
            Assert.NotEqual(0, activation.Login());
            Assert.Equal(-1, activation.Logout());
        }

        [Fact]
        public void ActivateByKeyEndsInTheWrappersRefusal()
        {
            // the wrapper's own init status comes back, before any C2V is read or V2C applied
            Assert.Equal(1, Configured().Activate("ABCDE-12345-FGHIJ"));
        }

        [Fact]
        public void CreateV2CIsRefusedAndGivesNoV2C()
        {
            string v2c = "unchanged";
            Assert.NotEqual(0, Configured().createV2C("<hasp_info/>", "ABCDE-12345", ref v2c));
            Assert.Equal("unchanged", v2c);
        }
    }
}
