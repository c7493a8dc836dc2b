// Stand-in for SIPSorcery.Net's WebRTC peer connection (SIPSorcery is not served here and no
// served package does WebRTC): only the members WebRtcTransport uses. Instead of ICE, DTLS and
// SCTP, the peer connection listens on 127.0.0.1 and the answerer connects a TCP socket there.
// The stream carries frames both ways: 1 byte channel id, 4 bytes big-endian length, payload.
// Data channel messages are UTF-8 text; channel 255 carries one video access unit per SendVideo.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCIceGatheringState { @new, gathering, complete }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK, Error }
public enum MediaStreamStatusEnum { SendOnly }
public enum DataChannelPayloadProtocols { WebRTC_String = 51 }

public class RTCIceServer
{
    public string? urls;
    public string? username;
    public string? credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers;
}

public class RTCDataChannelInit
{
    public bool? ordered;
}

public class RTCOfferOptions;

public class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp = "";
}

public class RTCSessionDescription
{
    public RTCSdpType type;
    public string sdp = "";
}

public class RTCIceCandidate
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

public class RTCIceCandidateInit
{
    public string? candidate;
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

public class MediaStreamTrack
{
    public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status) { }
}

public class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;

    internal RTCDataChannel(RTCPeerConnection pc, byte id, string label)
    {
        _pc = pc;
        this.id = id;
        this.label = label;
    }

    public byte id { get; }
    public string label { get; }
    public bool IsOpened { get; internal set; }
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;
    public event Action? onopen;

    public void send(string message) => _pc.Write(id, Encoding.UTF8.GetBytes(message));

    internal void Open()
    {
        IsOpened = true;
        onopen?.Invoke();
    }

    internal void Receive(byte[] data) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_String, data);
}

public class RTCPeerConnection
{
    internal const byte VideoChannel = 255;

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<RTCDataChannel> _channels = [];
    private readonly object _gate = new();
    private Socket? _socket;
    private bool _answerSet;
    private bool _closed;

    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>Nothing to gather: the one candidate, the listening socket, is there from the start.</summary>
    public RTCIceGatheringState iceGatheringState => RTCIceGatheringState.complete;
    public RTCSessionDescription? localDescription { get; private set; }

    public event Action<RTCIceGatheringState>? onicegatheringstatechange { add { } remove { } }
    public event Action<RTCIceCandidate>? onicecandidate { add { } remove { } }
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public void addTrack(MediaStreamTrack track) { }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        lock (_gate)
        {
            var channel = new RTCDataChannel(this, (byte)_channels.Count, label);
            _channels.Add(channel);
            return Task.FromResult(channel);
        }
    }

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null)
    {
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        var sdp = new StringBuilder("v=0\r\ns=-\r\n")
            .Append($"a=candidate:1 1 tcp 2130706431 127.0.0.1 {port} typ host\r\n");
        lock (_gate)
        {
            foreach (var channel in _channels)
                sdp.Append($"a=x-datachannel:{channel.id} {channel.label}\r\n");
        }
        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp.ToString() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        localDescription = new RTCSessionDescription { type = init.type, sdp = init.sdp };
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        if (init.type != RTCSdpType.answer)
            return SetDescriptionResultEnum.Error;
        lock (_gate)
            _answerSet = true;
        TryConnect();
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>Remote candidates are accepted and not used: the answerer dials the offer's socket.</summary>
    public void addIceCandidate(RTCIceCandidateInit init) { }

    public void SendVideo(uint durationRtpUnits, byte[] sample) => Write(VideoChannel, sample);

    public void Close(string reason)
    {
        lock (_gate)
        {
            if (_closed)
                return;
            _closed = true;
        }
        _listener.Stop();
        _socket?.Dispose();
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    internal void Write(byte channel, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        frame[0] = channel;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame, 5);
        lock (_gate)
        {
            try
            {
                _socket?.Send(frame);
            }
            catch (SocketException)
            {
                // The read loop reports the drop.
            }
        }
    }

    private async Task AcceptAsync()
    {
        try
        {
            var socket = await _listener.AcceptSocketAsync();
            _listener.Stop();
            lock (_gate)
                _socket = socket;
            TryConnect();
            await ReadAsync(socket);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
        }
        lock (_gate)
        {
            if (_closed || _socket is null)
                return;
        }
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.disconnected);
    }

    private void TryConnect()
    {
        lock (_gate)
        {
            if (!_answerSet || _socket is null || _closed)
                return;
            _answerSet = false; // fires once
        }
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        foreach (var channel in _channels)
            channel.Open();
    }

    private async Task ReadAsync(Socket socket)
    {
        using var stream = new NetworkStream(socket, ownsSocket: false);
        var header = new byte[5];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
            await stream.ReadExactlyAsync(payload);
            RTCDataChannel? channel;
            lock (_gate)
                channel = header[0] < _channels.Count ? _channels[header[0]] : null;
            channel?.Receive(payload);
        }
    }
}
