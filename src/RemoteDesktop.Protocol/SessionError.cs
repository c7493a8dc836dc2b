namespace RemoteDesktop.Protocol
{
    public sealed record SessionError(string Reason) : SignalingMessage;
}
