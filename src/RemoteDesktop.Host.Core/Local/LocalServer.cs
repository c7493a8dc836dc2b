/*
 * Runs a small Kestrel web app on the given port, listening on every IPv4 interface. It serves a
 * JSON API, a viewer WebSocket and viewer files embedded in the assembly. Only one viewer can hold
 * the session at a time. The first socket to send ViewerConnect claims the slot under a lock and
 * gets a fresh session id. Its signals then go to the signal callback with that id. When the
 * socket ends, the slot is freed and the leave callback runs. SendAsync pushes messages to
 * whichever viewer holds the slot. StartAsync must succeed before anything is served.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Local;

/// <summary>
/// Endpoint layanan rumah: API, WebSocket viewer, dan berkas viewer tertanam.
/// </summary>
public sealed class LocalServer : IAsyncDisposable
{
    private readonly string _hostId;
    private readonly Func<string, Task> _onViewerJoined;
    private readonly Func<string, JsonElement, Task> _onSignal;
    private readonly Func<string, Task> _onViewerLeft;
    private readonly Func<CancellationToken, Task<IReadOnlyList<DiscoveredMachine>>>? _discover;
    private readonly Func<bool>? _mesinIniTerlihat;
    /// <summary>
    /// Guards _viewer and _sessionId, which are always set together and cleared together.
    /// </summary>
    private readonly object _gate = new();
    private WebApplication? _app;
    private LocalPeer? _viewer;
    private string? _sessionId;

    /// <summary>
    /// Maps a lowercased relative path to its manifest resource name; built once for the type.
    /// </summary>
    private static readonly FrozenDictionary<string, string> Sumberdaya = BacaSumberdaya();

    public int Port { get; }

    public LocalServer(
        string hostId,
        int port,
        Func<string, Task> onViewerJoined,
        Func<string, JsonElement, Task> onSignal,
        Func<string, Task> onViewerLeft,
        Func<CancellationToken, Task<IReadOnlyList<DiscoveredMachine>>>? discover = null,
        Func<bool>? mesinIniTerlihat = null)
    {
        _hostId = hostId;
        Port = port;
        _onViewerJoined = onViewerJoined;
        _onSignal = onSignal;
        _onViewerLeft = onViewerLeft;
        _discover = discover;
        _mesinIniTerlihat = mesinIniTerlihat;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Any, Port));

        var app = builder.Build();
        app.UseWebSockets();

        app.MapGet("/api/local", () => Results.Json(new { hostId = _hostId }));
        app.MapGet("/api/ice-servers", () => Results.Json(Array.Empty<object>()));
        // Without a discover delegate the list is empty and the visibility flag is false. If the
        // request is aborted, discovery is cancelled.
        app.MapGet("/api/discover", async (HttpContext ctx) =>
        {
            IReadOnlyList<DiscoveredMachine> mesin = _discover is null
                ? Array.Empty<DiscoveredMachine>()
                : await _discover(ctx.RequestAborted);
            return Results.Json(new { terlihat = _mesinIniTerlihat?.Invoke() ?? false, mesin });
        });
        app.Map("/ws/viewer", HandleViewerAsync);
        // Every path not matched above is served from the embedded viewer files.
        app.MapFallback("{**path}", SajikanBerkasTertanamAsync);

        // A port that cannot be bound surfaces here. The app is disposed and _app stays null, so
        // DisposeAsync then has nothing to do.
        try
        {
            await app.StartAsync(ct);
        }
        catch (Exception e) when (e is IOException or SocketException)
        {
            await app.DisposeAsync();
            throw new InvalidOperationException($"Port {Port} sudah dipakai program lain. Pilih port lain di pengaturan.", e);
        }

        _app = app;
    }

    internal static bool AsalDiizinkan(string? origin, string? host)
    {
        if (string.IsNullOrEmpty(origin)) return true;
        if (string.IsNullOrEmpty(host)) return false;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        return string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Answers 400 to plain HTTP and 403 to a foreign origin. Otherwise it runs the receive loop
    /// until the socket ends.
    /// </summary>
    private async Task HandleViewerAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }

        if (!AsalDiizinkan(ctx.Request.Headers.Origin, ctx.Request.Host.Value))
        {
            ctx.Response.StatusCode = 403;
            return;
        }

        // These usings dispose after the finally block below, so the socket is still usable when
        // it is closed there.
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        using var peer = new LocalPeer(ws);
        try
        {
            try
            {
                while (true)
                {
                    var message = await peer.ReceiveAsync(ctx.RequestAborted);
                    // A null message ends the loop the same way as a closed socket.
                    if (message is null) break;

                    if (message is ViewerConnect)
                    {
                        string? sessionId;
                        // The slot is claimed atomically. If it is already taken, even by this
                        // same peer sending ViewerConnect twice, the socket gets SessionError and
                        // leaves the loop. If that peer owned the slot, the finally block then
                        // frees it.
                        lock (_gate)
                        {
                            if (_viewer is null)
                            {
                                _viewer = peer;
                                _sessionId = sessionId = Guid.NewGuid().ToString("n");
                            }
                            else
                            {
                                sessionId = null;
                            }
                        }

                        if (sessionId is null)
                        {
                            await peer.SendAsync(new SessionError("sudah-ada-sesi"), ctx.RequestAborted);
                            return;
                        }

                        // The join callback completes before the viewer is told the session is
                        // ready.
                        await _onViewerJoined(sessionId);
                        await peer.SendAsync(new SessionReady(sessionId), ctx.RequestAborted);
                    }
                    else if (message is Signal signal)
                    {
                        string? sessionId;
                        lock (_gate)
                        {
                            sessionId = ReferenceEquals(_viewer, peer) ? _sessionId : null;
                        }

                        // Signals from a socket that does not hold the slot, including ones sent
                        // before ViewerConnect, are dropped silently.
                        if (sessionId is null) continue;
                        await _onSignal(sessionId, signal.Payload);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (WebSocketException)
            {
            }
        }
        finally
        {
            // The slot is released only by its owner, so a rejected second socket leaves the
            // active session untouched. The callback runs outside the lock.
            string? sesiSelesai = null;
            lock (_gate)
            {
                if (ReferenceEquals(_viewer, peer))
                {
                    sesiSelesai = _sessionId;
                    _viewer = null;
                    _sessionId = null;
                }
            }

            if (sesiSelesai is not null)
            {
                await _onViewerLeft(sesiSelesai);
            }

            // CancellationToken.None is used because the request token may already be cancelled at
            // this point.
            if (ws.State is WebSocketState.CloseReceived or WebSocketState.Open)
            {
                try
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "sesi selesai", CancellationToken.None);
                }
                catch (WebSocketException)
                {
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Takes the current viewer under the lock and sends outside it. With no viewer, the message is
    /// discarded without error.
    /// </summary>
    public async Task SendAsync(SignalingMessage message, CancellationToken ct)
    {
        LocalPeer? viewer;
        lock (_gate)
        {
            viewer = _viewer;
        }

        if (viewer is not null)
        {
            await viewer.SendAsync(message, ct);
        }
    }

    /// <summary>
    /// Keeps names starting with "viewer/", strips that prefix, turns backslashes into slashes and
    /// lowercases the rest. For example, "viewer/js\App.js" becomes "js/app.js".
    /// </summary>
    private static FrozenDictionary<string, string> BacaSumberdaya() =>
        typeof(LocalServer).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("viewer/", StringComparison.Ordinal))
            .ToFrozenDictionary(
                n => n.Substring("viewer/".Length).Replace('\\', '/').ToLowerInvariant(),
                n => n);

    /// <summary>
    /// An empty path serves "index.html". A last segment without a dot is treated as a folder, so
    /// "/docs" looks up "docs/index.html". Lookup ignores case, and a missing file gives 404.
    /// </summary>
    private static async Task SajikanBerkasTertanamAsync(HttpContext ctx)
    {
        var path = (ctx.Request.Path.Value ?? string.Empty).Trim('/');
        if (path.Length == 0)
        {
            path = "index.html";
        }
        else if (!Path.GetFileName(path).Contains('.'))
        {
            path += "/index.html";
        }

        if (!Sumberdaya.TryGetValue(path.ToLowerInvariant(), out var namaSumberdaya))
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        // The name came from GetManifestResourceNames, so the stream is expected to exist.
        await using var stream = typeof(LocalServer).Assembly.GetManifestResourceStream(namaSumberdaya)!;
        ctx.Response.ContentType = TebakTipe(path);
        await stream.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
    }

    /// <summary>
    /// Extension matching is case-sensitive, so ".HTML" falls through to application/octet-stream.
    /// </summary>
    private static string TebakTipe(string path) => Path.GetExtension(path) switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".json" => "application/json",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Safe to call more than once; later calls find _app null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }

        _app = null;
    }
}
