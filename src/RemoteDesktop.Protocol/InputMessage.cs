using System.Text.Json.Serialization;

namespace RemoteDesktop.Protocol
{
    /// <summary>Messages on the <c>input</c> data channel, tagged by <c>type</c>.</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(PointerMove), "pointerMove")]
    [JsonDerivedType(typeof(PointerButton), "pointerButton")]
    [JsonDerivedType(typeof(PointerWheel), "pointerWheel")]
    [JsonDerivedType(typeof(KeyInput), "key")]
    public abstract record InputMessage;
}
