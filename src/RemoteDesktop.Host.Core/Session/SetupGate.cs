using System;

namespace RemoteDesktop.Host.Core.Session;

/// <summary>
/// First-time / old-password gate for the host's setup window.
/// </summary>
/// <remarks>
/// Pure decision logic with the password check injected as a delegate, so the
/// branching is testable without a real configuration.
/// </remarks>
public static class SetupGate
{
    /// <summary>
    /// Decide whether a setup launch may open, and if so whether it is the
    /// first-time (no existing config) or the verified old-password flow.
    /// </summary>
    /// <remarks>
    /// Truth table:
    /// <list type="bullet">
    /// <item><description>
    /// <paramref name="configExists"/> false → <see cref="SetupDecision.AllowFirstTime"/>:
    /// <paramref name="verifyOldPassword"/> is never invoked.
    /// </description></item>
    /// <item><description>
    /// <paramref name="configExists"/> true and
    /// <paramref name="oldPassword"/> null or empty →
    /// <see cref="SetupDecision.DenyMissingOldPassword"/>, without invoking
    /// <paramref name="verifyOldPassword"/>.
    /// </description></item>
    /// <item><description>
    /// <paramref name="configExists"/> true and <paramref name="verifyOldPassword"/>
    /// returns false for a non-empty <paramref name="oldPassword"/> →
    /// <see cref="SetupDecision.DenyWrongOldPassword"/>.
    /// </description></item>
    /// <item><description>
    /// <paramref name="configExists"/> true and
    /// <paramref name="verifyOldPassword"/> returns true →
    /// <see cref="SetupDecision.AllowWithOldPassword"/>.
    /// </description></item>
    /// </list>
    /// The denials are distinct values so callers can tell them apart.
    /// </remarks>
    public static SetupDecision Decide(bool configExists, string? oldPassword, Func<string, bool> verifyOldPassword)
    {
        if (!configExists)
        {
            return SetupDecision.AllowFirstTime;
        }

        // This check comes before the delegate, so the verifier never receives null or an empty
        // string.
        if (string.IsNullOrEmpty(oldPassword))
        {
            return SetupDecision.DenyMissingOldPassword;
        }

        // Exceptions from the verifier are not caught and reach the caller.
        return verifyOldPassword(oldPassword)
            ? SetupDecision.AllowWithOldPassword
            : SetupDecision.DenyWrongOldPassword;
    }
}
