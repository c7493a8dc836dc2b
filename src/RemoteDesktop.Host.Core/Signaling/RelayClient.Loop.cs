using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Signaling;

public sealed partial class RelayClient
{
    /// <summary>
    /// Sambung ke relay, kirim hostHello, lalu terima pesan sampai putus; setelah putus atau gagal,
    /// coba lagi dengan jeda <see cref="Backoff"/> sampai dihentikan.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopCts.Token);
        var token = linked.Token;
        var failures = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                _socket = await _connect(_relayUri, token);
                await SendAsync(new HostHello(_hostId, _version), token);
                failures = 0;
                ConnectedChanged?.Invoke(true);
                await ReceiveLoopAsync(token);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // Relay tak terjangkau, sambungan putus, atau pesan rusak: sambung ulang di bawah.
            }
            catch (OperationCanceledException)
            {
            }

            await CloseSocketAsync();
            if (token.IsCancellationRequested)
                break;
            ConnectedChanged?.Invoke(false);
            try
            {
                await Task.Delay(Backoff[Math.Min(failures++, Backoff.Length - 1)], token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
