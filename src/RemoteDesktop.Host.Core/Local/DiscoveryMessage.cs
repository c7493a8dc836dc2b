/*
 * Builds and parses the LAN discovery datagrams as UTF-8 JSON objects. Query and Reply serialize
 * dictionaries that carry the magic key set to the version number. IsQuery and TryParseReply read
 * a packet back through ParseObject and VersionMatches before checking their own fields. A packet
 * that is empty, not valid JSON, not a JSON object, or has a missing or different version yields
 * false rather than an exception.
 */
using System.Text.Json;
using System.Buffers;

namespace RemoteDesktop.Host.Core.Local;

/// <summary>One parsed LAN presence reply — what a peer advertises about itself.</summary>
public readonly record struct DiscoveryReply(string HostId, string Nama, int Port);

/// <summary>
/// The LAN discovery wire format: one UDP datagram each way, on a fixed port,
/// no handshake. Messages are small JSON objects tagged with a magic key and
/// a version number.
/// </summary>
public static class DiscoveryMessage
{
    /// <summary>
    /// Default UDP port for both the responder's bind and the probe's broadcast target; both
    /// constructors let it be overridden.
    /// </summary>
    public const int UdpPort = 7788;
    private const int Version = 1;
    private const string Magic = "helodesk";

    public static byte[] Query()
    {
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            [Magic] = Version,
            ["tanya"] = true
        });
    }

    public static byte[] Reply(string hostId, string nama, int port)
    {
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            [Magic] = Version,
            ["hostId"] = hostId,
            ["nama"] = nama,
            ["port"] = port
        });
    }

    public static bool IsQuery(ReadOnlyMemory<byte> packet)
    {
        var root = ParseObject(packet);
        if (root is null || !VersionMatches(root.Value)) return false;
        // Only a JSON true counts, so a "tanya" value of 1 or the string "true" is not a query.
        return root.Value.TryGetProperty("tanya", out var q) && q.ValueKind == JsonValueKind.True;
    }

    public static bool TryParseReply(ReadOnlyMemory<byte> packet, out DiscoveryReply reply)
    {
        reply = default;
        var root = ParseObject(packet);
        if (root is null || !VersionMatches(root.Value)) return false;

        if (!root.Value.TryGetProperty("hostId", out var hostProp) || hostProp.ValueKind != JsonValueKind.String) return false;
        var hostId = hostProp.GetString();
        // A null or empty hostId is rejected, so every accepted reply has a non-empty id for
        // Collect to dedup on.
        if (string.IsNullOrEmpty(hostId)) return false;

        if (!root.Value.TryGetProperty("nama", out var namaProp) || namaProp.ValueKind != JsonValueKind.String) return false;

        // TryGetInt32 rejects numbers that are fractional or outside the Int32 range, such as
        // 7788.5 or 3000000000, and the whole reply then fails.
        if (!root.Value.TryGetProperty("port", out var portProp) || portProp.ValueKind != JsonValueKind.Number ||
            !portProp.TryGetInt32(out var port)) return false;

        reply = new DiscoveryReply(hostId!, namaProp.GetString() ?? "", port);
        return true;
    }

    private static JsonElement? ParseObject(ReadOnlyMemory<byte> packet)
    {
        if (packet.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(packet);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Clone is required because the using disposes the document on return, and only the
            // cloned element stays readable afterwards.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool VersionMatches(JsonElement root)
    {
        // A version sent as the string "1" fails here, because the value kind must be Number.
        return root.TryGetProperty(Magic, out var version) &&
               version.ValueKind == JsonValueKind.Number &&
               version.TryGetInt32(out var v) && v == Version;
    }
}
