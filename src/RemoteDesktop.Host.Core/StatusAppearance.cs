namespace RemoteDesktop.Host.Core;

/// <summary>
/// Penampilan status koneksi yang pertama dilihat orang: kalau host terlihat mati padahal sebenarnya bekerja, ia akan mematikannya.
/// </summary>
public sealed record StatusAppearance(StatusTone Tone, string Headline);

/// <summary>
/// Menerjemahkan pesan status menjadi nada + judul.
/// </summary>
public static class StatusAppearanceMap
{
    /// <summary>
    /// Menerjemahkan pesan status menjadi nada + judul; pesan yang tidak dikenal berujung Idle.
    /// </summary>
    public static StatusAppearance From(string message)
    {
        // message must not be null, since StartsWith would throw. Exact matches and prefixes are
        // tried in order, and the first hit wins.
        if (message.StartsWith("Siap menerima koneksi", StringComparison.Ordinal))
            return new(StatusTone.Ready, "Siap menerima koneksi");
        if (message.StartsWith("Terputus dari relay", StringComparison.Ordinal))
            // Bukan "Sesi berakhir": hanya jalur relay, akses lokal tetap bekerja.
            return new(StatusTone.Failed, "Terputus dari relay");
        if (message.StartsWith("Viewer terhubung", StringComparison.Ordinal))
            return new(StatusTone.Connected, "Viewer terhubung");
        // This is an exact match, trailing period included. Without the period the message falls
        // through to the default.
        if (message == "Streaming berjalan.")
            return new(StatusTone.Connected, "Streaming berjalan");

        // Kegagalan disebut sebelum berakhirnya sesi.
        if (message.StartsWith("Encoder gagal", StringComparison.Ordinal))
            return new(StatusTone.Failed, "Encoder gagal");
        if (message.StartsWith("Gagal", StringComparison.Ordinal))
            return new(StatusTone.Failed, "Gagal");

        // Berakhirnya sesi atas kehendak sendiri bukan masalah, maka warnanya tidak merah.
        if (message == "Sesi berakhir: diputus dari jendela host")
            return new(StatusTone.Idle, "Sesi berakhir");
        if (message == "Sesi berakhir: viewer meninggalkan sesi")
            return new(StatusTone.Idle, "Sesi berakhir");
        // Any other reason after "Sesi berakhir: " is shown red. The two exact matches above must
        // stay ahead of this prefix, or voluntary endings turn red too.
        if (message.StartsWith("Sesi berakhir: ", StringComparison.Ordinal))
            return new(StatusTone.Failed, "Sesi berakhir");

        if (message.StartsWith("Tidak ada hardware encoder", StringComparison.Ordinal))
            return new(StatusTone.Idle, "Performa terbatas");
        if (message.StartsWith("Tidak bisa mengambil daftar server ICE", StringComparison.Ordinal))
            return new(StatusTone.Idle, "STUN publik dipakai");
        if (message.StartsWith("ICE gathering tidak selesai", StringComparison.Ordinal))
            return new(StatusTone.Idle, "ICE belum lengkap");
        if (message.StartsWith("Pesan kontrol", StringComparison.Ordinal))
            return new(StatusTone.Idle, "Pesan terlewat");

        // Unrecognized messages, including an empty one, show Idle with "Memulai…".
        return new(StatusTone.Idle, "Memulai…");
    }
}
