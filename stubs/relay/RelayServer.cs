// Stand-in for the relay server (not in this repository). Hosts connect out to /ws/host and say
// hostHello; viewers connect to /ws/viewer?hostId=ID and say viewerConnect. The relay gives each
// viewer a session id, tells the host (viewerJoined / viewerLeft), forwards signal both ways by
// session id, and passes the host's sessionReject to the viewer and closes it.
// /api/ice-servers answers the servers given with --ice-server URL (none: []).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using RemoteDesktop.Host.Core.Local;
using RemoteDesktop.Protocol;

namespace Relay;

public static class RelayServer
{
    private sealed record Session(WebSocket Socket, LocalPeer Viewer, LocalPeer Host);

    public static WebApplication Create(string[] args)
    {
        var iceServers = args.Where((_, i) => i > 0 && args[i - 1] == "--ice-server").Select(url => new { urls = new[] { url } }).ToArray();
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1)); // a stopped relay drops its hosts
        var app = builder.Build();
        app.UseWebSockets();
        var hosts = new ConcurrentDictionary<string, LocalPeer>();
        var sessions = new ConcurrentDictionary<string, Session>();

        app.MapGet("/api/ice-servers", () => Results.Json(iceServers));

        app.Map("/ws/host", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            using var host = new LocalPeer(ws);
            try
            {
                if (await host.ReceiveAsync(ctx.RequestAborted) is not HostHello hello)
                    return;
                hosts[hello.HostId] = host;
                try
                {
                    while (await host.ReceiveAsync(ctx.RequestAborted) is { } message)
                    {
                        var id = message switch { Signal s => s.SessionId, SessionReject r => r.SessionId, _ => "" };
                        if (!sessions.TryGetValue(id, out var session))
                            continue;
                        await TrySendAsync(session.Viewer, message);
                        if (message is SessionReject && sessions.TryRemove(id, out _))
                            await session.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "ditolak host", CancellationToken.None);
                    }
                }
                finally
                {
                    hosts.TryRemove(new(hello.HostId, host));
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
            }
        });

        app.Map("/ws/viewer", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            using var viewer = new LocalPeer(ws);
            var id = Guid.NewGuid().ToString("n");
            try
            {
                if (await viewer.ReceiveAsync(ctx.RequestAborted) is not ViewerConnect)
                    return;
                if (!hosts.TryGetValue(ctx.Request.Query["hostId"].ToString(), out var host))
                {
                    await viewer.SendAsync(new SessionError("host-offline"), ctx.RequestAborted);
                    return;
                }
                sessions[id] = new Session(ws, viewer, host);
                await TrySendAsync(host, new ViewerJoined(id));
                await viewer.SendAsync(new SessionReady(id), ctx.RequestAborted);
                while (await viewer.ReceiveAsync(ctx.RequestAborted) is { } message)
                {
                    if (message is Signal signal)
                        await TrySendAsync(host, signal with { SessionId = id });
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                if (sessions.TryRemove(id, out var session))
                    await TrySendAsync(session.Host, new ViewerLeft(id));
            }
        });
        return app;
    }

    /// <summary>The other side may be gone already; that ends its own loop, not this one.</summary>
    private static async Task TrySendAsync(LocalPeer peer, SignalingMessage message)
    {
        try
        {
            await peer.SendAsync(message, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }
}
