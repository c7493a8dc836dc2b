/*
 * Keeps one outbound WebSocket to the relay, turns incoming JSON signaling messages into events
 * keyed by session id, and sends outgoing messages over the same socket. The connection comes from
 * a replaceable connect delegate, which defaults to a ClientWebSocket. RunAsync starts the run
 * loop and keeps its task, so DisposeAsync can cancel it, abort the socket and wait for the loop
 * to end. The current socket sits in _socket, which the receive loop reads, SendAsync snapshots
 * and CloseSocketAsync clears.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Signaling;

/// <summary>
/// Koneksi keluar ke relay VPS. Host tidak pernah membuka inbound port untuk signaling;
/// relay menahan state, host hanya membalas per sessionId. Reconnect dengan backoff.
/// </summary>
public sealed partial class RelayClient : IAsyncDisposable
{
    /// <summary>Jeda antar percobaan reconnect.</summary>
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30)
    ];

    private readonly Uri _relayUri;
    private readonly string _hostId;
    private readonly string _version;
    private readonly Func<Uri, CancellationToken, Task<WebSocket>> _connect;
    /// <summary>
    /// A WebSocket allows only one send in flight at a time, so concurrent SendAsync callers queue
    /// here.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _stopCts = new();
    private Task? _runTask;
    private WebSocket? _socket;
    /// <summary>
    /// 0 until the first DisposeAsync, which swaps it to 1 atomically so teardown runs once.
    /// </summary>
    private int _disposed;

    /// <summary>Viewer muncul di relay — host bertindak sebagai offerer.</summary>
    public event Action<string>? ViewerJoined;
    /// <summary>Viewer meninggalkan relay.</summary>
    public event Action<string>? ViewerLeft;
    public event Action<string, JsonElement>? SignalReceived;
    public event Action<bool>? ConnectedChanged;

    public RelayClient(Uri relayUri, string hostId, string version,
        Func<Uri, CancellationToken, Task<WebSocket>>? connect = null)
    {
        _relayUri = relayUri;
        _hostId = hostId;
        _version = version;
        _connect = connect ?? DefaultConnectAsync;
    }

    private static async Task<WebSocket> DefaultConnectAsync(Uri uri, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(uri, ct);
        return socket;
    }

    public Task RunAsync(CancellationToken ct)
    {
        var task = RunLoopAsync(ct);
        // Stored so DisposeAsync can wait for the loop after aborting the socket.
        _runTask = task;
        return task;
    }

    private async Task CloseSocketAsync()
    {
        // The field is cleared before closing, so SendAsync and the receive loop see null and stop
        // using this socket.
        var socket = _socket;
        _socket = null;
        if (socket is null)
        {
            return;
        }
        // Only an open socket gets a close handshake; a failure there is ignored, and the socket
        // is disposed either way.
        if (socket.State == WebSocketState.Open)
        {
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
        }
        socket.Dispose();
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // The 16 KiB chunk is reused for every read; a larger message is put together in the
        // stream until EndOfMessage, so a 40 KiB message arrives as reads of 16, 16 and 8 KiB.
        var chunk = new byte[16 * 1024];
        while (_socket is { State: WebSocketState.Open } && !ct.IsCancellationRequested)
        {
            using var buffer = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(chunk, ct);
                // A Close frame ends the loop and drops any partly received message.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                buffer.Write(chunk, 0, result.Count);
            } while (!result.EndOfMessage);

            // GetBuffer returns the stream's whole backing array, which can be longer than the
            // data, so only the first Length bytes are parsed.
            var message = JsonSerializer.Deserialize<SignalingMessage>(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), ProtocolJson.Options);
            switch (message)
            {
                case ViewerJoined joined:
                    ViewerJoined?.Invoke(joined.SessionId);
                    break;
                case ViewerLeft left:
                    ViewerLeft?.Invoke(left.SessionId);
                    break;
                // Signals without a session id are dropped, and any other message type is ignored.
                case Signal { SessionId: not null } signal:
                    SignalReceived?.Invoke(signal.SessionId, signal.Payload);
                    break;
            }
        }
    }

    public async Task SendAsync(SignalingMessage message, CancellationToken ct)
    {
        var socket = _socket;
        // With no open socket the message is dropped without an error.
        if (socket is null || socket.State != WebSocketState.Open)
        {
            return;
        }
        // Serializing before taking the lock keeps the lock held only for the send itself.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, ProtocolJson.Options);
        await _sendLock.WaitAsync(ct);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _stopCts.Cancel();
        // Aborting makes a pending ReceiveAsync fail, so the run task can finish instead of
        // waiting for the relay.
        _socket?.Abort();
        if (_runTask is not null)
        {
            await _runTask;
        }
        // Disposed only after the run task has ended, since the loop may still check the token
        // until then.
        _stopCts.Dispose();
    }
}
