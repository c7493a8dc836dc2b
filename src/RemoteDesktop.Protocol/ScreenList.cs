namespace RemoteDesktop.Protocol
{
    public sealed record ScreenList(IReadOnlyList<ScreenInfo> Screens) : ControlMessage;
}
