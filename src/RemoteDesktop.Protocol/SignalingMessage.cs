using System.Text.Json.Serialization;

namespace RemoteDesktop.Protocol
{
    /// <summary>Signaling over the WebSocket (relay and LAN), tagged by <c>type</c>.</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(HostHello), "hostHello")]
    [JsonDerivedType(typeof(ViewerConnect), "viewerConnect")]
    [JsonDerivedType(typeof(SessionReady), "sessionReady")]
    [JsonDerivedType(typeof(ViewerJoined), "viewerJoined")]
    [JsonDerivedType(typeof(ViewerLeft), "viewerLeft")]
    [JsonDerivedType(typeof(Signal), "signal")]
    [JsonDerivedType(typeof(SessionReject), "sessionReject")]
    [JsonDerivedType(typeof(SessionError), "sessionError")]
    public abstract record SignalingMessage;
}
