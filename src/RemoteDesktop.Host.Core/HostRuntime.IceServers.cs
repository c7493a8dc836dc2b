using System.Net.Http.Json;
using RemoteDesktop.Host.Core.Transport;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core;

public sealed partial class HostRuntime
{
    private static readonly IceServerConfig[] PublicStun = [new(["stun:stun.l.google.com:19302"], null, null)];

    /// <summary>
    /// Server ICE untuk sesi ini dari relay. Sesi LAN, atau host tanpa relay, tidak memakai server
    /// ICE (seperti /api/ice-servers milik LocalServer); bila relay tak menjawab, STUN publik dipakai.
    /// </summary>
    private async Task<IReadOnlyList<IceServerConfig>> FetchIceServersAsync()
    {
        bool local;
        lock (_sessionGate)
        {
            local = _sessionIsLocal;
        }
        if (local || string.IsNullOrWhiteSpace(_config.RelayUrl))
            return [];

        try
        {
            return await _http.GetFromJsonAsync<IceServerConfig[]>(BuildIceServersUrl(_config.RelayUrl), ProtocolJson.Options)
                   ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            StatusChanged?.Invoke($"Tidak bisa mengambil daftar server ICE dari relay ({ex.Message}); memakai STUN publik.");
            return PublicStun;
        }
    }
}
