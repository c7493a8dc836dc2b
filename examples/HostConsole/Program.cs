// Contoh host di konsol: melakukan bagian program WPF (MainWindow dan dialog pengaturan) untuk Core.
// dotnet run --project examples/HostConsole -- <config.json> [--relay URL] [--password PW] [--ffmpeg PATH] [--local PORT] [--discoverable]
using RemoteDesktop.Host.Core;
using RemoteDesktop.Host.Core.Encode;

if (args.Length < 1)
{
    Console.Error.WriteLine("pemakaian: <config.json> [--relay URL] [--password PW] [--ffmpeg PATH] [--local PORT] [--discoverable]");
    return 2;
}
string path = args[0];
string? Option(string name) => Array.IndexOf(args, name) is var i and > 0 && i + 1 < args.Length ? args[i + 1] : null;

if (!File.Exists(path))
{
    // Pertama kali: seperti dialog pengaturan, semua masalah ditampilkan dan tidak ada yang disimpan.
    string relay = Option("--relay") ?? "", ffmpeg = Option("--ffmpeg") ?? "", password = Option("--password") ?? "";
    string? local = Option("--local");
    var problems = SettingsValidation.Validate(relay, ffmpeg, "30", "6000", local is not null, local ?? "").ToList();
    if (password.Length == 0)
        problems.Add("Password baru belum diisi");
    if (problems.Count > 0)
    {
        problems.ForEach(Console.Error.WriteLine);
        return 1;
    }
    var created = HostConfig.CreateDefault(relay, password, ffmpeg);
    created = created with
    {
        LocalEnabled = local is not null,
        LocalPort = local is null ? created.LocalPort : int.Parse(local),
        Discoverable = local is not null && args.Contains("--discoverable"),
    };
    created.Save(path);
}

HostConfig config;
try
{
    config = HostConfig.Load(path);
}
catch (InvalidDataException ex)
{
    Console.WriteLine("Status: Gagal memulai: " + ex.Message);
    return 1;
}
if (config.CachedEncoder is null)
{
    string? encoder = await new EncoderProbe().FindWorkingEncoderAsync(config.FfmpegPath, CancellationToken.None);
    config = config with { CachedEncoder = encoder ?? "libx264" };
    config.Save(path);
}

await using var runtime = new HostRuntime(config);
runtime.StatusChanged += m => Console.WriteLine("Status: " + m);
runtime.SessionChanged += s => Console.WriteLine("Sesi: " + (s is null ? "Tidak ada yang terhubung." : SessionPanelFormat.SessionLine(s, DateTimeOffset.Now)));
runtime.StatsUpdated += s => Console.WriteLine("Stream: " + SessionPanelFormat.StatsLine(s));
runtime.AuthAttemptFailed += n => Console.WriteLine(n == 0 ? "5× password salah — koneksi ditahan 1 menit" : $"Password salah — sisa {n} percobaan");
runtime.CooldownTripped += w => Console.WriteLine($"Koneksi ditahan {w.TotalMinutes:0} menit");

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cts.Cancel();
};
_ = Task.Run(async () =>
{
    // Enter memutus viewer, seperti tombol "Putuskan".
    while (Console.ReadLine() is not null)
        await runtime.DisconnectViewerAsync();
});

try
{
    await runtime.StartAsync(cts.Token);
}
catch (OperationCanceledException)
{
}
catch (Exception ex)
{
    Console.WriteLine("Status: Gagal memulai: " + ex.Message);
    return 1;
}
return 0;
