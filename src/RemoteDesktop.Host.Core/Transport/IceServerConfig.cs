namespace RemoteDesktop.Host.Core.Transport;

/// <summary>
/// Konfigurasi satu ICE server (URL STUN/TURN) + autentikasi.
/// </summary>
public sealed record IceServerConfig(string[] Urls, string? Username, string? Credential);
