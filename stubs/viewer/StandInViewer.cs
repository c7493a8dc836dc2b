// Stand-in for the viewer program (not in this repository). It speaks the signaling protocol on a
// WebSocket (LAN server or relay), answers the offer of the WebRTC stand-in (stubs/SIPSorcery) over
// its TCP socket, answers each authChallenge and failed authResult with the next password, prints
// every message it gets; once accepted it selects the first screen, sends a little input, asks for
// a keyframe and receives video until it has the frames it wants, then leaves.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RemoteDesktop.Protocol;

namespace Viewer;

/// <summary>What a run received: every signaling and control message, and the video it counted.</summary>
public sealed record ViewerOutcome(IReadOnlyList<object> Received, int Frames, int Keyframes, long Bytes);

public sealed partial class StandInViewer(Uri url, IReadOnlyList<string> passwords, int wantedFrames, TextWriter log)
{
    private const byte VideoChannel = 255;

    private readonly List<object> _received = [];
    private readonly CancellationTokenSource _done = new();
    private readonly Dictionary<byte, string> _channels = [];
    private int _nextPassword;
    private AuthChallenge? _challenge;
    private int _frames, _keyframes;
    private long _bytes;

    public async Task<ViewerOutcome> RunAsync()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(url, CancellationToken.None);
        await SendAsync(ws, new ViewerConnect());
        Task peer = Task.CompletedTask;
        try
        {
            while (await ReceiveAsync(ws) is { } message)
            {
                Print(message);
                if (message is SessionReject or SessionError)
                    break;
                if (message is Signal { Payload: var payload } signal
                    && payload.TryGetProperty("type", out var type) && type.GetString() == "offer")
                {
                    var tcp = new TcpClient();
                    await tcp.ConnectAsync(IPAddress.Loopback, OfferPort(payload.GetProperty("sdp").GetString()!));
                    var local = (IPEndPoint)tcp.Client.LocalEndPoint!;
                    await SendAsync(ws, new Signal(signal.SessionId, JsonSerializer.SerializeToElement(new { type = "answer", sdp = "v=0\r\ns=-\r\n" })));
                    await SendAsync(ws, new Signal(signal.SessionId, JsonSerializer.SerializeToElement(new
                    {
                        candidate = $"candidate:1 1 tcp 2130706431 {local.Address.MapToIPv4()} {local.Port} typ host",
                        sdpMid = "0",
                        sdpMLineIndex = 0,
                    })));
                    peer = PeerAsync(tcp);
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException)
        {
        }

        _done.Cancel();
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "viewer pergi", CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The other side went without the close handshake.
        }
        await peer;
        log.WriteLine($"frames={_frames} keyframes={_keyframes} bytes={_bytes}");
        lock (_received)
            return new ViewerOutcome(_received.ToList(), _frames, _keyframes, _bytes);
    }

    private int OfferPort(string sdp)
    {
        foreach (Match m in DataChannelLine().Matches(sdp))
            _channels[byte.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
        return int.Parse(CandidateLine().Match(sdp).Groups[1].Value);
    }

    private async Task PeerAsync(TcpClient tcp)
    {
        using var _ = tcp;
        var stream = tcp.GetStream();
        var header = new byte[5];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, _done.Token);
                var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
                await stream.ReadExactlyAsync(payload, _done.Token);
                if (header[0] == VideoChannel)
                    CountFrame(payload);
                else if (_channels.GetValueOrDefault(header[0]) == "control"
                         && JsonSerializer.Deserialize<ControlMessage>(payload, ProtocolJson.Options) is { } message)
                {
                    Print(message);
                    foreach (var reply in Answer(message))
                        await SendAsync(stream, reply is ControlMessage ? "control" : "input", reply);
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
            // The host closed the peer connection, or we left.
        }
        _done.Cancel();
    }

    private IEnumerable<object> Answer(ControlMessage message)
    {
        switch (message)
        {
            case AuthChallenge challenge:
                _challenge = challenge;
                return NextProof();
            case AuthResult { Ok: false }:
                return NextProof();
            case ScreenList list:
                return
                [
                    new ScreenSelect(list.Screens[0].Id), new PointerMove(0.5, 0.5), new PointerButton(0, true),
                    new PointerButton(0, false), new PointerWheel(0, 120), new KeyInput("KeyA", true),
                    new InputRelease(), new KeyframeRequest(),
                ];
            default:
                return [];
        }
    }

    private IEnumerable<object> NextProof()
    {
        if (_challenge is null || _nextPassword >= passwords.Count)
        {
            _done.Cancel(); // no password left to try
            return [];
        }
        var key = Rfc2898DeriveBytes.Pbkdf2(passwords[_nextPassword++], Convert.FromBase64String(_challenge.SaltBase64),
            _challenge.Iterations, HashAlgorithmName.SHA256, 32);
        return [new AuthProof(Convert.ToBase64String(HMACSHA256.HashData(key, Convert.FromBase64String(_challenge.NonceBase64))))];
    }

    private void CountFrame(byte[] unit)
    {
        _frames++;
        _bytes += unit.Length;
        for (var i = 0; i + 3 < unit.Length; i++)
        {
            if (unit[i] == 0 && unit[i + 1] == 0 && unit[i + 2] == 1 && (unit[i + 3] & 0x1F) == 5)
            {
                _keyframes++;
                break;
            }
        }
        if (_frames >= wantedFrames)
            _done.Cancel();
    }

    private void Print(object message)
    {
        lock (_received)
            _received.Add(message);
        log.WriteLine("< " + JsonSerializer.Serialize(message, message.GetType().BaseType!, ProtocolJson.Options));
    }

    private async Task SendAsync(Stream stream, string label, object message)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType().BaseType!, ProtocolJson.Options);
        var frame = new byte[5 + payload.Length];
        frame[0] = _channels.First(c => c.Value == label).Key;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame, 5);
        await stream.WriteAsync(frame, _done.Token);
    }

    private async Task SendAsync(WebSocket ws, SignalingMessage message) =>
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, ProtocolJson.Options), WebSocketMessageType.Text, true, _done.Token);

    private async Task<SignalingMessage?> ReceiveAsync(WebSocket ws)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(chunk, _done.Token);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            buffer.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonSerializer.Deserialize<SignalingMessage>(buffer.ToArray(), ProtocolJson.Options);
    }

    [GeneratedRegex(@"a=candidate:\S+ \d+ tcp \d+ \S+ (\d+) typ host")]
    private static partial Regex CandidateLine();

    [GeneratedRegex(@"a=x-datachannel:(\d+) (\S+)")]
    private static partial Regex DataChannelLine();
}
