namespace RemoteDesktop.Protocol
{
    public sealed record SessionPaused(string Reason) : ControlMessage;
}
