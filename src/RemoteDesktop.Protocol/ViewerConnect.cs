namespace RemoteDesktop.Protocol
{
    public sealed record ViewerConnect() : SignalingMessage;
}
