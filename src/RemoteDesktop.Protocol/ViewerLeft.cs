namespace RemoteDesktop.Protocol
{
    public sealed record ViewerLeft(string SessionId) : SignalingMessage;
}
