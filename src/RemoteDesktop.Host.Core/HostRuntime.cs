using System.Net.Sockets;
using System.Text.Json;
using RemoteDesktop.Host.Core.Encode;
using RemoteDesktop.Host.Core.Input;
using RemoteDesktop.Host.Core.Local;
using RemoteDesktop.Host.Core.Session;
using RemoteDesktop.Host.Core.Signaling;
using RemoteDesktop.Host.Core.Transport;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core;

/// <summary>Wires relay, session state machine, WebRTC, capture, encode and input together.</summary>
public sealed partial class HostRuntime : IAsyncDisposable
{
    private static readonly TimeSpan AuthCooldownWindow = TimeSpan.FromMinutes(1);

    private readonly HttpClient _http = new();
    private readonly HostConfig _config;
    private readonly MonitorLayout _layout;
    private readonly SendInputInjector _injector;
    private readonly RelayClient _relay;
    private readonly LocalServer _local;
    private readonly DiscoveryProbe _probe;
    private DiscoveryResponder? _responder;
    private bool _bisaDitemukan;
    private bool _sessionIsLocal;
    private readonly AuthCooldown _authCooldown = new(AuthCooldownWindow);
    private readonly object _sessionGate = new();

    // Session-scoped, torn down together when the viewer disconnects.
    private CancellationTokenSource? _sessionCts;
    private WebRtcTransport? _transport;
    private HostSession? _session;
    private IFrameEncoder? _encoder;
    private string? _sessionId;
    private DateTimeOffset _sessionStartedAt;
    private IceCandidateInfo? _peer;
    private bool _sessionAuthenticated;
    private bool _sessionUsedAdminKey;
    private long _sessionEpoch;

    /// Reason carried in the SessionReject the host sends when the user cuts the
    /// session from its own window.
    public const string HostDisconnectReason = "host-disconnected";
    public event Action<string>? StatusChanged;
    public event Action<SessionSnapshot?>? SessionChanged;
    public event Action<int>? AuthAttemptFailed;
    public event Action<SessionStats>? StatsUpdated;
    public event Action<TimeSpan>? CooldownTripped;

    public bool HasActiveSession
    {
        get
        {
            lock (_sessionGate)
            {
                return _sessionId is not null;
            }
        }
    }

    public HostRuntime(HostConfig config) : this(config,
        new RelayClient(new Uri(string.IsNullOrWhiteSpace(config.RelayUrl)
            ? "wss://relay-tidak-dipakai.invalid/ws/host" // never dialled: StartAsync doesn't run the relay without a RelayUrl
            : config.RelayUrl), config.HostId, typeof(HostRuntime).Assembly.GetName().Version!.ToString()))
    { }

    internal HostRuntime(HostConfig config, RelayClient relay)
    {
        _config = config;
        _layout = MonitorLayout.FromSystem();
        _injector = new SendInputInjector(_layout, new Win32NativeInput())
        {
            ActiveMonitorId = _layout.Monitors.First(m => m.Primary).Id
        };

        _relay = relay;
        _relay.ConnectedChanged += ok => StatusChanged?.Invoke(
            ok ? $"Siap menerima koneksi. ID: {config.HostId}"
               : "Terputus dari relay, mencoba menyambung kembali…");
        _relay.ViewerJoined += id => OnViewerJoinedAsync(id, local: false);
        _relay.ViewerLeft += id => EndSession("viewer meninggalkan sesi", id);
        _relay.SignalReceived += (_, payload) => OnSignal(payload);

        if (config.LocalEnabled)
        {
            _probe = new DiscoveryProbe(config.HostId,
                () => LocalAddress.BroadcastSources(LocalAddress.ReadSystemInterfaces()));
            _local = new LocalServer(
                hostId: config.HostId,
                port: config.LocalPort,
                onViewerJoined: id => OnViewerJoinedAsync(id, local: true),
                onSignal: (_, payload) => { OnSignal(payload); return Task.CompletedTask; },
                onViewerLeft: id => { EndSession("viewer meninggalkan sesi", id); return Task.CompletedTask; },
                discover: ct => _probe.SearchAsync(ct),
                mesinIniTerlihat: () => _bisaDitemukan);
        }
    }

    public async Task StartAsync(CancellationToken ct)
    {
        string? adminWarning = AdminKeyState.From(_config.AdminVerifierBase64).Warning;
        if (adminWarning is not null)
            StatusChanged?.Invoke(adminWarning);

        if (_config is { LocalEnabled: true, Discoverable: true })
        {
            var responder = new DiscoveryResponder(_config.HostId, Environment.MachineName, _config.LocalPort,
                new ReplyThrottle(TimeSpan.FromSeconds(5), () => DateTimeOffset.UtcNow));
            try
            {
                responder.Start(ct);
                _responder = responder;
                _bisaDitemukan = true;
            }
            catch (SocketException)
            {
                await responder.DisposeAsync();
                StatusChanged?.Invoke("Port 7788 sudah dipakai program lain, " +
                    "jadi mesin ini tidak akan muncul saat mesin lain mencari.");
            }
        }

        if (_local is not null)
            await _local.StartAsync(ct);

        if (string.IsNullOrWhiteSpace(_config.RelayUrl))
        {
            StatusChanged?.Invoke($"Siap menerima koneksi lokal. ID: {_config.HostId}");
            await Task.Delay(Timeout.Infinite, ct);
            return;
        }

        await _relay.RunAsync(ct);
    }

    private Task SendSignalingAsync(SignalingMessage message, CancellationToken ct)
    {
        bool isLocal;
        lock (_sessionGate)
        {
            isLocal = _sessionIsLocal;
        }
        return SendSignalingAsync(message, isLocal, ct);
    }

    // A viewer that is turned away is answered on its own channel, not the active session's.
    private Task SendSignalingAsync(SignalingMessage message, bool isLocal, CancellationToken ct) =>
        isLocal && _local is not null
            ? _local.SendAsync(message, ct)
            : _relay.SendAsync(message, ct);

    private void EmitSession()
    {
        SessionSnapshot? snapshot;
        long epoch;
        lock (_sessionGate)
        {
            snapshot = _sessionId is null
                ? null
                : new SessionSnapshot(_sessionId, _sessionStartedAt, _peer, _sessionAuthenticated,
                    _sessionIsLocal, _sessionUsedAdminKey);
            epoch = _sessionEpoch;
        }
        EmitIfCurrent(snapshot, epoch);
    }

    private void EmitIfCurrent(SessionSnapshot? snapshot, long epoch)
    {
        if (Volatile.Read(ref _sessionEpoch) != epoch)
            return;
        SessionChanged?.Invoke(snapshot);
    }

    public async Task DisconnectViewerAsync()
    {
        string? sessionId;
        lock (_sessionGate)
        {
            sessionId = _sessionId;
        }
        if (sessionId is null)
            return;

        try
        {
            await SendSignalingAsync(new SessionReject(sessionId, HostDisconnectReason), CancellationToken.None);
        }
        catch (Exception)
        {
            // Best effort: the session is ended locally either way.
        }
        EndSession("diputus dari jendela host");
    }

    private async Task OnViewerJoinedAsync(string sessionId, bool local)
    {
        bool blocked, busy;
        lock (_sessionGate)
        {
            // Checked and claimed together: two viewers joining at once can't both start a session.
            blocked = _authCooldown.IsBlocked;
            busy = _sessionId is not null;
            if (!blocked && !busy)
            {
                _sessionId = sessionId;
                _sessionIsLocal = local;
            }
        }

        if (blocked)
        {
            await SendSignalingAsync(new SessionReject(sessionId, "rate-limited"), local, CancellationToken.None);
            CooldownTripped?.Invoke(AuthCooldownWindow);
            return;
        }

        if (busy)
        {
            await SendSignalingAsync(new SessionReject(sessionId, "busy"), local, CancellationToken.None);
            return;
        }

        try
        {
            _sessionCts = new CancellationTokenSource();
            _sessionStartedAt = DateTimeOffset.Now;
            _peer = null;
            _sessionAuthenticated = false;
            _sessionUsedAdminKey = false;
            lock (_sessionGate)
            {
                _sessionEpoch++;
            }
            StatusChanged?.Invoke("Viewer terhubung, menunggu autentikasi…");
            EmitSession();

            _session = new HostSession(
                Convert.FromBase64String(_config.SaltBase64),
                Convert.FromBase64String(_config.VerifierBase64),
                AdminKeyState.From(_config.AdminVerifierBase64).Verifier,
                _injector,
                _layout);
            _transport = new WebRtcTransport();

            _session.Send += m => _transport!.SendControlAsync(m);
            WireCooldown(_session, _authCooldown);
            _session.AuthAttemptFailed += n => AuthAttemptFailed?.Invoke(n);
            _session.SessionTerminated += reason =>
            {
                if (reason == HostSession.TooManyAttemptsReason)
                    CooldownTripped?.Invoke(AuthCooldownWindow);
            };
            _session.SessionTerminated += reason => EndSession(reason);
            _session.KeyFrameRequested += () => _encoder?.RequestKeyFrame();
            _session.ScreenSelected += id => _encoder?.SetOutputIndex(id);
            _session.Authenticated += () =>
            {
                _sessionAuthenticated = true;
                _sessionUsedAdminKey = _session!.AuthenticatedWithAdminKey;
                EmitSession();
                _transport!.SetSessionActive(true);
                _ = StartStreamingAsync(_sessionCts!.Token);
            };

            _transport.ControlReceived += m => _session!.HandleControl(m);
            _transport.InputReceived += m => _session!.HandleInput(m);
            _transport.LocalIceCandidate += c =>
                SendSignalingAsync(new Signal(sessionId, c), CancellationToken.None);
            _transport.ConnectedChanged += connected =>
            {
                if (!connected)
                    EndSession("koneksi peer terputus");
            };
            _transport.ControlChannelOpened += () => _transport!.SendControlAsync(_session!.Begin());
            _transport.Warning += message => StatusChanged?.Invoke(message);

            var iceServers = await FetchIceServersAsync();
            string offer = await _transport.CreateOfferAsync(iceServers);
            await SendSignalingAsync(
                new Signal(sessionId, JsonSerializer.SerializeToElement(new { type = "offer", sdp = offer })),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            EndSession("gagal memulai sesi: " + ex.Message);
        }
    }

    private async Task StartStreamingAsync(CancellationToken ct)
    {
        string encoderName = _config.CachedEncoder ?? "libx264";
        if (FfmpegCommand.IsSoftwareFallback(encoderName))
        {
            StatusChanged?.Invoke("Tidak ada hardware encoder yang tersedia. Memakai encoder CPU pada resolusi 720p — performa akan terbatas dan pemakaian CPU tinggi.");
        }

        var encoder = new FfmpegSidecarEncoder(new EncoderSettings(
            _config.FfmpegPath, encoderName, _injector.ActiveMonitorId, _config.Fps, _config.BitrateKbps));
        encoder.Faulted += message =>
        {
            StatusChanged?.Invoke("Encoder gagal: " + message);
            _transport?.SendControlAsync(new SessionPaused(message));
        };
        _encoder = encoder;

        var meter = new ThroughputMeter(DateTimeOffset.UtcNow);
        var transport = _transport; // this session's, though the field moves on when it ends
        if (transport is not null)
            transport.FrameSent += meter.Record;

        var monitor = _layout.Monitors.First(m => m.Id == _injector.ActiveMonitorId);
        int sendHeight = FfmpegCommand.IsSoftwareFallback(encoderName)
            ? Math.Min(720, monitor.Height)
            : monitor.Height;
        _ = PumpStatsAsync(encoderName, sendHeight, meter, ct);

        StatusChanged?.Invoke("Streaming berjalan.");
        try
        {
            await foreach (var frame in encoder.ReadFramesAsync(ct))
                transport?.SendFrame(frame);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PumpStatsAsync(string encoder, int sendHeight, ThroughputMeter meter, CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (meter.Sample(DateTimeOffset.UtcNow) is { } sample)
                    StatsUpdated?.Invoke(new SessionStats(encoder, sendHeight, sample.Fps, sample.Mbps));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnSignal(JsonElement payload)
    {
        if (payload.TryGetProperty("sdp", out var sdp))
        {
            try
            {
                _transport?.SetAnswer(sdp.GetString()!);
            }
            catch (InvalidOperationException ex)
            {
                EndSession(ex.Message);
            }
        }
        else if (payload.TryGetProperty("candidate", out var candidate))
        {
            var parsed = IceCandidateIp.TryParse(candidate.GetString());
            var better = IceCandidateIp.Better(_peer, parsed);
            if (!ReferenceEquals(better, _peer))
            {
                _peer = better;
                EmitSession();
            }
            _transport?.AddRemoteIceCandidate(payload);
        }
    }

    internal static void WireCooldown(HostSession session, AuthCooldown cooldown)
    {
        session.SessionTerminated += reason =>
        {
            if (reason == HostSession.TooManyAttemptsReason)
                cooldown.Trip();
        };
    }

    internal static string BuildIceServersUrl(string relayUrl) =>
        relayUrl.Replace("wss://", "https://")
                .Replace("ws://", "http://")
                .Replace("/ws/host", "/api/ice-servers");

    /// <param name="onlySessionId">When given, ends the session only if it is still that one (a viewer turned away leaving ends nothing).</param>
    private void EndSession(string reason, string? onlySessionId = null)
    {
        CancellationTokenSource? cts;
        HostSession? session;
        IFrameEncoder? encoder;
        WebRtcTransport? transport;
        long epoch;
        lock (_sessionGate)
        {
            if (_sessionId is null || (onlySessionId is not null && onlySessionId != _sessionId))
                return;
            cts = _sessionCts;
            session = _session;
            encoder = _encoder;
            transport = _transport;
            _sessionCts = null;
            _session = null;
            _encoder = null;
            _transport = null;
            _sessionId = null;
            _peer = null;
            _sessionAuthenticated = false;
            _sessionUsedAdminKey = false;
            epoch = ++_sessionEpoch;
        }

        StatusChanged?.Invoke("Sesi berakhir: " + reason);
        EmitIfCurrent(null, epoch);
        cts?.Cancel();
        session?.End();
        if (encoder is not null)
            _ = encoder.DisposeAsync();
        transport?.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        EndSession("host dimatikan");
        if (_responder is not null)
            await _responder.DisposeAsync();
        _responder = null;
        if (_local is not null)
            await _local.DisposeAsync();
        await _relay.DisposeAsync();
        _http.Dispose();
    }
}
