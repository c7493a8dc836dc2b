using RemoteDesktop.Protocol;
using Viewer;

namespace RemoteDesktop.Host.Core.Tests;

/// <summary>HostRuntime as the program joins it, with viewers over the LAN server.</summary>
public class HostRuntimeLanTests : IAsyncLifetime
{
    private readonly HostConfig _config = HostConfig.CreateDefault("", "rahasia", TestPaths.Ffmpeg) with
    {
        LocalEnabled = true, LocalPort = TestPaths.FreeTcpPort(), CachedEncoder = "libx264",
    };
    private readonly CancellationTokenSource _cts = new();
    private readonly List<string> _status = [];
    private HostRuntime _runtime = null!;
    private SessionSnapshot? _session;

    public async Task InitializeAsync()
    {
        _runtime = new HostRuntime(_config);
        _runtime.StatusChanged += m => { lock (_status) _status.Add(m); };
        _runtime.SessionChanged += s => _session = s;
        _ = _runtime.StartAsync(_cts.Token);
        await Until(() => HasStatus("Siap menerima koneksi lokal"));
    }

    public async Task DisposeAsync()
    {
        _cts.Cancel();
        await _runtime.DisposeAsync();
    }

    internal static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    private bool HasStatus(string prefix)
    {
        lock (_status)
            return _status.Any(s => s.StartsWith(prefix, StringComparison.Ordinal));
    }

    internal static Task<ViewerOutcome> View(string url, int frames, params string[] passwords) =>
        new StandInViewer(new Uri(url), passwords, frames, TextWriter.Null).RunAsync().WaitAsync(TimeSpan.FromSeconds(60));

    private Task<ViewerOutcome> View(int frames, params string[] passwords) =>
        View($"ws://127.0.0.1:{_config.LocalPort}/ws/viewer", frames, passwords);

    [Fact]
    public async Task Viewer_authenticates_gets_screens_and_video_and_leaving_ends_the_session()
    {
        var outcome = await View(5, "rahasia");

        Assert.Contains(new AuthResult(true, null), outcome.Received);
        Assert.Equal([new ScreenInfo(0, 1920, 1080, true)], outcome.Received.OfType<ScreenList>().Single().Screens);
        Assert.True(outcome.Frames >= 5 && outcome.Keyframes >= 1);
        await Until(() => _session is null && HasStatus("Sesi berakhir"));
    }

    [Fact]
    public async Task Wrong_passwords_count_down_and_the_lockout_rejects_the_next_viewer()
    {
        var outcome = await View(5, "a", "b", "c", "d", "e");
        Assert.Equal([4, 3, 2, 1, 0], outcome.Received.OfType<AuthResult>().Select(r => r.RemainingAttempts));
        await Until(() => _session is null && HasStatus("Sesi berakhir: too-many-attempts"));
        await Task.Delay(500); // the LAN server lets the first viewer go

        var next = await View(5, "rahasia");
        Assert.Equal("rate-limited", Assert.IsType<SessionReject>(next.Received[^1]).Reason);
        Assert.Equal(0, next.Frames);
    }

    [Fact]
    public async Task Host_disconnect_tells_the_viewer_and_ends_the_session()
    {
        var viewer = View(100_000, "rahasia");
        await Until(() => _session is { Authenticated: true });
        await _runtime.DisconnectViewerAsync();

        var outcome = await viewer;
        Assert.Equal(HostRuntime.HostDisconnectReason, Assert.IsType<SessionReject>(outcome.Received[^1]).Reason);
        Assert.Null(_session);
        Assert.True(HasStatus("Sesi berakhir: diputus dari jendela host"));
    }
}
