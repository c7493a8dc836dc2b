using System.Text.Json;

namespace RemoteDesktop.Protocol
{
    /// <summary>The wire's JSON: camelCase, the <c>type</c> discriminator anywhere in the object.</summary>
    public static class ProtocolJson
    {
        public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        {
            AllowOutOfOrderMetadataProperties = true,
        };
    }
}
