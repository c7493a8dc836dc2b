namespace RemoteDesktop.Protocol
{
    public sealed record KeyInput(string Code, bool Down) : InputMessage;
}
