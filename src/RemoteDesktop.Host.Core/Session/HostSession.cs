using RemoteDesktop.Host.Core.Input;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Session;

/// <summary>
/// Off-screen heart of the remote-help host: drives the authentication
/// handshake (salt + iteration count + nonce challenge, then proof check with
/// a five-attempt lockout), replies with the screen layout once authenticated,
/// and gates incoming input/selection/keyframe messages on the session being
/// Active. Callers wire outbound messages through the <see cref="Send"/> event
/// and tear the connection down on <see cref="SessionTerminated"/>.
/// </summary>
public sealed class HostSession
{
    private const int MaxAttempts = 5;
    internal const string TooManyAttemptsReason = "too-many-attempts";

    private readonly byte[] _salt;
    private readonly byte[] _verifier;
    private readonly byte[]? _adminVerifier;
    private readonly IInputInjector _injector;
    private readonly MonitorLayout _layout;
    private readonly Func<byte[]> _nonceFactory;

    private byte[] _nonce = Array.Empty<byte>();
    private int _failedAttempts;

    public HostSession(byte[] salt, byte[] verifier, byte[]? adminVerifier,
        IInputInjector injector, MonitorLayout layout, Func<byte[]>? nonceFactory = null)
    {
        _salt = salt;
        _verifier = verifier;
        _adminVerifier = adminVerifier;
        _injector = injector;
        _layout = layout;
        _nonceFactory = nonceFactory ?? Authenticator.CreateNonce;
    }

    public SessionState State { get; private set; } = SessionState.Idle;

    /// <summary>
    /// True when the most recent Accept came from the admin (recovery) key
    /// path rather than the normal access password.
    /// </summary>
    public bool AuthenticatedWithAdminKey { get; private set; }

    /// <summary>Raised for each outbound control message (AuthResult/ScreenList).</summary>
    public event Action<ControlMessage>? Send;
    /// <summary>Raised when the session should end; the payload is a short reason tag.</summary>
    public event Action<string>? SessionTerminated;
    /// <summary>Raised on KeyframeRequest so the capture pipeline can force an IDR.</summary>
    public event Action? KeyFrameRequested;
    /// <summary>Raised on an accepted ScreenSelect so the capture pipeline can follow that screen.</summary>
    public event Action<int>? ScreenSelected;
    /// <summary>
    /// Raised after a failed attempt, with the attempts remaining in the
    /// five-attempt lockout budget (clamped at 0) — the same value sent as
    /// <see cref="AuthResult.RemainingAttempts"/>.
    /// </summary>
    public event Action<int>? AuthAttemptFailed;
    /// <summary>
    /// Raised once a proof is accepted, on the access password path as well
    /// as on the admin (recovery) key path.
    /// </summary>
    public event Action? Authenticated;

    public ControlMessage Begin()
    {
        if (State != SessionState.Idle)
        {
            throw new InvalidOperationException($"Begin() dipanggil saat sesi berstatus {State}; hanya boleh dipanggil dari Idle.");
        }

        _nonce = _nonceFactory();
        _failedAttempts = 0;
        State = SessionState.Authenticating;
        return new AuthChallenge(
            SaltBase64: Convert.ToBase64String(_salt),
            Iterations: Authenticator.DefaultIterations,
            NonceBase64: Convert.ToBase64String(_nonce));
    }

    public void HandleControl(ControlMessage message)
    {
        switch (message)
        {
            case AuthProof proof when State == SessionState.Authenticating:
                HandleProof(proof);
                break;
            case ScreenSelect sel when State == SessionState.Active
                && _layout.Monitors.Any(m => m.Id == sel.Id):
                _injector.ActiveMonitorId = sel.Id;
                ScreenSelected?.Invoke(sel.Id);
                break;
            case KeyframeRequest when State == SessionState.Active:
                KeyFrameRequested?.Invoke();
                break;
            case InputRelease when State == SessionState.Active:
                _injector.ReleaseAllHeldKeys();
                break;
        }
    }

    private void HandleProof(AuthProof proof)
    {
        byte[] proofBytes;
        try
        {
            proofBytes = Convert.FromBase64String(proof.Proof ?? string.Empty);
        }
        catch (FormatException)
        {
            proofBytes = Array.Empty<byte>();
        }

        if (Authenticator.VerifyProof(_verifier, _nonce, proofBytes))
        {
            Accept(adminKey: false);
            return;
        }

        // Recovery (admin) key path; skipped entirely when no admin key is configured.
        if (_adminVerifier != null && Authenticator.VerifyProof(_adminVerifier, _nonce, proofBytes))
        {
            Accept(adminKey: true);
            return;
        }

        _failedAttempts++;
        var remaining = MaxAttempts - _failedAttempts;
        AuthAttemptFailed?.Invoke(Math.Max(remaining, 0));
        Send?.Invoke(new AuthResult(false, "bad-password", Math.Max(remaining, 0)));
        if (remaining <= 0)
        {
            State = SessionState.Idle;
            SessionTerminated?.Invoke(TooManyAttemptsReason);
        }
    }

    private void Accept(bool adminKey)
    {
        AuthenticatedWithAdminKey = adminKey;
        State = SessionState.Active;
        Send?.Invoke(new AuthResult(true, null));
        Send?.Invoke(new ScreenList(_layout.ToScreenList()));
        Authenticated?.Invoke();
    }

    public void HandleInput(InputMessage message)
    {
        if (State != SessionState.Active)
        {
            return;
        }
        _injector.Apply(message);
    }

    public void End()
    {
        _injector.ReleaseAllHeldKeys();
        State = SessionState.Idle;
        _failedAttempts = 0;
        _nonce = Array.Empty<byte>();
    }
}
