namespace RemoteDesktop.Protocol
{
    public sealed record PointerButton(int Button, bool Down) : InputMessage;
}
