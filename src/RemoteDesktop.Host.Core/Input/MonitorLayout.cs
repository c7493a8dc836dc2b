using System.Runtime.InteropServices;
using RemoteDesktop.Protocol;

namespace RemoteDesktop.Host.Core.Input;

/// <summary>Satu layar; Id adalah urutan enumerasi, yang juga output_idx untuk ddagrab.</summary>
public sealed record MonitorInfo(int Id, int Left, int Top, int Width, int Height, bool Primary);

/// <summary>Susunan layar mesin ini di desktop virtual.</summary>
public sealed class MonitorLayout(IReadOnlyList<MonitorInfo> monitors)
{
    private const uint MonitorInfoPrimary = 1;

    public IReadOnlyList<MonitorInfo> Monitors { get; } = monitors;

    public IReadOnlyList<ScreenInfo> ToScreenList() =>
        Monitors.Select(m => new ScreenInfo(m.Id, m.Width, m.Height, m.Primary)).ToList();

    /// <summary>Membaca layar lewat EnumDisplayMonitors + GetMonitorInfoW.</summary>
    public static MonitorLayout FromSystem()
    {
        var monitors = new List<MonitorInfo>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr handle, IntPtr _, ref RECT _, IntPtr _) =>
        {
            var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfoW(handle, ref info))
            {
                var r = info.rcMonitor;
                monitors.Add(new MonitorInfo(monitors.Count, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    (info.dwFlags & MonitorInfoPrimary) != 0));
            }
            return true;
        }, IntPtr.Zero);
        return new MonitorLayout(monitors);
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFO info);
}
