using RemoteDesktop.Host.Core.Transport;

namespace RemoteDesktop.Host.Core;

/// <summary>An active session, as the host UI sees it. Null when nobody is connected.</summary>
/// <param name="Authenticated">True once the viewer has authenticated.</param>
/// <param name="Peer">The viewer's best ICE candidate address. Null until a remote
/// candidate has been seen, so callers must handle this being missing even for a
/// connected session.</param>
public sealed record SessionSnapshot(string SessionId, DateTimeOffset StartedAt,
    IceCandidateInfo? Peer, bool Authenticated, bool Local = false, bool AdminKey = false);
