namespace RemoteDesktop.Host.Core.Session;

/// <summary>Where a <see cref="HostSession"/> stands in its handshake.</summary>
public enum SessionState
{
    Idle,
    Authenticating,
    Active,
}
