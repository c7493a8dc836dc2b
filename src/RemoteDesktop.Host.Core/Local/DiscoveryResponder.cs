/*
 * Answers discovery queries on one IPv4 socket bound to the discovery port on every local address.
 * Start binds the socket and launches LoopAsync. The loop receives datagrams, drops anything
 * IsQuery rejects, asks the throttle to admit the sender's address, and sends a Reply with the
 * host id, name and TCP port back to the sender's endpoint. DisposeAsync cancels the loop, closes
 * the socket so a pending receive ends, waits for the loop, then clears the fields.
 */
using System.Net;
using System.Net.Sockets;

namespace RemoteDesktop.Host.Core.Local;

/// <summary>
/// Binds the discovery UDP port on 0.0.0.0 and answers well-formed queries
/// with this host's identity. Replies are limited per source address through
/// a <see cref="ReplyThrottle"/>.
/// </summary>
public sealed class DiscoveryResponder : IAsyncDisposable
{
    private readonly string _hostId;
    private readonly string _nama;
    private readonly int _tcpPort;
    private readonly ReplyThrottle _throttle;
    private readonly int _udpPort;

    private UdpClient? _socket;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public DiscoveryResponder(string hostId, string nama, int tcpPort, ReplyThrottle throttle, int udpPort = DiscoveryMessage.UdpPort)
    {
        _hostId = hostId;
        _nama = nama;
        _tcpPort = tcpPort;
        _throttle = throttle;
        _udpPort = udpPort;
    }

    public void Start(CancellationToken ct)
    {
        var socket = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            // If the bind fails, for example because the port is in use, the socket is disposed
            // and the exception propagates with no fields set, so a later DisposeAsync does
            // nothing.
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, _udpPort));
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        // The linked source lets either the caller's token or DisposeAsync stop the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = LoopAsync(socket, _cts.Token);
    }

    private async Task LoopAsync(UdpClient socket, CancellationToken ct)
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

            if (!DiscoveryMessage.IsQuery(result.Buffer))
            {
                // Malformed / non-discovery packet: ignored silently.
                continue;
            }

            var source = result.RemoteEndPoint.Address.ToString();
            // The throttle key is the address alone, without the port, so queries from several
            // ports of one machine share one budget.
            if (!_throttle.TryAllow(source)) continue;

            // The advertised port is the TCP session port, not the UDP discovery port.
            var balasan = DiscoveryMessage.Reply(_hostId, _nama, _tcpPort);
            try
            {
                await socket.SendAsync(balasan, balasan.Length, result.RemoteEndPoint);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { break; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_cts is not null)
        {
            await _cts.CancelAsync();
        }

        // Closing the socket after cancelling makes a blocked receive throw
        // ObjectDisposedException, which the loop treats as exit.
        _socket?.Dispose();

        if (_loop is not null)
        {
            try
            {
                await _loop;
            }
            catch (OperationCanceledException) { }
        }

        _cts?.Dispose();
        // Clearing the fields makes a repeated DisposeAsync call a no-op.
        _socket = null;
        _cts = null;
        _loop = null;
    }
}
