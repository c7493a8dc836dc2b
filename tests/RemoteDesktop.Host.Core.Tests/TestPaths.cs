using System.Net;
using System.Net.Sockets;

namespace RemoteDesktop.Host.Core.Tests;

internal static class TestPaths
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Ffmpeg = Path.Combine(Root, "stubs", "ffmpeg", "ffmpeg");

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "RemoteDesktop.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
