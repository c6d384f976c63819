using Tordalor.Notifications;
using Xunit;

namespace Tordalor.Tests
{
    public class CallForwardingInfoTests
    {
        [Fact]
        public void RoutingXmlIsReadAndWrittenBackWithWorkHoursInTheFlags()
        {
            const string xml =
                "<routing xmlns=\"http://schemas.microsoft.com/02/2006/sip/routing\" name=\"rtcdefault\" version=\"1\" minSupportedClientVersion=\"4.0.0.0\">" +
                "<preamble>" +
                "<flags name=\"clientflags\" value=\"enablecf forward_immediate work_hours\" />" +
                "<list name=\"forwardto\"><target uri=\"sip:+15551234567@example.com;user=phone\" /></list>" +
                "<list name=\"team\"><target uri=\"sip:bob@example.com\" /></list>" +
                "<wait name=\"total\" seconds=\"30\" />" +
                "</preamble></routing>";

            var info = new CallForwardingInfo(xml);
            Assert.Equal(CallForwardingModes.ForwardToTarget, info.CallForwardingMode);
            Assert.True(info.WorkHoursOnly);
            Assert.Equal("sip:+15551234567@example.com", info.TargetPhoneOrUri);
            Assert.Equal(30, info.WaitTotal);
            Assert.Equal(new[] { "sip:bob@example.com" }, info.GetTeamCallGroup());

            string written = info.Serialize(null);
            Assert.Contains("value=\"enablecf forward_immediate work_hours\"", written);

            var again = new CallForwardingInfo(written);
            Assert.Equal(CallForwardingModes.ForwardToTarget, again.CallForwardingMode);
            Assert.True(again.WorkHoursOnly);
            Assert.Equal(info.TargetPhoneOrUri, again.TargetPhoneOrUri);
            Assert.Equal(new[] { "sip:bob@example.com" }, again.GetTeamCallGroup());

            // work hours without a mode that the flags name is still written back
            var hoursOnly = new CallForwardingInfo(xml.Replace("enablecf forward_immediate work_hours", "work_hours"));
            Assert.Contains("<list name=\"team\">", hoursOnly.Serialize(null));
        }
    }
}
