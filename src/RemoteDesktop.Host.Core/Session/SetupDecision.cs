namespace RemoteDesktop.Host.Core.Session;

/// <summary>What <see cref="SetupGate.Decide"/> allows for a setup launch.</summary>
public enum SetupDecision
{
    AllowFirstTime,
    AllowWithOldPassword,
    DenyMissingOldPassword,
    DenyWrongOldPassword,
}
