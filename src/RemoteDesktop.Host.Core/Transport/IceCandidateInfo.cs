namespace RemoteDesktop.Host.Core.Transport;

/// <summary>
/// Alamat IP + tipe (host/srflx/relay) dari sebuah ICE candidate.
/// </summary>
/// <param name="Ip">Alamat yang dibuka viewer, apa adanya — yang tampil di jendela host.</param>
/// <param name="CandidateType">Dari mana candidate datang: <c>host</c>, <c>srflx</c>, <c>relay</c>.</param>
public sealed record IceCandidateInfo(string Ip, string CandidateType);

/// <summary>
/// Membaca alamat IP + tipe (host/srflx/relay) dari baris ICE candidate.
/// </summary>
public static class IceCandidateIp
{
    private static readonly string[] KnownTypes = ["host", "srflx", "prflx", "relay"];

    /// <summary>null bila baris bukan candidate yang dikenali atau alamatnya bukan IP.</summary>
    public static IceCandidateInfo? TryParse(string candidateLine)
    {
        if (string.IsNullOrWhiteSpace(candidateLine))
            return null;

        string body = candidateLine.StartsWith("candidate:", StringComparison.Ordinal)
            ? candidateLine["candidate:".Length..]
            : candidateLine;
        // Empty entries are removed so doubled spaces don't shift the field indexes.
        string[] parts = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // <foundation> <comp> <prot> <prio> <ip> <port> typ <type> ...
        if (parts.Length < 8)
            return null;
        if (parts[6] != "typ")
            return null;
        if (!KnownTypes.Contains(parts[7]))
            return null;
        // Hostname candidates fail IPAddress.TryParse, so only literal IPs are returned.
        if (!System.Net.IPAddress.TryParse(parts[4], out _))
            return null;

        return new IceCandidateInfo(parts[4], parts[7]);
    }

    /// <summary>
    /// Candidate yang lebih berguna menjawab "lewat relay atau tidak" — srflx/host artinya datanya lurus, relay artinya lewat TURN. Pilih yang lebih berguna, jangan yang terakhir datang.
    /// </summary>
    public static IceCandidateInfo? Better(IceCandidateInfo? current, IceCandidateInfo? incoming)
    {
        if (incoming is null)
            return current;
        if (current is null)
            return incoming;

        // The comparison is strict, so on equal rank the earlier candidate is kept. An unknown
        // type ranks 0 and never replaces a known one.
        return Rank(incoming.CandidateType) > Rank(current.CandidateType) ? incoming : current;
    }

    private static int Rank(string type) => type switch
    {
        "srflx" or "prflx" => 3,
        "host" => 2,
        "relay" => 1,
        _ => 0,
    };
}
