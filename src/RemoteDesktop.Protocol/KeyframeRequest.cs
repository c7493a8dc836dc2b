namespace RemoteDesktop.Protocol
{
    public sealed record KeyframeRequest() : ControlMessage;
}
