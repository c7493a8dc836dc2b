namespace RemoteDesktop.Protocol
{
    public sealed record SessionReject(string SessionId, string Reason) : SignalingMessage;
}
