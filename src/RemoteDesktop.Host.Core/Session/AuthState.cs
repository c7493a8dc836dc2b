/*
 * Derives a password verifier with PBKDF2-SHA256 over a random 16-byte salt, then checks a client
 * by comparing an HMAC-SHA256 of a random 32-byte nonce, keyed by that verifier, against the
 * client's proof in fixed time. AdminKeyState turns an optional Base64 admin verifier into bytes,
 * or into a warning when it does not parse. AuthCooldown blocks further attempts for a fixed
 * window after Trip, measured against a clock that can be replaced.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Host.Core.Session;

/// <summary>PBKDF2-SHA256 + challenge-response HMAC-SHA256.</summary>
public static class Authenticator
{
    public const int DefaultIterations = 210_000;
    private const int VerifierBytes = 32;

    public static byte[] CreateSalt() => RandomNumberGenerator.GetBytes(16);

    public static byte[] CreateNonce() => RandomNumberGenerator.GetBytes(VerifierBytes);

    public static byte[] DeriveVerifier(string password, byte[] salt, int iterations = DefaultIterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, VerifierBytes);

    public static byte[] ComputeProof(byte[] verifier, byte[] nonce)
        => HMACSHA256.HashData(verifier, nonce);

    public static bool VerifyProof(byte[] verifier, byte[] nonce, byte[] candidateProof)
    {
        var expected = ComputeProof(verifier, nonce);
        // HMAC-SHA256 always yields 32 bytes, so a proof of any other length fails before the
        // fixed-time compare, whose timing then does not depend on where the bytes differ.
        return candidateProof.Length == expected.Length
               && CryptographicOperations.FixedTimeEquals(expected, candidateProof);
    }
}

/// <summary>
/// Verifier admin opsional dari host.json (Base64). Bila nilainya rusak, Verifier kosong
/// dan Warning berisi pesan untuk operator.
/// </summary>
public sealed record AdminKeyState(byte[]? Verifier, string? Warning)
{
    /// <summary>
    /// Shared result for the no-admin-key case: both fields are null, so the key is off and nothing
    /// is reported.
    /// </summary>
    private static readonly AdminKeyState Off = new(null, null);

    public static AdminKeyState From(string? adminVerifierBase64)
    {
        // Null and empty are treated alike: no admin key and no warning.
        if (string.IsNullOrEmpty(adminVerifierBase64))
        {
            return Off;
        }
        try
        {
            return new AdminKeyState(Convert.FromBase64String(adminVerifierBase64), null);
        }
        catch (FormatException)
        {
            return new AdminKeyState(null,
                "Admin key di host.json rusak dan diabaikan; mesin ini hanya menerima passwordnya sendiri.");
        }
    }
}

/// <summary>
/// Setelah Trip(), IsBlocked bernilai true sampai jendela yang ditentukan lewat.
/// </summary>
public sealed class AuthCooldown
{
    private readonly TimeSpan _window;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// MinValue keeps IsBlocked false until the first Trip.
    /// </summary>
    private DateTimeOffset _blockedUntil = DateTimeOffset.MinValue;

    public AuthCooldown(TimeSpan window, Func<DateTimeOffset>? clock = null)
    {
        _window = window;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsBlocked => _clock() < _blockedUntil;
    /// <summary>
    /// Each Trip restarts the window from now rather than extending it: with a 30 s window, a trip
    /// at t=0 blocks until t=30, and a second trip at t=20 moves the end to t=50.
    /// </summary>
    public void Trip() => _blockedUntil = _clock() + _window;
}
