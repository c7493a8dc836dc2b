namespace RemoteDesktop.Protocol
{
    public sealed record HostHello(string HostId, string Version) : SignalingMessage;
}
