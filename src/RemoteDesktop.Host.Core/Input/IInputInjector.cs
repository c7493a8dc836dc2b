using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Input;

/// <summary>Menjalankan input viewer di mesin ini, pada layar yang sedang dipilih.</summary>
public interface IInputInjector
{
    int ActiveMonitorId { get; set; }
    void Apply(InputMessage message);
    void ReleaseAllHeldKeys();
}
