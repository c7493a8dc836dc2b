using System.Text.Json;

namespace RemoteDesktop.Host.Core;

/// <summary>Isian awal dialog pengaturan pada pemasangan baru, dari <c>firstrun.json</c> di folder program.</summary>
public sealed record FirstRunDefaults(string? RelayUrl, string? FfmpegPath, bool LocalEnabled)
{
    /// <summary>Tanpa berkas itu semuanya kosong.</summary>
    public static FirstRunDefaults Load(string directory)
    {
        var path = Path.Combine(directory, "firstrun.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<FirstRunDefaults>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? new(null, null, false)
            : new(null, null, false);
    }
}
