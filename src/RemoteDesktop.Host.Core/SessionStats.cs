namespace RemoteDesktop.Host.Core;

/// <summary>
/// Performa stream yang sedang berjalan, untuk ditampilkan host (feedback bahwa kontrol sedang dipakai).
/// </summary>
/// <param name="Encoder">Encoder yang dipakai (<c>libx264</c>, <c>h264_qsv</c>, …).</param>
/// <param name="SendHeight">Tinggi frame yang dikirim setelah adaptasi bandwidth.</param>
/// <param name="Fps">Frame per detik, rata-rata jendela terakhir.</param>
/// <param name="Mbps">Bitrate keluar, rata-rata jendela terakhir.</param>
public sealed record SessionStats(string Encoder, int SendHeight, double Fps, double Mbps);
