using System;
using System.Linq;
using Tordalor.HttpApi;
using Tordalor.Utils;
using Xunit;

namespace Tordalor.Tests
{
    public class SipHelperTests
    {
        [Fact]
        public void PAssertedIdentityGivesDisplayNameSipAndTelUriInEitherOrder()
        {
            var full = new PAssertedParser("\"Front \\\"Desk\\\"\" <sip:1001@x.test;user=phone> <tel:+12001111111>");
            Assert.Equal("Front \"Desk\"", full.DisplayName);
            Assert.Equal("sip:1001@x.test;user=phone", full.SipUri);
            Assert.Equal("tel:+12001111111", full.TelUri);

            var swapped = new PAssertedParser("<tel:+12001111111>,<sip:1001@x.test>");
            Assert.Null(swapped.DisplayName);
            Assert.Equal("sip:1001@x.test", swapped.SipUri);
            Assert.Equal("tel:+12001111111", swapped.TelUri);

            var telOnly = new PAssertedParser("<TEL:+1200>");
            Assert.Null(telOnly.SipUri);
            Assert.Equal("TEL:+1200", telOnly.TelUri);
        }

        [Fact]
        public void AnUnclosedOrMissingUriIsInvalid()
        {
            foreach (string header in new[] { "<sip:1001@x.test", "\"Front Desk\"", "<sip:1001@x.test> <tel:+1200", "<sip>" })
                Assert.Throws<Exception>(() => new PAssertedParser(header));
        }
    
        [Fact]
        public void CallErrorCountersAreNamedFromTheSipCodeTable()
        {
            SipCodesDict.Init();
            var counters = new CallCounters();
            foreach (int code in new[] { 486, 404, 486, 499, 0, 700 })
                counters.SafeIncErrCodeCnt(code);

            Assert.Equal(new[] { "404 NotFound 1", "486 BusyHere 2", "499  1" },
                counters.ErrorCounters.Select(c => c.ErrCode + " " + c.Description + " " + c.ErrCount));
        }
}
}
