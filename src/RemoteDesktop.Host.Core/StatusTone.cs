namespace RemoteDesktop.Host.Core;

/// <summary>Nada status di jendela host: siap, ada viewer, gagal, atau netral.</summary>
public enum StatusTone
{
    Idle,
    Ready,
    Connected,
    Failed,
}
