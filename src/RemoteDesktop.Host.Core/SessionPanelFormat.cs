/*
 * Builds the host window's session and stream-performance text lines. SessionLine joins a route
 * phrase and an admin-key suffix, and once authenticated adds the start time plus an elapsed span
 * from Duration. StatsLine formats SessionStats, mapping encoder ids through EncoderLabel.
 */
using System.Globalization;
using RemoteDesktop.Host.Core.Transport;

namespace RemoteDesktop.Host.Core;

/// <summary>
/// Teks sesi dan performa stream untuk jendela host.
/// </summary>
public static class SessionPanelFormat
{
    /// <summary>
    /// Kesadaran pengguna lokal itu lebih penting daripada efisiensi: bila akses jauh, harus kelihatan dari mana dan seberapa jauh jalurnya ditempuh.
    /// </summary>
    public static string SessionLine(SessionSnapshot s, DateTimeOffset now)
    {
        // Local sessions show the peer IP when known. Otherwise a relay-type candidate reads as
        // TURN, any other peer shows its IP, and no peer adds nothing.
        string via = s.Local
            ? s.Peer is { } peer ? $" dari {peer.Ip} (jaringan lokal)" : " lewat jaringan lokal"
            : s.Peer switch
            {
                { CandidateType: "relay" } => " lewat relay (TURN)",
                { } remote => $" dari {remote.Ip}",
                null => "",
            };
        string key = s.AdminKey ? " — admin key" : "";

        return s.Authenticated
            ? $"Terhubung{via} sejak {s.StartedAt:HH:mm} ({Duration(now - s.StartedAt)}){key}"
            : $"Viewer terhubung{via} — menunggu autentikasi";
    }

    /// <summary>
    /// Cases are checked in order: 45 seconds gives "baru saja", and 65 minutes gives "1 jam 5
    /// menit".
    /// </summary>
    public static string Duration(TimeSpan elapsed) => elapsed switch
    {
        { TotalMinutes: < 1 } => "baru saja",
        { TotalHours: < 1 } => $"{elapsed.Minutes} menit",
        _ => $"{(int)elapsed.TotalHours} jam {elapsed.Minutes} menit",
    };

    public static string StatsLine(SessionStats s, IFormatProvider? culture = null)
    {
        // The culture sets the decimal separator, so 2.5 Mbps prints "2,5" under an Indonesian
        // culture.
        return string.Create(culture ?? CultureInfo.CurrentCulture, $"{EncoderLabel(s.Encoder)} · {s.SendHeight}p · {s.Fps:0} fps · {s.Mbps:0.0} Mbps");
    }

    /// <summary>
    /// Unknown encoder ids are shown unchanged.
    /// </summary>
    public static string EncoderLabel(string encoder) => encoder switch
    {
        "h264_qsv" => "QuickSync",
        "h264_nvenc" => "NVENC",
        "h264_amf" => "AMD AMF",
        "libx264" => "CPU",
        _ => encoder,
    };
}
