using System.Text.Json.Serialization;

namespace RemoteDesktop.Protocol
{
    /// <summary>Messages on the <c>control</c> data channel, tagged by <c>type</c>.</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(AuthChallenge), "authChallenge")]
    [JsonDerivedType(typeof(AuthProof), "authProof")]
    [JsonDerivedType(typeof(AuthResult), "authResult")]
    [JsonDerivedType(typeof(ScreenList), "screenList")]
    [JsonDerivedType(typeof(ScreenSelect), "screenSelect")]
    [JsonDerivedType(typeof(KeyframeRequest), "keyframeRequest")]
    [JsonDerivedType(typeof(InputRelease), "inputRelease")]
    [JsonDerivedType(typeof(SessionPaused), "sessionPaused")]
    public abstract record ControlMessage;
}
