using System.Security.Cryptography;
using System.Text.Json;
using RemoteDesktop.Host.Core.Session;

namespace RemoteDesktop.Host.Core;

/// <summary>Pengaturan host (host.json): identitas, password, relay, ffmpeg, dan koneksi lokal.</summary>
public sealed record HostConfig
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string HostId { get; init; } = "";
    public string RelayUrl { get; init; } = "";
    public string SaltBase64 { get; init; } = "";
    public string VerifierBase64 { get; init; } = "";
    public string? AdminVerifierBase64 { get; init; }
    public string FfmpegPath { get; init; } = "";
    public int Fps { get; init; } = 30;
    public int BitrateKbps { get; init; } = 6000;
    public string? CachedEncoder { get; init; }
    public bool LocalEnabled { get; init; }
    public int LocalPort { get; init; } = 7788;
    public bool Discoverable { get; init; }

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteDesktopHost", "host.json");

    /// <summary>Host baru: ID sembilan digit, salt + verifier dari password, dan nilai bawaan dialog pengaturan.</summary>
    public static HostConfig CreateDefault(string relayUrl, string password, string ffmpegPath)
    {
        var credential = PasswordChange.DeriveWithNewSalt(password);
        return new HostConfig
        {
            HostId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(),
            RelayUrl = relayUrl,
            SaltBase64 = credential.SaltBase64,
            VerifierBase64 = credential.VerifierBase64,
            FfmpegPath = ffmpegPath,
        };
    }

    /// <summary>Berkas yang tak terbaca atau tak lengkap disalin ke <c>path.bak</c>, lalu melempar.</summary>
    public static HostConfig Load(string path)
    {
        try
        {
            var config = JsonSerializer.Deserialize<HostConfig>(File.ReadAllText(path), Json);
            if (config is { HostId.Length: > 0, SaltBase64.Length: > 0, VerifierBase64.Length: > 0 })
                return config;
        }
        catch (JsonException)
        {
        }
        File.Copy(path, path + ".bak", overwrite: true);
        throw new InvalidDataException($"Konfigurasi {path} tidak terbaca; salinannya disimpan di {path}.bak.");
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
