namespace RemoteDesktop.Protocol
{
    public sealed record ScreenInfo(int Id, int Width, int Height, bool Primary);
}
