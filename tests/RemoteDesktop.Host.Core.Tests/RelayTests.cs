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

    [Fact]
    public async Task A_LAN_viewer_during_a_relay_session_is_told_busy_and_its_leaving_keeps_that_session()
    {
        var port = TestPaths.FreeTcpPort();
        await using var relay = RelayServer.Create(["--urls", $"http://127.0.0.1:{port}"]);
        await relay.StartAsync();
        var config = HostConfig.CreateDefault($"ws://127.0.0.1:{port}/ws/host", "rahasia", TestPaths.Ffmpeg) with
        {
            CachedEncoder = "libx264", LocalEnabled = true, LocalPort = TestPaths.FreeTcpPort(),
        };
        await using var runtime = new HostRuntime(config);
        SessionSnapshot? session = null;
        var ready = false;
        runtime.SessionChanged += s => session = s;
        runtime.StatusChanged += m => ready |= m.StartsWith("Siap menerima koneksi. ID", StringComparison.Ordinal);
        using var cts = new CancellationTokenSource();
        _ = runtime.StartAsync(cts.Token);
        await HostRuntimeLanTests.Until(() => ready);
        var relayViewer = HostRuntimeLanTests.View($"ws://127.0.0.1:{port}/ws/viewer?hostId={config.HostId}", 100_000, "rahasia");
        await HostRuntimeLanTests.Until(() => session is { Authenticated: true, Local: false });
        var relaySession = session!.SessionId;

        var lan = await HostRuntimeLanTests.View($"ws://127.0.0.1:{config.LocalPort}/ws/viewer", 5, "rahasia");
        Assert.Equal("busy", Assert.IsType<SessionReject>(lan.Received[^1]).Reason);
        await Task.Delay(500); // the LAN server lets that viewer go
        Assert.Equal(relaySession, session?.SessionId);

        await runtime.DisconnectViewerAsync();
        await relayViewer;
        cts.Cancel();
    }
}
