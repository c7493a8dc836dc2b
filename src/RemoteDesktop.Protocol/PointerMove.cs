namespace RemoteDesktop.Protocol
{
    public sealed record PointerMove(double X, double Y) : InputMessage;
}
