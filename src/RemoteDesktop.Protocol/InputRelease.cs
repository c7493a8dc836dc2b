namespace RemoteDesktop.Protocol
{
    public sealed record InputRelease() : ControlMessage;
}
