namespace RemoteDesktop.Protocol
{
    public sealed record SessionReady(string SessionId) : SignalingMessage;
}
