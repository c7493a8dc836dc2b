using System.Text.Json;

namespace RemoteDesktop.Protocol
{
    public sealed record Signal(string SessionId, JsonElement Payload) : SignalingMessage;
}
