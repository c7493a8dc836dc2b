using System.Globalization;
using RemoteDesktop.Host.Core.Local;
using RemoteDesktop.Host.Core.Session;
using RemoteDesktop.Host.Core.Transport;

namespace RemoteDesktop.Host.Core.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Settings_validation_lists_every_problem_and_passes_a_good_form()
    {
        Assert.Empty(SettingsValidation.Validate("wss://relay.example/ws/host", TestPaths.Ffmpeg, "30", "6000", false, ""));
        Assert.Empty(SettingsValidation.Validate("", TestPaths.Ffmpeg, "30", "6000", true, "7788"));

        var issues = SettingsValidation.Validate("http://relay", "/tidak/ada", "0", "100", true, "80");
        Assert.Equal(5, issues.Count);
        Assert.StartsWith("URL relay harus", issues[0]);

        Assert.Contains("contoh", SettingsValidation.Validate("wss://contoh.id/ws/host", TestPaths.Ffmpeg, "30", "6000", false, "")[0]);
        Assert.StartsWith("Isi URL relay", SettingsValidation.Validate("", TestPaths.Ffmpeg, "30", "6000", false, "")[0]);
    }

    [Fact]
    public void Admin_key_validation()
    {
        Assert.Empty(SettingsValidation.ValidateAdminKey("", "", "pw"));
        Assert.Contains("tidak sama", SettingsValidation.ValidateAdminKey("kunci-panjang-1", "kunci-panjang-2", "pw")[0]);
        Assert.Contains("minimal", SettingsValidation.ValidateAdminKey("pendek", "pendek", "pw")[0]);
        Assert.Contains("password", SettingsValidation.ValidateAdminKey("sama-dengan-pw", "sama-dengan-pw", "sama-dengan-pw")[0]);
    }

    [Theory]
    [InlineData("Siap menerima koneksi. ID: 123", StatusTone.Ready, "Siap menerima koneksi")]
    [InlineData("Terputus dari relay, mencoba menyambung kembali…", StatusTone.Failed, "Terputus dari relay")]
    [InlineData("Streaming berjalan.", StatusTone.Connected, "Streaming berjalan")]
    [InlineData("Sesi berakhir: diputus dari jendela host", StatusTone.Idle, "Sesi berakhir")]
    [InlineData("Sesi berakhir: too-many-attempts", StatusTone.Failed, "Sesi berakhir")]
    [InlineData("Tidak bisa mengambil daftar server ICE dari relay", StatusTone.Idle, "STUN publik dipakai")]
    [InlineData("sesuatu yang lain", StatusTone.Idle, "Memulai…")]
    public void Status_headline_and_tone(string message, StatusTone tone, string headline)
        => Assert.Equal(new StatusAppearance(tone, headline), StatusAppearanceMap.From(message));

    [Fact]
    public void Session_panel_text()
    {
        var start = new DateTimeOffset(2026, 1, 1, 9, 5, 0, TimeSpan.Zero);
        var peer = new IceCandidateInfo("192.0.2.7", "srflx");
        Assert.Equal("Viewer terhubung dari 192.0.2.7 — menunggu autentikasi",
            SessionPanelFormat.SessionLine(new SessionSnapshot("s", start, peer, false), start));
        Assert.Equal("Terhubung lewat relay (TURN) sejak 09:05 (1 jam 2 menit) — admin key",
            SessionPanelFormat.SessionLine(new SessionSnapshot("s", start, peer with { CandidateType = "relay" }, true, AdminKey: true),
                start.AddMinutes(62)));
        Assert.Equal("Terhubung lewat jaringan lokal sejak 09:05 (baru saja)",
            SessionPanelFormat.SessionLine(new SessionSnapshot("s", start, null, true, Local: true), start.AddSeconds(5)));
        Assert.Equal("CPU · 720p · 30 fps · 2.5 Mbps",
            SessionPanelFormat.StatsLine(new SessionStats("libx264", 720, 29.6, 2.46), CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Ice_candidate_choice_prefers_direct_paths()
    {
        var host = IceCandidateIp.TryParse("candidate:1 1 udp 2130706431 192.168.1.5 5000 typ host");
        var relay = IceCandidateIp.TryParse("1 1 udp 5 203.0.113.9 3478 typ relay raddr 0.0.0.0 rport 0");
        var srflx = IceCandidateIp.TryParse("candidate:2 1 udp 100 198.51.100.4 6000 typ srflx");
        Assert.Equal(new IceCandidateInfo("192.168.1.5", "host"), host);
        Assert.Null(IceCandidateIp.TryParse("candidate:1 1 udp 1 abc.local 5000 typ host"));
        Assert.Null(IceCandidateIp.TryParse("candidate:1 1 udp 1 10.0.0.1 5000 typ weird"));
        Assert.Same(host, IceCandidateIp.Better(relay, host));
        Assert.Same(srflx, IceCandidateIp.Better(host, srflx));
        Assert.Same(host, IceCandidateIp.Better(host, relay));
        Assert.Same(host, IceCandidateIp.Better(host, null));
    }

    [Fact]
    public void Password_change_setup_plan_and_gate()
    {
        var credential = PasswordChange.DeriveWithNewSalt("rahasia");
        Assert.True(PasswordChange.Verify("rahasia", credential.SaltBase64, credential.VerifierBase64));
        Assert.False(PasswordChange.Verify("salah", credential.SaltBase64, credential.VerifierBase64));
        Assert.False(PasswordChange.Verify("rahasia", "bukan base64!", credential.VerifierBase64));

        var (kept, admin) = SetupCredentials.Plan("baru", "kunci-admin-panjang", credential.SaltBase64, "lama");
        Assert.Equal(credential.SaltBase64, kept.SaltBase64);
        Assert.True(PasswordChange.Verify("baru", kept.SaltBase64, kept.VerifierBase64));
        Assert.True(PasswordChange.Verify("kunci-admin-panjang", kept.SaltBase64, admin!));
        Assert.Equal("lama", SetupCredentials.Plan("baru", null, credential.SaltBase64, "lama").AdminVerifierBase64);
        Assert.Null(SetupCredentials.Plan("baru", "", null, "lama").AdminVerifierBase64);

        var asked = false;
        Assert.Equal(SetupDecision.AllowFirstTime, SetupGate.Decide(false, null, _ => asked = true));
        Assert.Equal(SetupDecision.DenyMissingOldPassword, SetupGate.Decide(true, "", _ => asked = true));
        Assert.False(asked);
        Assert.Equal(SetupDecision.DenyWrongOldPassword, SetupGate.Decide(true, "x", _ => false));
        Assert.Equal(SetupDecision.AllowWithOldPassword, SetupGate.Decide(true, "x", _ => true));
    }

    [Fact]
    public void Local_address_prefers_an_adapter_with_a_gateway_and_leaves_out_loopback_and_down()
    {
        InterfaceAddress[] interfaces =
        [
            new("127.0.0.1", true, true, false), new("172.17.0.1", true, false, false),
            new("192.168.1.20", true, false, true), new("10.9.0.2", false, false, true),
        ];
        var choice = LocalAddress.Choose(interfaces);
        Assert.Equal("192.168.1.20", choice.Primary);
        Assert.Equal(["172.17.0.1"], choice.Others);
        Assert.Equal(["172.17.0.1", "192.168.1.20"], LocalAddress.BroadcastSources(interfaces));
        Assert.Null(LocalAddress.Choose([interfaces[0]]).Primary);
    }
}
