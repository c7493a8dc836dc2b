using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace RemoteDesktop.Host.Core.Local;

/// <summary>
/// One machine found by a LAN discovery probe.
/// </summary>
public sealed record DiscoveredMachine(string HostId, string Nama, string Alamat, int Port);

/// <summary>
/// Finds peers on the LAN by broadcast: one IPv4 UDP socket per source
/// address, each bound to that address, with all replies collected within one
/// shared timeout window. A search that overlaps an in-flight scan shares
/// that scan's task instead of starting a second broadcast.
/// </summary>
public sealed class DiscoveryProbe
{
    private readonly object _gate = new();
    private readonly string _ownHostId;
    private readonly Func<IReadOnlyList<string>> _sources;
    private readonly IPAddress _target;
    private readonly int _udpPort;
    private readonly TimeSpan _window;

    private Task<IReadOnlyList<DiscoveredMachine>>? _berjalan;

    /// <param name="ownHostId">This client's own stable id, excluded from its own results.</param>
    /// <param name="sources">Current per-adapter source addresses, re-read at each search.</param>
    /// <param name="target">Broadcast target; defaults to the limited broadcast address.</param>
    /// <param name="udpPort">Receiver wire port.</param>
    /// <param name="window">Shared timeout window after broadcast (default 800 ms).</param>
    public DiscoveryProbe(string ownHostId, Func<IReadOnlyList<string>> sources,
        IPAddress? target = null, int udpPort = DiscoveryMessage.UdpPort, TimeSpan? window = null)
    {
        _ownHostId = ownHostId;
        _sources = sources;
        _target = target ?? IPAddress.Broadcast;
        _udpPort = udpPort;
        _window = window ?? TimeSpan.FromMilliseconds(800);
    }

    public Task<IReadOnlyList<DiscoveredMachine>> SearchAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // An overlapping caller gets the running task, so its own token never cancels or
            // limits the shared scan.
            if (_berjalan is { IsCompleted: false })
            {
                return _berjalan;
            }

            _berjalan = CariAsync(ct);
            return _berjalan;
        }
    }

    private async Task<IReadOnlyList<DiscoveredMachine>> CariAsync(CancellationToken ct)
    {
        var terkumpul = new List<(string Alamat, DiscoveryReply Balasan)>();
        var sockets = new List<UdpClient>();
        try
        {
            // TryParse, not Parse: an unusable source entry is simply skipped
            // instead of escaping the probe as an exception.
            foreach (var text in _sources())
            {
                if (!IPAddress.TryParse(text, out var sumber))
                {
                    continue;
                }

                UdpClient socket;
                try
                {
                    // Binding to the adapter's address picks the interface the broadcast leaves
                    // from. Port 0 takes an ephemeral port, and the responder replies to exactly
                    // that endpoint.
                    socket = new UdpClient(new IPEndPoint(sumber, 0)) { EnableBroadcast = true };
                }
                catch (SocketException)
                {
                    continue;
                }

                sockets.Add(socket);
                var kueri = DiscoveryMessage.Query();
                try
                {
                    await socket.SendAsync(kueri, kueri.Length, new IPEndPoint(_target, _udpPort));
                }
                catch (SocketException)
                {
                    // Fire-and-forget probe: a send failure on this adapter
                    // just yields no replies from it.
                }
            }

            // With no usable adapter, return at once instead of waiting out the window.
            if (sockets.Count == 0)
            {
                return Array.Empty<DiscoveredMachine>();
            }

            // The window starts only after every query has been sent, so it is measured from the
            // last broadcast.
            using var jendela = CancellationTokenSource.CreateLinkedTokenSource(ct);
            jendela.CancelAfter(_window);
            // Listeners treat both window expiry and caller cancellation as a normal stop. WhenAll
            // then completes without throwing, and replies gathered so far are still returned.
            await Task.WhenAll(sockets.Select(s => DengarAsync(s, terkumpul, jendela.Token)));
        }
        finally
        {
            foreach (var s in sockets)
            {
                // Sockets are disposed even when a send or listen throws, so no ephemeral port is
                // left bound.
                s.Dispose();
            }
        }

        List<(string Alamat, DiscoveryReply Balasan)> snapshot;
        lock (terkumpul)
        {
            snapshot = terkumpul.ToList();
        }

        return Collect(_ownHostId, snapshot);
    }

    private static async Task DengarAsync(UdpClient socket, List<(string Alamat, DiscoveryReply Balasan)> terkumpul, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            if (DiscoveryMessage.TryParseReply(result.Buffer, out var balasan))
            {
                // All adapters' listeners add to this one list concurrently.
                lock (terkumpul)
                {
                    terkumpul.Add((result.RemoteEndPoint.Address.ToString(), balasan));
                }
            }
        }
    }

    /// <summary>
    /// Dedup by HostId (first reply wins) and exclude our own HostId. Public
    /// and side-effect-free (no socket, no clock) so the collect step can be
    /// tested against canned reply tuples.
    /// </summary>
    public static IReadOnlyList<DiscoveredMachine> Collect(string ownHostId, IEnumerable<(string Alamat, DiscoveryReply Balasan)> replies)
    {
        var terlihat = new HashSet<string>(StringComparer.Ordinal);
        var hasil = new List<DiscoveredMachine>();
        foreach (var (alamat, balasan) in replies)
        {
            // The own-id check runs before the dedup check, so our own reply never takes a slot. A
            // peer answering on two adapters is kept once, with the first address received.
            if (balasan.HostId == ownHostId) continue;
            if (!terlihat.Add(balasan.HostId)) continue;
            hasil.Add(new DiscoveredMachine(balasan.HostId, balasan.Nama, alamat, balasan.Port));
        }
        return hasil;
    }
}
