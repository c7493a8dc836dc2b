using RemoteDesktop.Host.Core.Input;
using RemoteDesktop.Host.Core.Session;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Tests;

public class HostSessionTests
{
    private sealed class RecordingInput : INativeInput
    {
        public readonly List<string> Calls = [];
        public void SendMouse(int dx, int dy, int data, uint flags) => Calls.Add($"mouse {dx} {dy} {data} 0x{flags:x}");
        public void SendKey(ushort virtualKey, uint flags) => Calls.Add($"key {virtualKey} 0x{flags:x}");
    }

    private static readonly byte[] Salt = Authenticator.CreateSalt();
    private static readonly byte[] Nonce = new byte[32];
    private readonly byte[] _verifier = Authenticator.DeriveVerifier("rahasia", Salt);
    private readonly MonitorLayout _layout = new([new(0, 0, 0, 1920, 1080, true), new(1, 1920, 0, 1280, 1024, false)]);
    private readonly RecordingInput _native = new();
    private readonly List<ControlMessage> _sent = [];
    private readonly List<string> _terminated = [];

    private HostSession Start(byte[]? adminVerifier = null)
    {
        var session = new HostSession(Salt, _verifier, adminVerifier,
            new SendInputInjector(_layout, _native), _layout, () => Nonce);
        session.Send += _sent.Add;
        session.SessionTerminated += _terminated.Add;
        var challenge = Assert.IsType<AuthChallenge>(session.Begin());
        Assert.Equal(Convert.ToBase64String(Salt), challenge.SaltBase64);
        return session;
    }

    private static AuthProof Proof(string password) =>
        new(Convert.ToBase64String(Authenticator.ComputeProof(Authenticator.DeriveVerifier(password, Salt), Nonce)));

    [Fact]
    public void Right_password_is_accepted_with_the_screen_list()
    {
        var session = Start();
        var authenticated = false;
        session.Authenticated += () => authenticated = true;
        session.HandleControl(Proof("rahasia"));

        Assert.True(authenticated);
        Assert.Equal(SessionState.Active, session.State);
        Assert.False(session.AuthenticatedWithAdminKey);
        Assert.Equal(new AuthResult(true, null), _sent[0]);
        Assert.Equal([new(0, 1920, 1080, true), new(1, 1280, 1024, false)], Assert.IsType<ScreenList>(_sent[1]).Screens);
    }

    [Fact]
    public void Wrong_proofs_count_down_and_the_fifth_locks_out()
    {
        var session = Start();
        var remaining = new List<int>();
        session.AuthAttemptFailed += remaining.Add;
        for (var i = 0; i < 4; i++)
            session.HandleControl(Proof("salah"));
        Assert.Equal(SessionState.Authenticating, session.State);
        session.HandleControl(new AuthProof("bukan base64"));

        Assert.Equal([4, 3, 2, 1, 0], remaining);
        Assert.Equal(new AuthResult(false, "bad-password", 0), _sent[^1]);
        Assert.Equal(["too-many-attempts"], _terminated);
        Assert.Equal(SessionState.Idle, session.State);
        session.HandleControl(Proof("rahasia"));
        Assert.Equal(5, _sent.Count);
    }

    [Fact]
    public void Admin_key_opens_the_session_and_is_reported()
    {
        var session = Start(Authenticator.DeriveVerifier("kunci-admin-panjang", Salt));
        session.HandleControl(Proof("kunci-admin-panjang"));
        Assert.Equal(SessionState.Active, session.State);
        Assert.True(session.AuthenticatedWithAdminKey);
    }

    [Fact]
    public void Nothing_is_acted_on_before_active()
    {
        var session = Start();
        var keyframes = 0;
        session.KeyFrameRequested += () => keyframes++;
        session.HandleInput(new KeyInput("KeyA", true));
        session.HandleControl(new KeyframeRequest());
        session.HandleControl(new ScreenSelect(1));
        Assert.Empty(_native.Calls);
        Assert.Equal(0, keyframes);

        session.HandleControl(Proof("rahasia"));
        session.HandleControl(new KeyframeRequest());
        Assert.Equal(1, keyframes);
    }

    [Fact]
    public void Screen_select_and_input_reach_the_native_layer()
    {
        var session = Start();
        var selected = new List<int>();
        session.ScreenSelected += selected.Add;
        session.HandleControl(Proof("rahasia"));
        session.HandleControl(new ScreenSelect(7)); // unknown: ignored
        session.HandleInput(new PointerMove(0, 0));
        session.HandleControl(new ScreenSelect(1));
        session.HandleInput(new PointerMove(1, 1));
        session.HandleInput(new PointerButton(2, true));
        session.HandleInput(new PointerWheel(0, -120));
        session.HandleInput(new KeyInput("ArrowUp", true));
        session.HandleInput(new KeyInput("Tidak-ada", true));
        session.HandleInput(new KeyInput("KeyA", true));
        session.HandleInput(new KeyInput("KeyA", false));
        session.HandleControl(new InputRelease());

        Assert.Equal(
        [
            "mouse 0 0 0 0xc001",
            "mouse 65535 62134 0 0xc001",
            "mouse 0 0 0 0x8",
            "mouse 0 0 -120 0x800",
            "key 38 0x1",
            "key 65 0x0",
            "key 65 0x2",
            "key 38 0x3",
        ], _native.Calls);
        Assert.Equal([1], selected);
    }
}
