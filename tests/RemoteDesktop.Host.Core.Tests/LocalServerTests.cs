using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RemoteDesktop.Host.Core.Local;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Tests;

public class LocalServerTests
{
    internal static async Task<ClientWebSocket> ConnectAsync(string url, string? origin = null)
    {
        var socket = new ClientWebSocket();
        if (origin is not null)
            socket.Options.SetRequestHeader("Origin", origin);
        await socket.ConnectAsync(new Uri(url), CancellationToken.None);
        return socket;
    }

    internal static Task SendAsync(WebSocket socket, SignalingMessage message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, ProtocolJson.Options), WebSocketMessageType.Text, true, CancellationToken.None);

    internal static async Task<SignalingMessage?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        return result.MessageType == WebSocketMessageType.Close
            ? null
            : JsonSerializer.Deserialize<SignalingMessage>(buffer.AsSpan(0, result.Count), ProtocolJson.Options);
    }

    [Fact]
    public async Task Lan_server_serves_its_api_and_one_viewer()
    {
        var port = TestPaths.FreeTcpPort();
        var joined = new List<string>();
        var left = new TaskCompletionSource<string>();
        await using var server = new LocalServer("123456789", port,
            id => { joined.Add(id); return Task.CompletedTask; },
            (_, _) => Task.CompletedTask,
            id => { left.TrySetResult(id); return Task.CompletedTask; });
        await server.StartAsync(CancellationToken.None);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        Assert.Equal("{\"hostId\":\"123456789\"}", await http.GetStringAsync("/api/local"));
        Assert.Equal("[]", await http.GetStringAsync("/api/ice-servers"));
        var page = await http.GetAsync("/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("viewerConnect", await page.Content.ReadAsStringAsync());

        var url = $"ws://127.0.0.1:{port}/ws/viewer";
        using var viewer = await ConnectAsync(url, $"http://127.0.0.1:{port}");
        await SendAsync(viewer, new ViewerConnect());
        var ready = Assert.IsType<SessionReady>(await ReceiveAsync(viewer));
        Assert.Equal([ready.SessionId], joined);

        using var second = await ConnectAsync(url);
        await SendAsync(second, new ViewerConnect());
        Assert.Equal(new SessionError("sudah-ada-sesi"), await ReceiveAsync(second));

        await Assert.ThrowsAsync<WebSocketException>(() => ConnectAsync(url, "http://jahat.example"));

        await viewer.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        Assert.Equal(ready.SessionId, await left.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Discovery_answers_a_probe_once_per_throttle_window()
    {
        int udpPort;
        using (var free = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            udpPort = ((IPEndPoint)free.Client.LocalEndPoint!).Port;
        var now = DateTimeOffset.UnixEpoch;
        await using var responder = new DiscoveryResponder("111111111", "rumah", 7788,
            new ReplyThrottle(TimeSpan.FromSeconds(5), () => now), udpPort);
        responder.Start(CancellationToken.None);
        var probe = new DiscoveryProbe("222222222", () => ["127.0.0.1"], IPAddress.Loopback, udpPort, TimeSpan.FromMilliseconds(300));

        Assert.Equal([new DiscoveredMachine("111111111", "rumah", "127.0.0.1", 7788)], await probe.SearchAsync(CancellationToken.None));
        Assert.Empty(await probe.SearchAsync(CancellationToken.None));
        now += TimeSpan.FromSeconds(6);
        Assert.Single(await probe.SearchAsync(CancellationToken.None));
    }

    [Fact]
    public void Probe_collects_each_machine_once_without_its_own_id()
    {
        var replies = new[]
        {
            ("10.0.0.2", new DiscoveryReply("me", "saya", 1)),
            ("10.0.0.3", new DiscoveryReply("b", "lain", 2)),
            ("10.0.0.4", new DiscoveryReply("b", "lain", 3)),
        };
        Assert.Equal([new DiscoveredMachine("b", "lain", "10.0.0.3", 2)], DiscoveryProbe.Collect("me", replies));
        Assert.False(DiscoveryMessage.IsQuery(Encoding.UTF8.GetBytes("{\"helodesk\":2,\"tanya\":true}")));
    }
}
