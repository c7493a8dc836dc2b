using System.Text.Json;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Tests;

public class ProtocolJsonTests
{
    [Theory]
    [InlineData("{\"type\":\"hostHello\",\"hostId\":\"1\",\"version\":\"2\"}", typeof(SignalingMessage))]
    [InlineData("{\"type\":\"viewerConnect\"}", typeof(SignalingMessage))]
    [InlineData("{\"type\":\"sessionReject\",\"sessionId\":\"s\",\"reason\":\"busy\"}", typeof(SignalingMessage))]
    [InlineData("{\"type\":\"authResult\",\"ok\":false,\"reason\":\"bad-password\",\"remainingAttempts\":3}", typeof(ControlMessage))]
    [InlineData("{\"type\":\"screenList\",\"screens\":[{\"id\":0,\"width\":1920,\"height\":1080,\"primary\":true}]}", typeof(ControlMessage))]
    [InlineData("{\"type\":\"keyframeRequest\"}", typeof(ControlMessage))]
    [InlineData("{\"type\":\"pointerWheel\",\"deltaX\":0,\"deltaY\":120}", typeof(InputMessage))]
    [InlineData("{\"type\":\"key\",\"code\":\"KeyA\",\"down\":true}", typeof(InputMessage))]
    public void Messages_round_trip_with_their_discriminator(string json, Type baseType)
    {
        var message = JsonSerializer.Deserialize(json, baseType, ProtocolJson.Options);
        Assert.Equal(json, JsonSerializer.Serialize(message, baseType, ProtocolJson.Options));
    }

    [Fact]
    public void Signal_payload_and_late_discriminator_are_read()
    {
        var signal = Assert.IsType<Signal>(JsonSerializer.Deserialize<SignalingMessage>(
            "{\"sessionId\":\"s\",\"payload\":{\"type\":\"answer\",\"sdp\":\"v=0\"},\"type\":\"signal\"}", ProtocolJson.Options));
        Assert.Equal("v=0", signal.Payload.GetProperty("sdp").GetString());
    }
}
