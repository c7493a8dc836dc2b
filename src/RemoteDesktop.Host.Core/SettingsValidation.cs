namespace RemoteDesktop.Host.Core;

/// <summary>
/// Validasi pengaturan host (port, path ffmpeg, fps, bitrate, URL relay, transport) — dipisah agar bisa diuji tanpa antarmuka.
/// Angkanya dibaca dari teks plus rentang inklusif (<c>MinFps</c>–<c>MaxFps</c>, <c>MinBitrateKbps</c>–<c>MaxBitrateKbps</c>, <c>MinLocalPort</c>–<c>MaxLocalPort</c>), nilai di luar rentang ditolak.
/// admin key minimal 12 karakter dan tidak boleh sama dengan password — <c>ValidateAdminKey</c>.
/// </summary>
public static class SettingsValidation
{
    /// <summary>Batas bawah frame per detik host.</summary>
    public const int MinFps = 1;

    /// <summary>Batas atas frame per detik host.</summary>
    public const int MaxFps = 60;

    /// <summary>Batas bawah bitrate host, dalam kbps.</summary>
    public const int MinBitrateKbps = 500;

    /// <summary>Batas atas bitrate host, dalam kbps.</summary>
    public const int MaxBitrateKbps = 50_000;

    /// <summary>Batas bawah port koneksi lokal — di bawah ini port sistem.</summary>
    public const int MinLocalPort = 1024;

    /// <summary>Batas atas port koneksi lokal.</summary>
    public const int MaxLocalPort = 65_535;

    /// <summary>Panjang minimum admin key — satu kunci yang membuka semua mesin, harus lebih sulit ditebak.</summary>
    public const int MinAdminKeyLength = 12;

    /// <summary>Seluruh pesan validasi, urut sesuai field. Kosong = boleh disimpan.</summary>
    public static IReadOnlyList<string> Validate(
        string relayUrl, string ffmpegPath,
        string fps, string bitrate,
        bool localEnabled, string localPort)
    {
        List<string> issues = [];

        bool hasRelay = !string.IsNullOrWhiteSpace(relayUrl);
        // At most one relay message is added. A missing relay is reported only when local access
        // is also off, and the scheme and example-URL checks run only when a relay URL is present.
        if (!hasRelay && !localEnabled)
        {
            issues.Add("Isi URL relay, atau nyalakan koneksi lokal — host tanpa keduanya tidak bisa dihubungi siapa pun");
        }
        else if (hasRelay && (!Uri.TryCreate(relayUrl, UriKind.Absolute, out Uri? uri)
                              || uri.Scheme is not ("ws" or "wss")))
        {
            issues.Add("URL relay harus diawali ws:// atau wss://");
        }
        else if (hasRelay
                 && string.Equals(relayUrl, "wss://contoh.id/ws/host", StringComparison.OrdinalIgnoreCase))
        {
            // Tertinggal dari contoh: tersimpan tapi relay yang asli tidak pernah tercapai, tanpa petunjuk.
            issues.Add("URL relay masih berisi contoh; isi alamat relay yang sebenarnya");
        }

        // The port is checked only when local connections are on, so a stale value is ignored
        // while local access is off. Both bounds are inclusive: 1024 and 65535 pass, 1023 fails.
        if (localEnabled && (!int.TryParse(localPort, out int port) || port is < MinLocalPort or > MaxLocalPort))
            issues.Add($"Port lokal harus angka {MinLocalPort}–{MaxLocalPort}");

        // File.Exists is false for a directory, so a folder path gets the same not-found message.
        if (!File.Exists(ffmpegPath))
            issues.Add("ffmpeg.exe tidak ditemukan di lokasi itu");
        // int.TryParse rejects decimals such as "30.5" and values beyond int range. Both fall
        // under the same range message.
        if (!int.TryParse(fps, out int parsedFps) || parsedFps is < MinFps or > MaxFps)
            issues.Add($"Fps harus angka {MinFps}–{MaxFps}");
        if (!int.TryParse(bitrate, out int parsedBitrate)
            || parsedBitrate is < MinBitrateKbps or > MaxBitrateKbps)
            issues.Add($"Bitrate harus angka {MinBitrateKbps}–{MaxBitrateKbps} kbps");

        // Messages come out in a fixed order: relay, port, ffmpeg, fps, bitrate.
        return issues;
    }

    /// <summary>
    /// Admin key kosong artinya dimatikan, bukan lupa diisi — karena itu dikosongkan dengan sengaja tetap lolos. Yang ditolak: tidak diulang dengan benar, terlalu pendek, atau sama dengan password.
    /// </summary>
    public static IReadOnlyList<string> ValidateAdminKey(
        string adminKey, string confirmAdminKey, string machinePassword)
    {
        List<string> issues = [];
        // Both fields must be empty to count as turned off. A filled confirmation with an empty
        // key falls through to the mismatch message.
        if (adminKey.Length == 0 && confirmAdminKey.Length == 0)
            return issues;

        // The else-if chain yields at most one message, and a mismatch is reported first. The
        // length and password checks only see a key typed the same way twice.
        if (adminKey != confirmAdminKey)
            issues.Add("Admin key dan ulangannya tidak sama");
        else if (adminKey.Length < MinAdminKeyLength)
            issues.Add($"Admin key minimal {MinAdminKeyLength} karakter — "
                       + "kunci ini membuka semua mesin, bukan satu");
        else if (adminKey == machinePassword)
            issues.Add("Admin key tidak boleh sama dengan password mesin ini");

        return issues;
    }
}
