using System.Runtime.InteropServices;

namespace RemoteDesktop.Host.App;

/// <summary>Title bar gelap lewat DwmSetWindowAttribute; bila gagal (Windows lama), dibiarkan.</summary>
internal static class DarkTitleBar
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    public static void TryApply(IntPtr hwnd)
    {
        try
        {
            int enabled = 1;
            _ = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
