namespace RemoteDesktop.Protocol
{
    public sealed record ViewerJoined(string SessionId) : SignalingMessage;
}
