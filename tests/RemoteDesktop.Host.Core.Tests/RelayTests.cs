using Relay;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Tests;

public class RelayTests
{
    [Fact]
    public async Task Viewer_authenticates_through_the_relay_and_the_host_reconnects_after_a_drop()
    {
        var port = TestPaths.FreeTcpPort();
        string[] urls = ["--urls", $"http://127.0.0.1:{port}"];
        var relay = RelayServer.Create(urls);
        await relay.StartAsync();
        var config = HostConfig.CreateDefault($"ws://127.0.0.1:{port}/ws/host", "rahasia", TestPaths.Ffmpeg) with { CachedEncoder = "libx264" };
        var status = new List<string>();
        int Count(string prefix)
        {
            lock (status)
                return status.Count(s => s.StartsWith(prefix, StringComparison.Ordinal));
        }
        await using var runtime = new HostRuntime(config);
        runtime.StatusChanged += m => { lock (status) status.Add(m); };
        using var cts = new CancellationTokenSource();
        _ = runtime.StartAsync(cts.Token);
        await HostRuntimeLanTests.Until(() => Count("Siap menerima koneksi. ID: " + config.HostId) == 1);

        var outcome = await HostRuntimeLanTests.View($"ws://127.0.0.1:{port}/ws/viewer?hostId={config.HostId}", 3, "rahasia");
        Assert.Contains(new AuthResult(true, null), outcome.Received);
        Assert.True(outcome.Keyframes >= 1);
        Assert.Equal(0, Count("Tidak bisa mengambil daftar server ICE"));

        await relay.DisposeAsync();
        await HostRuntimeLanTests.Until(() => Count("Terputus dari relay") > 0);
        await using var restarted = RelayServer.Create(urls);
        await restarted.StartAsync();
        await HostRuntimeLanTests.Until(() => Count("Siap menerima koneksi") == 2);
        cts.Cancel();
    }
}
