using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Input;

/// <summary>Yang dibutuhkan <see cref="SendInputInjector"/> dari Win32 SendInput.</summary>
public interface INativeInput
{
    void SendMouse(int dx, int dy, int data, uint flags);
    void SendKey(ushort virtualKey, uint flags);
}

/// <summary>
/// Menerjemahkan pesan input viewer ke SendInput: posisi pointer (0..1 di layar aktif) menjadi
/// koordinat absolut desktop virtual, tombol, roda, dan tombol keyboard lewat <see cref="KeyMap"/>.
/// Tombol yang masih ditekan diingat agar bisa dilepas semuanya.
/// </summary>
public sealed class SendInputInjector(MonitorLayout layout, INativeInput native) : IInputInjector
{
    internal const uint MouseMove = 0x0001, MouseWheel = 0x0800, MouseHWheel = 0x1000,
        MouseVirtualDesk = 0x4000, MouseAbsolute = 0x8000, KeyExtended = 0x0001, KeyUp = 0x0002;

    // Tekan/lepas per tombol DOM: 0 kiri, 1 tengah, 2 kanan.
    private static readonly (uint Down, uint Up)[] Buttons = [(0x0002, 0x0004), (0x0020, 0x0040), (0x0008, 0x0010)];

    private readonly HashSet<(ushort Key, bool Extended)> _held = [];

    public int ActiveMonitorId { get; set; }

    public void Apply(InputMessage message)
    {
        switch (message)
        {
            case PointerMove move:
                Move(move.X, move.Y);
                break;
            case PointerButton { Button: >= 0 and < 3 } button:
                native.SendMouse(0, 0, 0, button.Down ? Buttons[button.Button].Down : Buttons[button.Button].Up);
                break;
            case PointerWheel wheel:
                if (wheel.DeltaY != 0)
                    native.SendMouse(0, 0, wheel.DeltaY, MouseWheel);
                if (wheel.DeltaX != 0)
                    native.SendMouse(0, 0, wheel.DeltaX, MouseHWheel);
                break;
            case KeyInput key when KeyMap.TryMap(key.Code, out var vk, out var extended):
                lock (_held)
                {
                    if (key.Down)
                        _held.Add((vk, extended));
                    else
                        _held.Remove((vk, extended));
                }
                native.SendKey(vk, (extended ? KeyExtended : 0) | (key.Down ? 0 : KeyUp));
                break;
        }
    }

    public void ReleaseAllHeldKeys()
    {
        (ushort Key, bool Extended)[] held;
        lock (_held)
        {
            held = [.. _held];
            _held.Clear();
        }
        foreach (var (key, extended) in held)
            native.SendKey(key, (extended ? KeyExtended : 0) | KeyUp);
    }

    private void Move(double x, double y)
    {
        var monitor = layout.Monitors.FirstOrDefault(m => m.Id == ActiveMonitorId);
        if (monitor is null)
            return;
        int left = layout.Monitors.Min(m => m.Left), top = layout.Monitors.Min(m => m.Top);
        int right = layout.Monitors.Max(m => m.Left + m.Width), bottom = layout.Monitors.Max(m => m.Top + m.Height);
        var px = monitor.Left + Math.Clamp(x, 0, 1) * (monitor.Width - 1);
        var py = monitor.Top + Math.Clamp(y, 0, 1) * (monitor.Height - 1);
        native.SendMouse(
            (int)Math.Round((px - left) * 65535 / Math.Max(1, right - left - 1)),
            (int)Math.Round((py - top) * 65535 / Math.Max(1, bottom - top - 1)),
            0, MouseMove | MouseAbsolute | MouseVirtualDesk);
    }
}
