using RemoteDesktop.Host.Core.Session;

namespace RemoteDesktop.Host.Core.Tests;

public class HostConfigTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void Created_config_saves_and_loads_back()
    {
        var config = HostConfig.CreateDefault("wss://relay.example/ws/host", "rahasia", "/opt/ffmpeg");
        Assert.Matches("^[1-9][0-9]{8}$", config.HostId);
        Assert.True(PasswordChange.Verify("rahasia", config.SaltBase64, config.VerifierBase64));
        Assert.Equal((30, 6000, 7788), (config.Fps, config.BitrateKbps, config.LocalPort));

        var path = Path.Combine(_dir, "baru", "host.json");
        var saved = config with { CachedEncoder = "libx264", LocalEnabled = true };
        saved.Save(path);
        Assert.Equal(saved, HostConfig.Load(path));
    }

    [Theory]
    [InlineData("{ rusak")]
    [InlineData("{\"hostId\":\"\"}")]
    public void Unreadable_config_is_kept_as_bak_and_the_load_throws(string text)
    {
        var path = Path.Combine(_dir, "host.json");
        File.WriteAllText(path, text);
        Assert.ThrowsAny<Exception>(() => HostConfig.Load(path));
        Assert.Equal(text, File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void First_run_defaults_come_from_firstrun_json_when_there_is_one()
    {
        Assert.Equal(new FirstRunDefaults(null, null, false), FirstRunDefaults.Load(_dir));
        File.WriteAllText(Path.Combine(_dir, "firstrun.json"), "{\"relayUrl\":\"wss://r.example/ws/host\",\"localEnabled\":true}");
        Assert.Equal(new FirstRunDefaults("wss://r.example/ws/host", null, true), FirstRunDefaults.Load(_dir));
    }
}
