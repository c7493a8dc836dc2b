/*
 * Runs the host side of one WebRTC peer connection for a remote viewer. CreateOfferAsync builds
 * the connection from the configured ICE servers, adds a send-only H264 video track and two
 * ordered data channels, waits up to 4 s for ICE gathering and returns the offer SDP. The viewer's
 * answer then goes to SetAnswer and its candidates to AddRemoteIceCandidate. JSON arriving on the
 * channels becomes ControlReceived and InputReceived events, and local candidates are sent out as
 * JSON. Connection-state changes pass through DecideConnectionStateChange, which together with
 * SetSessionActive decides whether SendFrame sends anything. Flags are volatile so library
 * callbacks and worker threads can read them without locks.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RemoteDesktop.Host.Core.Encode;
using RemoteDesktop.Protocol;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using PortRange = SIPSorcery.Sys.PortRange;

namespace RemoteDesktop.Host.Core.Transport;

public sealed class WebRtcTransport : IAsyncDisposable
{
    /// <summary>
    /// Batas tunggu ICE gathering sebelum offer dibuat; bila lewat, offer tetap dibuat
    /// dengan kandidat yang sudah ditemukan.
    /// </summary>
    private static readonly TimeSpan IceGatheringTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Methods copy this into a local first, so DisposeAsync setting it to null mid-call cannot
    /// cause a null dereference.
    /// </summary>
    private volatile RTCPeerConnection? _pc;
    private RTCDataChannel? _control;
    private RTCDataChannel? _input;
    // ConnectionState sampling di workers (SendFrame) dan callback libsrtp harus lock-free.
    private volatile bool _connected;
    /// <summary>
    /// Once true, no further ConnectedChanged events are raised for this connection.
    /// </summary>
    private volatile bool _terminalReported;
    /// <summary>
    /// Set by the caller; frames go out only while this and _connected are both true.
    /// </summary>
    private volatile bool _sessionActive;

    public event Action<ControlMessage>? ControlReceived;
    public event Action<InputMessage>? InputReceived;
    public event Action<bool>? ConnectedChanged;
    /// <summary>Kandidat ICE lokal untuk dikirim ke viewer via relay (wire-nya JSON camelCase).</summary>
    public event Action<JsonElement>? LocalIceCandidate;
    /// <summary>DataChannel kendali terbuka.</summary>
    public event Action? ControlChannelOpened;
    /// <summary>Peristiwa non-fatal yang perlu diketahui operator/log (ICE gathering timeout, dst.).</summary>
    public event Action<string>? Warning;

    /// <summary>Ukuran (byte) frame yang baru saja dikirim ke track.</summary>
    public event Action<int>? FrameSent;

    /// <summary>
    /// Memastikan baris kandidat ICE selalu berawalan "candidate:" (bentuk standar).
    /// </summary>
    internal static string NormalizeCandidateLine(string candidate)
        => candidate.StartsWith("candidate:", StringComparison.Ordinal)
            ? candidate
            : "candidate:" + candidate;

    /// <summary>Membuat offer SDP (mode non-trickle ICE). STUN/TURN berasal dari runtime config, bukan hardcode.</summary>
    public async Task<string> CreateOfferAsync(IReadOnlyList<IceServerConfig> iceServers)
    {
        var config = new RTCConfiguration
        {
            iceServers = iceServers.Select(s => new RTCIceServer
            {
                urls = string.Join(',', s.Urls),
                username = s.Username,
                credential = s.Credential
            }).ToList()
        };
        var pc = new RTCPeerConnection(config);
        _pc = pc;

        // Running continuations asynchronously keeps the awaiting offer code from running inline
        // on the library's event thread.
        var gatheringComplete = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        pc.onicegatheringstatechange += state =>
        {
            if (state == RTCIceGatheringState.complete)
            {
                gatheringComplete.TrySetResult();
            }
        };
        // Checked after subscribing, so gathering that finished before the handler was attached
        // still completes the wait.
        if (pc.iceGatheringState == RTCIceGatheringState.complete)
        {
            gatheringComplete.TrySetResult();
        }

        // Dynamic payload type 96 with the 90 kHz RTP video clock; packetization-mode=1 allows NAL
        // units to be split across packets.
        var videoFormat = new VideoFormat(
            VideoCodecsEnum.H264, 96, 90000,
            "packetization-mode=1;profile-level-id=42e033;level-asymmetry-allowed=1");

        pc.addTrack(new MediaStreamTrack([videoFormat], MediaStreamStatusEnum.SendOnly));

        // Both channels are created before the offer so they are part of the SDP; ordered delivery
        // keeps control and input messages in sending order.
        _control = await pc.createDataChannel("control", new RTCDataChannelInit { ordered = true });
        _input = await pc.createDataChannel("input", new RTCDataChannelInit { ordered = true });

        _control.onmessage += (_, _, data) => Dispatch<ControlMessage>(data, m => ControlReceived?.Invoke(m));
        _input.onmessage += (_, _, data) => Dispatch<InputMessage>(data, m => InputReceived?.Invoke(m));
        _control.onopen += () => ControlChannelOpened?.Invoke();

        pc.onicecandidate += candidate =>
        {
            // A null candidate carries no address and is not forwarded.
            if (candidate is null)
            {
                return;
            }
            // The anonymous object's lower-case names give the candidate, sdpMid and sdpMLineIndex
            // fields the viewer expects.
            var json = JsonSerializer.SerializeToElement(new
            {
                candidate = NormalizeCandidateLine(candidate.candidate),
                sdpMid = candidate.sdpMid,
                sdpMLineIndex = candidate.sdpMLineIndex
            });
            LocalIceCandidate?.Invoke(json);
        };

        pc.onconnectionstatechange += state =>
        {
            // Example: the first connected state sets Connected and fires true; a later
            // disconnected state clears Connected, marks the terminal state and fires false; a
            // connected state after that fires nothing.
            var decision = DecideConnectionStateChange(_connected, _terminalReported, state);
            _connected = decision.Connected;
            _terminalReported = decision.TerminalReported;
            if (decision.Fire is { } connected)
            {
                ConnectedChanged?.Invoke(connected);
            }
        };

        try
        {
            // WaitAsync throws TimeoutException after 4 s; the offer is then made with whatever
            // candidates exist, since no candidates are sent after it.
            await gatheringComplete.Task.WaitAsync(IceGatheringTimeout);
        }
        catch (TimeoutException)
        {
            Warning?.Invoke($"ICE gathering tidak selesai dalam {IceGatheringTimeout.TotalSeconds:0}s " +
                            "(STUN kemungkinan tidak terjangkau); melanjutkan dengan kandidat yang sudah ditemukan.");
        }

        var offer = pc.createOffer(new RTCOfferOptions());
        await pc.setLocalDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.sdp });
        // Prefers the SDP stored as the local description, falling back to the created offer's
        // text.
        return pc.localDescription?.sdp.ToString() ?? offer.sdp;
    }

    /// <summary>Memasang SDP answer dari viewer. Penolakan dilaporkan sebagai kegagalan negosiasi.</summary>
    public void SetAnswer(string sdp)
    {
        // Only valid after CreateOfferAsync has set _pc.
        var pc = _pc ?? throw new InvalidOperationException("Offer belum dibuat.");
        var res = pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp });
        if (res != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException($"SDP answer dari viewer ditolak: {res}. Sesi tidak dapat dilanjutkan.");
        }
    }

    public void AddRemoteIceCandidate(JsonElement candidate)
    {
        var pc = _pc;
        if (pc is null)
        {
            return;
        }
        // A candidate without a "candidate" field is ignored; a missing sdpMLineIndex becomes 0.
        if (!candidate.TryGetProperty("candidate", out var cand))
        {
            return;
        }
        try
        {
            pc.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = cand.GetString(),
                sdpMid = candidate.TryGetProperty("sdpMid", out var mid) ? mid.GetString() : null,
                sdpMLineIndex = candidate.TryGetProperty("sdpMLineIndex", out var idx) ? idx.GetUInt16() : (ushort)0
            });
        }
        catch (ObjectDisposedException)
        {
            // Koneksi sudah terdispose; kandidat yang datang terlambat diabaikan.
        }
    }

    public void SetSessionActive(bool active) => _sessionActive = active;

    /// <summary>
    /// Kirim frame ke track. Aman dipanggil dari thread mana pun, tidak melempar saat
    /// koneksi belum ada / sudah terdispose (worker biasanya sudah dihentikan sebelum dispose).
    /// </summary>
    public void SendFrame(EncodedFrame frame)
    {
        var pc = _pc;
        // Frames are dropped, not queued, until the connection is up and the session is active.
        if (!CanSendFrame(_connected, _sessionActive) || pc is null)
        {
            return;
        }
        try
        {
            // The duration is in RTP units of the 90 kHz clock above, so a 1/30 s frame is 3000
            // units.
            pc.SendVideo(frame.DurationRtpUnits, frame.AnnexB);
            // Reports the Annex B byte count only after the send call returns without throwing.
            FrameSent?.Invoke(frame.AnnexB.Length);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal static bool CanSendFrame(bool connected, bool sessionActive)
        => connected && sessionActive;

    /// <summary>
    /// Keputusan atas perubahan status koneksi. Terminal dilaporkan tepat satu kali per sesi;
    /// perubahan sesudahnya tidak dilaporkan lagi.
    /// </summary>
    internal readonly record struct ConnectionStateDecision(
        bool Connected,
        bool TerminalReported,
        bool? Fire); // null = jangan lapor; false = putus; true = tersambung

    internal static ConnectionStateDecision DecideConnectionStateChange(
        bool connected,
        bool terminalReported,
        RTCPeerConnectionState state)
    {
        // After a terminal report the state is frozen and nothing more is fired.
        if (terminalReported)
        {
            return new ConnectionStateDecision(connected, terminalReported, null);
        }
        if (state == RTCPeerConnectionState.connected)
        {
            // Pertama kali tersambung = sesi hidup (gate SendFrame).
            return connected
                ? new ConnectionStateDecision(connected, terminalReported, null)
                : new ConnectionStateDecision(true, terminalReported, true);
        }
        // After a connection, any state other than connected counts as terminal, disconnected
        // included; before one, only closed or failed do, so new or connecting fire nothing.
        if (connected || state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
        {
            return new ConnectionStateDecision(false, true, false);
        }
        return new ConnectionStateDecision(connected, terminalReported, null);
    }

    public Task SendControlAsync(ControlMessage message)
    {
        var dc = _control;
        // Messages sent before the channel opens are dropped with a warning, not held for later.
        if (dc is null || !dc.IsOpened)
        {
            Warning?.Invoke($"Pesan kontrol {message.GetType().Name} dibuang: data channel belum terbuka.");
            return Task.CompletedTask;
        }
        dc.send(JsonSerializer.Serialize(message, ProtocolJson.Options));
        return Task.CompletedTask;
    }

    private static void Dispatch<T>(byte[] data, Action<T> handler) where T : class
    {
        try
        {
            // Bytes are decoded as UTF-8 text before parsing; a JSON null becomes a null message
            // and is skipped.
            var msg = JsonSerializer.Deserialize<T>(System.Text.Encoding.UTF8.GetString(data), ProtocolJson.Options);
            if (msg is not null)
            {
                handler(msg);
            }
        }
        catch (JsonException)
        {
            // Frame masuk dari peer; malformed JSON dilewati daripada menjatuhkan sesi.
        }
    }

    public ValueTask DisposeAsync()
    {
        // Closing and then clearing _pc makes later SendFrame, SetAnswer and AddRemoteIceCandidate
        // calls see no connection.
        _pc?.Close("host closing session");
        _pc = null;
        return ValueTask.CompletedTask;
    }
}
