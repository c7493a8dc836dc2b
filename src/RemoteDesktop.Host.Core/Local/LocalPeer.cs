using System.Net.WebSockets;
using System.Text.Json;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Local;

/// <summary>Satu viewer LAN di WebSocket: pesan signaling masuk dan keluar.</summary>
public sealed class LocalPeer(WebSocket socket) : IDisposable
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>Pesan berikutnya; null bila soket ditutup. Pesan yang tak terbaca dilewati.</summary>
    public async Task<SignalingMessage?> ReceiveAsync(CancellationToken ct)
    {
        var chunk = new byte[16 * 1024];
        while (true)
        {
            using var buffer = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(chunk, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                buffer.Write(chunk, 0, result.Count);
            } while (!result.EndOfMessage);

            try
            {
                return JsonSerializer.Deserialize<SignalingMessage>(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), ProtocolJson.Options);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException)
            {
            }
        }
    }

    public async Task SendAsync(SignalingMessage message, CancellationToken ct)
    {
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

    public void Dispose() => _sendLock.Dispose();
}
