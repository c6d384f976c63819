using Microsoft.Rtc.Signaling;
using Tordalor.Utils;
using Xunit;

namespace Tordalor.Tests
{
    public class TordalorHeadersTests
    {
        [Fact]
        public void TordalorHeadersAreCollectedByPrefixAndMarkADirectMediaCall()
        {
            var headers = new[]
            {
                new SignalingHeader("X-TORDALOR-DIRECT-MEDIA", "TRUE"),
                new SignalingHeader("X-TORDALOR-DIRECT-MEDIA", "false"),
                new SignalingHeader("x-tordalor-corrid", "1-1"),
                new SignalingHeader("ms-edge-proxy-message-trust", "ms-source-type=AuthorizedServer"),
                new SignalingHeader("Via", "SIP/2.0/TLS 127.0.0.1:5061"),
            };
            var found = TordalorHeaders.GetTordalorHeaders(headers);

            Assert.Equal(new[] { "X-TORDALOR-DIRECT-MEDIA", "ms-edge-proxy-message-trust" }, found.Keys);
            Assert.True(TordalorHeaders.IsDirectMediaCall(found));
            Assert.True(TordalorHeaders.IsDirectMediaCall(headers));
            Assert.False(TordalorHeaders.IsDirectMediaCall(new[] { new SignalingHeader("x-tordalor-direct-media", "yes") }));
            Assert.Empty(TordalorHeaders.GetTordalorHeaders(null));
            Assert.Empty(TordalorHeaders.GetTordalorHeaders(new[] { headers[2] }));
        }
    }
}
