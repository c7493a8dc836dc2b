using System;

namespace RemoteDesktop.Host.Core.Session;

/// <summary>
/// Salt and verifier of the access password, both as base64 text.
/// </summary>
public sealed record PasswordCredential(string SaltBase64, string VerifierBase64);

/// <summary>
/// Checks a candidate password against a persisted verifier and derives new
/// salt/verifier pairs.
/// </summary>
public static class PasswordChange
{
    /// <summary>
    /// True when <paramref name="candidate"/> derives bytes that match
    /// <paramref name="verifierBase64"/> under the salt at <paramref name="saltBase64"/> —
    /// i.e. the user knows the current password. Malformed base64 text fails
    /// closed.
    /// </summary>
    public static bool Verify(string candidate, string saltBase64, string verifierBase64)
    {
        byte[] salt;
        byte[] storedVerifier;
        try
        {
            salt = Convert.FromBase64String(saltBase64);
            storedVerifier = Convert.FromBase64String(verifierBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        var derived = Authenticator.DeriveVerifier(candidate, salt, Authenticator.DefaultIterations);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(derived, storedVerifier);
    }

    /// <summary>
    /// Derive a fresh salt + verifier for <paramref name="newPassword"/>.
    /// </summary>
    public static PasswordCredential DeriveWithNewSalt(string newPassword)
        => DeriveWithSalt(newPassword, Convert.ToBase64String(Authenticator.CreateSalt()));

    /// <summary>
    /// Same as <see cref="DeriveWithNewSalt"/> but keeps the given salt
    /// instead of creating a new one.
    /// </summary>
    public static PasswordCredential DeriveWithSalt(string newPassword, string saltBase64)
    {
        var derived = Authenticator.DeriveVerifier(newPassword, Convert.FromBase64String(saltBase64), Authenticator.DefaultIterations);
        return new PasswordCredential(saltBase64, Convert.ToBase64String(derived));
    }
}

public static class SetupCredentials
{
    /// <summary>
    /// Plan the credentials a setup save would produce, without persisting them.
    /// </summary>
    /// <remarks>
    /// The password verifier is derived from <paramref name="password"/> under
    /// the existing salt, or under a fresh salt when none exists yet.
    /// <para>
    /// Admin key: <see langword="null"/> keeps
    /// <paramref name="existingAdminVerifierBase64"/>, an empty string clears
    /// it, and any other value is derived under the password's salt.
    /// </para>
    /// </remarks>
    public static (PasswordCredential Credential, string? AdminVerifierBase64)
        Plan(string? password, string? adminKey,
             string? existingSaltBase64, string? existingAdminVerifierBase64)
    {
        var credential = existingSaltBase64 is null
            ? PasswordChange.DeriveWithNewSalt(password!)
            : PasswordChange.DeriveWithSalt(password!, existingSaltBase64);

        string? adminVerifier = adminKey switch
        {
            null => existingAdminVerifierBase64,
            "" => null,
            _ => Convert.ToBase64String(
                    Authenticator.DeriveVerifier(adminKey, Convert.FromBase64String(credential.SaltBase64), Authenticator.DefaultIterations)),
        };

        return (credential, adminVerifier);
    }
}
