namespace RemoteDesktop.Protocol
{
    public sealed record ScreenSelect(int Id) : ControlMessage;
}
