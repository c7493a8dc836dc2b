namespace RemoteDesktop.Protocol
{
    public sealed record PointerWheel(int DeltaX, int DeltaY) : InputMessage;
}
